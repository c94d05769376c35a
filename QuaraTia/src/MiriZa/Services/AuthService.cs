/*
 * Declares the four ApiStatus outcomes and the account-service contract. Login takes only
 * credentials, and every other call takes a Session. Each call returns an AuthResult, or an
 * ApiResult that wraps a server list, a string, a plugin list or per-server statuses.
 */
using System.Collections.Generic;
using System.Net; // WebUtility
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace MiriZa.Services
{
    internal enum ApiStatus { Ok, Rejected, Unavailable, Denied }

    internal interface IAuthService
    {
        Task<AuthResult> LoginAsync(string login, string password);
        Task<AuthResult> ValidateSessionAsync(Session session);
        Task<AuthResult> PrepareJoinAsync(Session session, int serverId, string steamId);
        Task LogoutAsync(Session session);

        Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session);
        Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick);
        Task<ApiResult<PluginList>> GetPluginsAsync(Session session, int serverId);
        /// <summary>
        /// Replies with a whole PluginList rather than just a status, so one toggle can refresh the
        /// full plugin view.
        /// </summary>
        Task<ApiResult<PluginList>> SetPluginOptionAsync(Session session, int serverId, string plugin, string option, bool value);
        Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session);
    }
}
