/*
 * Hosts one game module inside the hub window: it holds the signed-in session and switches between
 * the server list, a single server's page and settings. Navigation cross-fades between two content
 * hosts, HostA and HostB, and each call swaps which one is active. The session built in the
 * constructor is validated once, after the control first loads. A rejection from that check or
 * from a child view goes through SignOut, which clears the session and hands control back to the
 * hub. Most entry points do nothing once the session is null, so Shutdown and SignOut stop any
 * further navigation.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using QuaraTia.Hub;
using MiriZa.Controls;
using MiriZa.Services;
using MiriZa.Views;

namespace MiriZa
{
    public partial class ShellWindow : UserControl, IGameModule
    {
        /// <summary>
        /// Passed to the hub when the session is rejected.
        /// </summary>
        internal const string GameCode = "rust";

        private readonly IAuthService _auth;
        private readonly IHubHost _hub;
        private readonly GameSession _gameSession;

        /// <summary>
        /// Whichever of HostA or HostB shows the current view; Navigate toggles it on every real
        /// navigation.
        /// </summary>
        private ContentControl _activeHost;
        /// <summary>
        /// Cached server list, built lazily by GetServersView and dropped on sign-out, so returning
        /// to the list reuses the same cards.
        /// </summary>
        private ServersView _serversView;
        /// <summary>
        /// View that was showing when settings opened, restored by ShowMain or ShowPrevious; null
        /// makes both fall back to the server list.
        /// </summary>
        private UIElement _beforeSettings;
        /// <summary>
        /// True when settings were opened through ShowSettings; ShowPrevious then asks the hub to
        /// close settings instead of navigating back.
        /// </summary>
        private bool _settingsFromHub;
        /// <summary>
        /// Starts at construction time, so OnHubActivated skips refreshes during the first five
        /// seconds.
        /// </summary>
        private DateTime _lastAccountRefresh;
        /// <summary>
        /// Null after Shutdown or SignOut; async callers compare it by reference to tell whether
        /// their result still applies.
        /// </summary>
        private Session _session;

        public string UserName { get; private set; }

        internal IAuthService Auth => _auth;
        internal Session CurrentSession => _session;
        internal System.Windows.WindowState WindowState
        {
            get => _hub.Window.WindowState;
            set { _hub.Window.WindowState = value; }
        }
        internal System.Windows.Window Window => _hub.Window;

        internal ShellWindow(IHubHost hub, GameSession gameSession)
        {
            _auth = AppConfig.CreateAuthService();
            _lastAccountRefresh = DateTime.UtcNow;
            InitializeComponent();

            _hub = hub;
            _gameSession = gameSession;
            _activeHost = HostA;

            GameSetup.OnModuleCreated();

            _session = new Session { Username = gameSession.Username, SessionToken = gameSession.Token };
            UserName = gameSession.Username;
            Navigate(GetServersView(), false);

            // Captured so the validation can tell whether the session was replaced or cleared
            // while the check was pending.
            var session = _session;
            RoutedEventHandler validate = null;
            validate = async (s, e) =>
            {
                // The handler removes itself, so validation runs only on the first Loaded and not
                // each time the control re-enters the tree.
                Loaded -= validate;
                await ValidateStoredSessionAsync(session);
            };
            Loaded += validate;
        }

        private async Task ValidateStoredSessionAsync(Session session)
        {
            var check = await _auth.ValidateSessionAsync(session);
            // Drops the result if the session was cleared or swapped during the await.
            if (!ReferenceEquals(_session, session))
            {
                return;
            }

            // Only an explicit rejection signs out; other failures keep the stored session.
            if (check.Status == ApiStatus.Rejected)
            {
                SignOut(check.Error ?? "Сессия истекла. Подтвердите вход.");
                return;
            }
            // A successful check that reports a different name updates the name and persists it.
            if (check.Success && check.Username != session.Username)
            {
                UpdateSession(check.Username);
            }
        }

        public FrameworkElement Root => this;

        public bool IsBusy => DialogLayer.IsOpen;

        public void ShowMain()
        {
            if (_session == null)
            {
                return;
            }
            // Cleared on every call, even when settings are not showing.
            _settingsFromHub = false;
            // Leaving settings restores the earlier view without animation; if settings are not
            // showing, the view stays as it is.
            if (_activeHost.Content is SettingsView)
            {
                var back = _beforeSettings;
                _beforeSettings = null;
                Navigate(back ?? GetServersView(), false);
            }
        }

        public void ShowSettings()
        {
            if (_session == null)
            {
                return;
            }
            _settingsFromHub = true;
            if (_activeHost.Content is SettingsView)
            {
                return;
            }
            // Remembered so that leaving settings returns to this view.
            _beforeSettings = _activeHost.Content as UIElement;
            var view = new SettingsView(this);
            // When opened from the hub, the element that contains the view's own back button is
            // collapsed.
            if (view.BackButton.Parent is FrameworkElement parent)
            {
                parent.Visibility = Visibility.Collapsed;
            }
            Navigate(view, false);
        }

        public void OnHubActivated()
        {
            if (_session == null || DialogLayer.IsOpen)
            {
                return;
            }
            // Throttles refreshes: activation 3 s after the last refresh does nothing and leaves
            // the timestamp unchanged, while activation after 6 s refreshes and resets it.
            if ((DateTime.UtcNow - _lastAccountRefresh).TotalSeconds < 5)
            {
                return;
            }
            _lastAccountRefresh = DateTime.UtcNow;
            if (_activeHost.Content is ServersView serversView)
            {
                serversView.RefreshQuietly();
            }
            else if (_activeHost.Content is ServerView serverView)
            {
                serverView.RefreshAccountQuietly();
            }
        }

        public void Shutdown()
        {
            _session = null;
        }

        internal void UpdateSession(string username)
        {
            // Ignores null, blank or unchanged names; otherwise the name goes to the session, the
            // property and the hub's saved game session.
            if (_session == null || string.IsNullOrWhiteSpace(username) || username == _session.Username)
            {
                return;
            }
            _session.Username = username;
            UserName = username;
            _gameSession.Username = username;
            _hub.SaveGameSession(_gameSession);
        }

        internal void SignOut(string error)
        {
            if (_session == null)
            {
                return;
            }
            // Cleared before the hub is notified, so pending async results fail their reference
            // checks afterwards.
            _session = null;
            _serversView = null;
            _beforeSettings = null;
            _hub.GameSessionRejected(GameCode, error);
        }

        internal void ShowServers()
        {
            if (_session != null)
            {
                Navigate(GetServersView(), animate: true);
            }
        }

        internal void ShowServer(ServerInfo server)
        {
            if (_session != null)
            {
                Navigate(new ServerView(this, server), animate: true);
            }
        }

        internal void ShowPrevious()
        {
            if (_session == null)
            {
                return;
            }
            // When settings came from the hub, closing is left to the hub instead of navigating
            // inside the module.
            if (_settingsFromHub)
            {
                _hub.CloseSettings();
                return;
            }
            var back = _beforeSettings;
            _beforeSettings = null;
            Navigate(back ?? GetServersView(), animate: true);
        }

        private ServersView GetServersView()
        {
            // Created on first use and reused until SignOut clears it.
            return _serversView ?? (_serversView = new ServersView(this));
        }

        private void Navigate(UIElement view, bool animate)
        {
            // Navigating to the view already shown does nothing and keeps the active host.
            if (_activeHost.Content == view)
            {
                return;
            }

            var from = _activeHost;
            // The new view always goes into the host that is not active.
            var to = ReferenceEquals(from, HostA) ? HostB : HostA;

            to.Content = view;
            to.Visibility = Visibility.Visible;
            to.IsHitTestVisible = true;
            // The outgoing host stops taking input at once, even while it is still fading out.
            from.IsHitTestVisible = false;
            _activeHost = to;

            if (!animate)
            {
                // Passing null removes any running opacity animation, so the values set next take
                // effect at once.
                to.BeginAnimation(OpacityProperty, null);
                to.Opacity = 1;
                from.BeginAnimation(OpacityProperty, null);
                from.Opacity = 0;
                from.Visibility = Visibility.Collapsed;
                // Clearing the content detaches the old view, which raises its Unloaded event.
                from.Content = null;
                return;
            }

            var duration = (Duration)FindResource("DurationNormal");
            var ease = (System.Windows.Media.Animation.IEasingFunction)FindResource("EaseInOut");

            to.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(1, duration) { EasingFunction = ease });
            var fade = new System.Windows.Media.Animation.DoubleAnimation(0, duration) { EasingFunction = ease };
            fade.Completed += (s, e) =>
            {
                // If a later navigation made this host active again before the fade ended, it is
                // left visible with its new content.
                if (ReferenceEquals(_activeHost, from))
                {
                    return;
                }
                from.Visibility = Visibility.Collapsed;
                from.Content = null;
            };
            from.BeginAnimation(OpacityProperty, fade);
        }

        internal Task<bool> ShowMessageAsync(string title, string text,
            DialogKind kind = DialogKind.Info, string okText = "Понятно", string cancelText = null)
        {
            return DialogLayer.ShowMessageAsync(title, text, kind, okText, cancelText);
        }

        public void ShowError(string title, string text)
        {
            // Fire-and-forget; the dialog's result is discarded.
            _ = DialogLayer.ShowMessageAsync(title, text, DialogKind.Error, "Понятно", null);
        }

        internal void OpenUrl(string url)
        {
            try
            {
                // UseShellExecute lets the operating system open the address with its default
                // handler.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // On any failure the address is shown so the user can open it by hand.
                ShowError("Не удалось открыть ссылку", "Откройте адрес в браузере вручную: " + url);
            }
        }
    }
}
