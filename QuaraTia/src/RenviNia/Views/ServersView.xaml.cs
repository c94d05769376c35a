/*
 * Shows the server list as cards, with loading, empty and error panels. Statuses are polled every
 * 10 seconds while the view is loaded. The first load (and the refresh button) does a full reload
 * with the spinner. Later loads and hub activations refresh quietly in the background.
 * ApplyServers reuses existing cards when the server ids match in order. A rejected request signs
 * out through the shell only if the session did not change meanwhile.
 */
using RenviNia.Controls;
using RenviNia.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace RenviNia.Views
{
    public partial class ServersView : UserControl
    {
        public ServersView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            // The timer is stopped on Unloaded and restarted on each Loaded.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _statusTimer.Tick += (s, e) => PollStatuses();

            Loaded += OnLoaded;
            Unloaded += (s, e) => _statusTimer.Stop();
        }

        private readonly ShellWindow _shell;
        private readonly DispatcherTimer _statusTimer;
        private readonly List<ServerCard> _cards = new List<ServerCard>();
        /// <summary>
        /// _loading is shared by ReloadAsync and RefreshQuietly so only one list request runs at a
        /// time. _pollingStatuses does the same for status polls.
        /// </summary>
        private bool _pollingStatuses;
        private bool _loadedOnce;
        private bool _loading;

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Start();

            // On a later load, such as returning from a server, the existing list stays and both
            // list and statuses refresh in the background.
            if (_loadedOnce)
            {
                PollStatuses();
                RefreshQuietly();
            }
            else
            {
                ReloadAsync();
            }
        }

        internal async void RefreshQuietly()
        {
            // Skipped before the first full load. A failure other than rejection leaves the
            // current list untouched.
            if (_loading || !_loadedOnce) return;
            _loading = true;
            var session = _shell.CurrentSession;
            var result = await _shell.Auth.GetServersAsync(session);
            _loading = false;
            if (result.Status == ApiStatus.Rejected)
            {
                // Signs out only if the shell still holds the session the request was made with.
                if (ReferenceEquals(_shell.CurrentSession, session)) _shell.SignOut(result.Error);
                return;
            }
            if (result.Success) ApplyServers(result.Data);
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e)
        {
            ReloadAsync();
        }

        private async void ReloadAsync()
        {
            if (_loading) return;
            _loading = true;
            // Set before the request, so later loads use the quiet path even if this load fails.
            _loadedOnce = true;
            RefreshButton.IsEnabled = false;
            await LoadServersAsync();
            _loading = false;
            RefreshButton.IsEnabled = true;
        }

        private async System.Threading.Tasks.Task LoadServersAsync()
        {
            ShowPanel(LoadingPanel);
            SubtitleText.Text = "Загружаем список…";

            var session = _shell.CurrentSession;
            var result = await _shell.Auth.GetServersAsync(session);
            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(_shell.CurrentSession, session)) _shell.SignOut(result.Error);
                return;
            }
            if (!result.Success)
            {
                // Cards are cleared so the next successful load rebuilds the list rather than
                // updating stale cards.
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
            // Reuse needs identical ids in the same order: [a,b] against [a,b] updates the cards
            // in place; [a,b] against [a,c] or [b,a] rebuilds them all.
            bool same = servers.Count == _cards.Count;
            for (int i = 0; same && i < servers.Count; i++)
                same = _cards[i].Server.Id == servers[i].Id;
            if (same)
            {
                for (int i = 0; i < servers.Count; i++)
                    _cards[i].Update(servers[i]);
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
            }
            else
            {
                SubtitleText.Text = ServersCountText(_cards.Count);
                ShowPanel(ServersScroll);
                // Statuses are fetched right after the list changes rather than waiting for the
                // timer.
                PollStatuses();
            }
        }

        private void ShowPanel(UIElement panel)
        {
            foreach (var p in new UIElement[] { ServersScroll, LoadingPanel, EmptyPanel, ErrorPanel })
                p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Picks the noun form from the last two digits: 21 gives n=21, r=1 and the singular; 112
        /// gives n=12 and the third form; 23 gives r=3 and the second form.
        /// </summary>
        private static string ServersCountText(int count)
        {
            int n = count % 100;
            int r = count % 10;
            if (n >= 11 && n <= 14) return "Доступно " + count + " серверов";
            if (r == 1) return "Доступен " + count + " сервер";
            if (r >= 2 && r <= 4) return "Доступно " + count + " сервера";
            return "Доступно " + count + " серверов";
        }

        private void OnCardActivated(object sender, EventArgs e)
        {
            _shell.ShowServer(((ServerCard)sender).Server);
        }

        private async void PollStatuses()
        {
            // Skipped while a poll is in flight or when there are no cards.
            if (_pollingStatuses || _cards.Count == 0) return;
            _pollingStatuses = true;

            var result = await _shell.Auth.GetStatusesAsync(_shell.CurrentSession);
            _pollingStatuses = false;
            // A failed poll keeps the statuses already shown.
            if (!result.Success) return;

            foreach (var card in _cards.ToArray())
            {
                ServerStatus status;
                // A card whose id is missing from the result gets a null status.
                card.SetStatus(result.Data.TryGetValue(card.Server.Id, out status) ? status : null);
            }
        }
    }
}
