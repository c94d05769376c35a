/*
 * Implements IAuthService entirely in process with fixed answers, each returned as an already
 * completed task. Only login checks its input. Sessions are accepted as given, any server id gets
 * the same local endpoint and nick, the server list holds one playable entry, character creation
 * always fails, and statuses come back empty.
 */
using System.Collections.Generic;
using System.Threading.Tasks;

namespace RenviNia.Services
{
    /// <summary>
    /// Автономный режим для разработки: вместо продакшна отвечает локальный тестовый сервер на 127.0.0.1:30120.
    /// Вход: Tester / 010203, ник на тестовом сервере — Ivan_Petrov.
    /// </summary>
    internal sealed class TestAuthService : IAuthService
    {
        private const string TestLogin = "Tester";
        private const string TestPassword = "010203";
        private const string ServerNick = "Ivan_Petrov";

        public Task<AuthResult> LoginAsync(string login, string password)
        {
            // The login is trimmed and compared case-insensitively, so "  tester " passes. The
            // password must match exactly, with no trimming.
            bool ok = string.Equals((login ?? "").Trim(), TestLogin, System.StringComparison.OrdinalIgnoreCase)
                      && string.Equals(password, TestPassword, System.StringComparison.Ordinal);
            // The returned name uses the constant's spelling whatever case was typed, and no
            // session token is issued.
            return Task.FromResult(ok ? AuthResult.Ok(TestLogin, null) : AuthResult.Rejected("Неверный логин или пароль"));
        }

        public Task<AuthResult> ValidateSessionAsync(Session session)
        {
            return Task.FromResult(AuthResult.Ok(session.Username, session.SessionToken));
        }

        public Task<AuthResult> PrepareJoinAsync(Session session, int serverId)
        {
            // serverId is ignored.
            return Task.FromResult(AuthResult.Ok(ServerNick, session.SessionToken, "127.0.0.1:30120"));
        }

        public Task LogoutAsync(Session session) { return Task.FromResult(0); }

        public Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session)
        {
            return Task.FromResult(ApiResult<List<ServerInfo>>.Ok(new List<ServerInfo>
            {
                new ServerInfo
                {
                    Id = 1,
                    Name = "CALRARO RP",
                    Mode = "rp",
                    ModeTitle = "Role Play",
                    Description = "Локальный сервер разработки: фракции, дома, транспорт, бизнесы, квесты и работы.",
                    MaxPlayers = 100,
                    AccountNick = ServerNick,
                    CanPlay = true
                }
            }));
        }

        public Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick)
        {
            // Fails on every call, whatever the server or nick.
            return Task.FromResult(ApiResult<string>.Fail(ApiStatus.Unavailable, "На этом сервере у вас уже есть персонаж.", false));
        }

        public Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session)
        {
            // The dictionary is empty, so no server id has a status entry.
            return Task.FromResult(ApiResult<Dictionary<int, ServerStatus>>.Ok(new Dictionary<int, ServerStatus>()));
        }
    }
}
