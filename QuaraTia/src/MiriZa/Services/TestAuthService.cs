/*
 * Implements the same interface with fixed in-process answers. Login accepts one hard-coded
 * account, and the session and join calls echo the given session back. The data calls return one
 * sample server, empty plugin and status results, and a refusal to create a character. Every
 * method returns an already completed task, so no thread or network is used.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MiriZa.Services
{
    /// <summary>
    /// Вариант с фиктивными данными, для проверки клиента без подключения к сайту.
    /// </summary>
    internal sealed class TestAuthService : IAuthService
    {
        private const string TestLogin = "Tester";
        private const string TestPassword = "010203";
        private const string ServerNick = "Survivor";

        public Task<AuthResult> LoginAsync(string login, string password)
        {
            // The name is trimmed and compared ignoring case, and the password must match exactly;
            // " tester " with the right password logs in.
            bool ok = String.Equals((login ?? "").Trim(), TestLogin, StringComparison.OrdinalIgnoreCase)
                      && String.Equals(password, TestPassword, StringComparison.Ordinal);

            // On success the token is null, and the name comes back in its fixed casing whatever
            // was typed.
            return Task.FromResult(ok ? AuthResult.Ok(TestLogin, null, null) : AuthResult.Rejected("Неверный логин или пароль"));
        }

        public Task<AuthResult> ValidateSessionAsync(Session session)
        {
            // The given session is returned as it is, with no check of the token.
            return Task.FromResult(AuthResult.Ok(session.Username, session.SessionToken, null));
        }

        public Task<AuthResult> PrepareJoinAsync(Session session, int serverId, string steamId)
        {
            // Any server id gives the same loopback address on port 28015 and the fixed character
            // nick.
            return Task.FromResult(AuthResult.Ok(ServerNick, session.SessionToken, "127.0.0.1:28015"));
        }

        public Task LogoutAsync(Session session)
        {
            // A completed Task<int> serves as the completed non-generic Task.
            return Task.FromResult(0);
        }

        public Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session)
        {
            return Task.FromResult(
                ApiResult<List<ServerInfo>>.Ok(
                        new List<ServerInfo> { new ServerInfo
                        {
                            Id = 1, Name = "CALRARO Main", Mode = "main",
                            ModeTitle = "Классика", Description = "Локальный сервер разработки.",
                            MaxPlayers = 100, AccountNick = ServerNick, CanPlay = true
                        } }));
        }

        public Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick)
        {
            // Always refuses, in line with the sample server, which already lists a character with
            // CanPlay true.
            return Task.FromResult(
                ApiResult<string>.Fail(ApiStatus.Unavailable, "На этом сервере у вас уже есть персонаж.", false));
        }

        public Task<ApiResult<PluginList>> GetPluginsAsync(Session session, int serverId)
        {
            return Task.FromResult(ApiResult<PluginList>.Ok(new PluginList()));
        }

        public Task<ApiResult<PluginList>> SetPluginOptionAsync(Session session, int serverId, string plugin, string option, bool value)
        {
            return Task.FromResult(ApiResult<PluginList>.Ok(new PluginList()));
        }

        public Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session)
        {
            return Task.FromResult(
                ApiResult<Dictionary<int, ServerStatus>>.Ok(
                        new Dictionary<int, ServerStatus>()));
        }
    }
}
