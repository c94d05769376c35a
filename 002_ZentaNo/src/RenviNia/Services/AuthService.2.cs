using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using QuaraTia.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenviNia.Services
{
    /// <summary>
    /// Denied is an outcome separate from Rejected. Ok is first, so an unset ApiStatus reads as Ok.
    /// </summary>
    internal enum ApiStatus { Ok, Rejected, Unavailable, Denied }

    internal interface IAuthService
    {
        Task<AuthResult> LoginAsync(string login, string password);
        Task<AuthResult> ValidateSessionAsync(Session session);
        /// <summary>
        /// Only the session and server id are needed to prepare a join here.
        /// </summary>
        Task<AuthResult> PrepareJoinAsync(Session session, int serverId);
        Task LogoutAsync(Session session);

        Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session);
        Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick);
        Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session);
    }
}
