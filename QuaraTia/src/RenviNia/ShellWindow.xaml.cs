/*
 * Hosts the GTA V game module inside the hub. It turns the hub's stored game session into a local
 * session, starts on the server list, and checks the session once the control first loads.
 * Navigation cross-fades between two content hosts, HostA and HostB. While _session is null (after
 * sign-out or shutdown), navigation calls do nothing, and async results tied to an older session
 * object are dropped.
 */
using QuaraTia.Hub;
using RenviNia.Controls;
using RenviNia.Services;
using RenviNia.Views;
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace RenviNia
{
    public partial class ShellWindow : UserControl, IGameModule
    {
        /// <summary>
        /// Shows the cached server list at once without animation, then checks the stored token
        /// against the service on the first Loaded event.
        /// </summary>
        internal ShellWindow(IHubHost hub, GameSession gameSession)
        {
            InitializeComponent();
            _hub = hub;
            _gameSession = gameSession;
            _activeHost = HostA;
            _auth = AppConfig.CreateAuthService();
            _lastAccountRefresh = DateTime.UtcNow;
            GameSetup.OnModuleCreated();

            _session = new Session
            {
                Username = gameSession.Username,
                SessionToken = gameSession.Token
            };
            UserName = gameSession.Username;

            Navigate(GetServersView(), animate: false);

            var session = _session;
            // The handler starts as null so the lambda can refer to itself and unsubscribe.
            // Validation therefore runs only on the first Loaded, even if the control is loaded
            // again later. The captured session lets the check spot a session that was replaced
            // meanwhile.
            RoutedEventHandler validate = null;
            validate = async (s, e) =>
            {
                Loaded -= validate;
                await ValidateStoredSessionAsync(session);
            };
            Loaded += validate;
        }

        internal const string GameCode = "gtav";

        private readonly IAuthService _auth;
        private readonly IHubHost _hub;
        private readonly GameSession _gameSession;

        /// <summary>
        /// Whichever of HostA or HostB holds the current view; Navigate switches it.
        /// </summary>
        private ContentControl _activeHost;
        private ServersView _serversView;
        /// <summary>
        /// View shown before settings opened, restored when settings close; cleared on sign-out.
        /// </summary>
        private UIElement _beforeSettings;
        /// <summary>
        /// True when the hub opened settings; ShowPrevious then asks the hub to close them instead
        /// of navigating back.
        /// </summary>
        private bool _settingsFromHub;
        /// <summary>
        /// Starts at construction time, so a hub activation within the first 5 seconds does not
        /// refresh anything.
        /// </summary>
        private DateTime _lastAccountRefresh;

        private Session _session;

        public string UserName { get; private set; }
        internal IAuthService Auth => _auth;
        internal Session CurrentSession => _session;
        internal WindowState WindowState
        {
            get { return _hub.Window.WindowState; }
            set { _hub.Window.WindowState = value; }
        }
        internal Window Window => _hub.Window;
        private async Task ValidateStoredSessionAsync(Session session)
        {
            var result = await _auth.ValidateSessionAsync(session);
            // A sign-out, shutdown or new session during the await makes this result stale, so it
            // is ignored.
            if (!ReferenceEquals(_session, session)) return;

            // Only an explicit rejection signs out, with a default message when none is given. A
            // successful result with another username is adopted and saved through UpdateSession.
            if (result.Status == ApiStatus.Rejected)
                SignOut(result.Error ?? "Сессия истекла. Подтвердите вход.");
            else if (result.Success && result.Username != session.Username)
                UpdateSession(result.Username);
        }

        public FrameworkElement Root => this;

        public bool IsBusy
        {
            get { return DialogLayer.IsOpen; }
        }

        public void ShowMain()
        {
            if (_session == null)
                return;
            _settingsFromHub = false;
            // Only leaves settings; any other current view is kept.
            if (_activeHost.Content is SettingsView)
            {
                var previous = _beforeSettings;
                _beforeSettings = null;
                Navigate(previous ?? GetServersView(), animate: false);
            }
        }

        public void ShowSettings()
        {
            if (_session == null)
                return;
            _settingsFromHub = true;
            // Settings already shown: only the flag changes, so closing goes back through the hub.
            if (_activeHost.Content is SettingsView)
                return;
            _beforeSettings = _activeHost.Content as UIElement;
            var view = new SettingsView(this);
            // The back button's toolbar is hidden because the hub controls leaving settings here.
            var toolbar = view.BackButton.Parent as FrameworkElement;
            if (toolbar != null)
                toolbar.Visibility = Visibility.Collapsed;
            Navigate(view, animate: false);
        }

        public void OnHubActivated()
        {
            if (_session == null || DialogLayer.IsOpen)
                return;
            // Throttle: an activation 3 s after the last refresh is skipped; one at 6 s refreshes
            // and resets the timestamp.
            if ((DateTime.UtcNow - _lastAccountRefresh).TotalSeconds < 5)
                return;
            _lastAccountRefresh = DateTime.UtcNow;
            // The timestamp is reset even when the current view is neither kind and nothing
            // refreshes.
            if (_activeHost.Content is ServersView servers)
                servers.RefreshQuietly();
            else if (_activeHost.Content is ServerView server)
                server.RefreshAccountQuietly();
        }

        public void Shutdown()
        {
            // A null session turns later navigation into no-ops and makes pending validations
            // discard their results.
            _session = null;
        }

        internal void UpdateSession(string username)
        {
            // Blank or unchanged names are ignored, so the hub saves only on a real change.
            if (_session == null || string.IsNullOrWhiteSpace(username) || username == _session.Username)
                return;
            _session.Username = username;
            UserName = username;
            _gameSession.Username = username;
            _hub.SaveGameSession(_gameSession);
        }

        internal void SignOut(string error)
        {
            if (_session == null)
                return;
            // Cached views are dropped so a later session starts fresh. The null guard makes the
            // hub hear about the rejection only once.
            _session = null;
            _serversView = null;
            _beforeSettings = null;
            _hub.GameSessionRejected(GameCode, error);
        }

        internal void ShowServers()
        {
            if (_session != null)
                Navigate(GetServersView());
        }

        internal void ShowServer(ServerInfo server)
        {
            if (_session != null)
                Navigate(new ServerView(this, server));
        }

        internal void ShowPrevious()
        {
            if (_session == null)
                return;
            if (_settingsFromHub)
            {
                _hub.CloseSettings();
                return;
            }
            var previous = _beforeSettings;
            _beforeSettings = null;
            Navigate(previous ?? GetServersView());
        }

        /// <summary>
        /// Created lazily and reused, so the list keeps its cards between visits.
        /// </summary>
        private ServersView GetServersView()
        {
            return _serversView ?? (_serversView = new ServersView(this));
        }

        private void Navigate(UIElement view, bool animate = true)
        {
            // Navigating to the view already shown would fade a host into itself.
            if (_activeHost.Content == view) return;

            var from = _activeHost;
            // The new view goes into the idle host while the current one fades out.
            var to = from == HostA ? HostB : HostA;
            to.Content = view;
            to.Visibility = Visibility.Visible;
            to.IsHitTestVisible = true;
            from.IsHitTestVisible = false;
            _activeHost = to;

            if (!animate)
            {
                // Passing null removes any running opacity animation so the plain Opacity values
                // take effect.
                to.BeginAnimation(UIElement.OpacityProperty, null);
                to.Opacity = 1;
                from.BeginAnimation(UIElement.OpacityProperty, null);
                from.Opacity = 0;
                from.Visibility = Visibility.Collapsed;
                from.Content = null;
                return;
            }

            var duration = (Duration)FindResource("DurationNormal");
            var easing = (IEasingFunction)FindResource("EaseInOut");

            to.BeginAnimation(UIElement.OpacityProperty,
                new DoubleAnimation(1, duration) { EasingFunction = easing });
            var hide = new DoubleAnimation(0, duration) { EasingFunction = easing };
            hide.Completed += (s, e) =>
            {
                // If navigation came back to this host before the fade ended, it is active again
                // and must stay visible.
                if (_activeHost == from) return;
                from.Visibility = Visibility.Collapsed;
                from.Content = null;
            };
            from.BeginAnimation(UIElement.OpacityProperty, hide);
        }

        internal Task<bool> ShowMessageAsync(string title, string text,
            DialogKind kind = DialogKind.Info, string okText = "Понятно", string cancelText = null)
        {
            return DialogLayer.ShowMessageAsync(title, text, kind, okText, cancelText);
        }

        public void ShowError(string title, string text)
        {
            // Fire-and-forget: the dialog result is discarded.
            var _ = DialogLayer.ShowMessageAsync(title, text, DialogKind.Error, "Понятно");
        }

        internal void OpenUrl(string url)
        {
            try
            {
                // Shell execute opens the URL with the system's default handler. Any failure shows
                // the address for manual copying.
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception)
            {
                ShowError("Не удалось открыть ссылку", "Откройте адрес в браузере вручную: " + url);
            }
        }
    }
}
