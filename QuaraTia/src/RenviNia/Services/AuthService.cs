/*
 * Defines the outcome of sign-in, session checks and join preparation, and the contract the
 * screens use to call the site API. AuthResult is built only through its four factory methods, so
 * each status carries just its own fields. Ok holds the user, the token and an optional address,
 * while the failure kinds hold only an error text.
 */
using System.Collections.Generic;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace RenviNia.Services
{
    /// <summary>
    /// Ok means success. Rejected means the site refused the login or the session. Unavailable
    /// covers no connection or an unusable reply. Denied refuses play on one server while the
    /// session stays valid.
    /// </summary>
    internal enum ApiStatus { Ok, Rejected, Unavailable, Denied }

    // Результат входа и проверки связи с сайтом.
    // Отказ сервера (неверный пароль, сессия устарела, блокировка) нельзя смешивать с недоступностью.
    internal sealed class AuthResult
    {
        public ApiStatus Status { get; private set; }
        public string Username { get; private set; }
        public string SessionToken { get; private set; }
        public string Error { get; private set; }
        public string Address { get; private set; }     // адрес сервера после выбора
        /// <summary>
        /// Set only through the Unavailable factory. It is true when no HTTP reply arrived at all,
        /// which lets callers tell a dead connection from a broken reply.
        /// </summary>
        public bool NetworkFailure { get; private set; }

        public bool Success
        {
            get { return Status == ApiStatus.Ok; }
        }

        public static AuthResult Ok(string username, string sessionToken, string address = null)
        {
            return new AuthResult { Status = ApiStatus.Ok, Username = username, SessionToken = sessionToken, Address = address };
        }

        public static AuthResult Rejected(string error)
        {
            return new AuthResult { Status = ApiStatus.Rejected, Error = error };
        }

        // Игра на этом сервере запрещена, например, нет персонажа.
        public static AuthResult Denied(string error)
        {
            return new AuthResult { Status = ApiStatus.Denied, Error = error };
        }

        public static AuthResult Unavailable(string error, bool networkFailure)
        {
            return new AuthResult { Status = ApiStatus.Unavailable, Error = error, NetworkFailure = networkFailure };
        }
    }

    internal interface IAuthService
    {
        Task<AuthResult> LoginAsync(string login, string password);
        Task<AuthResult> ValidateSessionAsync(Session session);
        Task<AuthResult> PrepareJoinAsync(Session session, int serverId);
        Task LogoutAsync(Session session);
        Task<ApiResult<System.Collections.Generic.List<ServerInfo>>> GetServersAsync(Session session);
        Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick);
        Task<ApiResult<System.Collections.Generic.Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session);
    }
}
