/*
 * Shows the server list as cards, reloads it on demand and polls server statuses on a timer while
 * the view is loaded. The first load goes through ReloadAsync, which shows a loading panel. Later
 * loads, on reattach or hub activation, use RefreshQuietly, which keeps the current display if the
 * call fails. Both paths feed ApplyServers, which updates the cards in place when the ids match in
 * order and otherwise rebuilds them, then starts a status poll. A Rejected result signs the shell
 * out, but only if the session used for the call is still current.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using MiriZa.Controls;
using MiriZa.Services;

namespace MiriZa.Views
{
    public partial class ServersView : UserControl
    {
        private readonly ShellWindow _shell;
        /// <summary>
        /// Ticks every AppConfig.StatusPollSeconds and runs only between Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        private readonly List<ServerCard> _cards = new List<ServerCard>();
        /// <summary>
        /// Prevents overlapping status requests.
        /// </summary>
        private bool _pollingStatuses;
        private bool _loadedOnce;
        /// <summary>
        /// Shared by ReloadAsync and RefreshQuietly so only one list request runs at a time.
        /// </summary>
        private bool _loading;

        public ServersView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AppConfig.StatusPollSeconds) };
            _statusTimer.Tick += (s, e) => PollStatuses();
            Loaded += OnLoaded;
            Unloaded += (s, e) => _statusTimer.Stop();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Start();
            // A reattached view refreshes in the background instead of showing the loading panel
            // again.
            if (_loadedOnce)
            {
                PollStatuses();
                RefreshQuietly();
                return;
            }
            ReloadAsync();
        }

        internal async void RefreshQuietly()
        {
            // Skips the call until a full load has run, so the first display always goes through
            // the loading panel.
            if (_loading || !_loadedOnce)
            {
                return;
            }
            _loading = true;
            var session = _shell.CurrentSession;
            var result = await _shell.Auth.GetServersAsync(session);
            _loading = false;

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(_shell.CurrentSession, session))
                {
                    _shell.SignOut(result.Error);
                }
                return;
            }
            // A non-rejected failure is ignored and the existing cards stay.
            if (result.Success)
            {
                ApplyServers(result.Data);
            }
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            ReloadAsync();
        }

        private async void ReloadAsync()
        {
            if (_loading)
            {
                return;
            }
            _loading = true;
            // Set before the request, so later quiet refreshes run even if this first load fails.
            _loadedOnce = true;
            RefreshButton.IsEnabled = false;
            await LoadServersAsync();
            _loading = false;
            RefreshButton.IsEnabled = true;
        }

        private async Task LoadServersAsync()
        {
            ShowPanel(LoadingPanel);
            SubtitleText.Text = "Загружаем список…";

            var session = _shell.CurrentSession;
            var result = await _shell.Auth.GetServersAsync(session);

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(_shell.CurrentSession, session))
                {
                    _shell.SignOut(result.Error);
                }
                return;
            }

            if (!result.Success)
            {
                // Clearing the cards makes the next successful load rebuild them.
                _cards.Clear();
                ServersList.Children.Clear();
                ErrorDetails.Text = result.Error;
                SubtitleText.Text = "Список серверов недоступен";
                ShowPanel(ErrorPanel);
                return;
            }

            ApplyServers(result.Data);
        }

        private void ApplyServers(List<ServerInfo> servers)
        {
            // The cards are reused only with the same count and the same id at every index; [a, b]
            // against [b, a] fails and rebuilds.
            bool sameSet = servers.Count == _cards.Count;
            for (int i = 0; sameSet && i < servers.Count; i++)
            {
                sameSet = _cards[i].Server.Id == servers[i].Id;
            }

            if (sameSet)
            {
                for (int i = 0; i < servers.Count; i++)
                {
                    _cards[i].Update(servers[i]);
                }
            }
            else
            {
                _cards.Clear();
                ServersList.Children.Clear();
                foreach (var server in servers)
                {
                    var card = new ServerCard(server);
                    card.Activated += OnCardActivated;
                    _cards.Add(card);
                    ServersList.Children.Add(card);
                }
            }

            if (_cards.Count == 0)
            {
                SubtitleText.Text = "Серверы появятся здесь, когда будут запущены";
                ShowPanel(EmptyPanel);
                return;
            }

            SubtitleText.Text = ServersCountText(_cards.Count);
            ShowPanel(ServersScroll);
            // Each successful list load also refreshes statuses at once instead of waiting for the
            // timer.
            PollStatuses();
        }

        private void ShowPanel(UIElement panel)
        {
            var panels = new UIElement[] { ServersScroll, LoadingPanel, EmptyPanel, ErrorPanel };
            foreach (var p in panels)
            {
                p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static string ServersCountText(int count)
        {
            // Picks the wording by count: 21 gives mod100 21 and mod10 1, so the singular form; 12
            // falls in 11–14 and takes the many form; 23 takes the 2–4 form.
            int mod100 = count % 100;
            int mod10 = count % 10;
            if (mod100 >= 11 && mod100 <= 14)
            {
                return "Доступно " + count + " серверов";
            }
            if (mod10 == 1)
            {
                return "Доступен " + count + " сервер";
            }
            if (mod10 >= 2 && mod10 <= 4)
            {
                return "Доступно " + count + " сервера";
            }
            return "Доступно " + count + " серверов";
        }

        private void OnCardActivated(object sender, EventArgs e)
        {
            var card = (ServerCard)sender;
            _shell.ShowServer(card.Server);
        }

        private async void PollStatuses()
        {
            // With no cards there is nothing to update, so no request is made.
            if (_pollingStatuses || _cards.Count == 0)
            {
                return;
            }
            _pollingStatuses = true;
            var result = await _shell.Auth.GetStatusesAsync(_shell.CurrentSession);
            _pollingStatuses = false;

            if (!result.Success)
            {
                return;
            }

            // Iterates a copy of the list; a server missing from the status map gets null.
            foreach (var card in _cards.ToArray())
            {
                ServerStatus status;
                card.SetStatus(result.Data.TryGetValue(card.Server.Id, out status) ? status : null);
            }
        }
    }
}
