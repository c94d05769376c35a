/*
 * Runs the launcher window. It restores or creates the account session, signs the account into
 * each game the site allows, and switches between sign-in, home, news, help, shop, settings and
 * game screens. OnLoaded or LoginAsync sets _session, rebuilds the visible game list and starts
 * EnterAllAsync in the background. Game modules are created lazily per game code and report back
 * through the IHubHost members. A timer and window activation re-poll the site for games, art and
 * account data. Async methods capture _session before each await and drop the result if it
 * changed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuaraTia.Hub;
using QuaraTia.Hub.Controls;
using QuaraTia.Hub.Pages;

namespace QuaraTia
{
    public partial class MainWindow : Window, IHubHost
    {
        /// <summary>
        /// The current screen drives tab highlighting, footer visibility and the backdrop choice,
        /// and it sets where CloseSettings returns.
        /// </summary>
        private enum Screen { Auth, Home, News, Help, Shop, Settings, Game }

        /// <summary>
        /// Minimum time the splash stays up; if the startup checks took 600 ms, OnLoaded waits
        /// another 1500 ms.
        /// </summary>
        private const int SplashMinimumMs = 2100;
        /// <summary>
        /// Used only by EnterOneAsync when a password login got neither a session nor an error text
        /// from the game.
        /// </summary>
        private const string GameUnavailableAtLogin = "При входе сервер этой игры не ответил. " +
            "Подтвердите вход паролем — остальные игры это не затронет.";

        private readonly HubApi _api = new HubApi(HubConfig.ApiUrl);
        /// <summary>
        /// Every game the launcher knows. FindInCatalog searches it by code, and the visible list
        /// is filtered from it.
        /// </summary>
        private readonly List<GameDescriptor> _catalog = GameCatalog.All();
        /// <summary>
        /// Live game modules keyed by game code, added by GetModule and removed by CloseModule. A
        /// module's Root sits either on the game page or in the settings host.
        /// </summary>
        private readonly Dictionary<string, IGameModule> _modules = new Dictionary<string, IGameModule>();
        /// <summary>
        /// Last sign-in error per game code, shown by GameGate. A successful entry removes it, and
        /// login or sign-out clears the whole map.
        /// </summary>
        private readonly Dictionary<string, string> _gameErrors = new Dictionary<string, string>();
        /// <summary>
        /// The one container for the game screen. Navigate shows it through GameLayer instead of
        /// putting it into HostA or HostB.
        /// </summary>
        private readonly ContentControl _gamePage = new ContentControl { Focusable = false };
        /// <summary>
        /// Periodic site poll. It starts only at the end of OnLoaded and stops in OnClosing.
        /// </summary>
        private readonly DispatcherTimer _gamesTimer;
        /// <summary>
        /// Games the session allows, in the order the session lists them. It is reassigned rather
        /// than edited, and it is empty while signed out.
        /// </summary>
        private List<GameDescriptor> _visible = new List<GameDescriptor>();
        /// <summary>
        /// Null means signed out. SignOut nulls it first, so pending async work that compares it
        /// after an await discards its result.
        /// </summary>
        private HubSession _session;
        /// <summary>
        /// Whichever of HostA or HostB shows the current page. Navigate alternates between the two
        /// so one can fade in while the other fades out.
        /// </summary>
        private ContentControl _activeHost;
        private Screen _screen = Screen.Auth;
        /// <summary>
        /// Screen that was current when settings opened. Reopening settings from within settings
        /// does not overwrite it.
        /// </summary>
        private Screen _beforeSettings = Screen.Home;
        private GameDescriptor _openGame;
        /// <summary>
        /// Time of the last site check. MinValue lets the first poll through, and LoginAsync and
        /// OnLoaded set it so the first timer tick does not ask the site again.
        /// </summary>
        private DateTime _gamesCheckedAt = DateTime.MinValue;
        /// <summary>
        /// Keeps a timer tick and a window activation from polling the site at the same time.
        /// </summary>
        private bool _refreshingGames;
        private bool _started;
        /// <summary>
        /// Time of each game's last successful entry. GameSessionRejected reads it to avoid
        /// re-entering a game it entered less than 60 s ago.
        /// </summary>
        private readonly Dictionary<string, DateTime> _enteredAt = new Dictionary<string, DateTime>();
        /// <summary>
        /// Pages are created on first use and reused. SignOut drops them so the next account gets
        /// new ones.
        /// </summary>
        private HomePage _home;
        private NewsPage _news;
        private HelpPage _help;
        private ShopPage _shop;
        private SettingsPage _settings;
        /// <summary>
        /// Intended state of the game layer, kept apart from its animated opacity so a late
        /// fade-out can tell whether the layer was shown again.
        /// </summary>
        private bool _gameLayerShown;
        private ImageSource _avatar;
        /// <summary>
        /// URL that _avatar was loaded from. LoadAvatarAsync compares it to ignore a load that
        /// finishes after the URL changed.
        /// </summary>
        private string _avatarUrl;

        public MainWindow()
        {
            InitializeComponent();
            // HostA starts as the active host, so the first Navigate fills HostB and clears HostA.
            _activeHost = HostA;
            GameLayer.Content = _gamePage;

            var area = SystemParameters.WorkArea;
            // If the work area is smaller than the designed size in either dimension, the window
            // falls back to a fixed 1180×720.
            if (area.Width < Width || area.Height < Height)
            {
                // Маленький экран — окно уже, чем весь лаунчер
                Width = 1180;
                Height = 720;
            }

            CompanyText.Text = "ООО «Нордвей»  |  LLC Nordway";
            RequisitesText.Text = "ИНН 0000000000  |  ОГРН 0000000000000";
            CopyrightText.Text = "© 2026 Нордвей Решения. Все права защищены.";
            Backdrop.Scrim = (Brush)FindResource("BackdropScrimBrush");
            // The launcher's own art shows at once, without a transition, before any session is
            // known.
            Backdrop.Show(GameArt.HubKey, GameArt.HubBackground(), false);

            _gamesTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(HubConfig.GamesRefreshSeconds) };
            // Every tick calls RefreshGamesAsync, which decides for itself whether to ask the
            // site.
            _gamesTimer.Tick += (s, e) => RefreshGamesAsync();

            // Картинки с сайта приходят позже, чем собирается экран: перелистываем
            // карточки первого показа, как только фоны и плитки подъехали
            RemoteArt.Changed += () =>
            {
                // Setting the same list again makes the page rebuild its tiles with the art that
                // has now arrived.
                if (_home != null) _home.SetGames(_visible);
                if (_shop != null) _shop.SetGames(_visible);
            };

            // All startup work waits for Loaded, and closing shuts the modules down.
            Loaded += OnLoaded;
            Activated += OnWindowActivated;
            Closing += OnClosing;
        }

        /// <summary>
        /// Null while signed out; ApplyUser then shows an empty name and no initial.
        /// </summary>
        public string UserName => _session?.Username;

        // Общее с игровыми модулями
        internal HubApi Api => _api;
        internal string HubToken => _session?.HubToken;
        internal IList<GameDescriptor> VisibleGames => _visible;
        /// <summary>
        /// True only while signed in with a stored game session for that code. OpenGame and
        /// ShowSettings use it to choose between the module and a GameGate.
        /// </summary>
        internal bool HasSession(string code) => _session != null && _session.Games.ContainsKey(code);

        Window IHubHost.Window => this;
        FrameworkElement IHubHost.BackdropLayer => RootLayer;

        /// <summary>
        /// A module hands back a renewed game session. The method only replaces an existing entry
        /// and never adds one, so it ignores calls while signed out or for a code that has no
        /// session. It then saves the whole account session.
        /// </summary>
        void IHubHost.SaveGameSession(GameSession session)
        {
            if (_session == null || session == null || !_session.Games.ContainsKey(session.Code))
                return;
            _session.Games[session.Code] = session;
            HubSessionStore.Save(_session);
        }

        /// <summary>
        /// A module reports that its saved game login was refused. The call may arrive on another
        /// thread, so it re-posts itself to the UI dispatcher. It then removes the game session,
        /// records an error, saves, closes the module and refreshes locks before deciding how to
        /// sign in again.
        /// </summary>
        void IHubHost.GameSessionRejected(string code, string message)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => ((IHubHost)this).GameSessionRejected(code, message)));
                return;
            }
            if (_session == null) return;
            _session.Games.Remove(code);
            // An empty or blank message is replaced by a default that asks the user to confirm the
            // sign-in.
            _gameErrors[code] = string.IsNullOrWhiteSpace(message)
                ? "Сохранённый вход в игру больше не действует. Подтвердите вход." : message;
            HubSessionStore.Save(_session);
            // CloseModule detaches the module's Root, so the game page or settings host stops
            // showing the module whose login was refused.
            CloseModule(code);
            if (_home != null) _home.RefreshLocks();
            if (_settings != null) _settings.Rebuild();

            var game = FindVisible(code);
            // A game the site no longer lists gets neither a re-entry nor a gate.
            if (game == null) return;

            // Вошли только что — повторный вход подряд не затеваем
            bool justEntered = _enteredAt.TryGetValue(code, out var when)
                && (DateTime.UtcNow - when).TotalSeconds < 60;
            // Настройки у этой игры уже открыты — новый вход их не сорвёт
            bool openSettings = _screen == Screen.Settings && _settings.Section == code;
            // A silent re-entry runs only when it is possible, the last entry was at least 60 s
            // ago and the game's settings are not open. For example, a game entered 20 s ago gets
            // a gate instead of a retry loop.
            if (CanEnterSilently(game) && !justEntered && !openSettings)
            {
                // With the game on screen, OpenGame takes its silent-entry branch and shows
                // progress. Otherwise EnterAllAsync retries every visible game that has no
                // session, without a password.
                if (_screen == Screen.Game && _openGame == game) OpenGame(game);
                else EnterAllAsync(_session, null);
                return;
            }

            // The gate replaces only what is on screen for this game. Elsewhere the error waits in
            // _gameErrors for the next OpenGame or ShowSettings.
            if (_screen == Screen.Game && _openGame == game)
                _gamePage.Content = new GameGate(this, game, _gameErrors[code], false);
            else if (_screen == Screen.Settings && _settings.Section == code)
                _settings.Host.Content = new GameGate(this, game, _gameErrors[code], true);
        }

        #region Запуск и вход

        /// <summary>
        /// Validates the saved session under the splash, picks the first screen, keeps the splash
        /// up for at least SplashMinimumMs, then starts polling and offers updates.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            var startedAt = DateTime.UtcNow;
            var saved = HubSessionStore.Load();
            string authError = null;

            if (saved != null)
            {
                Splash.SetStatus("Проверяем вход…");
                bool hadHubToken = !string.IsNullOrEmpty(saved.HubToken);
                // Старые сохранения (без входа в сам лаунчер) проверяем пустым токеном
                var answer = await _api.SessionAsync(hadHubToken ? saved.HubToken : new string('0', 64));
                // Only a Rejected answer discards the save. Any other failed answer keeps it, so
                // the launcher still opens home with the stored game sessions.
                if (answer.Status == HubStatus.Rejected)
                {
                    // For a save without a hub token, the rejection shows a fixed request to sign
                    // in again instead of the site's text.
                    authError = hadHubToken ? answer.Error
                        : "Лаунчер обновил способ входа. Войдите в аккаунт ещё раз.";
                    // The stored game sessions are logged out remotely before the local save is
                    // cleared.
                    LogoutEverywhere(saved);
                    HubSessionStore.Clear();
                    saved = null;
                }
                else if (answer.Ok && hadHubToken)
                {
                    // A confirmed session refreshes name, avatar, language and game list, and the
                    // save is updated at once.
                    ApplySiteAnswer(saved, answer);
                    HubSessionStore.Save(saved);
                    _gamesCheckedAt = DateTime.UtcNow;
                }
            }

            Splash.SetStatus(saved != null ? "Загружаем игры…" : "Готовим вход…");
            if (saved != null)
            {
                _session = saved;
                // The visible list must be built before GetHome, because the new page takes it in
                // SetGames.
                ApplyVisibleGames();
                ApplyUser();
                Navigate(Screen.Home, GetHome(), animate: false);
                // No password is known here, so only the silent path of EnterOneAsync can succeed.
                EnterAllAsync(saved, null);
            }
            else
            {
                ApplyUser();
                // authError is null unless the saved session was rejected just above.
                Navigate(Screen.Auth, new AuthPage(this, null, authError), animate: false);
            }
            // Elapsed time is subtracted from the minimum, so a slow check adds no extra wait.
            var wait = SplashMinimumMs - (int)(DateTime.UtcNow - startedAt).TotalMilliseconds;
            if (wait > 0) await Task.Delay(wait);
            Splash.SetStatus("Готово");

            _started = true;
            _gamesTimer.Start();
            // The entrance animation plays only when home is the first screen. The sign-in page
            // has none.
            if (_screen == Screen.Home) _home.PlayEntrance();
            await Splash.HideAsync();
            // Not awaited; the update check runs after the splash is gone.
            CheckUpdateAsync();
        }

        /// <summary>
        /// Tidies the install, then checks for an update, asks the user, downloads and installs.
        /// Each failure stops the flow with an error dialog.
        /// </summary>
        private async void CheckUpdateAsync()
        {
            // Старые файлы после обновления и запись в «Установке и удалении»
            Updater.CleanupOld();
            Updater.RefreshInstallRecord();

            var info = await Updater.CheckAsync();
            if (info == null) return;

            // Вход и обзор уже могут висеть окном ошибки — не перебиваем его
            while (DialogLayer.IsOpen) await Task.Delay(1000);

            // Non-empty notes go above the fixed text, separated by a blank line. ToString(3)
            // prints three version parts, such as 2.1.0.
            string notes = info.Notes.Length > 0 ? info.Notes + "\n\n" : "";
            if (!await ShowMessageAsync("Доступно обновление " + info.Version.ToString(3), notes +
                    "Лаунчер скачает новую версию и перезапустится. Вход и настройки сохранятся.",
                DialogKind.Info, "Обновить", "Позже"))
                return;

            // The check runs after the user agreed, because a module may have started a download
            // or launch while the dialog was open.
            if (AnyModuleBusy())
            {
                ShowError("Сейчас обновить нельзя", "Идёт обновление или запуск игры. " +
                    "Обновление предложим при следующем запуске лаунчера.");
                return;
            }

            // Not awaited, so the download starts while this notice is still shown.
            DialogLayer.ShowMessageAsync("Скачиваем обновление…", "Это займёт несколько секунд. " +
                "Лаунчер перезапустится сам.", DialogKind.Info, "Скрыть", null);
            var package = await Updater.DownloadAsync(info);
            if (package == null)
            {
                ShowError("Не удалось скачать обновление", "Файл не скачался или не прошёл проверку. " +
                    "Попробуйте позже или скачайте лаунчер на сайте: " + HubConfig.DownloadUrl);
                return;
            }
            // A successful Install closes this window. Otherwise the user is sent to the download
            // page.
            if (Updater.Install(package))
                Close();
            else
                ShowError("Не удалось установить обновление", "Нет прав на запись в папку лаунчера. " +
                    "Перенесите его в обычную папку или скачайте новую версию на сайте: " + HubConfig.DownloadUrl);
        }

        /// <summary>
        /// Returns null on success or an error text for the sign-in page. It tries the launcher
        /// login first and falls back to signing into games one by one.
        /// </summary>
        internal async Task<string> LoginAsync(string login, string password, Action<string> progress)
        {
            // Сначала спрашиваем ВХОД В САМ ЛАУНЧЕР (один ответ — и сайт, и игры),
            // без него — вход через игры по очереди: сперва GTA, потом Rust
            var session = new HubSession();
            var reply = await _api.LoginAsync(login, password);
            if (reply.Ok)
            {
                session.Username = reply.Username;
                session.HubToken = reply.SessionToken;
                ApplySiteAnswer(session, reply);
                _gamesCheckedAt = DateTime.UtcNow;
            }
            else if (reply.Status == HubStatus.Rejected)
            {
                // A definite refusal from the site ends the login. The game logins are not tried.
                return reply.Error;
            }
            else
            {
                // Нет входа в лаунчер — каждая игра подтверждает пароль по-своему
                string failure = reply.Status == HubStatus.Missing ? null : reply.Error;
                // Games are tried in this fixed order. The first Ok sets the account, and any
                // Rejected ends the login with its text. For example, if GTA is unavailable and
                // Rust accepts, the user signs in with only the Rust session, and GTA is entered
                // afterwards with the same password.
                foreach (string code in new[] { "gtav", "rust" })
                {
                    var game = FindInCatalog(code);
                    if (game == null) continue;
                    var result = await SafeLogin(game, login, password);
                    if (result.Status == GameLoginStatus.Rejected) return result.Error;
                    if (result.Status == GameLoginStatus.Ok)
                    {
                        session.Username = result.Session.Username;
                        session.Games[code] = result.Session;
                        break;
                    }
                    // Keeps the first error seen and ignores later ones.
                    failure = failure ?? result.Error;
                }
                if (session.Username == null)
                    return failure ?? "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз";
            }

            // Both successful paths meet here. Errors from the previous account are dropped before
            // the new session is saved and shown.
            _gameErrors.Clear();
            HubSessionStore.Save(session);
            _session = session;
            ApplyVisibleGames();
            ApplyUser();
            Navigate(Screen.Home, GetHome(), animate: true);
            _home.PlayEntrance();

            // Игры входят, пока зритель разбирается в плитках
            EnterAllAsync(session, password);
            return null;
        }

        // Вход без пароля — только если лаунчер знает свою сессию на сайте, а запуск входит сам
        // или умеет то же через сайт
        private bool CanEnterSilently(GameDescriptor game) =>
            _session != null && !string.IsNullOrEmpty(_session.HubToken)
            && (game.EntersByItself || _api.EnterSupported);

        // Входит во все доступные игры. Не ждётся: пока одна входит, зритель уже
        // выбирает следующую. Пароль — только если он только что был введён у нас
        private async void EnterAllAsync(HubSession session, string password)
        {
            var tasks = new List<Task>();
            foreach (var game in new List<GameDescriptor>(_visible))
                if (!session.Games.ContainsKey(game.Code))
                    tasks.Add(EnterOneAsync(session, game, password));
            await Task.WhenAll(tasks);
        }

        /// <summary>
        /// Tries the silent entry, then the password login, and treats no attempt as unavailable.
        /// It writes to shared state only if the session is still the current one.
        /// </summary>
        private async Task<GameLoginResult> EnterOneAsync(HubSession session, GameDescriptor game, string password)
        {
            GameLoginResult result = null;
            // Пароль не подошёл — второй запрос к сайту с тем же паролем ничего не изменит
            bool rejected = false;

            if (CanEnterSilently(game))
                // У игры без своего входа тот же вход достаётся у сайта напрямую
                result = game.EntersByItself
                    ? await SafeEnter(game, session.HubToken)
                    : await _api.EnterAsync(session.HubToken, game.Code);
            // A refusal of the silent entry blocks the password retry.
            rejected = result?.Status == GameLoginStatus.Rejected;

            // For example, if the silent entry is unavailable and a password is known, it falls
            // back to the game's own login.
            if (result == null || result.Status != GameLoginStatus.Ok)
                if (!rejected && password != null)
                    result = await SafeLogin(game, session.Username, password);

            // Null only when neither attempt could run: no silent entry and no password.
            if (result == null)
                result = GameLoginResult.Unavailable(null);

            // The account changed during the awaits, so the caller gets the result but session and
            // errors stay untouched.
            if (_session != session)
                return result;

            if (result.Status == GameLoginStatus.Ok)
            {
                session.Games[game.Code] = result.Session;
                _gameErrors.Remove(game.Code);
                // The time is recorded for the 60-second check in GameSessionRejected.
                _enteredAt[game.Code] = DateTime.UtcNow;
                HubSessionStore.Save(session);
            }
            else if (!string.IsNullOrWhiteSpace(result.Error))
            {
                // A result with no text and no password changes nothing, so an earlier error for
                // the game stays.
                _gameErrors[game.Code] = result.Error;
            }
            else if (password != null)
            {
                // Сервер игры не ответил ни на одну из попыток.
                // С паролем логина — честно сообщим, чтобы не казалось, что окно зависло
                _gameErrors[game.Code] = GameUnavailableAtLogin;
            }
            // Locks and settings are refreshed on every outcome that reaches here, not only on
            // success.
            if (_home != null) _home.RefreshLocks();
            if (_settings != null) _settings.Rebuild();
            return result;
        }

        /// <summary>
        /// Continues OpenGame's silent branch. It acts only if the same account is still signed in
        /// and the same game is still on the game screen.
        /// </summary>
        private async void EnterThenOpen(GameDescriptor game)
        {
            var session = _session;
            var result = await EnterOneAsync(session, game, null);
            if (_session != session || _screen != Screen.Game || _openGame != game)
                return;
            if (result.Status == GameLoginStatus.Ok)
                OpenGame(game);
            else
                _gamePage.Content = new GameGate(this, game,
                    _gameErrors.TryGetValue(game.Code, out var message) ? message : null, false);
        }

        /// <summary>
        /// Signs one game in with the current account name and the given password. If the account
        /// is gone or changed, it returns a Rejected result instead. Unlike EnterOneAsync, it does
        /// not record an entry time.
        /// </summary>
        internal async Task<GameLoginResult> LoginToGameAsync(GameDescriptor game, string password)
        {
            var session = _session;
            if (session == null)
                return GameLoginResult.Rejected("Войдите в аккаунт заново.");
            var result = await SafeLogin(game, session.Username, password);
            // За время входа могли выйти из аккаунта или войти в другой
            if (_session != session)
                return GameLoginResult.Rejected("Войдите в аккаунт заново.");
            if (result.Status == GameLoginStatus.Ok)
            {
                session.Games[game.Code] = result.Session;
                _gameErrors.Remove(game.Code);
                HubSessionStore.Save(session);
                if (_home != null) _home.RefreshLocks();
                if (_settings != null) _settings.Rebuild();
            }
            return result;
        }

        // Если сервер игры бросит исключением, это не должно уронить лаунчер — считаем игру недоступной
        private static async Task<GameLoginResult> SafeEnter(GameDescriptor game, string launcherToken)
        {
            try { return await game.EnterAsync(launcherToken); }
            catch (Exception) { return GameLoginResult.Unavailable(null); }
        }

        /// <summary>
        /// Any exception becomes an Unavailable result with a text. EnterOneAsync therefore stores
        /// that text as the game's error.
        /// </summary>
        private static async Task<GameLoginResult> SafeLogin(GameDescriptor game, string login, string password)
        {
            try
            {
                return await game.LoginAsync(login, password);
            }
            catch (Exception)
            {
                return GameLoginResult.Unavailable("Не удалось войти в игру. Попробуйте позже.");
            }
        }
        #endregion

        #region Выход и обновление списка игр

        // Выход забывает вход во всех играх, даже открытых сейчас
        internal async void RequestLogout()
        {
            if (_session == null || DialogLayer.IsOpen) return;
            if (AnyModuleBusy())
            {
                ShowError("Сейчас выйти нельзя", "Идёт обновление или запуск игры. " +
                    "Дождитесь окончания и повторите.");
                return;
            }
            if (await ShowMessageAsync("Выйти из аккаунта?",
                    "Лаунчер забудет сохранённый вход во все игры. Чтобы играть, нужно будет снова ввести ник и пароль.",
                    DialogKind.Info, "Выйти", "Отмена"))
                SignOut(null);
        }

        /// <summary>
        /// A null error means the user chose to sign out, so remote logouts run. A non-null error
        /// means the site refused the session, and it is shown on the sign-in page prefilled with
        /// the old name.
        /// </summary>
        private void SignOut(string error)
        {
            if (_session == null) return;
            var session = _session;
            // _session is cleared before anything else, so async work still running sees the
            // change after its await and stops.
            _session = null;
            HubSessionStore.Clear();
            if (error == null) LogoutEverywhere(session);
            // The keys are copied because CloseModule removes entries from the dictionary during
            // the loop.
            foreach (string code in new List<string>(_modules.Keys)) CloseModule(code);
            _gameErrors.Clear();
            _openGame = null;
            _gamePage.Content = null;
            _home = null;
            _news = null;
            _shop = null;
            _settings = null;
            _visible = new List<GameDescriptor>();
            // Removes the site's art so no images from the signed-out account remain.
            RemoteArt.Apply(null, null);
            ApplyUser();
            Navigate(Screen.Auth, new AuthPage(this, session.Username, error), animate: true);
        }

        // Выходим из каждой игры и из самого лаунчера на сайте
        private void LogoutEverywhere(HubSession session)
        {
            // Each game logout is guarded on its own, so one failure does not skip the rest. Codes
            // missing from the catalog are skipped through the null check.
            foreach (var gameSession in session.Games.Values)
            {
                var game = FindInCatalog(gameSession.Code);
                try { game?.Logout(gameSession); } catch (Exception) { }
            }
            _api.Logout(session.HubToken);
        }

        // Сайт — главный источник: кто придёт с новым списком, тот и верный.
        // Старый сервер его не шлёт — тогда покажем все известные игры
        private static void ApplySiteAnswer(HubSession session, HubReply reply)
        {
            if (!string.IsNullOrWhiteSpace(reply.Username))
                session.Username = reply.Username;
            session.AvatarUrl = reply.AvatarUrl;
            // Привязанный к аккаунту язык — сразу, ещё до входа на экран
            if (!string.IsNullOrEmpty(reply.Lang))
            {
                session.Lang = reply.Lang;
                HubLanguage.Current = reply.Lang;
            }
            // Without a list, the previous visible games and art URLs stay as they are.
            if (reply.Games == null) return;
            // With a list, codes and art URLs are replaced entirely, so entries the site dropped
            // disappear.
            session.VisibleGames = new List<string>();
            session.CardUrls.Clear();
            session.BackgroundUrls.Clear();
            foreach (var game in reply.Games)
            {
                session.VisibleGames.Add(game.Code);
                if (game.CardUrl != null) session.CardUrls[game.Code] = game.CardUrl;
                if (game.BackgroundUrl != null) session.BackgroundUrls[game.Code] = game.BackgroundUrl;
            }
        }

        // Неизвестный или повторный код игры пропускаем
        private List<GameDescriptor> FilterVisible(HubSession session)
        {
            // With no list from the site, every catalog game is visible, and a copy is returned so
            // the catalog itself is never changed.
            if (session.VisibleGames == null) return new List<GameDescriptor>(_catalog);
            var result = new List<GameDescriptor>();
            foreach (var code in session.VisibleGames)
            {
                var game = FindInCatalog(code);
                // For example, the codes rust, x, rust give just Rust when x is not in the
                // catalog.
                if (game != null && !result.Contains(game)) result.Add(game);
            }
            return result;
        }

        /// <summary>
        /// Requires a current session. It pushes art URLs, rebuilds the visible list and closes
        /// modules of games that are no longer listed.
        /// </summary>
        private void ApplyVisibleGames()
        {
            RemoteArt.Apply(_session.CardUrls, _session.BackgroundUrls);
            _visible = FilterVisible(_session);
            foreach (string code in new List<string>(_modules.Keys))
                if (FindVisible(code) == null) CloseModule(code);
            if (_home != null) _home.SetGames(_visible);
            if (_shop != null) _shop.SetGames(_visible);
            if (_settings != null) _settings.SetGames(_visible);
            // A game the site withdrew loses its page, and the game screen falls back to home.
            if (_openGame != null && FindVisible(_openGame.Code) == null)
            {
                // Игру убрали с сайта — закрываем её страницу
                _openGame = null;
                _gamePage.Content = null;
                if (_screen == Screen.Game) ShowHome();
            }
            // Раздел настроек убранной игры сбрасываем на общий
            if (_screen == Screen.Settings && _settings != null
                && _settings.Section.Length > 0 && FindVisible(_settings.Section) == null)
                ShowSettings(null);
        }

        /// <summary>
        /// Polls the site for account and game changes. It skips before startup, while signed out,
        /// during another poll and for sessions without a hub token.
        /// </summary>
        private async void RefreshGamesAsync()
        {
            if (!_started || _session == null || _refreshingGames || string.IsNullOrEmpty(_session.HubToken))
                return;
            // For example, returning to the window 30 s after a check does not ask the site.
            if ((DateTime.UtcNow - _gamesCheckedAt).TotalSeconds < 59)
                return; // вернулись в окно сразу после проверки — сайт не спрашиваем
            _refreshingGames = true;
            // The time is set before the await, so the 59-second guard holds even while this
            // request is pending.
            _gamesCheckedAt = DateTime.UtcNow;
            var session = _session;
            var answer = await _api.SessionAsync(session.HubToken);
            _refreshingGames = false;
            if (_session != session) return; // вышли или открылся другой аккаунт — ответ чужой

            if (answer.Status == HubStatus.Rejected)
            {
                // While a module is busy, the sign-out is put off. A later poll at least 59 s on
                // will ask again.
                if (!AnyModuleBusy()) SignOut(answer.Error);
                return;
            }
            // A failed answer or one without a list keeps everything as it is.
            if (!answer.Ok || answer.Games == null) return;

            var codes = new List<string>();
            foreach (var game in answer.Games) codes.Add(game.Code);
            // Order counts as well as length: a, b versus b, a is a change.
            bool changed = session.VisibleGames == null || session.VisibleGames.Count != codes.Count;
            for (int i = 0; !changed && i < codes.Count; i++) changed = codes[i] != session.VisibleGames[i];

            // Логин на сайте мог смениться у открытого аккаунта — в шапке должен быть свежий
            bool acctChanged = (!string.IsNullOrWhiteSpace(answer.Username) && answer.Username != session.Username)
                || answer.AvatarUrl != session.AvatarUrl;

            bool artChanged = false;
            foreach (var g in answer.Games)
            {
                session.CardUrls.TryGetValue(g.Code, out var card);
                session.BackgroundUrls.TryGetValue(g.Code, out var back);
                // Any game whose card or background URL differs from the stored one counts as
                // changed art.
                artChanged |= card != g.CardUrl || back != g.BackgroundUrl;
            }
            if (!changed && !acctChanged && !artChanged) return;

            ApplySiteAnswer(session, answer);
            HubSessionStore.Save(session);
            // ApplyVisibleGames already pushes the art, so art alone is applied only when the list
            // is unchanged.
            if (changed) ApplyVisibleGames();
            else if (artChanged) RemoteArt.Apply(session.CardUrls, session.BackgroundUrls);
            if (acctChanged) ApplyUser();
        }
        #endregion

        #region Игровые модули

        /// <summary>
        /// Linear search by code; null means the launcher does not know the code.
        /// </summary>
        private GameDescriptor FindInCatalog(string code)
        {
            foreach (var game in _catalog)
                if (game.Code == code) return game;
            return null;
        }

        /// <summary>
        /// Null means the game is unknown or hidden for this account.
        /// </summary>
        private GameDescriptor FindVisible(string code)
        {
            foreach (var game in _visible)
                if (game.Code == code) return game;
            return null;
        }

        /// <summary>
        /// One module per code, created on first need with the stored game session and reused by
        /// the game page and settings. Callers check HasSession first, because the indexer throws
        /// KeyNotFoundException without an entry.
        /// </summary>
        private IGameModule GetModule(GameDescriptor game)
        {
            if (!_modules.TryGetValue(game.Code, out var module))
            {
                module = game.CreateModule(this, _session.Games[game.Code]);
                _modules[game.Code] = module;
            }
            return module;
        }

        private void CloseModule(string code)
        {
            // The entry is removed before Shutdown, so nothing finds a module that is shutting
            // down. Exceptions from Shutdown are ignored.
            if (!_modules.TryGetValue(code, out var module)) return;
            _modules.Remove(code);
            Detach(module.Root);
            try { module.Shutdown(); } catch (Exception) { }
        }

        private bool AnyModuleBusy()
        {
            foreach (var module in _modules.Values)
                if (module.IsBusy) return true;
            return false;
        }

        // Элемент может стоять только в одном месте дерева — снимаем его с прежнего хоста
        private static void Detach(FrameworkElement root)
        {
            // Only a ContentControl parent is cleared. Under any other parent the element stays
            // where it is.
            if (root.Parent is ContentControl host) host.Content = null;
        }

        #endregion

        #region Навигация

        /// <summary>
        /// Shows a game in one of three ways: its module when a session exists, a progress text
        /// with a background entry when a silent entry is possible, or a GameGate otherwise.
        /// </summary>
        internal void OpenGame(GameDescriptor game)
        {
            if (_session == null || game == null || FindVisible(game.Code) == null) return;
            // Пока игра на экране занята, другую не открываем
            var busy = BusyGameOnScreen(except: game);
            if (busy != null)
            {
                ShowError("Сначала дождитесь «" + busy.Title + "»", "В игре «" + busy.Title + "» идёт " +
                    "скачивание или запуск. Другую игру можно открыть, когда он закончится. " +
                    "Новости, магазин и помощь открывать можно — скачивание при этом продолжается.");
                return;
            }
            _openGame = game;
            if (HasSession(game.Code))
            {
                var module = GetModule(game);
                // The Root may still sit in the settings host, so it is moved only when the game
                // page does not already hold it.
                if (!ReferenceEquals(_gamePage.Content, module.Root))
                {
                    Detach(module.Root);
                    _gamePage.Content = module.Root;
                }
                module.ShowMain();
            }
            else if (CanEnterSilently(game))
            {
                _gamePage.Content = new TextBlock
                {
                    Style = (Style)FindResource("SecondaryText"),
                    Text = "Входим в " + game.Title + "…",
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center
                };
                // Navigate runs first, so _screen is already Game when EnterThenOpen checks it.
                Navigate(Screen.Game, _gamePage, animate: true);
                EnterThenOpen(game);
                return;
            }
            else
            {
                _gamePage.Content = new GameGate(this, game,
                    _gameErrors.TryGetValue(game.Code, out var error) ? error : null, false);
            }
            Navigate(Screen.Game, _gamePage, animate: true);
        }

        public void ShowHome()
        {
            if (_session == null) return;
            Navigate(Screen.Home, GetHome(), animate: true);
        }

        public void CloseSettings()
        {
            // Returning to a game needs it to be still visible. Every other case, including an
            // unknown screen, falls back to home.
            if (_session == null) return;
            // «Назад» возвращает туда, где зритель шёл: в игру, обзор или на одну из вкладок
            if (_beforeSettings == Screen.Game && _openGame != null && FindVisible(_openGame.Code) != null)
                OpenGame(_openGame);
            else if (_beforeSettings == Screen.News) ShowNews();
            else if (_beforeSettings == Screen.Help) ShowHelp();
            else if (_beforeSettings == Screen.Shop) ShowShop();
            else ShowHome();
        }

        /// <summary>
        /// Opens the settings page, with a game section selected when section names a visible game.
        /// A game with a session shows its module's settings, and one without shows a gate.
        /// </summary>
        internal void ShowSettings(string section)
        {
            if (_session == null) return;
            if (_settings == null)
            {
                _settings = new SettingsPage(this);
                _settings.SetGames(_visible);
            }
            // Settings opened from within settings keep the original return screen.
            if (_screen != Screen.Settings) _beforeSettings = _screen;
            var game = string.IsNullOrEmpty(section) ? null : FindVisible(section);
            if (game != null && HasSession(game.Code))
            {
                var module = GetModule(game);
                bool shown = _settings.Host.Content == module.Root;
                // Занятую игру настройки не забирают у её страницы
                if (!shown && module.IsBusy)
                {
                    ShowError("Игра занята", "В игре «" + game.Title + "» идёт обновление или запуск. " +
                        "Настройки откроются, когда он закончится.");
                    game = null;
                }
                else
                {
                    _settings.Select(game.Code);
                    if (!shown)
                    {
                        Detach(module.Root);
                        _settings.Host.Content = module.Root;
                    }
                    module.ShowSettings();
                }
            }
            else if (game != null)
            {
                _settings.Select(game.Code);
                _settings.Host.Content = new GameGate(this, game,
                    _gameErrors.TryGetValue(game.Code, out var error) ? error : null, true);
            }
            // The general section is selected when there is no game or the busy game was refused.
            if (game == null) _settings.Select("");
            Navigate(Screen.Settings, _settings, animate: true);
        }

        private void ShowNews()
        {
            if (_session == null) return;
            if (_news == null) _news = new NewsPage(this);
            Navigate(Screen.News, _news, animate: true);
            // OnShown runs on every visit, after the page is in place.
            _news.OnShown();
        }

        private void ShowHelp()
        {
            if (_session == null) return;
            if (_help == null) _help = new HelpPage(this);
            Navigate(Screen.Help, _help, animate: true);
        }

        private void ShowShop()
        {
            if (_session == null) return;
            if (_shop == null)
            {
                _shop = new ShopPage(this);
                _shop.SetGames(_visible);
            }
            Navigate(Screen.Shop, _shop, animate: true);
        }

        /// <summary>
        /// Creates the home page once per account, with the visible games set before it is shown.
        /// </summary>
        private HomePage GetHome()
        {
            if (_home == null)
            {
                _home = new HomePage(this);
                _home.SetGames(_visible);
            }
            return _home;
        }

        /// <summary>
        /// Sets the screen, header and backdrop, then fades the new page in on the idle host and
        /// the old one out. For the game screen the layer is shown and the host below gets no page,
        /// so the previous page fades away under it.
        /// </summary>
        private void Navigate(Screen screen, UIElement view, bool animate)
        {
            _screen = screen;
            UpdateChrome();
            UpdateBackdrop(animate);

            bool toGame = ReferenceEquals(view, _gamePage);
            ShowGameLayer(toGame, animate);
            if (toGame) view = null;
            // The page is already shown, for example home clicked while on home, so there is
            // nothing to swap.
            if (ReferenceEquals(_activeHost.Content, view)) return;

            var from = _activeHost;
            var to = ReferenceEquals(from, HostA) ? HostB : HostA;

            // Страницы одни на весь сеанс — освобождаем тот хост, где они сейчас стоят,
            // иначе Content второго хоста выдернул бы содержимое у первого
            if (view != null && !ReferenceEquals(to.Content, view) && view is FrameworkElement element)
                if (element.Parent is ContentControl current) current.Content = null;

            to.Content = view;
            to.Visibility = Visibility.Visible;
            to.IsHitTestVisible = true;
            from.IsHitTestVisible = false;
            _activeHost = to;

            if (!animate)
            {
                // Passing null ends any running opacity animation, so the values set next take
                // effect at once.
                to.BeginAnimation(OpacityProperty, null);
                to.Opacity = 1;
                from.BeginAnimation(OpacityProperty, null);
                from.Opacity = 0;
                from.Visibility = Visibility.Collapsed;
                from.Content = null; // Не держим невидимое дерево прежней страницы
                return;
            }

            var duration = (Duration)FindResource("DurationNormal");
            var ease = (IEasingFunction)FindResource("EaseInOut");
            to.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });
            var fade = new DoubleAnimation(0, duration) { EasingFunction = ease };
            fade.Completed += (s, e) =>
            {
                // A quick switch back may make this host active again before the fade ends, and
                // then it must stay visible.
                if (!ReferenceEquals(_activeHost, from)) // вернулись на этот хост — не трогаем
                {
                    from.Visibility = Visibility.Collapsed;
                    from.Content = null;
                }
            };
            from.BeginAnimation(OpacityProperty, fade);
        }

        // Игровая страница живёт в отдельном слое поверх остальных страниц
        private void ShowGameLayer(bool show, bool animate)
        {
            // An animated call in the current state does nothing. A non-animated call always
            // reapplies the state at once.
            if (show == _gameLayerShown && animate) return;
            _gameLayerShown = show;
            GameLayer.IsHitTestVisible = show;
            if (show) GameLayer.Visibility = Visibility.Visible;

            if (!animate)
            {
                GameLayer.BeginAnimation(OpacityProperty, null);
                GameLayer.Opacity = show ? 1 : 0;
                if (!show) GameLayer.Visibility = Visibility.Collapsed;
                return;
            }
            var animation = new DoubleAnimation(show ? 1 : 0,
                (Duration)FindResource("DurationNormal"))
            { EasingFunction = (IEasingFunction)FindResource("EaseInOut") };
            // After the fade, the layer collapses only if nothing showed it again meanwhile.
            if (!show) animation.Completed += (s, e) => { if (!_gameLayerShown) GameLayer.Visibility = Visibility.Collapsed; };
            GameLayer.BeginAnimation(OpacityProperty, animation);
        }

        /// <summary>
        /// Finds a busy module whose Root is on the game page, skipping the given game. It returns
        /// its catalog entry, or null.
        /// </summary>
        private GameDescriptor BusyGameOnScreen(GameDescriptor except)
        {
            foreach (var pair in _modules)
                if ((except == null || pair.Key != except.Code)
                    && ReferenceEquals(_gamePage.Content, pair.Value.Root) && pair.Value.IsBusy)
                    return FindInCatalog(pair.Key);
            return null;
        }
        #endregion

        #region Шапка и фон

        // Футер на странице игры и в настройках скрываем
        private void UpdateChrome()
        {
            // The tabs and account buttons appear only while signed in. The home tab stays checked
            // on the game screen too.
            var visibility = _session != null ? Visibility.Visible : Visibility.Collapsed;
            Tabs.Visibility = visibility;
            UserChip.Visibility = visibility;
            SettingsButton.Visibility = visibility;
            LogoutButton.Visibility = visibility;
            HomeTab.IsChecked = _screen == Screen.Home || _screen == Screen.Game;
            NewsTab.IsChecked = _screen == Screen.News;
            HelpTab.IsChecked = _screen == Screen.Help;
            ShopTab.IsChecked = _screen == Screen.Shop;
            bool inGame = _screen == Screen.Game && _openGame != null;
            GameChip.Visibility = inGame ? Visibility.Visible : Visibility.Collapsed;
            if (inGame) GameChip.Content = "Все игры  ·  " + _openGame.Title;
            Footer.Visibility = _screen == Screen.Game || _screen == Screen.Settings
                ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Updates the header name and initial from the session; for example, the name neo shows
        /// the initial N. It then refreshes settings and the avatar.
        /// </summary>
        private void ApplyUser()
        {
            string login = UserName ?? "";
            UserNameText.Text = login;
            UserInitial.Text = login.Length > 0 ? login.Substring(0, 1).ToUpperInvariant() : "";
            UpdateChrome();
            // Шапка настроек показывает имя — перерисовываем её
            if (_settings != null) _settings.Rebuild();
            LoadAvatarAsync();
        }

        internal ImageSource Avatar => _avatar;

        /// <summary>
        /// Reloads only when the session's avatar URL changed. The old picture is cleared first,
        /// and a finished load is kept only if the URL still matches. With an unchanged URL it just
        /// shows the current picture again.
        /// </summary>
        private async void LoadAvatarAsync()
        {
            string url = _session?.AvatarUrl;
            if (url != _avatarUrl)
            {
                _avatarUrl = url;
                _avatar = null;
                ShowAvatar();
                if (!string.IsNullOrEmpty(url))
                {
                    var picture = await AvatarLoader.LoadAsync(url);
                    if (url != _avatarUrl) return; // пока грузилась, вошли в другой аккаунт
                    _avatar = picture;
                }
            }
            ShowAvatar();
        }

        private void ShowAvatar()
        {
            // Fills the header circle with the picture, or hides it, and passes the picture to
            // settings.
            UserAvatar.Fill = _avatar == null ? null : new ImageBrush(_avatar)
            {
                Stretch = System.Windows.Media.Stretch.UniformToFill
            };
            UserAvatar.Visibility = _avatar != null ? Visibility.Visible : Visibility.Collapsed;
            if (_settings != null) _settings.ShowAvatar(_avatar);
        }

        /// <summary>
        /// The game screen and a game's settings section use that game's art without scanlines.
        /// Other screens use the launcher art, or on home the focused tile's blurred art.
        /// </summary>
        private void UpdateBackdrop(bool animate)
        {
            GameDescriptor game = null;
            if (_screen == Screen.Game) game = _openGame;
            else if (_screen == Screen.Settings && _settings != null && _settings.Section.Length > 0)
                game = FindVisible(_settings.Section);

            // Скан-линии только на общих экранах, у игр — свой фон без ряби
            Backdrop.ScanlineLevel = game != null ? 0 : 0.045;

            if (game != null)
            {
                Backdrop.Show("game:" + game.Code, GameArt.Background(game), animate);
                return;
            }
            // На обзоре фон следует за плиткой под курсором
            if (_screen == Screen.Home && _home != null && _home.FocusedGame != null)
                ShowHomeBackdrop(_home.FocusedGame);
            else
                Backdrop.Show(GameArt.HubKey, GameArt.HubBackground(), animate);
        }

        internal void ShowHomeBackdrop(GameDescriptor game)
        {
            // Ignored off the home screen. A null game returns to the launcher art.
            if (_screen != Screen.Home) return;
            if (game == null) Backdrop.Show(GameArt.HubKey, GameArt.HubBackground(), true);
            else Backdrop.Show("blur:" + game.Code, GameArt.Blur(game), true);
        }

        /// <summary>
        /// Callers treat a true result as the OK button being pressed.
        /// </summary>
        internal Task<bool> ShowMessageAsync(string title, string text,
            DialogKind kind = DialogKind.Info, string okText = "Понятно", string cancelText = null)
            => DialogLayer.ShowMessageAsync(title, text, kind, okText, cancelText);

        /// <summary>
        /// Not awaited; the error is shown and the caller continues.
        /// </summary>
        public void ShowError(string title, string text)
            => DialogLayer.ShowMessageAsync(title, text, DialogKind.Error, "Понятно", null);

        internal void OpenUrl(string url)
        {
            // Shell execute opens the address in the system's default handler. On failure the
            // address is shown so it can be copied.
            try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
            catch (Exception) { ShowError("Не удалось открыть ссылку", "Откройте адрес в браузере вручную: " + url); }
        }

        public void BringToFront()
        {
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Show();
            Activate();
            // Setting Topmost and clearing it at once lifts the window above others without
            // keeping it on top.
            Topmost = true;
            Topmost = false; // Поднимаем окно поверх остальных на миг — и всё
        }

        private void OnWindowActivated(object sender, EventArgs e)
        {
            // Модулю открытой игры сообщаем о возврате в лаунчер и заодно освежаем список игр
            if (!_started || _session == null) return;
            // Only the module of the game on screen is told, and only if that module exists.
            if (_screen == Screen.Game && _openGame != null
                && _modules.TryGetValue(_openGame.Code, out var module))
                module.OnHubActivated();
            // The site is asked only if the 59-second guard in RefreshGamesAsync allows it.
            RefreshGamesAsync();
        }
        #endregion

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The timer stops first so no poll starts while modules are shutting down. The keys
            // are copied because CloseModule removes entries.
            _gamesTimer.Stop();
            foreach (string code in new List<string>(_modules.Keys)) CloseModule(code);
        }

        #region Обработчики кнопок

        private void OnLogoClick(object sender, RoutedEventArgs e) => ShowHome();
        private void OnHomeTabClick(object sender, RoutedEventArgs e) => ShowHome();
        private void OnNewsTabClick(object sender, RoutedEventArgs e) => ShowNews();
        private void OnHelpTabClick(object sender, RoutedEventArgs e) => ShowHelp();
        private void OnShopTabClick(object sender, RoutedEventArgs e) => ShowShop();
        private void OnDiscordClick(object sender, RoutedEventArgs e) => OpenUrl(HubConfig.DiscordUrl);
        private void OnGameChipClick(object sender, RoutedEventArgs e) => ShowHome();

        private void OnSiteClick(object sender, RoutedEventArgs e) => OpenUrl(HubConfig.SiteUrl);

        private void OnSolutionsClick(object sender, RoutedEventArgs e) => OpenUrl(HubConfig.SiteUrl);

        private void OnSettingsClick(object sender, RoutedEventArgs e)
        {
            // Ignored while signed out or already in settings. From the game screen, the game's
            // own section opens.
            if (_session == null || _screen == Screen.Settings) return;
            // Из игры — сразу к её разделу, иначе к общим настройкам
            ShowSettings(_screen == Screen.Game && _openGame != null
                ? _openGame.Code : null);
        }

        private void OnLogoutClick(object sender, RoutedEventArgs e) => RequestLogout();

        private void OnMinimizeClick(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
        #endregion
    }
}
