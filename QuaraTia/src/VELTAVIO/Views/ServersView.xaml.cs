/*
 * Shows the game servers as cards and keeps them current while the view is loaded. The first
 * Loaded runs ReloadAsync with the loading panel; later Loaded events and hub activation go
 * through RefreshQuietly, which skips that panel. Both fetch gate info, resolve it against the
 * server config and pass the list to ApplyServers, which rebinds account badges and starts a
 * status poll. A 10-second DispatcherTimer repeats the poll, and the _loading and _pollingStatuses
 * flags keep fetches and polls from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using VELTAVIO.Controls;
using VELTAVIO.Services;

namespace VELTAVIO.Views
{
    /// <summary>
    /// Список серверов карточками; статус серверов опрашивается каждые 10 секунд,
    /// пока экран на виду.
    /// </summary>
    public partial class ServersView : UserControl
    {
        private readonly ShellWindow _shell;
        private readonly DispatcherTimer _statusTimer;
        private readonly List<ServerCard> _cards = new List<ServerCard>();
        private List<GameServer> _servers = new List<GameServer>();
        /// <summary>
        /// Stays true while a status round is in flight, so timer ticks and ApplyServers calls
        /// during that time skip polling instead of stacking requests.
        /// </summary>
        private bool _pollingStatuses;
        /// <summary>
        /// Set by the first ReloadAsync. Until then RefreshQuietly returns at once, and OnLoaded
        /// performs the full reload with the loading panel.
        /// </summary>
        private bool _loadedOnce;
        /// <summary>
        /// Shared by ReloadAsync and RefreshQuietly, so only one gate info request from this view
        /// runs at a time.
        /// </summary>
        private bool _loading;

        public ServersView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _statusTimer.Tick += delegate { PollStatuses(); };

            Loaded += OnLoaded;
            Unloaded += delegate
            {
                _statusTimer.Stop();
                _shell.AccountsChanged -= ShowAccounts;
            };
        }

        /// <summary>
        /// При повторном показе список не перезагружается с панелью загрузки, а
        /// обновляется тихо.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing the handler before adding it leaves a single subscription even if Loaded
            // fires again without an Unloaded in between.
            _shell.AccountsChanged -= ShowAccounts;
            _shell.AccountsChanged += ShowAccounts;
            _statusTimer.Start();

            if (_loadedOnce)
            {
                ShowAccounts();
                PollStatuses();
                RefreshQuietly();
            }
            else
            {
                ReloadAsync();
            }
        }

        /// <summary>
        /// Обновление списка без панели загрузки: пока экран был невидим, список мог
        /// устареть точно так же, как и учётные записи.
        /// </summary>
        internal async void RefreshQuietly()
        {
            if (_loading || !_loadedOnce)
            {
                return;
            }
            _loading = true;
            GateInfo info = await _shell.Gate.GetInfoAsync();
            _loading = false;
            // A null info leaves the current cards as they are. Accounts are then requested
            // without force, so the three-second throttle in ShellWindow still applies.
            if (info != null)
            {
                ApplyServers(ServerList.Resolve(info, _shell.Server));
            }
            _shell.RefreshAccountsAsync();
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
            _loadedOnce = true;
            RefreshButton.IsEnabled = false;
            ShowPanel(LoadingPanel);
            SubtitleText.Text = "Загружаем список…";

            GateInfo info = await _shell.Gate.GetInfoAsync();
            // Here the result reaches ApplyServers whether or not info is null. The accounts
            // request passes force to bypass the three-second throttle, since the user asked for a
            // reload.
            ApplyServers(ServerList.Resolve(info, _shell.Server));
            _shell.RefreshAccountsAsync(true);

            _loading = false;
            RefreshButton.IsEnabled = true;
        }

        private void ApplyServers(List<GameServer> servers)
        {
            _servers = servers;

            // Обновление обычно меняет только счётчик онлайна: список перестраивается,
            // только когда его состав действительно изменился, — иначе при каждом
            // обновлении карточки пересоздавались бы и сбрасывали наведение.
            bool same = servers.Count == _cards.Count;
            // Compares ids position by position. Cards A,B against servers A,B with new player
            // counts match, so the cards are updated in place; servers A,C, or a list of a
            // different length, rebuild every card.
            for (int i = 0; same && i < servers.Count; i++)
            {
                same = _cards[i].Server.Id == servers[i].Id;
            }

            if (same)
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
                foreach (GameServer server in servers)
                {
                    ServerCard card = new ServerCard(server);
                    card.Activated += OnCardActivated;
                    _cards.Add(card);
                    ServersList.Children.Add(card);
                }
            }

            // An empty list shows EmptyPanel and returns before ShowAccounts and PollStatuses, so
            // there is nothing to bind or poll.
            if (_cards.Count == 0)
            {
                SubtitleText.Text = "Серверы появятся здесь, когда будут запущены";
                ShowPanel(EmptyPanel);
                return;
            }

            SubtitleText.Text = ServersCountText(_cards.Count);
            ShowPanel(ServersScroll);
            ShowAccounts();
            PollStatuses();
        }

        /// <summary>
        /// Бейдж учётной записи игрока на карточке каждого сервера.
        /// </summary>
        private void ShowAccounts()
        {
            AccountSet accounts = _shell.Accounts;
            foreach (ServerCard card in _cards)
            {
                // Before any account set has arrived, or after the session expires, every card is
                // given null.
                card.SetAccount(accounts != null ? accounts.For(card.Server.Id) : null);
            }
        }

        private void ShowPanel(UIElement panel)
        {
            UIElement[] panels = new UIElement[] { ServersScroll, LoadingPanel, EmptyPanel, ErrorPanel };
            foreach (UIElement element in panels)
            {
                element.Visibility = element == panel ? Visibility.Visible : Visibility.Collapsed;
            }
        }

        private static string ServersCountText(int count)
        {
            // Picks the Russian plural form. For example, 12 gives mod100 12 and "серверов", 21
            // gives mod10 1 and "сервер", 23 gives "сервера", and 111 falls under the 11–14 rule
            // through mod100, giving "серверов".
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
            // The whole current list is passed along with the chosen server, so ServerView
            // receives the same ordering the user sees.
            _shell.OpenServer(((ServerCard)sender).Server, _servers);
        }

        private async void PollStatuses()
        {
            if (_pollingStatuses || _cards.Count == 0)
            {
                return;
            }
            _pollingStatuses = true;

            // Снимок карточек: пока идут запросы, список могут пересоздать, а ответы
            // должны попасть в те карточки, для которых их запрашивали.
            ServerCard[] cards = _cards.ToArray();
            Task<ServerStatus>[] requests = new Task<ServerStatus>[cards.Length];
            for (int i = 0; i < cards.Length; i++)
            {
                // All queries start before any is awaited, so the servers are polled in parallel
                // rather than one after another.
                requests[i] = ServerStatusService.QueryAsync(cards[i].Server.Ip, cards[i].Server.Port);
            }

            // Task.WhenAll returns results in request order, so results[i] always belongs to
            // cards[i] from the snapshot, even if the cards were replaced in the meantime.
            ServerStatus[] results = await Task.WhenAll(requests);
            _pollingStatuses = false;

            for (int i = 0; i < cards.Length; i++)
            {
                cards[i].SetStatus(results[i]);
            }
        }
    }
}
