/*
 * Runs the launcher's server screen: it lists game servers as selectable rows and shows the
 * selected server's cover, mode, description, live status and news, checks that the game and its
 * Samp client are installed, and starts play. Three DispatcherTimers re-poll server status, gate
 * info with news, and the local installation while the view is loaded. Each of those async
 * refreshes guards itself with a running flag, and the status and requirement checks add an
 * "again" flag so overlapping requests fold into one extra pass. The fields _selected, _status,
 * _location, the shell's account set and the _busy and _sampBusy flags form the shared state.
 * UpdateHint turns that state into the play button's enabled flag and the hint text, so most state
 * changes end by calling it. Pressing play syncs client files, asks the gate for a ticket,
 * launches the game and hands the ticket to the shell for voice.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using VELTAVIO.Controls;
using VELTAVIO.Services;

namespace VELTAVIO.Views
{
    public partial class ServerView : UserControl
    {
        /// <summary>
        /// ShowNews stops adding entries once this many are shown, and the count caption then
        /// reports how many were left out.
        /// </summary>
        private const int MaxNewsShown = 10;
        /// <summary>
        /// Used only in requirement texts and button labels; the version actually downloaded comes
        /// from the package that SampInstaller.PackageFor returns.
        /// </summary>
        private const string SampTargetVersion = "0.3.DL-R1";

        private readonly ShellWindow _shell;
        /// <summary>
        /// Each timer runs only between Loaded and Unloaded; OnLoaded starts all three and the
        /// Unloaded handler stops them.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;
        private readonly DispatcherTimer _newsTimer;
        private readonly DispatcherTimer _requirementsTimer;
        /// <summary>
        /// Replaced as a whole by SetServers, never edited in place. PollStatusAsync relies on this
        /// and compares list references to drop results that belong to a list that has since been
        /// replaced.
        /// </summary>
        private List<GameServer> _servers = new List<GameServer>();
        private readonly List<ServerRow> _rows = new List<ServerRow>();
        /// <summary>
        /// A missing key means the server has not been polled yet. A key mapped to null means the
        /// last poll got no answer, which the UI shows as offline. Cleared whenever SetServers
        /// installs a new list.
        /// </summary>
        private readonly Dictionary<GameServer, ServerStatus> _status = new Dictionary<GameServer, ServerStatus>();
        /// <summary>
        /// Holds game paths for which an automatic client install has already been tried; the
        /// no-game case shares one empty key. Comparison ignores case, so paths that differ only in
        /// letter case count once. Nothing in this class removes entries, so each path gets at most
        /// one automatic attempt while the view exists.
        /// </summary>
        private readonly HashSet<string> _sampAutoTried = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private GameServer _selected;
        private List<NewsEntry> _news;
        private GameLocation _location;
        /// <summary>
        /// True from OnLoaded until Unloaded. Timer callbacks and async continuations check it so
        /// they do no further work once the view has left the tree.
        /// </summary>
        private bool _active;
        /// <summary>
        /// _polling marks a status poll in flight. _pollAgain records that another poll was asked
        /// for meanwhile, so the running loop makes one more pass instead of starting a parallel
        /// one.
        /// </summary>
        private bool _polling;
        private bool _pollAgain;
        private bool _loadingNews;
        /// <summary>
        /// Set only through SetBusy while a launch is in progress. Most handlers return at once
        /// while it is true.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// True only while ClientSync.Run is executing, so progress reports that arrive after
        /// syncing has finished cannot overwrite the later launch hints.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// Same coalescing pair as _polling/_pollAgain, used for the installation scan in
        /// RefreshRequirementsAsync.
        /// </summary>
        private bool _checkingRequirements;
        private bool _checkRequirementsAgain;
        /// <summary>
        /// _sampBusy covers the whole download-and-install job. _sampInstalling switches to true
        /// when the install phase begins, so late download progress no longer overwrites the
        /// install stage, and a failure in this phase can be told apart from a download failure.
        /// </summary>
        private bool _sampBusy;
        private bool _sampInstalling;
        /// <summary>
        /// The last client download or install failure message. It is cleared at the start of each
        /// InstallSampAsync run and shown in the requirement panel and in the hint.
        /// </summary>
        private string _sampError;
        /// <summary>
        /// Current stage title and detail text, shown in the client requirement row and in the hint
        /// while _sampBusy is set.
        /// </summary>
        private string _sampStage = "";
        private string _sampStageDetail = "";
        /// <summary>
        /// The server for which NickBox last held a character-creation nick. ShowSelectedAccount
        /// compares it with _selected to clear the box after switching servers.
        /// </summary>
        private GameServer _nickFor;
        /// <summary>
        /// True while a character-creation request is outstanding. It keeps the play button
        /// disabled and blocks a second request.
        /// </summary>
        private bool _creating;

        /// <summary>
        /// Builds the initial rows and wires the timers. Nothing starts until Loaded fires.
        /// </summary>
        public ServerView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;
            // Must run after InitializeComponent because it fills named controls. It is passed
            // null gate info, so this first list comes from the shell's own server data until
            // ApplyInfo supplies a fresh one.
            SetServers(ServerList.Resolve(null, _shell.Server));
            // Subscribed here and again in OnLoaded, because the Unloaded handler detaches it and
            // a view can be loaded again.
            _shell.AccountsChanged += ShowAccounts;

            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _statusTimer.Tick += (s, e) => PollStatusAsync();

            _newsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(120) };
            _newsTimer.Tick += (s, e) => LoadNewsAsync();

            _requirementsTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            // Rescans only while the game is not yet ready and no launch or client install is
            // running. Once _location.Ready is true the tick does nothing, so a fully set-up
            // machine is not rescanned every 10 seconds.
            _requirementsTimer.Tick += async (s, e) =>
            {
                if (_active && !_busy && !_sampBusy && (_location == null || !_location.Ready))
                {
                    await RefreshRequirementsAsync();
                }
            };

            Loaded += OnLoaded;
            // Detaching from AccountsChanged keeps the shell from updating controls of a view that
            // is no longer shown. OnLoaded restores the subscription and restarts the timers.
            Unloaded += (s, e) =>
            {
                _active = false;
                _statusTimer.Stop();
                _newsTimer.Stop();
                _requirementsTimer.Stop();
                _shell.AccountsChanged -= ShowAccounts;
            };
        }

        /// <summary>
        /// In legacy mode the player types the nick, and it is kept in local settings, instead of
        /// being taken from a per-server account.
        /// </summary>
        private bool LegacyNick
        {
            get { return _shell.Accounts != null && _shell.Accounts.Legacy; }
        }

        /// <summary>
        /// Returns null both when the account set is not known yet and when it has no entry for the
        /// selected server. UpdateHint tells these cases apart by checking _shell.Accounts itself.
        /// </summary>
        private ServerAccount SelectedAccount
        {
            get
            {
                if (_shell.Accounts == null)
                {
                    return null;
                }
                return _shell.Accounts.For(_selected.Id);
            }
        }

        /// <summary>
        /// True when the selected server's account allows creating a character from this screen. In
        /// that case the play button becomes a create button.
        /// </summary>
        private bool CreatingHere
        {
            get
            {
                ServerAccount account = SelectedAccount;
                return account != null && account.CanCreateHere;
            }
        }

        /// <summary>
        /// Covers both a game launch and a client download/install, which are the two long
        /// operations this view can run.
        /// </summary>
        internal bool IsBusy
        {
            get { return _busy || _sampBusy; }
        }

        internal IList<GameServer> Servers
        {
            get { return _servers; }
        }

        /// <summary>
        /// Handler for the shell's AccountsChanged event. It rewrites each row's nick caption and
        /// then the selected server's nick box, label and hint.
        /// </summary>
        private void ShowAccounts()
        {
            foreach (ServerRow row in _rows)
            {
                ShowRowDetails(row);
            }
            ShowSelectedAccount();
        }

        /// <summary>
        /// Puts the nick box in one of three modes: editable and empty for creating a character,
        /// editable and prefilled in legacy mode, or read-only showing the account's nick on this
        /// server.
        /// </summary>
        private void ShowSelectedAccount()
        {
            ServerAccount account = SelectedAccount;
            bool noCharacter = account != null && account.CanCreate;
            bool creating = CreatingHere;

            NickBox.Visibility = noCharacter ? Visibility.Collapsed : Visibility.Visible;
            CreateAccountButton.Visibility = noCharacter ? Visibility.Visible : Visibility.Collapsed;
            NickLabel.Foreground = (Brush)FindResource("TextMutedBrush");
            // While a launch is running, the label set by SetBusy stays in place so the text does
            // not flip back during the launch.
            PlayButtonText.Text = _busy ? PlayButtonText.Text : creating ? "СОЗДАТЬ" : "ИГРАТЬ";
            PlayIcon.Visibility = creating ? Visibility.Collapsed : Visibility.Visible;

            if (creating)
            {
                // Clears the box when it was showing a read-only account nick or was filled for a
                // different server, so a nick typed for one server is never offered for another. A
                // re-render for the same server keeps what the user typed.
                if (NickBox.IsReadOnly || !ReferenceEquals(_nickFor, _selected))
                {
                    NickBox.Text = "";
                }
                _nickFor = _selected;
                NickBox.IsReadOnly = false;
                NickBox.Cursor = null;
                // The tooltip and the label follow account.RolePlay, which also decides which rule
                // NickRules.IsValidFor applies when the character is created.
                NickBox.ToolTip = account.RolePlay
                    ? "Имя_Фамилия латиницей, например Ivan_Ivanov"
                    : "от 3 до 24 символов: латинские буквы, цифры и знаки _ . [ ] ( ) $ @ =";
                NickLabel.Text = account.RolePlay ? "НИК ПЕРСОНАЖА · ИМЯ_ФАМИЛИЯ" : "НИК ПЕРСОНАЖА";
            }
            else if (LegacyNick)
            {
                // Fills in a suggested nick only when coming from read-only mode or when the box
                // is empty, so the user's own edits survive account refreshes.
                if (NickBox.IsReadOnly || NickBox.Text.Length == 0)
                {
                    NickBox.Text = NickRules.Suggest(SettingsStore.Load());
                }
                NickBox.IsReadOnly = false;
                NickBox.Cursor = null;
                NickBox.ToolTip = "Имя_Фамилия латиницей, например Ivan_Ivanov";
                NickLabel.Text = "НИК В ИГРЕ · ИМЯ_ФАМИЛИЯ";
            }
            else
            {
                // Covers accounts whose nick is still unknown or missing: the box stays read-only
                // and empty, and the label reports whether this server has no character at all.
                bool hasNick = account != null && account.Nick != null;
                NickBox.IsReadOnly = true;
                NickBox.Cursor = Cursors.Arrow;
                NickBox.Text = hasNick ? account.Nick : "";
                NickBox.ToolTip = hasNick
                    ? "Ник вашего аккаунта на этом сервере. У каждого сервера свой ник, меняется он на сайте calraro.ru"
                    : null;
                NickLabel.Text = noCharacter ? "ПЕРСОНАЖА НА ЭТОМ СЕРВЕРЕ НЕТ" : "НИК НА ЭТОМ СЕРВЕРЕ";
            }
            UpdateHint();
        }

        /// <summary>
        /// Checks the typed nick, asks for confirmation, sends the create request to the gate and
        /// then hands the returned account set to the shell. Called from OnPlayClick whenever
        /// CreatingHere is true.
        /// </summary>
        private async Task CreateCharacterAsync()
        {
            ServerAccount account = SelectedAccount;
            // Captured before any await so the dialogs and the request all refer to the same
            // server even if the selection changes while a dialog is open.
            GameServer server = _selected;
            if (_busy || _creating || account == null || !account.CanCreateHere)
            {
                return;
            }

            string nick = NickBox.Text.Trim();
            // An empty nick fails validation as well, and that case gets its own dialog title
            // asking the player to come up with a nick.
            if (!NickRules.IsValidFor(account.RolePlay, nick))
            {
                await _shell.ShowMessageAsync(
                    nick.Length == 0 ? "Придумайте ник персонажа" : "Ник не подходит",
                    account.RolePlay
                        ? "Ник должен быть в виде Имя_Фамилия латинскими буквами: имя и фамилия начинаются с заглавной буквы, в каждой части от 2 до 12 букв, между ними знак подчёркивания, весь ник не длиннее 24 символов. Например: Ivan_Ivanov."
                        : "Ник в SA:MP — от 3 до 24 символов: латинские буквы, цифры и знаки _ . [ ] ( ) $ @ =.",
                    DialogKind.Warning, "Понятно", null);
                NickBox.Focus();
                NickBox.SelectAll();
                return;
            }

            bool confirmed = await _shell.ShowMessageAsync(
                "Создать персонажа?",
                "На сервере «" + server.Name + "» будет создан персонаж " + nick + ". Он появится и в вашем профиле на сайте calraro.ru. Сменить ник потом можно только через поддержку.",
                DialogKind.Info, "Создать", "Отмена");
            // The flags are checked again because a launch or another creation may have started
            // while the confirmation dialog was open.
            if (!confirmed || _busy || _creating)
            {
                return;
            }

            // Disabling the button and the box blocks a second submission and edits to the nick
            // while the request is outstanding.
            _creating = true;
            PlayButton.IsEnabled = false;
            NickBox.IsEnabled = false;
            SetHint("Создаём персонажа…", "Сервер «" + server.Name + "», ник " + nick, false);

            GateReply reply = await _shell.Gate.CreateCharacterAsync(_shell.SessionToken, server.Id, nick);
            _creating = false;
            // The box is re-enabled only if no launch started meanwhile, because SetBusy(true)
            // also disables it.
            NickBox.IsEnabled = !_busy;

            if (reply.Ok)
            {
                Log.Write("Создан персонаж " + nick + " на сервере №" + server.Id + ".");
                // The reply's JSON carries the updated account set. It is handed to the shell and
                // becomes the account state this view reads.
                _shell.UpdateAccounts(AccountSet.Parse(reply.Json));
                return;
            }

            // Restores the play button and the hint from current state before any error dialog is
            // shown.
            UpdateHint();
            if (reply.SessionExpired)
            {
                _shell.ExpireSession("Сессия истекла. Войдите в аккаунт заново.");
                return;
            }

            // Not awaited: the account refresh runs in the background so the rows reflect the
            // server's view after the failed attempt.
            _shell.RefreshAccountsAsync(true);
            await _shell.ShowMessageAsync("Не удалось создать персонажа", reply.Error, DialogKind.Error, "Понятно", null);
            NickBox.Focus();
            NickBox.SelectAll();
        }

        private void OnCreateAccountClick(object sender, RoutedEventArgs e)
        {
            _shell.OpenUrl("https://calraro.ru");
        }

        /// <summary>
        /// Attaches to account changes, shows the current accounts and starts the timers and the
        /// first status, news and installation checks. Only the installation check is awaited; the
        /// other two run on their own.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Removing before adding keeps a single subscription when this Loaded follows the
            // subscription made in the constructor.
            _shell.AccountsChanged -= ShowAccounts;
            _shell.AccountsChanged += ShowAccounts;
            ShowAccounts();
            // Set before the first polls start because SetServers, AutoInstallSamp and
            // InstallSampAsync consult it.
            _active = true;
            _statusTimer.Start();
            _newsTimer.Start();
            _requirementsTimer.Start();
            PollStatusAsync();
            LoadNewsAsync();
            await RefreshRequirementsAsync();
        }

        /// <summary>
        /// Replaces the server list, keeps the current selection by id when possible, and rebuilds
        /// every row. Example: if server 5 is selected and the new list still contains id 5, Pick
        /// gets 5. With no selection it gets the id saved in settings.
        /// </summary>
        private void SetServers(List<GameServer> servers)
        {
            int preferredId = _selected != null && _selected.Id > 0 ? _selected.Id : SettingsStore.Load().ServerId;
            _servers = servers;
            // Old results are keyed by the previous GameServer objects and would never match the
            // new ones, so they are dropped and the servers show as "checking" until the next
            // poll.
            _status.Clear();
            _selected = ServerList.Pick(servers, preferredId);

            _rows.Clear();
            ServerListPanel.Children.Clear();
            foreach (GameServer server in servers)
            {
                ServerRow row = BuildServerRow(server);
                _rows.Add(row);
                ServerListPanel.Children.Add(row.Button);
                // Row icons load asynchronously, and without an accept callback the image is
                // applied whenever it arrives.
                LoadPicture(server.IconUrl, 64, row.Icon, null);
            }

            // The view always uses the single-server layout: the list block is collapsed and the
            // selected server's header is shown instead.
            ServersBlock.Visibility = Visibility.Collapsed;
            SingleServerHeader.Visibility = Visibility.Visible;
            DetailsPanel.Margin = new Thickness(20, 18, 20, 20);
            ServerCountText.Text = servers.Count.ToString(CultureInfo.InvariantCulture);

            ShowSelected();
            // News is re-rendered because news items show server names looked up in the new list.
            if (_news != null)
            {
                ShowNews();
            }
            // Polls right away so the new rows do not wait up to one timer interval for their
            // first status.
            if (_active)
            {
                PollStatusAsync();
            }
        }

        /// <summary>
        /// Builds one list row: a three-column grid with the icon frame, then the name over a
        /// details caption, then a status dot with the player count. The returned ServerRow keeps
        /// references to the parts that later updates change.
        /// </summary>
        private ServerRow BuildServerRow(GameServer server)
        {
            var name = new TextBlock
            {
                Style = (Style)FindResource("BaseTextStyle"),
                FontWeight = FontWeights.SemiBold,
                Text = server.Name,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            var details = new TextBlock
            {
                Style = (Style)FindResource("CaptionText"),
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 3, 0, 0)
            };
            var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(name);
            info.Children.Add(details);

            var dot = new Ellipse
            {
                Width = 7,
                Height = 7,
                VerticalAlignment = VerticalAlignment.Center,
                Fill = (Brush)FindResource("TextMutedBrush")
            };
            var online = new TextBlock
            {
                Style = (Style)FindResource("SecondaryText"),
                FontSize = 12,
                Margin = new Thickness(6, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = "…"
            };
            var status = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 0, 0)
            };
            status.Children.Add(dot);
            status.Children.Add(online);

            // The bundled small logo is shown until LoadPicture replaces it with the server's own
            // icon.
            var icon = new Image
            {
                Width = 30,
                Height = 30,
                Stretch = Stretch.UniformToFill,
                Source = new BitmapImage(new Uri("pack://application:,,,/Images/little_logo.png"))
            };
            RenderOptions.SetBitmapScalingMode(icon, BitmapScalingMode.HighQuality);
            var iconFrame = new Border
            {
                Width = 34,
                Height = 34,
                CornerRadius = new CornerRadius(8),
                Background = (Brush)FindResource("InsetSurfaceBrush"),
                BorderBrush = (Brush)FindResource("BorderSubtleBrush"),
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 10, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = icon
            };

            Grid.SetColumn(info, 1);
            Grid.SetColumn(status, 2);
            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.Children.Add(iconFrame);
            layout.Children.Add(info);
            layout.Children.Add(status);

            // All rows share the "Servers" group, so checking one unchecks the rest.
            var button = new RadioButton
            {
                Style = (Style)FindResource("ServerListItem"),
                GroupName = "Servers",
                Content = layout,
                IsChecked = ReferenceEquals(server, _selected),
                ToolTip = server.Description.Length > 0 ? server.Title + "\n" + server.Description : server.Title
            };
            // Automation ids are built from the server id so UI automation can find a row whatever
            // its name.
            AutomationProperties.SetAutomationId(button, "Server" + server.Id.ToString(CultureInfo.InvariantCulture));
            AutomationProperties.SetName(button, server.Title);
            button.Checked += (s, e) => SelectServer(server);

            var row = new ServerRow
            {
                Server = server,
                Button = button,
                Dot = dot,
                Online = online,
                Details = details,
                Icon = icon
            };
            ShowRowDetails(row);
            return row;
        }

        /// <summary>
        /// Rewrites a row's caption as the mode, then the nick when an account is known. Example:
        /// mode "RP" with nick "Ivan_Ivanov" gives "RP · Ivan_Ivanov"; with no account, or a
        /// pending one, only "RP" is shown. An empty mode shows a generic word instead.
        /// </summary>
        private void ShowRowDetails(ServerRow row)
        {
            GameServer server = row.Server;
            row.Details.Inlines.Clear();
            row.Details.Inlines.Add(new Run(server.Mode.Length > 0 ? server.Mode : "Сервер"));

            ServerAccount account = _shell.Accounts != null ? _shell.Accounts.For(server.Id) : null;
            if (account == null || account.Pending)
            {
                return;
            }

            row.Details.Inlines.Add(new Run(" · "));
            if (account.Nick == null)
            {
                // A server without a nick shows either that the nick was rejected, in the warning
                // colour, or that there is no character, in the disabled colour.
                row.Details.Inlines.Add(new Run(account.NickRejected ? "ник не принят" : "нет персонажа")
                {
                    Foreground = (Brush)FindResource(account.NickRejected ? "WarningBrush" : "TextDisabledBrush")
                });
                return;
            }
            // A nick the account cannot play with is shown in the warning colour.
            row.Details.Inlines.Add(new Run(account.Nick)
            {
                Foreground = (Brush)FindResource(account.CanPlay ? "TextSecondaryBrush" : "WarningBrush")
            });
        }

        /// <summary>
        /// Opens the given server from outside this view and saves it as the preferred server. When
        /// the id is already in the rows, checking its button selects it through the Checked
        /// handler. Otherwise the list is rebuilt from the servers passed in.
        /// </summary>
        internal void OpenServer(GameServer server, List<GameServer> servers)
        {
            if (_busy)
            {
                return;
            }

            LauncherSettings settings = SettingsStore.Load();
            if (settings.ServerId != server.Id)
            {
                settings.ServerId = server.Id;
                SettingsStore.Save(settings);
            }

            foreach (ServerRow row in _rows)
            {
                if (row.Server.Id == server.Id)
                {
                    if (ReferenceEquals(row.Server, _selected))
                    {
                        return;
                    }
                    // Setting IsChecked raises Checked, which runs SelectServer. This avoids two
                    // code paths for selection.
                    row.Button.IsChecked = true;
                    return;
                }
            }

            // With _selected null, SetServers takes the preferred id from settings, which was just
            // set to server.Id above, so the rebuilt list opens on the requested server.
            _selected = null;
            SetServers(new List<GameServer>(servers));
            ShowAccounts();
            PollStatusAsync();
        }

        private void OnBackToServersClick(object sender, RoutedEventArgs e)
        {
            _shell.ShowServers();
        }

        /// <summary>
        /// Reached from a row's Checked event. It saves the choice to settings only when it changed
        /// and redraws the details pane.
        /// </summary>
        private void SelectServer(GameServer server)
        {
            if (ReferenceEquals(server, _selected))
            {
                return;
            }
            _selected = server;
            LauncherSettings settings = SettingsStore.Load();
            if (settings.ServerId != server.Id)
            {
                settings.ServerId = server.Id;
                SettingsStore.Save(settings);
            }
            ShowSelected();
        }

        /// <summary>
        /// Shows the placeholder logo, then swaps in the cover once it loads. If another server has
        /// been selected by then, the accept callback returns false and the late image is dropped.
        /// </summary>
        private void ShowCover(GameServer server)
        {
            CoverImage.Source = null;
            CoverImage.Visibility = Visibility.Collapsed;
            CoverLogo.Visibility = Visibility.Visible;
            LoadPicture(server.ImageUrl, 600, CoverImage, () =>
            {
                if (!ReferenceEquals(server, _selected))
                {
                    return false;
                }
                CoverImage.Visibility = Visibility.Visible;
                CoverLogo.Visibility = Visibility.Collapsed;
                return true;
            });
        }

        /// <summary>
        /// A null url leaves the target as it is, and a null picture from the cache does too. When
        /// accept is given it runs after the load and can veto applying the picture.
        /// </summary>
        private async void LoadPicture(string url, int width, Image target, Func<bool> accept)
        {
            if (url == null)
            {
                return;
            }
            ImageSource picture = await PictureCache.GetAsync(url, width);
            if (picture == null || accept != null && !accept())
            {
                return;
            }
            target.Source = picture;
        }

        /// <summary>
        /// Publishes the selection to the shell, then fills the name, cover, mode pill and
        /// description, and finally the status and account parts.
        /// </summary>
        private void ShowSelected()
        {
            GameServer server = _selected;
            _shell.SelectedServer = server;
            ServerNameText.Text = server.Name;
            TitleText.Text = server.Name;
            TitleText.ToolTip = server.Name;
            ShowCover(server);

            bool hasMode = server.Mode.Length > 0;
            ModePillText.Text = server.Mode;
            ModePill.Visibility = hasMode ? Visibility.Visible : Visibility.Collapsed;

            bool hasDescription = server.Description.Length > 0;
            DescriptionText.Text = server.Description;
            DescriptionText.ToolTip = hasDescription ? server.Description : null;
            DescriptionText.Visibility = hasDescription ? Visibility.Visible : Visibility.Collapsed;

            ShowSelectedStatus();
            ShowSelectedAccount();
        }

        /// <summary>
        /// Queries every server at once and applies all results after the slowest one answers. If a
        /// tick or SetServers asks for a poll while one is running, _pollAgain causes exactly one
        /// more pass after the current one.
        /// </summary>
        private async void PollStatusAsync()
        {
            if (_polling)
            {
                _pollAgain = true;
                return;
            }
            _polling = true;
            do
            {
                _pollAgain = false;
                List<GameServer> servers = _servers;
                var queries = new Task<ServerStatus>[servers.Count];
                for (int i = 0; i < servers.Count; i++)
                {
                    queries[i] = ServerStatusService.QueryAsync(servers[i].Ip, servers[i].Port);
                }
                ServerStatus[] results = await Task.WhenAll(queries);
                // Results are applied only if the list was not replaced during the await. A
                // replaced list has its own poll queued by SetServers.
                if (ReferenceEquals(servers, _servers))
                {
                    for (int i = 0; i < servers.Count; i++)
                    {
                        ApplyStatus(servers[i], results[i]);
                    }
                }
            }
            while (_pollAgain);
            _polling = false;
        }

        /// <summary>
        /// A null status means no answer: the row gets the danger colour and "выключен" instead of
        /// players over max players. Recording it in _status is what lets the details pane show
        /// "offline" rather than "checking".
        /// </summary>
        internal void ApplyStatus(GameServer server, ServerStatus status)
        {
            _status[server] = status;
            foreach (ServerRow row in _rows)
            {
                if (ReferenceEquals(row.Server, server))
                {
                    row.Dot.Fill = (Brush)FindResource(status != null ? "SuccessBrush" : "DangerBrush");
                    row.Online.Text = status != null
                        ? status.Players.ToString() + " / " + status.MaxPlayers.ToString()
                        : "выключен";
                }
            }
            if (ReferenceEquals(server, _selected))
            {
                ShowSelectedStatus();
            }
        }

        /// <summary>
        /// The configured mode wins over the one the server reports, and the tooltip shows the
        /// reported one. Example: configured mode "" and reported " RP " give "RP"; with neither, a
        /// dash is shown.
        /// </summary>
        private void ShowSelectedStatus()
        {
            GameServer server = _selected;
            ServerStatus status;
            bool known = _status.TryGetValue(server, out status);
            string reportedMode = status != null && !string.IsNullOrWhiteSpace(status.GameMode) ? status.GameMode.Trim() : null;
            string mode = server.Mode.Length > 0 ? server.Mode : reportedMode;
            ModeText.Text = mode ?? "—";
            ModeText.ToolTip = reportedMode ?? mode;

            if (status != null)
            {
                string players = status.Players.ToString() + " / " + status.MaxPlayers.ToString();
                StatusDot.Fill = (Brush)FindResource("SuccessBrush");
                StatusText.Text = "Сервер онлайн · " + players;
                OnlineText.Text = players;
                PingText.Text = status.PingMs.ToString() + " мс";
            }
            else
            {
                // Known but null means the server did not answer. Not known means no poll has
                // finished yet.
                StatusDot.Fill = (Brush)FindResource(known ? "DangerBrush" : "TextMutedBrush");
                StatusText.Text = known ? "Сервер выключен" : "Проверяем сервер…";
                OnlineText.Text = "—";
                PingText.Text = "—";
            }
            UpdateHint();
        }

        /// <summary>
        /// Each run also starts a background account refresh, not awaited. Overlapping runs are
        /// skipped outright instead of being queued.
        /// </summary>
        private async void LoadNewsAsync()
        {
            if (_loadingNews)
            {
                return;
            }
            _shell.RefreshAccountsAsync(false);
            _loadingNews = true;
            GateInfo info = await _shell.Gate.GetInfoAsync();
            _loadingNews = false;
            ApplyInfo(info);
        }

        /// <summary>
        /// Applies gate info: news, a server list update and the launcher update notice.
        /// </summary>
        internal void ApplyInfo(GateInfo info)
        {
            // A failed fetch keeps the news already shown. The error text appears only if no news
            // was ever loaded.
            if (info == null)
            {
                if (_news == null)
                {
                    NewsStatusText.Text = "Не удалось получить новости: шлюз сервера недоступен.";
                }
                return;
            }

            _news = info.News;
            List<GameServer> servers = ServerList.Resolve(info, _shell.Server);
            // The server list is rebuilt only when it actually changed and no launch is running,
            // because SetServers tears down and recreates every row.
            if (!_busy && !SameServers(servers, _servers))
            {
                SetServers(servers);
            }
            else
            {
                // SetServers already re-renders news, so the news is drawn here only on the path
                // that skips it.
                ShowNews();
            }

            // The notice appears only when both versions parse and the gate's version is strictly
            // higher.
            bool updateAvailable = IsNewer(info.LauncherVersion, AppConfig.Version);
            UpdateNoticeText.Text = updateAvailable
                ? "Вышла новая версия лаунчера — " + info.LauncherVersion + " (у вас " + AppConfig.Version + "). Скачайте её, чтобы всё работало как надо."
                : "";
            UpdateNoticeText.Visibility = updateAvailable ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Compares two lists position by position, using each field that affects rows or
        /// connection. The same servers in a different order count as different and cause a
        /// rebuild.
        /// </summary>
        private static bool SameServers(List<GameServer> first, List<GameServer> second)
        {
            if (first.Count != second.Count)
            {
                return false;
            }
            for (int i = 0; i < first.Count; i++)
            {
                GameServer x = first[i];
                GameServer y = second[i];
                if (x.Id != y.Id || x.Name != y.Name || x.Mode != y.Mode || x.Description != y.Description
                    || x.Ip != y.Ip || x.Port != y.Port || x.Password != y.Password
                    || x.IconUrl != y.IconUrl || x.ImageUrl != y.ImageUrl)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Renders up to MaxNewsShown entries, highlighting the first. Example: 14 entries show 10
        /// items and the caption "последние 10 из 14". With 10 or fewer entries the caption is
        /// empty.
        /// </summary>
        private void ShowNews()
        {
            NewsPanel.Children.Clear();
            int shown = 0;
            foreach (NewsEntry entry in _news)
            {
                if (shown >= MaxNewsShown)
                {
                    break;
                }
                NewsPanel.Children.Add(BuildNewsItem(entry, shown == 0));
                shown++;
            }
            // The text is always set, but it is visible only when no entries were shown.
            NewsStatusText.Text = "Новостей пока нет.";
            NewsStatusText.Visibility = shown == 0 ? Visibility.Visible : Visibility.Collapsed;
            NewsCountText.Text = _news.Count > shown ? "последние " + shown + " из " + _news.Count : "";
        }

        /// <summary>
        /// Builds one news card. The meta row, holding the date and a pill with the server name, is
        /// added only when at least one of the two exists. Title and text are each optional, and
        /// the text's top margin exists only when a title is above it.
        /// </summary>
        private FrameworkElement BuildNewsItem(NewsEntry entry, bool newest)
        {
            var meta = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Margin = new Thickness(0, 0, 0, 5)
            };
            string date = FormatDate(entry.Date);
            if (date.Length > 0)
            {
                meta.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("CaptionText"),
                    FontSize = (double)FindResource("FontSizeMicro"),
                    Text = date,
                    Margin = new Thickness(0, 0, 10, 0),
                    VerticalAlignment = VerticalAlignment.Center
                });
            }
            // The pill appears only when the entry's server id matches a server in the current
            // list.
            string serverName = ServerList.NameOf(_servers, entry.ServerId);
            if (serverName != null)
            {
                meta.Children.Add(new Border
                {
                    Style = (Style)FindResource("AccentPill"),
                    Child = new TextBlock
                    {
                        Style = (Style)FindResource("AccentPillText"),
                        Text = serverName
                    }
                });
            }

            var body = new StackPanel();
            if (meta.Children.Count > 0)
            {
                body.Children.Add(meta);
            }
            if (entry.Title.Length > 0)
            {
                body.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("BaseTextStyle"),
                    FontSize = 14,
                    FontWeight = FontWeights.SemiBold,
                    Text = entry.Title,
                    TextWrapping = TextWrapping.Wrap
                });
            }
            if (!string.IsNullOrWhiteSpace(entry.Text))
            {
                body.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("SecondaryText"),
                    Text = entry.Text,
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 19,
                    Margin = new Thickness(0, entry.Title.Length > 0 ? 4 : 0, 0, 0)
                });
            }
            Grid.SetColumn(body, 1);

            var accent = new Rectangle
            {
                Width = 3,
                RadiusX = 1.5,
                RadiusY = 1.5,
                Margin = new Thickness(0, 2, 12, 1),
                Fill = (Brush)FindResource(newest ? "AccentBrush" : "AccentDimBrush")
            };

            var layout = new Grid();
            layout.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            layout.ColumnDefinitions.Add(new ColumnDefinition());
            layout.Children.Add(accent);
            layout.Children.Add(body);

            return new Border
            {
                Background = (Brush)FindResource("InsetSurfaceBrush"),
                BorderBrush = (Brush)FindResource("BorderSubtleBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)FindResource("RadiusMedium"),
                Padding = new Thickness(12, 10, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Child = layout
            };
        }

        /// <summary>
        /// Parses an exact year-month-day string and renders it in Russian long form with the month
        /// spelled out. Any other string is returned unchanged, and null becomes empty, which hides
        /// the date.
        /// </summary>
        private static string FormatDate(string value)
        {
            DateTime date;
            if (DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date))
            {
                return date.ToString("d MMMM yyyy", CultureInfo.GetCultureInfo("ru-RU"));
            }
            return value ?? "";
        }

        /// <summary>
        /// Compares numerically with System.Version, so "1.10" counts as newer than "1.9". A null
        /// candidate, or a value that does not parse, gives false.
        /// </summary>
        private static bool IsNewer(string candidate, string current)
        {
            Version candidateVersion;
            Version currentVersion;
            return Version.TryParse(candidate ?? "", out candidateVersion)
                && Version.TryParse(current, out currentVersion)
                && candidateVersion > currentVersion;
        }

        /// <summary>
        /// Rescans the installation on a pool thread, then applies the result on the UI thread.
        /// Settings are reloaded on each pass so a newly chosen game folder is picked up. Requests
        /// made during a scan set the again flag and cause one more pass.
        /// </summary>
        private async Task RefreshRequirementsAsync()
        {
            if (_checkingRequirements)
            {
                _checkRequirementsAgain = true;
                return;
            }
            _checkingRequirements = true;
            try
            {
                do
                {
                    _checkRequirementsAgain = false;
                    LauncherSettings settings = SettingsStore.Load();
                    GameLocation location = await Task.Run(() => GameLocator.Locate(settings));
                    ApplyRequirements(location);
                }
                while (_checkRequirementsAgain);
            }
            finally
            {
                _checkingRequirements = false;
            }
            AutoInstallSamp();
        }

        /// <summary>
        /// Stores the scan result, updates the game requirement row and its buttons, then redraws
        /// the client row and the hint.
        /// </summary>
        internal void ApplyRequirements(GameLocation location)
        {
            _location = location;
            if (!_location.GameFound)
            {
                SetRequirement(GameIcon, GameStatusText, false, "Не найдена",
                    "Нужна GTA San Andreas версии 1.0 US. Положите её в папку «GTA San Andreas» рядом с лаунчером или укажите папку, в которой лежит gta_sa.exe");
            }
            else
            {
                bool versionOk = _location.ExeVersionOk;
                SetRequirement(GameIcon, GameStatusText, versionOk,
                    versionOk ? "Найдена: " + _location.GamePath : "Не версия 1.0 US: " + _location.GamePath,
                    versionOk ? _location.GamePath : "gta_sa.exe не версии 1.0 US — SA-MP может не запуститься: " + _location.GamePath);
            }
            GameBrowseButton.Content = _location.GameFound ? "Изменить" : "Указать папку";
            GameDownloadButton.Visibility = _location.GameFound ? Visibility.Collapsed : Visibility.Visible;
            ShowSampRequirement();
            UpdateHint();
        }

        /// <summary>
        /// Picks the client requirement row's icon, text and optional action button. A running job
        /// shows its stage. No game shows the download state. A game that is found shows supported,
        /// unsupported or missing. A null action hides the button.
        /// </summary>
        private void ShowSampRequirement()
        {
            if (_location == null)
            {
                return;
            }

            string action = null;
            if (_sampBusy)
            {
                SampIcon.Data = (Geometry)FindResource("IconInfo");
                SampIcon.Stroke = (Brush)FindResource("AccentBrush");
                SampStatusText.Text = _sampStage;
                SampStatusText.ToolTip = _sampStageDetail;
            }
            else if (!_location.GameFound)
            {
                // With no game folder the client can only be downloaded ahead of time. Once the
                // installer is on disk, the row says it will be installed together with the game.
                if (SampInstaller.HasDownloaded(SampInstaller.PackageFor(_shell.Server)))
                {
                    SetRequirement(SampIcon, SampStatusText, false, "Скачан — установится вместе с игрой",
                        "Установщик SA-MP " + SampTargetVersion + " уже скачан. Как только лаунчер найдёт GTA San Andreas, он поставит клиент сам");
                }
                else
                {
                    SetRequirement(SampIcon, SampStatusText, false,
                        _sampError != null ? "Не удалось скачать" : "Ещё не скачан", _sampError);
                    action = _sampError != null ? "Повторить" : "Скачать";
                }
            }
            else if (_location.Samp == SampState.Unsupported)
            {
                SetRequirement(SampIcon, SampStatusText, false,
                    "Версия не подходит" + (_location.SampVersion != null ? " (" + _location.SampVersion + ")" : ""),
                    _sampError ?? "Нужен SA-MP 0.3.7-R1, 0.3.7-R3 или 0.3.DL-R1. Лаунчер может поставить " + SampTargetVersion + " поверх");
                action = "Поставить " + SampTargetVersion;
            }
            else if (_location.Samp == SampState.Supported)
            {
                SetRequirement(SampIcon, SampStatusText, true, "Установлен: SA-MP " + _location.SampVersion, null);
            }
            else
            {
                SetRequirement(SampIcon, SampStatusText, false,
                    _sampError != null ? "Не удалось установить" : "Не установлен",
                    _sampError ?? "Лаунчер скачает официальный установщик SA-MP " + SampTargetVersion + " и поставит клиент в папку игры");
                action = _sampError != null ? "Повторить" : "Установить";
            }

            SampInstallButton.Content = action ?? "";
            SampInstallButton.Visibility = action != null ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Starts an automatic client job without any prompt. It runs for a missing client in a
        /// found game, or as a pre-download when no game is found and the installer is not
        /// downloaded yet. Each path gets one attempt through _sampAutoTried. An unsupported client
        /// is never replaced automatically.
        /// </summary>
        private void AutoInstallSamp()
        {
            if (!_active || _busy || _sampBusy || _location == null)
            {
                return;
            }
            if (_location.GameFound && _location.Samp != SampState.Missing)
            {
                return;
            }
            if (!_location.GameFound && SampInstaller.HasDownloaded(SampInstaller.PackageFor(_shell.Server)))
            {
                return;
            }
            if (!_sampAutoTried.Add(_location.GameFound ? _location.GamePath : ""))
            {
                return;
            }
            InstallSampAsync(false);
        }

        /// <summary>
        /// Downloads the installer and, if a game folder was known when the job started, installs
        /// into it. Manual runs report failures in dialogs; automatic runs leave the error in the
        /// panel and the hint.
        /// </summary>
        private async void InstallSampAsync(bool manual)
        {
            if (_busy || _sampBusy)
            {
                return;
            }

            // The location is captured once so the install and any later interactive retry use the
            // same folder even if a rescan changes _location meanwhile.
            GameLocation location = _location;
            bool install = location != null && location.GameFound;
            SampPackage package = SampInstaller.PackageFor(_shell.Server);
            _sampBusy = true;
            _sampInstalling = false;
            _sampError = null;
            SetSampStage("Скачиваем SA-MP…", "Официальный установщик SA-MP " + package.Version + ", " + ClientSync.FormatSize(package.Size));

            string installer = null;
            try
            {
                // Progress<T> is created on the UI thread, so its callbacks run there and can
                // touch controls. The pool thread reports done and total bytes as a two-element
                // array.
                IProgress<long[]> progress = new Progress<long[]>(OnSampDownloadProgress);
                installer = await Task.Run(() => SampInstaller.EnsureDownloaded(
                    package,
                    (done, total) => progress.Report(new[] { done, total }),
                    CancellationToken.None));
                if (install)
                {
                    _sampInstalling = true;
                    SetSampStage("Устанавливаем SA-MP…", "Ставим клиент " + package.Version + " в " + location.GamePath);
                    await Task.Run(() =>
                    {
                        SampInstaller.Install(installer, package, location.GamePath, 180000);
                    });
                }
            }
            catch (InstallException ex)
            {
                // An InstallException's message is shown as it is. Any other exception is logged
                // in full and wrapped with a generic prefix.
                _sampError = ex.Message;
            }
            catch (Exception ex)
            {
                Log.Write("SA-MP: сбой при установке — " + ex);
                _sampError = "Не удалось установить клиент SA-MP: " + ex.Message;
            }

            // True only when the failure happened after the download finished, during the install
            // phase. Only that case offers to run the installer interactively.
            bool installFailed = _sampInstalling && _sampError != null;
            string error = _sampError;
            _sampBusy = false;
            _sampInstalling = false;
            // If the view unloaded during the job, nothing more is shown.
            if (!_active)
            {
                return;
            }

            // The rescan runs before any dialog so the requirement panel already shows the new
            // state behind it.
            await RefreshRequirementsAsync();
            if (error == null || !manual)
            {
                return;
            }

            if (!installFailed)
            {
                await _shell.ShowMessageAsync("Не удалось скачать клиент SA-MP", error, DialogKind.Error, "Понятно", null);
                return;
            }

            bool openInstaller = await _shell.ShowMessageAsync(
                "Не удалось установить клиент SA-MP",
                error + "\n\nМожно открыть установщик SA-MP обычным окном: папка игры в нём уже будет указана.",
                DialogKind.Error, "Открыть установщик", "Закрыть");
            if (!openInstaller)
            {
                return;
            }

            try
            {
                // Runs the installer in a normal window for the same folder. Only its own
                // InstallException is turned into a dialog here.
                SampInstaller.RunInteractive(installer, package, location.GamePath);
            }
            catch (InstallException ex)
            {
                await _shell.ShowMessageAsync("Не удалось открыть установщик", ex.Message, DialogKind.Error, "Понятно", null);
            }
        }

        /// <summary>
        /// Ignores reports that arrive after the job ended or after the install phase began, and
        /// reports with an unknown total. Example: 3,145,728 of 6,291,456 bytes floors to 50%.
        /// </summary>
        private void OnSampDownloadProgress(long[] value)
        {
            if (!_sampBusy || _sampInstalling || value[1] <= 0)
            {
                return;
            }
            int percent = (int)Math.Floor(100d * value[0] / value[1]);
            SetSampStage("Скачиваем SA-MP… " + percent + "%",
                ClientSync.FormatSize(value[0]) + " из " + ClientSync.FormatSize(value[1]));
        }

        /// <summary>
        /// Every stage change redraws both the requirement row and the hint, since both show the
        /// stage text.
        /// </summary>
        private void SetSampStage(string stage, string detail)
        {
            _sampStage = stage;
            _sampStageDetail = detail;
            ShowSampRequirement();
            UpdateHint();
        }

        /// <summary>
        /// Replacing a client of another version asks for confirmation first. Installing a missing
        /// client or retrying a download starts right away.
        /// </summary>
        private async void OnSampInstallClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _sampBusy || _location == null)
            {
                return;
            }
            if (_location.GameFound && _location.Samp == SampState.Unsupported)
            {
                bool replace = await _shell.ShowMessageAsync(
                    "Заменить клиент SA-MP?",
                    "В папке игры стоит клиент SA-MP другой версии" + (_location.SampVersion != null ? " (" + _location.SampVersion + ")" : "") + ". Лаунчер поставит поверх него SA-MP 0.3.DL-R1 — с ним работают интерфейс и свои модели сервера. На других серверах может понадобиться прежняя версия.",
                    DialogKind.Warning, "Заменить", "Отмена");
                // The flags are checked again because a launch or an install may have begun while
                // the dialog was open.
                if (!replace || _busy || _sampBusy)
                {
                    return;
                }
            }
            InstallSampAsync(true);
        }

        /// <summary>
        /// Explains where to put the game and, if the server supplies a download url, offers to
        /// open it. Whichever way the dialogs end, the installation is rescanned.
        /// </summary>
        private async void OnGameDownloadClick(object sender, RoutedEventArgs e)
        {
            if (_busy)
            {
                return;
            }

            string folder = GameLocator.DefaultGameFolder;
            string placement = "Положите игру в папку\n" + folder + "\n(так, чтобы gta_sa.exe лежал прямо в ней) — лаунчер найдёт её сам и сразу поставит клиент SA-MP. Игра может лежать и в другом месте: тогда нажмите «Указать папку».";
            string url = _shell.Server.GtaUrl;
            if (url == null)
            {
                await _shell.ShowMessageAsync("GTA San Andreas",
                    "Нужна GTA San Andreas для ПК версии 1.0 US. Лаунчер саму игру не раздаёт, а ссылку, где её взять, администрация сервера пока не указала.\n\n" + placement,
                    DialogKind.Info, "Понятно", null);
            }
            else if (await _shell.ShowMessageAsync("Скачать GTA San Andreas",
                "Откроется страница загрузки игры:\n" + url + "\n\nНужна версия 1.0 US. " + placement,
                DialogKind.Info, "Открыть страницу", "Отмена"))
            {
                _shell.OpenUrl(url);
            }
            await RefreshRequirementsAsync();
        }

        /// <summary>
        /// Sets a requirement row's icon and colour from ok. The tooltip falls back to the message
        /// when no separate text is given.
        /// </summary>
        private void SetRequirement(Path icon, TextBlock text, bool ok, string message, string toolTip)
        {
            icon.Data = (Geometry)FindResource(ok ? "IconSuccess" : "IconWarning");
            icon.Stroke = (Brush)FindResource(ok ? "SuccessBrush" : "WarningBrush");
            text.Text = message;
            text.ToolTip = toolTip ?? message;
        }

        /// <summary>
        /// Decides whether the play button is enabled and which hint is shown. The checks run in
        /// priority order: character creation, unknown accounts, accounts that cannot play,
        /// installation state, then server status. The first match wins. During a launch it does
        /// nothing, so launch progress hints stay.
        /// </summary>
        private void UpdateHint()
        {
            if (_busy)
            {
                return;
            }

            ServerAccount account = SelectedAccount;
            bool accountsKnown = _shell.Accounts != null;
            // With accounts known, a server that has no account entry counts as playable.
            bool canPlay = accountsKnown && (account == null || account.CanPlay);
            bool canCreate = accountsKnown && account != null && account.CanCreateHere;
            // Creating needs only the account. Playing also needs a ready installation. Example:
            // accounts known, no entry for this server and _location.Ready true enable the button;
            // the same with _location null does not.
            PlayButton.IsEnabled = !_creating && (canCreate || canPlay && _location != null && _location.Ready);

            if (canCreate)
            {
                SetHint("Создайте персонажа",
                    "На сервере «" + _selected.Name + "» у вас ещё нет персонажа. Введите ник" + (account.RolePlay ? " в виде Имя_Фамилия латиницей (например, Ivan_Petrov)" : "") + " и нажмите «Создать» — персонаж появится и на сайте",
                    false);
                return;
            }
            if (!accountsKnown)
            {
                if (_shell.AccountsUnavailable)
                {
                    SetHint("Шлюз сервера недоступен",
                        "Не удалось узнать ваш аккаунт на сервере. Проверьте подключение к интернету — лаунчер попробует ещё раз сам",
                        true);
                    return;
                }
                SetHint("Проверяем аккаунт…", "Узнаём у шлюза ваш ник на сервере «" + _selected.Name + "»", false);
                return;
            }
            if (!canPlay)
            {
                // A pending account is still waiting on the gate, so it is reported as waiting
                // rather than as a problem.
                if (account.Pending)
                {
                    SetHint("Получаем список серверов…", "Ждём ответа шлюза", false);
                    return;
                }
                SetHint(account.CanCreate ? "Нет персонажа на этом сервере" : "Играть на этом сервере нельзя", account.Problem, true);
                return;
            }
            if (_location == null)
            {
                SetHint("Проверяем установку…", "Ищем GTA San Andreas и клиент SA-MP на этом компьютере", false);
                return;
            }
            // While the client is being installed into a found game, the hint mirrors the install
            // stage.
            if (_sampBusy && _location.GameFound && !_location.Ready)
            {
                SetHint(_sampStage, _sampStageDetail, false);
                return;
            }
            if (!_location.GameFound)
            {
                SetHint("GTA San Andreas не найдена",
                    "Нужна версия 1.0 US: положите игру в папку «GTA San Andreas» рядом с лаунчером или укажите папку, в которой лежит gta_sa.exe",
                    false);
                return;
            }
            if (_location.Samp == SampState.Missing && _sampError != null)
            {
                SetHint("Клиент SA-MP не установлен", _sampError, true);
                return;
            }
            if (_location.Samp == SampState.Missing)
            {
                SetHint("Клиент SA-MP не установлен",
                    "Нажмите «Установить» в плашке «Клиент SA-MP» — лаунчер скачает и поставит его сам",
                    false);
                return;
            }
            if (_location.Samp == SampState.Unsupported)
            {
                SetHint("Версия SA-MP не подходит",
                    "Нужен клиент SA-MP 0.3.7-R1, 0.3.7-R3 или 0.3.DL-R1 — нажмите «Поставить 0.3.DL-R1» выше",
                    false);
                return;
            }
            // The launch stays allowed for an offline server; the hint only warns that connecting
            // may fail.
            if (SelectedIsOffline())
            {
                SetHint("Готов к запуску", "Сервер «" + _selected.Name + "» сейчас выключен — подключиться может не получиться", false);
                return;
            }
            SetHint("Готов к запуску", "Лаунчер обновит файлы клиента и запустит игру сразу на сервер «" + _selected.Name + "»", false);
        }

        /// <summary>
        /// True only when a poll has finished for the selected server and got no answer. A server
        /// that has not been polled yet is not reported as offline.
        /// </summary>
        private bool SelectedIsOffline()
        {
            ServerStatus status;
            return _status.TryGetValue(_selected, out status) && status == null;
        }

        /// <summary>
        /// Problem hints get the warning colour and a tooltip carrying the full text.
        /// </summary>
        private void SetHint(string title, string text, bool problem = false)
        {
            LaunchHintTitle.Text = title;
            LaunchHintTitle.Foreground = (Brush)FindResource(problem ? "WarningBrush" : "TextPrimaryBrush");
            LaunchHintText.Text = text;
            LaunchHintText.ToolTip = problem ? text : null;
        }

        /// <summary>
        /// Lets the player pick the game folder. It accepts a folder only if GameLocator recognises
        /// it as the game's folder, saves it to settings and rescans.
        /// </summary>
        private async void OnGameBrowseClick(object sender, RoutedEventArgs e)
        {
            if (_busy || _sampBusy)
            {
                return;
            }

            string folder = FolderPicker.Pick(_shell.Window, "Выберите папку, в которой лежит gta_sa.exe",
                _location != null ? _location.GamePath : null);
            if (folder == null)
            {
                return;
            }
            if (!GameLocator.IsGameFolder(folder))
            {
                await _shell.ShowMessageAsync("GTA San Andreas не найдена",
                    "В выбранной папке нет файла gta_sa.exe. Укажите папку, в которую установлена игра.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            LauncherSettings settings = SettingsStore.Load();
            settings.GamePath = folder;
            SettingsStore.Save(settings);
            await RefreshRequirementsAsync();
        }

        /// <summary>
        /// Only colours the label red for a non-empty, invalid nick and never blocks typing. The
        /// rule matches the one the next action will use: creation uses the role-play aware rule,
        /// other modes the general one.
        /// </summary>
        private void OnNickChanged(object sender, TextChangedEventArgs e)
        {
            if (NickBox.IsReadOnly)
            {
                return;
            }
            string nick = NickBox.Text.Trim();
            ServerAccount account = CreatingHere ? SelectedAccount : null;
            bool invalid = nick.Length > 0 && !(account != null
                ? NickRules.IsValidFor(account.RolePlay, nick)
                : NickRules.IsValid(nick));
            NickLabel.Foreground = (Brush)FindResource(invalid ? "DangerBrush" : "TextMutedBrush");
        }

        private void OnNickLostFocus(object sender, RoutedEventArgs e)
        {
            SaveNickIfValid();
        }

        /// <summary>
        /// Enter is always marked handled. It triggers the play or create action only when the
        /// button is enabled, so it follows the same gate as a click.
        /// </summary>
        private void OnNickKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }
            e.Handled = true;
            if (PlayButton.IsEnabled)
            {
                OnPlayClick(sender, e);
            }
        }

        /// <summary>
        /// Stores the typed nick only in legacy mode, only when valid, and only when it differs
        /// from the saved one, to avoid needless settings writes.
        /// </summary>
        private void SaveNickIfValid()
        {
            if (!LegacyNick)
            {
                return;
            }
            string nick = NickBox.Text.Trim();
            if (!NickRules.IsValid(nick))
            {
                return;
            }
            LauncherSettings settings = SettingsStore.Load();
            if (settings.Nick == nick)
            {
                return;
            }
            settings.Nick = nick;
            SettingsStore.Save(settings);
        }

        /// <summary>
        /// Creates a character when that mode is active. Otherwise it checks the nick, syncs client
        /// files, asks the gate for a ticket, launches the game and starts voice. Each failure
        /// clears the busy state before its dialog.
        /// </summary>
        private async void OnPlayClick(object sender, RoutedEventArgs e)
        {
            if (CreatingHere)
            {
                await CreateCharacterAsync();
                return;
            }
            // Beyond the button state, this also needs a ready installation and a known account
            // set, since Enter and clicks both land here.
            if (_busy || _sampBusy || _location == null || !_location.Ready || _shell.Accounts == null)
            {
                return;
            }

            string nick;
            bool legacy = LegacyNick;
            ServerAccount account = SelectedAccount;
            if (legacy)
            {
                nick = NickBox.Text.Trim();
                if (!NickRules.IsValid(nick))
                {
                    await _shell.ShowMessageAsync(
                        nick.Length == 0 ? "Введите ник" : "Ник не подходит",
                        "Ник должен быть в виде Имя_Фамилия латинскими буквами: имя и фамилия начинаются с заглавной буквы, в каждой части от 2 до 12 букв, между ними знак подчёркивания, весь ник не длиннее 24 символов. Например: Ivan_Ivanov.",
                        DialogKind.Warning, "Понятно", null);
                    NickBox.Focus();
                    NickBox.SelectAll();
                    return;
                }
                // The trimmed nick is written back so the box shows exactly what will be used.
                NickBox.Text = nick;
                SaveNickIfValid();
            }
            else
            {
                if (account != null && !account.CanPlay)
                {
                    return;
                }
                nick = account != null ? account.Nick : null;
            }

            // With per-server accounts no nick is sent; the ticket reply is expected to name it.
            // Otherwise the typed or account nick is sent with the request.
            string sentNick = _shell.Accounts.PerServer ? null : nick;
            // These values are captured before the first await so a change in selection, settings
            // or installation during the launch does not mix two states.
            GameLocation location = _location;
            GameServer server = _selected;
            LauncherSettings settings = SettingsStore.Load();
            string token = _shell.SessionToken;
            SetBusy(true);

            try
            {
                SetHint("Проверяем файлы клиента…", "Сверяем файлы в папке игры со списком сервера", false);
                var progress = new Progress<SyncProgress>(OnSyncProgress);
                // Set only around the sync so OnSyncProgress ignores reports that arrive after it
                // has finished.
                _syncing = true;
                try
                {
                    await Task.Run(() => ClientSync.Run(_shell.Gate, location.GamePath, progress, CancellationToken.None));
                }
                finally
                {
                    _syncing = false;
                }

                // From here on there are no byte counts, so the bar goes back to indeterminate.
                LaunchProgress.IsIndeterminate = true;
                SetHint("Получаем пропуск на сервер…", "Сервер «" + server.Name + "», ник " + nick, false);
                GateReply ticket = await _shell.Gate.RequestTicketAsync(token, sentNick, server.Id);
                if (!ticket.Ok)
                {
                    SetBusy(false);
                    if (ticket.SessionExpired)
                    {
                        _shell.ExpireSession("Сессия истекла. Войдите в аккаунт заново.");
                        return;
                    }
                    _shell.RefreshAccountsAsync(true);
                    await _shell.ShowMessageAsync("Не удалось получить пропуск на сервер", ticket.Error, DialogKind.Error, "Понятно", null);
                    return;
                }

                // A nick named in the ticket replaces the local one. With per-server accounts a
                // missing nick is treated as a failure, because none was sent with the request.
                string ticketNick = GateClient.NickFrom(ticket);
                if (ticketNick != null)
                {
                    nick = ticketNick;
                }
                else if (_shell.Accounts != null && _shell.Accounts.PerServer)
                {
                    SetBusy(false);
                    await _shell.ShowMessageAsync("Не удалось получить пропуск на сервер",
                        "Шлюз не сообщил ник, на который выписан пропуск. Попробуйте ещё раз позже.",
                        DialogKind.Error, "Понятно", null);
                    return;
                }

                SetHint("Запускаем игру…", "GTA San Andreas подключается к серверу «" + server.Name + "» под ником " + nick, false);
                int processId = await Task.Run(() => GameLauncher.Launch(location, nick, server.ToConfig(_shell.Gate.BaseUrl)));
                // The settings loaded before the launch are passed with the ticket and the game's
                // process id.
                _shell.StartVoice(ticket, settings, processId);
            }
            catch (SyncException ex)
            {
                SetBusy(false);
                await _shell.ShowMessageAsync("Не удалось обновить файлы клиента", ex.Message, DialogKind.Error, "Понятно", null);
                return;
            }
            catch (LaunchException ex)
            {
                SetBusy(false);
                await _shell.ShowMessageAsync("Не удалось запустить игру", ex.Message, DialogKind.Error, "Понятно", null);
                return;
            }
            catch (Exception ex)
            {
                Log.Write("Сбой при запуске: " + ex);
                SetBusy(false);
                await _shell.ShowMessageAsync("Не удалось запустить игру", ex.Message, DialogKind.Error, "Понятно", null);
                return;
            }

            // The busy state stays on for about six seconds after a successful launch, with the
            // optional minimize after the first 1.5, so a second click cannot start another launch
            // right away.
            SetHint("Игра запущена", "Пропуск действует около двух минут — подключение к серверу произойдёт само", false);
            await Task.Delay(1500);
            if (settings.MinimizeOnLaunch)
            {
                _shell.WindowState = WindowState.Minimized;
            }
            await Task.Delay(4500);
            SetBusy(false);
        }

        /// <summary>
        /// Checking files shows the file index and an indeterminate bar. Downloading shows a
        /// percentage. Example: 25 of 100 MB done gives 0.25 on the bar and "25%" in the hint. A
        /// zero total counts as complete, and the bar value is kept between 0 and 1.
        /// </summary>
        private void OnSyncProgress(SyncProgress progress)
        {
            if (!_busy || !_syncing)
            {
                return;
            }
            if (!progress.Downloading)
            {
                LaunchProgress.IsIndeterminate = true;
                SetHint("Проверяем файлы клиента…",
                    "Файл " + progress.FileIndex + " из " + progress.FileCount + ": " + progress.File, false);
                return;
            }

            double fraction = progress.TotalBytes > 0 ? (double)progress.DoneBytes / progress.TotalBytes : 1d;
            LaunchProgress.IsIndeterminate = false;
            LaunchProgress.Value = Math.Max(0d, Math.Min(1d, fraction));
            SetHint("Обновляем файлы клиента… " + (int)Math.Floor(fraction * 100d) + "%",
                ClientSync.FormatSize(progress.DoneBytes) + " из " + ClientSync.FormatSize(progress.TotalBytes)
                + (string.IsNullOrEmpty(progress.File) ? "" : " · файл " + progress.FileIndex + " из " + progress.FileCount + ": " + progress.File),
                false);
        }

        /// <summary>
        /// Enables or disables every control that could start another action, and shows or hides
        /// the progress bar. Turning busy off calls UpdateHint, which decides again whether the
        /// play button may be enabled.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            LaunchProgress.Value = 0;
            LaunchProgress.IsIndeterminate = busy;
            LaunchProgress.Visibility = busy ? Visibility.Visible : Visibility.Collapsed;
            PlayButtonText.Text = busy ? "ЗАПУСК…" : CreatingHere ? "СОЗДАТЬ" : "ИГРАТЬ";
            NickBox.IsEnabled = !busy;
            CreateAccountButton.IsEnabled = !busy;
            GameBrowseButton.IsEnabled = !busy;
            GameDownloadButton.IsEnabled = !busy;
            SampInstallButton.IsEnabled = !busy;
            ServerListPanel.IsEnabled = !busy;
            if (busy)
            {
                PlayButton.IsEnabled = false;
                return;
            }
            UpdateHint();
        }

        /// <summary>
        /// Keeps references to the parts of one list row that ShowRowDetails and ApplyStatus update
        /// after the row is built.
        /// </summary>
        private sealed class ServerRow
        {
            public GameServer Server;
            public RadioButton Button;
            public Ellipse Dot;
            public TextBlock Online;
            public TextBlock Details;
            public Image Icon;
        }
    }
}
