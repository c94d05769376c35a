using System;
using System.Threading.Tasks;
using QuaraTia.Hub;
using RenviNia.Services;

namespace RenviNia
{
    /// <summary>
    /// GTA V role-play servers module. Login/Logout here go through the launcher's own auth service.
    /// </summary>
    internal sealed class Game : GameDescriptor
    {
        /// <summary>
        /// Also stamped into every GameSession this descriptor creates.
        /// </summary>
        public override string Code { get { return ShellWindow.GameCode; } }
        public override string Title { get { return "GTA V"; } }
        public override string Tagline { get { return "Role Play · FiveM"; } }
        public override string Description { get { return "Ролевые серверы Лос-Сантоса: фракции, работы, дома, транспорт и бизнесы. Клиент FiveM лаунчер ставит сам."; } }
        public override string SiteUrl { get { return HubConfig.SiteUrl + "/games/servers/gta/"; } }

        // Launcher talks to its own auth service, not the hub's website API.
        // A network failure must be Unavailable (stay logged in), not "wrong password".
        public override async Task<GameLoginResult> LoginAsync(string login, string password)
        {
            // A fresh auth service is created for each call.
            AuthResult r = await AppConfig.CreateAuthService().LoginAsync(login, password);
            if (r.Success)
            {
                return GameLoginResult.Ok(new GameSession
                {
                    Code = Code,
                    Username = r.Username,
                    Token = r.SessionToken
                });
            }
            // Only an explicit Rejected is reported as bad credentials; every other failed status
            // keeps the user signed in.
            return r.Status == ApiStatus.Rejected ? GameLoginResult.Rejected(r.Error)
                                                  : GameLoginResult.Unavailable(r.Error);
        }

        // The shell is the module the hub shows for this game.
        public override IGameModule CreateModule(IHubHost hub, GameSession session)
        {
            // A new shell is built each time the hub asks for this game's module.
            return new ShellWindow(hub, session);
        }

        // Reconstruct the launcher's own Session from what the hub stored.
        public override void Logout(GameSession session)
        {
            // Without a token there is no server-side session to end.
            if (session == null || string.IsNullOrEmpty(session.Token)) return;

            // Not awaited: logout returns without waiting for the auth service to answer.
            AppConfig.CreateAuthService().LogoutAsync(new Session
            {
                Username = session.Username,
                SessionToken = session.Token
            });
        }
    }
}
