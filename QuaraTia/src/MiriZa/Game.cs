/*
 * Describes the Rust game to the hub: fixed title and site links, a login that maps the auth
 * service's answer to a GameLoginResult, the module created for a signed-in session, and logout. A
 * successful login yields a GameSession whose Code, Username and Token are later passed back into
 * CreateModule and Logout.
 */
using System.Threading.Tasks;
using QuaraTia.Hub;
using MiriZa.Services;

namespace MiriZa
{
    // Описание игры Rust для хаба: вход, модуль и выход.
    internal sealed class Game : GameDescriptor
    {
        public override string Code { get { return ShellWindow.GameCode; } }

        public override string Title { get { return "Rust"; } }

        public override string Tagline { get { return "Выживание · Steam"; } }

        public override string Description
        {
            get { return "Серверы выживания: вайпы по расписанию, кланы и честная добыча. Игра запускается через Steam сразу на сервер."; }
        }

        public override string SiteUrl { get { return HubConfig.SiteUrl + "/games/servers/rust/"; } }

        public override string ShopUrl { get { return HubConfig.SiteUrl + "/games/servers/rust/shop"; } }

        public override async Task<GameLoginResult> LoginAsync(string login, string password)
        {
            var result = await AppConfig.CreateAuthService().LoginAsync(login, password);
            if (result.Success)
            {
                return GameLoginResult.Ok(new GameSession { Code = Code, Username = result.Username, Token = result.SessionToken });
            }
            // Only an explicit Rejected status counts as a refused login; any other failure is
            // reported as the service being unavailable, so the hub can tell bad credentials from
            // a failed request.
            return result.Status == ApiStatus.Rejected
                ? GameLoginResult.Rejected(result.Error)
                : GameLoginResult.Unavailable(result.Error);
        }

        public override IGameModule CreateModule(IHubHost hub, GameSession session)
        {
            return new ShellWindow(hub, session);
        }

        public override void Logout(GameSession session)
        {
            // A session without a token has nothing to end on the server, so no logout call is
            // made.
            if (session == null || string.IsNullOrEmpty(session.Token)) return;
            AppConfig.CreateAuthService().LogoutAsync(new Session { Username = session.Username, SessionToken = session.Token });
        }
    }
}
