/*
 * Shows one server's page, with its live status, the user's character there, whether the game
 * folders are present, and a Play button that starts the game. Status is polled every ten seconds
 * while the view is loaded. Character data is refreshed by re-reading the whole server list and
 * picking this server's entry. Folder checks run through GameLocator and are redone whenever
 * FivemInstaller reports a change. UpdateHint combines `_location`, `_server` and the last status
 * into the Play button's enabled state and hint text, so each of these paths ends by calling it.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

using RenviNia.Controls;
using RenviNia.Services;
using FolderPicker = VELTAVIO.Services.FolderPicker;

namespace RenviNia.Views
{
    public partial class ServerView : UserControl
    {
        private readonly ShellWindow _shell;
        /// <summary>
        /// Replaced by a fresh copy from the server list in RefreshAccountAsync, or changed in
        /// place after a character is created.
        /// </summary>
        private ServerInfo _server;
        private readonly DispatcherTimer _statusTimer;

        /// <summary>
        /// Null until the first RefreshRequirementsAsync finishes; until then UpdateHint keeps Play
        /// disabled.
        /// </summary>
        private GameLocation _location;
        /// <summary>
        /// Stays false until a status request succeeds, so the "server offline" hint is never shown
        /// before any answer has arrived.
        /// </summary>
        private bool _statusKnown;
        private bool _serverOnline;
        /// <summary>
        /// These flags guard async handlers against running twice: `_polling` for status,
        /// `_launching` for Play, `_refreshingAccount` and `_creatingAccount` for the account
        /// calls.
        /// </summary>
        private bool _polling;
        private bool _launching;
        private bool _refreshingAccount;
        private bool _creatingAccount;

        internal ServerView(ShellWindow shell, ServerInfo server)
        {
            InitializeComponent();
            _shell = shell;
            _server = server;

            ServerNameText.Text = server.Name;
            TitleText.Text = server.Name;

            // Images arrive later through callbacks; the cover stays hidden until its image has
            // loaded.
            RemoteImage.Load(server.BackgroundUrl, image =>
            {
                CoverImage.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                CoverImage.Visibility = Visibility.Visible;
            });
            RemoteImage.Load(server.IconUrl, image => { IconImage.Source = image; });

            ModeText.Text = String.IsNullOrWhiteSpace(server.ModeTitle) ? "—" : server.ModeTitle;
            if (!String.IsNullOrWhiteSpace(server.Description))
            {
                DescriptionText.Text = server.Description;
            }

            ApplyAccount();

            // The timer is created here but only started in OnLoaded and stopped in Unloaded, so
            // polling runs only while the view is in the visual tree.
            _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(10) };
            _statusTimer.Tick += (s, e) => { PollStatusAsync(); };

            Loaded += OnLoaded;
            Unloaded += (s, e) =>
            {
                _statusTimer.Stop();
                FivemInstaller.Changed -= OnInstallerChanged;
            };
        }

        /// <summary>
        /// Loaded can fire again after an Unloaded, so the handler is removed before it is added to
        /// keep exactly one subscription, and the timer restarts.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            _statusTimer.Start();
            PollStatusAsync();
            FivemInstaller.Changed -= OnInstallerChanged;
            FivemInstaller.Changed += OnInstallerChanged;
            await RefreshRequirementsAsync();
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            // While launching, leaving the page is blocked, so the launch sequence always finishes
            // against this view.
            if (_launching)
            {
                return;
            }
            _shell.ShowServers();
        }

        // --- статус сервера --------------------------------------------

        private async void PollStatusAsync()
        {
            // A tick that fires while a request is still pending is dropped instead of queued, so
            // at most one status request is in flight.
            if (_polling)
            {
                return;
            }
            _polling = true;
            ApiResult<Dictionary<int, ServerStatus>> result = await _shell.Auth.GetStatusesAsync(_shell.CurrentSession);
            _polling = false;
            // On a failed request the last shown status is kept, and `_statusKnown` is not
            // changed.
            if (!result.Success)
            {
                return;
            }

            ServerStatus status;
            // If the id is missing from the returned map, `status` stays null and the server is
            // treated as offline.
            result.Data.TryGetValue(_server.Id, out status);

            _statusKnown = true;
            _serverOnline = status != null && status.Online;

            if (_serverOnline)
            {
                // Live max players wins and the catalogue value is the fallback: 12 players with
                // MaxPlayers 0 and catalogue 64 gives "12 / 64"; if both are 0, just "12".
                int max = status.MaxPlayers > 0 ? status.MaxPlayers : _server.MaxPlayers;
                string count = max > 0 ? status.Players + " / " + max : status.Players.ToString();
                StatusDot.Fill = (Brush)FindResource("AccentBrush");
                StatusText.Text = "Сервер онлайн · " + count;
                OnlineText.Text = count;
                VersionText.Text = String.IsNullOrWhiteSpace(status.Version) ? "—" : status.Version;
            }
            else
            {
                StatusDot.Fill = (Brush)FindResource("DangerBrush");
                StatusText.Text = "Сервер недоступен";
                OnlineText.Text = "—";
                VersionText.Text = "—";
            }

            UpdateHint();
        }

        // --- персонаж на сервере ---------------------------------------

        private void ApplyAccount()
        {
            // Three cases depend on HasAccount and CanPlay: playable, no character (the create
            // panel is shown), or a character that exists but can't play, where the server's
            // AccountProblem text is shown if present.
            bool ready = _server.CanPlay;
            AccountIcon.Data = (Geometry)FindResource(ready ? "IconSuccess" : "IconWarning");
            AccountIcon.Stroke = (Brush)FindResource(ready ? "AccentBrush" : "WarningBrush");

            if (ready)
            {
                AccountStatusText.Text = "Ваш персонаж: " + _server.AccountNick;
            }
            else if (!_server.HasAccount)
            {
                AccountStatusText.Text = "На этом сервере у вас ещё нет персонажа. Придумайте ему ник "
                    + "и создайте прямо здесь — он сразу появится и в профиле на сайте.";
            }
            else if (!String.IsNullOrWhiteSpace(_server.AccountProblem))
            {
                AccountStatusText.Text = _server.AccountProblem;
            }
            else
            {
                AccountStatusText.Text = "Персонажем «" + _server.AccountNick + "» сейчас нельзя играть на этом сервере.";
            }

            // The create panel is only for users without a character; once HasAccount is true the
            // nick box is hidden.
            CreatePanel.Visibility = _server.HasAccount ? Visibility.Collapsed : Visibility.Visible;
            NickRuleText.Text = _server.NickRule;
            NickRuleText.Visibility = String.IsNullOrWhiteSpace(_server.NickRule)
                ? Visibility.Collapsed : Visibility.Visible;

            // Кнопка на профиль нужна, когда персонаж есть, но играть им нельзя.
            AccountSiteButton.Visibility = (ready || !_server.HasAccount)
                ? Visibility.Collapsed : Visibility.Visible;
        }

        private void ShowNickError(string text)
        {
            // Null clears the error; empty or whitespace text also hides the block.
            NickErrorText.Text = text ?? "";
            NickErrorText.Visibility = String.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        private void OnNickChanged(object sender, TextChangedEventArgs e)
        {
            ShowNickError(null);
        }

        private void OnNickKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Return)
            {
                return;
            }
            e.Handled = true;
            // Enter in the nick box runs the same path as the Create button; the handler never
            // reads its event args, so null is passed.
            OnCreateAccountClick(sender, null);
        }

        private async void OnCreateAccountClick(object sender, RoutedEventArgs e)
        {
            // Creation is refused while another create or a launch is running, or when a character
            // already exists.
            if (_creatingAccount || _launching || _server.HasAccount)
            {
                return;
            }

            string nick = (NickBox.Text ?? "").Trim();
            bool roleplay = _server.Roleplay;
            // NickAllowed decides validity; the message only picks wording, empty nick first, then
            // the roleplay or the general format.
            if (!_server.NickAllowed(nick))
            {
                ShowNickError(nick.Length == 0
                    ? "Введите ник персонажа."
                    : roleplay
                        ? "Ник должен быть в виде Имя_Фамилия латиницей через «_», например Ivan_Petrov."
                        : "Ник — от 3 до 32 символов: латинские буквы, цифры, «_», «.» и «-».");
                return;
            }

            _creatingAccount = true;
            CreateButton.IsEnabled = false;
            // Button and box are locked during the request so the nick can't change and the
            // request can't be resent before the reply.
            NickBox.IsEnabled = false;
            CreateButton.Content = "Создаём…";
            ShowNickError(null);

            Session session = _shell.CurrentSession;
            ApiResult<string> result = await _shell.Auth.CreateAccountAsync(session, _server.Id, nick);
            _creatingAccount = false;
            CreateButton.IsEnabled = true;
            NickBox.IsEnabled = true;
            CreateButton.Content = "Создать персонажа";

            // Rejected means the session is no longer valid. Sign-out happens only if the session
            // sent is still current, so a late reply can't end a newer session.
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
                ShowNickError(String.IsNullOrWhiteSpace(result.Error)
                    ? "Не удалось создать персонажа. Попробуйте ещё раз." : result.Error);
                // After a failure the server list is re-read so the panel matches the server's
                // current view of the account.
                await RefreshAccountAsync();
                return;
            }

            // The local copy is updated at once so Play can enable without waiting; the refresh
            // that follows then replaces `_server` with server data.
            _server.AccountNick = result.Data;
            _server.CanPlay = true;
            _server.AccountProblem = "";
            NickBox.Text = "";
            ApplyAccount();
            UpdateHint();
            await RefreshAccountAsync();
        }

        internal async void RefreshAccountQuietly()
        {
            await RefreshAccountAsync();
        }

        private void OnAccountSiteClick(object sender, RoutedEventArgs e)
        {
            _shell.OpenUrl("https://launcher-site.example");
        }

        private async void OnAccountRefreshClick(object sender, RoutedEventArgs e)
        {
            AccountRefreshButton.Content = "Обновляем…";
            bool ok = await RefreshAccountAsync();
            // On failure "Не удалось" stays for 1.8 seconds and then the label is reset.
            AccountRefreshButton.Content = ok ? "Обновить" : "Не удалось";
            if (!ok)
            {
                await System.Threading.Tasks.Task.Delay(1800);
                AccountRefreshButton.Content = "Обновить";
            }
        }

        private async System.Threading.Tasks.Task<bool> RefreshAccountAsync()
        {
            // A skipped refresh returns true, so callers that show the result don't report a
            // failure for a busy view.
            if (_refreshingAccount || _launching || _creatingAccount)
            {
                return true;
            }
            _refreshingAccount = true;

            Session session = _shell.CurrentSession;
            ApiResult<List<ServerInfo>> result = await _shell.Auth.GetServersAsync(session);
            _refreshingAccount = false;

            // Rejected also returns true, since sign-out is handled here and the caller should
            // show no error of its own.
            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(_shell.CurrentSession, session))
                {
                    _shell.SignOut(result.Error);
                }
                return true;
            }
            if (!result.Success)
            {
                return false;
            }

            // If this server's id isn't in the list, `_server` and the panel are left unchanged.
            foreach (ServerInfo server in result.Data)
            {
                if (server.Id == _server.Id)
                {
                    _server = server;
                    ApplyAccount();
                    UpdateHint();
                    break;
                }
            }
            return true;
        }

        // --- проверка требований ---------------------------------------

        private async System.Threading.Tasks.Task RefreshRequirementsAsync()
        {
            LauncherSettings settings = SettingsStore.Load();
            // Folder lookup runs on a worker thread; the rest of the method continues on the UI
            // thread after the await.
            _location = await System.Threading.Tasks.Task.Run(() => GameLocator.Locate(settings));

            ApplyRequirement(GtaIcon, GtaStatusText, _location.GtaPath,
                "Найдена: ", "Не найдена — укажите папку, в которой лежит GTA5.exe (версия Legacy)");
            GtaBrowseButton.Content = _location.GtaFound ? "Изменить" : "Указать папку";

            // FiveM, которого ещё нет, ставим сами — чтобы тут была одна кнопка «ИГРАТЬ».
            ApplyRequirement(FivemIcon, FivemStatusText, _location.FivemPath,
                "Установлен: ", FivemMissingText());
            FivemBrowseButton.Content = _location.FivemFound ? "Изменить" : "Указать папку";
            // The manual download button appears only after a failed install; an Idle state starts
            // the download on its own just below.
            FivemDownloadButton.Visibility =
                (!_location.FivemFound && FivemInstaller.State == InstallState.Failed)
                    ? Visibility.Visible : Visibility.Collapsed;

            if (!_location.FivemFound && FivemInstaller.State == InstallState.Idle)
            {
                FivemInstaller.EnsureInBackground();
            }

            UpdateHint();
        }

        /// <summary>
        /// Shown in place of a path while the client folder is missing, so its text follows the
        /// installer's progress or error.
        /// </summary>
        private static string FivemMissingText()
        {
            switch (FivemInstaller.State)
            {
                case InstallState.Downloading:
                    return "Скачивается автоматически: " + FivemInstaller.Percent + "%";
                case InstallState.Failed:
                    return "Не удалось скачать. " + FivemInstaller.Error;
                default:
                    return "Не установлен — лаунчер скачает клиент сам";
            }
        }

        private void OnInstallerChanged()
        {
            // BeginInvoke queues the work onto the view's dispatcher, so controls are only touched
            // on the UI thread, whichever thread raised Changed.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (_launching)
                {
                    return;
                }
                // While downloading, only the percent text and hint are updated, so each progress
                // change doesn't re-run the folder lookup. Any other state triggers a full
                // re-check.
                if (FivemInstaller.State == InstallState.Downloading && _location != null)
                {
                    if (!_location.FivemFound)
                    {
                        FivemStatusText.Text = FivemMissingText();
                    }
                    UpdateHint();
                    return;
                }
                await RefreshRequirementsAsync();
            }));
        }

        private void ApplyRequirement(System.Windows.Shapes.Path icon, TextBlock text,
            string path, string foundPrefix, string missingText)
        {
            // A null path means missing; the found path is also put in the tooltip, since the text
            // may be cut off.
            bool ok = path != null;
            icon.Data = (Geometry)FindResource(ok ? "IconSuccess" : "IconWarning");
            icon.Stroke = (Brush)FindResource(ok ? "AccentBrush" : "WarningBrush");
            text.Text = ok ? foundPrefix + path : missingText;
            text.ToolTip = ok ? path : null;
        }

        private void UpdateHint()
        {
            // During a launch the hint and button belong to SetLaunching; SetLaunching(false)
            // calls back here to restore them.
            if (_launching)
            {
                return;
            }

            if (_location == null)
            {
                PlayButton.IsEnabled = false;
                return;
            }

            // Play needs both folders found (Ready) and a playable character. Server being offline
            // only changes the hint, so launching stays possible.
            PlayButton.IsEnabled = _location.Ready && _server.CanPlay;

            // Checks run in order and the first one that fails picks the hint: both folders
            // missing, then the game folder, then the client folder, then the character, then the
            // server status.
            if (!_location.GtaFound && !_location.FivemFound)
            {
                SetHint("Игра пока не готова к запуску",
                    "Нужна установленная GTA V; клиент FiveM лаунчер скачивает сам — см. список выше");
            }
            else if (!_location.GtaFound)
            {
                SetHint("GTA V не найдена",
                    "Установите лицензионную GTA V (версия Legacy) или укажите папку, в которой лежит GTA5.exe");
            }
            else if (!_location.FivemFound)
            {
                SetHint(
                    FivemInstaller.State == InstallState.Downloading
                        ? "FiveM скачивается…" : "FiveM не установлен",
                    FivemInstaller.State == InstallState.Failed
                        ? "Нажмите «Скачать» в списке выше, чтобы повторить, или укажите папку с установленным FiveM"
                        : "Лаунчер скачивает клиент в папку «FiveM» рядом с собой — кнопка «ИГРАТЬ» включится сама");
            }
            else if (!_server.CanPlay)
            {
                SetHint(_server.HasAccount ? "Персонаж на сервере недоступен" : "На этом сервере нет персонажа",
                    _server.HasAccount
                        ? "Исправьте его в профиле на сайте launcher-site.example и нажмите «Обновить» в списке выше"
                        : "Введите ник в блоке «Персонаж на сервере» выше и нажмите «Создать персонажа»");
            }
            else if (_statusKnown && !_serverOnline)
            {
                SetHint("Готов к запуску", "Сервер сейчас недоступен — подключиться может не получиться");
            }
            else
            {
                SetHint("Готов к запуску",
                    "Лаунчер запустит GTA V через FiveM сразу на сервер. Первый запуск дольше: FiveM доустановит свои файлы");
            }
        }

        private void SetHint(string title, string text)
        {
            LaunchHintTitle.Text = title;
            LaunchHintText.Text = text;
        }

        // --- папки игры -------------------------------------------------

        private async void OnGtaBrowseClick(object sender, RoutedEventArgs e)
        {
            // A null result means the dialog was cancelled. The current path, if known, is where
            // the picker starts.
            string path = FolderPicker.Pick(_shell.Window, "Выберите папку, в которой лежит GTA5.exe",
                _location != null ? _location.GtaPath : null);
            if (path == null)
            {
                return;
            }

            if (!GameLocator.IsGtaFolder(path))
            {
                await _shell.ShowMessageAsync("GTA V не найдена",
                    "В выбранной папке нет файла GTA5.exe. Укажите папку, в которую установлена игра.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            // Settings are loaded fresh and saved before the re-check, so the chosen path is in
            // place when RefreshRequirementsAsync reloads them.
            LauncherSettings settings = SettingsStore.Load();
            settings.GtaPath = path;
            SettingsStore.Save(settings);
            await RefreshRequirementsAsync();
        }

        private async void OnFivemBrowseClick(object sender, RoutedEventArgs e)
        {
            string path = FolderPicker.Pick(_shell.Window, "Выберите папку FiveM (в которой лежит FiveM.exe)",
                _location != null ? _location.FivemPath : null);
            if (path == null)
            {
                return;
            }

            if (!GameLocator.IsFivemFolder(path))
            {
                await _shell.ShowMessageAsync("FiveM не найден",
                    "В выбранной папке нет FiveM.exe. Укажите папку, в которую установлен клиент FiveM.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            LauncherSettings settings = SettingsStore.Load();
            settings.FivemPath = path;
            SettingsStore.Save(settings);
            await RefreshRequirementsAsync();
        }

        private void OnFivemDownloadClick(object sender, RoutedEventArgs e)
        {
            // Restarts the installer after a failure; the outcome arrives through Changed and
            // OnInstallerChanged.
            FivemInstaller.EnsureInBackground();
        }

        // --- запуск -----------------------------------------------------

        private async void OnPlayClick(object sender, RoutedEventArgs e)
        {
            // Repeats the button's own conditions, since the button state can lag behind changes
            // made since the last UpdateHint.
            if (_launching || _location == null || !_location.Ready || !_server.CanPlay)
            {
                return;
            }
            SetLaunching(true);

            // Loaded before the awaits, so the minimize choice in effect when Play was pressed is
            // the one used later.
            LauncherSettings settings = SettingsStore.Load();

            SetHint("Проверяем аккаунт…", "Сообщаем серверу, что вы заходите в игру");
            Session session = _shell.CurrentSession;
            // A missing session is turned into Rejected, so it leads to the same sign-out path as
            // a refused one.
            AuthResult result = session == null
                ? AuthResult.Rejected("Войдите в аккаунт заново.")
                : await _shell.Auth.PrepareJoinAsync(session, _server.Id);

            if (result.Status == ApiStatus.Rejected)
            {
                SetLaunching(false);
                _shell.SignOut(result.Error);
                return;
            }
            // Denied is shown to the user, and the character data is refreshed, since the server
            // may have changed what it allows.
            if (result.Status == ApiStatus.Denied)
            {
                SetLaunching(false);
                await _shell.ShowMessageAsync("На этот сервер пока не зайти", result.Error,
                    DialogKind.Warning, "Понятно", null);
                await RefreshAccountAsync();
                return;
            }
            if (!result.Success)
            {
                SetLaunching(false);
                // Network failures and empty errors get a generic retry message; otherwise the
                // server's own text is shown.
                string fail = result.NetworkFailure || String.IsNullOrWhiteSpace(result.Error)
                    ? "Не удалось связаться с сайтом. Проверьте интернет и нажмите «ИГРАТЬ» ещё раз."
                    : result.Error;
                await _shell.ShowMessageAsync("Не удалось начать игру", fail,
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            SetHint("Запускаем игру…", "FiveM подключается к серверу «" + _server.Name + "»");
            try
            {
                // Exceptions from starting the process are shown in a dialog and the view is
                // returned to its idle state.
                GameLauncher.Launch(result.Address, _location.FivemPath, _location.GtaPath);
            }
            catch (Exception ex)
            {
                SetLaunching(false);
                await _shell.ShowMessageAsync("Не удалось запустить игру", ex.Message, DialogKind.Error, "Понятно", null);
                return;
            }

            // Даём FiveM запуститься, и только потом сворачиваем лаунчер.
            await System.Threading.Tasks.Task.Delay(1500);
            if (settings.MinimizeOnLaunch)
            {
                _shell.WindowState = WindowState.Minimized;
            }

            // Together with the earlier wait, the button stays in its launching state for about
            // six seconds before re-enabling.
            await System.Threading.Tasks.Task.Delay(4500);
            SetLaunching(false);
        }

        private void SetLaunching(bool launching)
        {
            // Set first so that UpdateHint, called at the end when launching is false, sees the
            // new value and doesn't return early.
            _launching = launching;
            LaunchProgress.IsIndeterminate = launching;
            LaunchProgress.Visibility = launching ? Visibility.Visible : Visibility.Collapsed;
            PlayButtonText.Text = launching ? "ЗАПУСК…" : "ИГРАТЬ";

            if (launching)
            {
                PlayButton.IsEnabled = false;
                SetHint("Запускаем игру…", "FiveM подключается к серверу «" + _server.Name + "»");
            }
            else
            {
                UpdateHint();
            }
        }
    }
}
