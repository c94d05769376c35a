using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using QuaraTia.Hub;
using VELTAVIO.Controls;
using VELTAVIO.Services;
using VELTAVIO.Services.Voice;
using VELTAVIO.Views;
using MessageBox = System.Windows.MessageBox;

namespace VELTAVIO
{
    /// <summary>
    /// Окно SA:MP. Титульная полоса и окно — в концентраторе, а здесь остались только
    /// области экранов: список серверов, сервер и настройки. Сессия игры приходит
    /// параметром: логин выполняется до того, как этот модуль создаётся.
    /// </summary>
    public partial class ShellWindow : System.Windows.Controls.UserControl, IGameModule
    {
        internal const string GameCode = "samp";

        private readonly IHubHost _hub;

        private readonly GameSession _gameSession;

        private ContentControl _activeHost;
        private ServerView _serverView;
        private ServersView _serversView;

        /// <summary>
        /// true — настройки открыты нажатием в боковой панели концентратора. Тогда
        /// «назад» закрывает настройки в концентраторе, а не ведёт на экран сервера.
        /// </summary>
        private bool _settingsFromHub;

        // То, что было на экране до открытия настроек: к нему возвращает ShowMain.
        private UIElement _beforeSettings;
        /// <summary>
        /// Guards against overlapping account requests.
        /// </summary>
        private bool _refreshingAccounts;
        /// <summary>
        /// MinValue means the first refresh is never throttled.
        /// </summary>
        private DateTime _accountsAskedAt = DateTime.MinValue;
        private VoiceClient _voice;

        public string UserName { get; private set; }
        internal string SessionToken { get; private set; }
        internal AccountSet Accounts { get; private set; }

        /// <summary>
        /// Список учётных записей получить не удалось: показывать «Нет аккаунта»
        /// было бы неверно.
        /// </summary>
        internal bool AccountsUnavailable { get; private set; }

        /// <summary>Учётные записи на серверах обновились или стали недоступны.</summary>
        internal event Action AccountsChanged;

        internal ServerConfig Server { get; private set; }
        internal GateClient Gate { get; private set; }

        internal GameServer SelectedServer { get; set; }

        internal WindowState WindowState
        {
            get { return _hub.Window.WindowState; }
            set { _hub.Window.WindowState = value; }
        }

        /// <summary>Окно-владелец для диалогов игры — окно концентратора.</summary>
        internal System.Windows.Window Window
        {
            get { return _hub.Window; }
        }

        internal ShellWindow(IHubHost hub, GameSession gameSession)
        {
            InitializeComponent();

            _hub = hub;
            _gameSession = gameSession;
            _activeHost = HostA;
            Server = ServerConfig.Load();
            Gate = new GateClient(Server.Gate);
            UserName = gameSession.Username;
            SessionToken = gameSession.Token;

            // The first screen appears without a fade. It goes into HostB, because _activeHost
            // starts as HostA.
            Navigate(GetServersView(), false);
            RefreshAccountsAsync();
        }

        /// <summary>
        /// Запрашивает учётные записи на серверах; без force — не чаще раза в три секунды.
        /// </summary>
        internal async void RefreshAccountsAsync(bool force = false)
        {
            // The token is captured before the await and compared afterwards. A reply is dropped
            // if ExpireSession or Shutdown ran in between.
            string token = SessionToken;
            if (token == null || _refreshingAccounts)
            {
                return;
            }
            if (_serverView != null && _serverView.IsBusy)
            {
                return;
            }
            // Throttle example: a call at 0.0 s sends, at 2.5 s it is dropped, at 3.1 s it sends.
            // force skips only this check, not the in-flight or busy guards.
            if (!force && (DateTime.UtcNow - _accountsAskedAt).TotalSeconds < 3)
            {
                return;
            }

            _refreshingAccounts = true;
            // Stamped before the request, so the three seconds count from when it was sent.
            _accountsAskedAt = DateTime.UtcNow;
            GateReply reply = await Gate.GetAccountsAsync(token);
            // Cleared before the token check, so a stale reply still frees the next refresh.
            _refreshingAccounts = false;

            if (SessionToken != token)
            {
                return;
            }
            if (reply.Ok)
            {
                string login = ServerList.CleanLine(Json.GetString(reply.Json, "login"), 64);
                // An empty login keeps the current name. A different one is adopted and the
                // session is saved through the hub.
                if (login.Length > 0 && login != UserName)
                {
                    UserName = login;
                    _gameSession.Username = login;
                    _hub.SaveGameSession(_gameSession);
                }
                UpdateAccounts(AccountSet.Parse(reply.Json));
                return;
            }

            if (reply.SessionExpired)
            {
                ExpireSession("Сохранённый вход в SA:MP больше не действует. Подтвердите вход.");
                return;
            }

            // Previous Accounts are kept but marked unavailable, so views don't show "no account".
            AccountsUnavailable = true;
            RaiseAccountsChanged();
        }

        internal void UpdateAccounts(AccountSet accounts)
        {
            // A null set, or no user name, leaves the current state and raises no event.
            if (accounts == null || UserName == null)
            {
                return;
            }
            Accounts = accounts;
            AccountsUnavailable = false;
            RaiseAccountsChanged();
        }

        private void RaiseAccountsChanged()
        {
            if (AccountsChanged != null)
            {
                AccountsChanged();
            }
        }

        internal void ExpireSession(string message)
        {
            // Runs once per session; after the token is cleared, later calls do nothing.
            if (SessionToken == null)
            {
                return;
            }
            SessionToken = null;
            Accounts = null;
            // Cached views are dropped so a later session builds fresh ones.
            _serverView = null;
            _serversView = null;
            StopVoice();
            _hub.GameSessionRejected(GameCode, message);
        }

        // ---- IGameModule -------------------------------------------------

        /// <summary>UserControl, из которого концентратор создаёт отображение игры.</summary>
        public System.Windows.FrameworkElement Root
        {
            get { return this; }
        }

        /// <summary>Занят экран сервера или открыт диалог.</summary>
        public bool IsBusy
        {
            get { return (_serverView != null && _serverView.IsBusy) || DialogLayer.IsOpen; }
        }

        /// <summary>Вернуться из настроек к тому, что было на экране до них.</summary>
        public void ShowMain()
        {
            if (SessionToken == null)
            {
                return;
            }
            _settingsFromHub = false;
            if (_activeHost.Content is SettingsView)
            {
                // If nothing was recorded before settings, fall back to the server list.
                Navigate(_beforeSettings ?? GetServersView(), false);
            }
            _beforeSettings = null;
        }

        /// <summary>
        /// Открыть настройки нажатием «Настройки» в боковой панели концентратора.
        /// </summary>
        public void ShowSettings()
        {
            if (SessionToken == null)
            {
                return;
            }
            _settingsFromHub = true;
            // Already in settings: only the flag changes, so _beforeSettings keeps the screen from
            // before the first open.
            if (_activeHost.Content is SettingsView)
            {
                return;
            }
            _beforeSettings = _activeHost.Content as UIElement;

            SettingsView settings = new SettingsView(this);
            // Кнопка «Назад» здесь не нужна: настройки закрывает концентратор.
            FrameworkElement backRow = settings.BackButton.Parent as FrameworkElement;
            if (backRow != null)
            {
                backRow.Visibility = System.Windows.Visibility.Collapsed;
            }
            Navigate(settings, false);
        }

        /// <summary>
        /// При возврате к игре обновляет учётные записи и список серверов: они могли
        /// измениться, пока игра была не на экране.
        /// </summary>
        public void OnHubActivated()
        {
            RefreshAccountsAsync();
            ServersView servers = _activeHost.Content as ServersView;
            if (servers != null)
            {
                servers.RefreshQuietly();
            }
        }

        public void Shutdown()
        {
            // Clearing the token makes pending account replies get dropped. Unlike ExpireSession,
            // the hub is not notified.
            SessionToken = null;
            StopVoice();
        }

        internal void ShowServer()
        {
            // ShowServer also serves as "back" from settings.
            if (_settingsFromHub && _activeHost.Content is SettingsView)
            {
                // «Назад» из настроек, открытых нажатием в боковой панели концентратора.
                _hub.CloseSettings();
                return;
            }
            Navigate(GetServerView(), true);
        }

        internal void ShowServers()
        {
            // Leaving the server screen is refused while it is busy.
            if (SessionToken == null || (_serverView != null && _serverView.IsBusy))
            {
                return;
            }
            Navigate(GetServersView(), true);
        }

        internal void OpenServer(GameServer server, List<GameServer> servers)
        {
            if (SessionToken == null)
            {
                return;
            }
            ServerView view = GetServerView();
            view.OpenServer(server, servers);
            Navigate(view, true);
        }

        private ServersView GetServersView()
        {
            return _serversView ?? (_serversView = new ServersView(this));
        }

        internal ServerView GetServerView()
        {
            return _serverView ?? (_serverView = new ServerView(this));
        }

        /// <summary>
        /// Два наложенных друг на друга слоя затухают навстречу: один уходит, другой
        /// проступает, экран от экрана никогда не пустеет. Без анимации — просто показать.
        /// </summary>
        private void Navigate(UIElement view, bool animate)
        {
            // Re-showing the current view would otherwise swap hosts and fade out the very view
            // being shown.
            if (_activeHost.Content == view)
            {
                return;
            }

            ContentControl from = _activeHost;
            ContentControl to = from == HostA ? HostB : HostA;
            to.Content = view;
            to.Visibility = System.Windows.Visibility.Visible;
            to.IsHitTestVisible = true;
            // Only the incoming layer takes input during the fade.
            from.IsHitTestVisible = false;
            _activeHost = to;

            if (!animate)
            {
                // Clearing the animation is required for the local Opacity value to take effect; a
                // held animation value would override it.
                to.BeginAnimation(OpacityProperty, null);
                to.Opacity = 1;
                from.BeginAnimation(OpacityProperty, null);
                from.Opacity = 0;
                from.Visibility = System.Windows.Visibility.Collapsed;
                // Emptying the hidden host detaches the view, so cached views can be placed into
                // the other host later.
                from.Content = null;
                return;
            }

            Duration duration = (Duration)FindResource("DurationNormal");
            IEasingFunction ease = (IEasingFunction)FindResource("EaseInOut");
            to.BeginAnimation(OpacityProperty, new DoubleAnimation(1, duration) { EasingFunction = ease });

            DoubleAnimation fadeOut = new DoubleAnimation(0, duration) { EasingFunction = ease };
            fadeOut.Completed += delegate
            {
                if (_activeHost == from)
                {
                    return; // экран успел смениться обратно: удерживаемый слой трогать нельзя
                }
                from.Visibility = System.Windows.Visibility.Collapsed;
                from.Content = null;
            };
            from.BeginAnimation(OpacityProperty, fadeOut);
        }

        internal Task<bool> ShowMessageAsync(string title, string text,
            DialogKind kind = DialogKind.Info, string okText = "Понятно", string cancelText = null)
        {
            return DialogLayer.ShowMessageAsync(title, text, kind, okText, cancelText);
        }

        /// <summary>
        /// Показать ошибку, не дожидаясь ответа: удобно из синхронных обработчиков.
        /// </summary>
        public void ShowError(string title, string text)
        {
            DialogLayer.ShowMessageAsync(title, text, DialogKind.Error, "Понятно", null);
        }

        /// <summary>
        /// Запускает голосовой чат, если сервер прислал его параметры; без них клиент
        /// не стартует.
        /// </summary>
        internal void StartVoice(GateReply ticket, LauncherSettings settings, int gameProcessId)
        {
            StopVoice();
            // "voice" must be a JSON object. Any other value or a missing key means no client, and
            // the previous one has already been stopped.
            Dictionary<string, object> voice = ticket != null && ticket.Json != null && ticket.Json.ContainsKey("voice")
                ? ticket.Json["voice"] as Dictionary<string, object>
                : null;
            if (voice == null)
            {
                return;
            }
            // A missing port is passed as 0.
            _voice = VoiceClient.TryStart(
                Gate.BaseUrl,
                Json.GetInt(voice, "port").GetValueOrDefault(),
                Json.GetString(voice, "key"),
                settings,
                gameProcessId);
        }

        internal void StopVoice()
        {
            // The field is cleared before Dispose, so a nested StopVoice sees null and does not
            // dispose twice.
            VoiceClient voice = _voice;
            _voice = null;
            if (voice != null)
            {
                voice.Dispose();
            }
        }

        internal void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the shell pick the handler for the URL. On failure the
                // address is shown for manual copying.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowError("Не удалось открыть ссылку", "Откройте адрес в браузере вручную: " + url);
            }
        }
    }
}
