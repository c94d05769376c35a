/*
 * Describes Minecraft to the hub launcher: a fixed code, card texts and site links, plus login,
 * module creation and logout. LoginAsync authenticates through the current backend. It packs the
 * user's identifiers and window and memory settings into a GameSession. CreateModule hands that
 * session to ShellWindow, whose constructor reads those values back through
 * GameSetup.RestoreSession. Logout clears the auth service and the API backend's stored session
 * token.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using QuaraTia.Hub;
using ZentaNo.Helpers;
using ZentaNo.Services;
using ZentaNo.Services.Backend;

namespace ZentaNo
{
    /// <summary>
    /// Описание игры Minecraft в едином лаунчере: код игры, заголовки карточки,
    /// логин и создание экрана игры.
    /// </summary>
    sealed class Game : GameDescriptor
    {
        /// <summary>
        /// The code is shared with ShellWindow.GameCode, so the catalog entry and the module report
        /// the same value.
        /// </summary>
        public override string Code { get { return ShellWindow.GameCode; } }
        public override string Title { get { return "Minecraft"; } }
        public override string Tagline { get { return "Выживание · Моды"; } }
        public override string Description { get { return "Ванильное выживание, техно-магические сборки и мини-игры. Клиент, Java и моды лаунчер скачивает и обновляет сам."; } }
        public override string BackgroundFile { get { return "Background.jpg"; } }
        public override string SiteUrl { get { return HubConfig.SiteUrl + "/games/servers/minecraft/"; } }
        public override string ShopUrl { get { return HubConfig.SiteUrl + "/games/servers/minecraft/shop"; } }

        public override async Task<GameLoginResult> LoginAsync(string login, string password)
        {
            // Preparation runs before the first network call and does nothing after its first run.
            GameSetup.Prepare();
            try
            {
                var backend = BackendFactory.Current;
                // Only the live API backend holds a session token. Other backends store none.
                var api = backend as ApiBackend;
                // A null login is sent as an empty string, and surrounding whitespace is trimmed.
                // The password is passed unchanged.
                var authResult = await backend.AuthenticateAsync((login ?? "").Trim(), password, CancellationToken.None);
                if (!authResult.Success)
                    return GameLoginResult.Rejected(authResult.ErrorMessage);

                var user = authResult.User;
                // A successful authentication is still refused when the account is not activated.
                if (!user.IsActivated)
                    return GameLoginResult.Rejected(
                        "Аккаунт Майнкрафта не активирован. Активируйте его в личном кабинете на сайте.");

                // Numbers are written with the invariant culture so that GameSetup.ReadInt, which
                // parses with the same culture, reads them back. Token is null for any backend
                // other than ApiBackend.
                return GameLoginResult.Ok(new GameSession
                {
                    Code = Code,
                    Username = user.Username,
                    Token = api?.SessionToken,
                    Extra =
                    {
                        { "uuid", user.Uuid ?? "" },
                        { "accessToken", user.AccessToken ?? "" },
                        { "width", user.Width.ToString(CultureInfo.InvariantCulture) },
                        { "height", user.Height.ToString(CultureInfo.InvariantCulture) },
                        { "memory", user.Memory.ToString(CultureInfo.InvariantCulture) }
                    }
                });
            }
            catch (BackendUnavailableException ex)
            {
                // An unreachable backend gets its own message, and every other exception falls to
                // the generic handler below. Both return Unavailable rather than Rejected.
                Logger.Error("Сервер авторизации Майнкрафта недоступен", ex);
                return GameLoginResult.Unavailable("Сервер Майнкрафта не отвечает. Проверьте интернет и попробуйте ещё раз.");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка авторизации Майнкрафта", ex);
                return GameLoginResult.Unavailable("Не удалось выполнить вход в Майнкрафт. Попробуйте позже.");
            }
        }

        public override IGameModule CreateModule(IHubHost hub, GameSession session)
        {
            return new ShellWindow(hub, session);
        }

        public override void Logout(GameSession session)
        {
            // Only the API backend's token is cleared; other backends are left as they are.
            AuthService.Logout();
            var api = BackendFactory.Current as ApiBackend;
            if (api != null)
                api.RestoreSession(null);
        }
    }
}
