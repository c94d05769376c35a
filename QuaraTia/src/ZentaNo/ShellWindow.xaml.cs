/*
 * Hosts the Minecraft screen inside the hub launcher. On the first ShowMain it prepares client
 * files behind a progress dialog, then cross-fades between the servers list, a single server and
 * settings. Views are created on demand and reused. SwitchAsync alternates two content presenters
 * so the old view fades out while the new one fades in. The most recently constructed instance is
 * exposed statically for views to navigate through, and one static launch service is shared by
 * every instance. Once Shutdown or LogoutAsync sets _closed, the public entry points return early.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using QuaraTia.Hub;
using ZentaNo.Controls;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services;
using ZentaNo.Services.Backend;
using ZentaNo.Views;

namespace ZentaNo
{
    /// <summary>
    /// Игровой экран Minecraft внутри единого лаунчера: переключает представления
    /// списка серверов, сервера и настроек и держит слой диалогов.
    /// </summary>
    public partial class ShellWindow : UserControl, IGameModule
    {
        /// <summary>Код Minecraft в каталоге лаунчера.</summary>
        internal const string GameCode = "minecraft";

        /// <summary>
        /// The constructor sets this, and Shutdown clears it only if it still points at this
        /// instance. An older module shutting down therefore leaves a newer one in place.
        /// </summary>
        static ShellWindow _instance;
        /// <summary>
        /// This is static, so Shutdown must remove this instance's GameExited subscription from it.
        /// </summary>
        static readonly GameLaunchService SharedGame = new GameLaunchService();

        readonly IHubHost _hub;
        ServersView _serversView;
        ServerView _serverView;
        SettingsView _settingsView;
        UserControl _current;
        /// <summary>
        /// This is the view that was showing when settings opened. NavigateBackFromSettingsAsync
        /// returns to it only when it is the server view.
        /// </summary>
        UserControl _beforeSettings;
        bool _navigating;
        /// <summary>
        /// True when HostA holds the current view. SwitchAsync flips it after each completed
        /// switch.
        /// </summary>
        bool _showingA = true;

        // Явное состояние входа: подготовка клиента завершилась успешно.
        bool _entered;
        /// <summary>
        /// The running or finished preparation task, which EnterOnceAsync hands to concurrent
        /// callers.
        /// </summary>
        Task _entering;
        /// <summary>Открыты ли настройки из лаунчера — тогда «Назад» закрывает их через лаунчер.</summary>
        bool _settingsFromHub;
        /// <summary>
        /// Set by Shutdown and LogoutAsync, and checked after awaits so late results do nothing to
        /// a closed module.
        /// </summary>
        bool _closed;

        public static ShellWindow Instance { get { return _instance; } }

        public DialogHost Dialogs { get { return DialogLayer; } }

        public GameLaunchService Game { get { return SharedGame; } }

        public WindowState WindowState
        {
            get { return _hub.Window.WindowState; }
            set { _hub.Window.WindowState = value; }
        }

        public FrameworkElement Root { get { return this; } }

        /// <summary>Модуль занят, пока идёт навигация или открыт диалог.</summary>
        public bool IsBusy { get { return _navigating || DialogLayer.IsAnyDialogOpen; } }

        internal ShellWindow(IHubHost hub, GameSession session)
        {
            InitializeComponent();
            _hub = hub;
            _instance = this;
            Glass.SetHost(hub.BackdropLayer);
            // The session is restored before the event subscriptions and before any view is
            // created.
            GameSetup.RestoreSession(session);
            SharedGame.GameExited += OnGameExited;
            ApiBackend.SessionRejected += OnSessionRejected;
            PreviewKeyDown += OnPreviewKeyDown;
        }

        void OnSessionRejected()
        {
            // Сессию отклонил сервер: модуль возвращается ко входу.
            Dispatcher.BeginInvoke((Action)delegate
            {
                // LogoutAsync is called without confirmation. Because it sets _closed, further
                // rejections do nothing.
                if (!_closed) LogoutAsync(false);
            });
        }

        /// <summary>Показ главного экрана модуля; при первом показе — подготовка клиента.</summary>
        public async void ShowMain()
        {
            if (_closed) return;

            _settingsFromHub = false;
            // Until preparation has succeeded, every ShowMain goes through the single shared entry
            // attempt.
            if (!_entered)
            {
                await EnterOnceAsync();
                return;
            }

            // Из открытых настроек возвращаемся назад.
            if (_current == _settingsView && _settingsView != null)
                await NavigateBackFromSettingsAsync();
        }

        /// <summary>Открывает настройки Minecraft по команде лаунчера.</summary>
        public async void ShowSettings()
        {
            if (_closed) return;
            // This flag hides the back row and hands going back to the hub.
            _settingsFromHub = true;
            await NavigateToSettingsAsync();
        }

        public void OnHubActivated()
        {
        }

        public void Shutdown()
        {
            _closed = true;
            SharedGame.GameExited -= OnGameExited;
            ApiBackend.SessionRejected -= OnSessionRejected;
            if (_instance == this)
                _instance = null;
        }

        /// <summary>
        /// Один вход за сеанс: повторные вызовы ждут уже идущую подготовку клиента.
        /// </summary>
        Task EnterOnceAsync()
        {
            // A finished task is replaced, so a call after a completed attempt starts a new one
            // instead of returning the old result.
            if (_entering == null || _entering.IsCompleted)
                _entering = EnterAsync();
            return _entering;
        }

        async Task EnterAsync()
        {
            // The loop ends when preparation succeeds, when the user chooses to leave, or when the
            // module is closed during an await.
            while (!_closed)
            {
                BootstrapResult result = await PrepareClientAsync();
                // The module may have been closed during preparation; nothing is shown then.
                if (_closed) return;
                if (result.Success)
                {
                    _entered =true;
                    await NavigateToServersAsync();
                    return;
                }
                // Confirming runs the loop again; declining returns the user to the hub home.
                bool retry = await DialogLayer.ShowConfirmAsync(
                    "Не удалось подготовить игру",
                    result.Error,
                    "Повторить",
                    "К выбору игры");
                if (!retry)
                {
                    _hub.ShowHome();
                    return;
                }
            }
        }

        async Task<BootstrapResult> PrepareClientAsync()
        {
            using (ProgressScope scope = DialogLayer.ShowProgress("Подготовка к игре", "Проверяем файлы…"))
            {
                // Progress<T> captures the calling context here, so reports reach the dialog
                // through that context.
                var progress = new Progress<BootstrapProgress>(p => scope.Report(p.Message, p.Fraction));
                try
                {
                    // Any exception becomes a failed result, so EnterAsync shows its retry dialog
                    // instead of the error escaping.
                    return await ClientBootstrapService.EnsureClientFilesAsync(progress, default(System.Threading.CancellationToken));
                }
                catch (Exception ex)
                {
                    Logger.Error("Ошибка подготовки файлов клиента", ex);
                    return BootstrapResult.Fail("Не удалось подготовить файлы игры. Подробности записаны в журнал.");
                }
            }
        }

        public async Task NavigateToServersAsync()
        {
            _serversView = _serversView ?? new ServersView();
            await SwitchAsync(_serversView);
            // Activation runs even when SwitchAsync did not switch, for example when the list is
            // already current. This lets ServersView refresh in place.
            await _serversView.OnActivatedAsync();
        }

        public async Task NavigateToServerAsync(Server server)
        {
            if (server == null) return;
            _serverView = _serverView ?? new ServerView();
            // The reused view receives the new server before it is shown.
            _serverView.SetServer(server);
            await SwitchAsync(_serverView);
            await _serverView.OnActivatedAsync();
        }

        public async Task NavigateToSettingsAsync()
        {
            _settingsView = _settingsView ?? new SettingsView();
            _settingsView.BackRow.Visibility = _settingsFromHub ? Visibility.Collapsed : Visibility.Visible;

            // Returning early when settings are already current keeps _beforeSettings from
            // pointing at settings itself.
            if (_current == _settingsView) return;
            _beforeSettings = _current;
            await SwitchAsync(_settingsView);
            await _settingsView.OnActivatedAsync();
        }

        public async Task NavigateBackFromSettingsAsync()
        {
            // Настройки открыты из лаунчера — закрывает их лаунчер.
            if (_settingsFromHub)
            {
                _hub.CloseSettings();
                return;
            }
            // The order is: hub-owned settings first, then the remembered server view, then a
            // pending entry, else the list. Settings opened before entry have no server view, so
            // they fall through to EnterOnceAsync.
            if (_beforeSettings == _serverView && _serverView != null)
            {
                await SwitchAsync(_serverView);
                await _serverView.OnActivatedAsync();
                return;
            }
            // Вход ещё не состоялся — повторяем подготовку.
            if (!_entered)
            {
                await EnterOnceAsync();
                return;
            }
            await NavigateToServersAsync();
        }

        async Task SwitchAsync(UserControl view)
        {
            // A request made during another switch, or for the current view, is dropped rather
            // than queued.
            if (_navigating || _current == view) return;

            _navigating = true;
            try
            {
                ContentPresenter incoming = _showingA ? HostB : HostA;
                ContentPresenter outgoing = _showingA ? HostA : HostB;

                incoming.Content = view;
                incoming.Visibility = Visibility.Visible;

                // The incoming view fades in while the outgoing one fades out. When there is
                // nothing to fade out, an already completed task is awaited instead.
                Task enter = Animate.FadeInAsync(incoming, 14, 240);
                Task leave = outgoing.Content == null
                    ? Task.FromResult(false)
                    : Animate.FadeOutAsync(outgoing, -10, 170);
                await Task.WhenAll(enter, leave);

                // The old presenter is cleared and hidden, and the presenters swapped, only after
                // both animations end.
                outgoing.Content = null;
                outgoing.Visibility = Visibility.Collapsed;
                _showingA = !_showingA;
                _current = view;
            }
            finally
            {
                // The flag is reset in finally so a failed animation cannot leave the module busy.
                _navigating = false;
            }
        }

        /// <summary>
        /// Завершает сессию модуля и сообщает лаунчеру, что вход нужно подтвердить заново.
        /// </summary>
        public Task LogoutAsync(bool confirm)
        {
            if (_closed) return Task.FromResult(false);

            // Setting the flag first makes later entry points and repeated rejections no-ops. The
            // hub is then asked to confirm the login again.
            _closed = true;
            AuthService.Logout();
            _hub.GameSessionRejected(GameCode, "Сессия Майнкрафта истекла. Подтвердите вход.");
            return Task.FromResult(false);
        }

        /// <summary>Клавиши сначала получает слой диалогов.</summary>
        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Keys the dialog layer consumes are marked handled, so views underneath do not also
            // react to them.
            if (DialogLayer.HandleKey(e.Key))
                e.Handled = true;
        }

        void OnGameExited(object sender, EventArgs e)
        {
            // The work is posted to the dispatcher before it touches the window and views.
            Dispatcher.BeginInvoke((Action)delegate
            {
                // После выхода из игры возвращаем свёрнутое окно.
                Window window = _hub.Window;
                if (window.WindowState == WindowState.Minimized)
                    window.WindowState = WindowState.Normal;
                if (_serverView != null)
                    _serverView.OnGameExited();
            });
        }
    }
}
