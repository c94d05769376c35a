/*
 * Shows one server's screen: its live status polled on a timer, the player's character on that
 * server with in-place creation, detection of Steam and the game on this machine, per-player
 * plugin toggles, and the play button. Each remote call goes through the shell's Auth client with
 * the current session, and a Rejected answer signs the user out only if that session is still
 * current when the answer arrives. A set of busy flags keeps each kind of request from overlapping
 * with itself, and _launching also blocks account refreshes, requirement checks and hint updates
 * while a launch runs. UpdateHint turns _location, _server and the status flags into the play
 * button's enabled state and the hint text, so the methods that change those values call it
 * afterwards.
 */
namespace MiriZa.Views
{
    using System;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Media;
    using System.Windows.Threading;

    using MiriZa.Controls;
    using MiriZa.Services;
    using FolderPicker = VELTAVIO.Services.FolderPicker;

    /// <summary>
    /// Экран одного сервера: его онлайн, персонаж, плагины и кнопка «ИГРАТЬ», которая запускает Rust через Steam.
    /// </summary>
    public partial class ServerView : UserControl
    {
        /// <summary>
        /// The nick is checked locally before any request: 3 to 32 characters from Latin letters,
        /// digits, underscore, dot and hyphen. The pattern is anchored with \A and \z, so a
        /// trailing newline cannot slip past the end. For example, "ab" fails on length, "Player_1"
        /// passes, and a Cyrillic nick fails on the character class. The input is trimmed before
        /// matching, so " Player_1 " also passes.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex PlainNick =
            new System.Text.RegularExpressions.Regex(@"\A[A-Za-z0-9_.-]{3,32}\z");

        /// <summary>
        /// Supplies the Auth client, the current session, navigation, dialogs, URL opening and
        /// sign-out for this view.
        /// </summary>
        private readonly ShellWindow _shell;

        /// <summary>
        /// Not readonly: RefreshAccountAsync swaps in the fresh copy from the server list, and
        /// account creation edits its fields in place.
        /// </summary>
        private ServerInfo _server;

        /// <summary>
        /// Created in the constructor and running only between Loaded and Unloaded.
        /// </summary>
        private readonly DispatcherTimer _statusTimer;

        /// <summary>
        /// Последняя проверка Rust и Steam.
        /// </summary>
        private GameLocation _location;

        /// <summary>
        /// Stays false until the first successful status poll, so UpdateHint does not warn about an
        /// offline server before anything is known.
        /// </summary>
        private bool _statusKnown;

        /// <summary>
        /// False both when the site reports the server offline and when the status dictionary has
        /// no entry for this server.
        /// </summary>
        private bool _serverOnline;

        /// <summary>
        /// Held for the length of one status request, so a timer tick that arrives while a request
        /// is pending is dropped rather than queued.
        /// </summary>
        private bool _polling;

        /// <summary>
        /// True from the start of OnPlayClick until its final delay ends. While it is set, back
        /// navigation, account creation, account refresh, requirement checks and UpdateHint all
        /// return early.
        /// </summary>
        private bool _launching;

        /// <summary>
        /// Keeps RefreshAccountAsync from running twice at once.
        /// </summary>
        private bool _refreshingAccount;

        /// <summary>
        /// Held during the create request. RefreshAccountAsync skips while it is set, so a server
        /// list fetched before the character existed is not applied in the middle of creation.
        /// </summary>
        private bool _creatingAccount;

        /// <summary>
        /// Keeps RefreshRequirementsAsync from running twice at once; its detection step runs on a
        /// thread-pool thread.
        /// </summary>
        private bool _locating;

        /// <summary>
        /// Keeps plugin list loads from overlapping.
        /// </summary>
        private bool _loadingPlugins;

        /// <summary>
        /// Held while one option change is being saved. A second toggle during that time is
        /// reverted, and plugin list loads are skipped, so a list fetched mid-save cannot replace
        /// the list that the save returns.
        /// </summary>
        private bool _savingOption;

        /// <summary>
        /// Set only while RevertOption writes IsChecked, so that the Checked or Unchecked event
        /// raised by the write is not sent to the site as a user change.
        /// </summary>
        private bool _revertingOption;

        /// <summary>
        /// Fills the static parts from the server record and renders the account block right away.
        /// It prepares the status timer but does not start it; OnLoaded does that.
        /// </summary>
        internal ServerView(ShellWindow shell, ServerInfo server)
        {
            this.InitializeComponent();
            this._shell = shell;
            this._server = server;

            this.ServerNameText.Text = server.Name;
            this.TitleText.Text = server.Name;

            // The cover is made visible only inside the callback, so until an image is delivered
            // the cover keeps the visibility set in markup.
            RemoteImage.Load(server.BackgroundUrl, image =>
            {
                this.CoverImage.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                this.CoverImage.Visibility = Visibility.Visible;
            });
            RemoteImage.Load(server.IconUrl, image => this.IconImage.Source = image);

            // A blank mode title shows the same dash placeholder that is used for the player count
            // and version.
            this.ModeText.Text = string.IsNullOrWhiteSpace(server.ModeTitle) ? "—" : server.ModeTitle;

            // The description is replaced only when it is non-blank; otherwise the text from
            // markup stays.
            if (!string.IsNullOrWhiteSpace(server.Description))
            {
                this.DescriptionText.Text = server.Description;
            }

            this.ApplyAccount();

            // On each tick the status poll is started without being awaited, and then the
            // requirement check is awaited, so the two run side by side. Each method's own busy
            // flag drops a tick if the previous call is still running.
            this._statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(AppConfig.StatusPollSeconds) };
            this._statusTimer.Tick += async (s, e) =>
            {
                this.PollStatusAsync();
                await this.RefreshRequirementsAsync();
            };

            this.Loaded += this.OnLoaded;
            // Stop on Unloaded pairs with Start in OnLoaded, so the timer resumes if the view is
            // loaded again.
            this.Unloaded += (s, e) => this._statusTimer.Stop();
        }

        /// <summary>
        /// Starts the first status poll and plugin load without awaiting them, then awaits the
        /// requirement check. The play button stays disabled until that check fills _location.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Таймер запускается только пока экран на виду: в фоне обновлять некому и незачем.
            this._statusTimer.Start();
            this.PollStatusAsync();

            this.LoadPluginsAsync();
            await this.RefreshRequirementsAsync();
        }

        /// <summary>
        /// Leaving is ignored during a launch, so the launch sequence finishes on this view.
        /// </summary>
        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            if (!this._launching)
            {
                this._shell.ShowServers();
            }
        }

        /// <summary>
        /// Забирает с сайта только состояние серверов.
        /// </summary>
        private async void PollStatusAsync()
        {
            if (this._polling)
            {
                return;
            }

            this._polling = true;
            var result = await this._shell.Auth.GetStatusesAsync(this._shell.CurrentSession);
            this._polling = false;

            if (!result.Success)
            {
                return;
            }

            // TryGetValue leaves status null when this id is missing, and the next line treats
            // that as offline.
            result.Data.TryGetValue(this._server.Id, out var status);

            this._statusKnown = true;
            this._serverOnline = status != null && status.Online;

            if (this._serverOnline)
            {
                // The site's maximum is preferred, and the local record is the fallback. For
                // example, with 37 players, a site maximum of 0 and a local maximum of 100, the
                // text is "37 / 100"; if both maximums are 0, it is just "37".
                var max = status.MaxPlayers > 0 ? status.MaxPlayers : this._server.MaxPlayers;
                var online = max > 0 ? status.Players + " / " + max : status.Players.ToString();

                this.StatusDot.Fill = (Brush)this.FindResource("AccentBrush");
                this.StatusText.Text = "Сервер онлайн · " + online;
                this.OnlineText.Text = online;
                this.VersionText.Text = string.IsNullOrWhiteSpace(status.Version) ? "—" : status.Version;

                // A null Info is treated as empty, and the line is hidden when nothing remains
                // after trimming.
                this.InfoText.Text = (status.Info ?? "").Trim();
                this.InfoText.Visibility = this.InfoText.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            }
            else
            {
                this.StatusDot.Fill = (Brush)this.FindResource("DangerBrush");
                this.StatusText.Text = "Сервер недоступен";
                this.OnlineText.Text = "—";
                this.VersionText.Text = "—";
                this.InfoText.Visibility = Visibility.Collapsed;
            }

            this.UpdateHint();
        }

        /// <summary>
        /// Renders the character block from _server alone. The icon and colour follow CanPlay. The
        /// text covers, in order: playable, no character yet, a problem text supplied by the site,
        /// or a generic "cannot play" line. The create panel shows only when there is no character,
        /// and the site button only when a character exists but cannot play.
        /// </summary>
        private void ApplyAccount()
        {
            var playable = this._server.CanPlay;

            this.AccountIcon.Data = (Geometry)this.FindResource(playable ? "IconSuccess" : "IconWarning");
            this.AccountIcon.Stroke = (Brush)this.FindResource(playable ? "AccentBrush" : "WarningBrush");

            if (playable)
            {
                // Пустой SteamId — Steam привяжется к персонажу при первом входе в игру.
                this.AccountStatusText.Text =
                    "Ваш персонаж: " + this._server.AccountNick +
                    (string.IsNullOrEmpty(this._server.AccountSteamId)
                        ? ". Аккаунт Steam привяжется к нему при первом входе в игру"
                        : " · привязан Steam " + GameLocator.ShortSteamId(this._server.AccountSteamId));
            }
            else if (!this._server.HasAccount)
            {
                this.AccountStatusText.Text = "На этом сервере у вас ещё нет персонажа. Придумайте ему ник и создайте прямо здесь — он сразу появится и в профиле на сайте.";
            }
            else if (!string.IsNullOrWhiteSpace(this._server.AccountProblem))
            {
                this.AccountStatusText.Text = this._server.AccountProblem;
            }
            else
            {
                this.AccountStatusText.Text = "Персонажем «" + this._server.AccountNick + "» сейчас нельзя играть на этом сервере.";
            }

            // The nick rule text comes from the server record and is hidden when blank.
            this.CreatePanel.Visibility = this._server.HasAccount ? Visibility.Collapsed : Visibility.Visible;
            this.NickRuleText.Text = this._server.NickRule;
            this.NickRuleText.Visibility = string.IsNullOrWhiteSpace(this._server.NickRule)
                ? Visibility.Collapsed
                : Visibility.Visible;

            this.AccountSiteButton.Visibility = playable || !this._server.HasAccount
                ? Visibility.Collapsed
                : Visibility.Visible;
        }

        /// <summary>
        /// True only when Steam is signed in, the character has a bound Steam id, and the two ids
        /// differ. A character with an empty bound id never mismatches, which fits the message that
        /// Steam binds on first entry. For example, bound "A" with signed-in "B" gives true, and
        /// bound "" gives false.
        /// </summary>
        private bool SteamMismatch =>
            this._location != null
            && this._location.SignedIn
            && !string.IsNullOrEmpty(this._server.AccountSteamId)
            && this._server.AccountSteamId != this._location.SteamId;

        /// <summary>
        /// Null or blank text hides the error line; the text block receives "" rather than null.
        /// </summary>
        private void ShowNickError(string text)
        {
            this.NickErrorText.Text = text ?? "";
            this.NickErrorText.Visibility = string.IsNullOrWhiteSpace(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Any edit clears the error, so an old message does not stay next to a changed nick.
        /// </summary>
        private void OnNickChanged(object sender, TextChangedEventArgs e)
        {
            this.ShowNickError(null);
        }

        /// <summary>
        /// Enter submits the nick. Handled stops the key from going further, and the click handler
        /// receives null arguments because it does not read them.
        /// </summary>
        private void OnNickKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Return)
            {
                e.Handled = true;
                this.OnCreateAccountClick(sender, null);
            }
        }
        /// <summary>
        /// Refuses to run while a create is pending, during a launch, or once a character exists.
        /// The nick is validated locally first, and the box and button are locked during the
        /// request and restored whatever the outcome.
        /// </summary>
        private async void OnCreateAccountClick(object sender, RoutedEventArgs e)
        {
            if (this._creatingAccount || this._launching || this._server.HasAccount)
            {
                return;
            }

            var nick = (this.NickBox.Text ?? "").Trim();
            if (!PlainNick.IsMatch(nick))
            {
                this.ShowNickError(nick.Length == 0
                    ? "Введите ник персонажа."
                    : "Ник — от 3 до 32 символов: латинские буквы, цифры, «_», «.» и «-».");
                return;
            }

            this._creatingAccount = true;
            this.CreateButton.IsEnabled = false;
            this.NickBox.IsEnabled = false;
            this.CreateButton.Content = "Создаём…";
            this.ShowNickError(null);

            // The session is captured before the await. A rejection is then acted on only if the
            // same session is still current, so a stale answer cannot sign out a session that
            // replaced it meanwhile.
            var session = this._shell.CurrentSession;
            var result = await this._shell.Auth.CreateAccountAsync(session, this._server.Id, nick);
            // The flag is cleared before the refresh calls below; otherwise RefreshAccountAsync
            // would return early.
            this._creatingAccount = false;

            this.CreateButton.IsEnabled = true;
            this.NickBox.IsEnabled = true;
            this.CreateButton.Content = "Создать персонажа";

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(this._shell.CurrentSession, session))
                {
                    this._shell.SignOut(result.Error);
                }
                return;
            }

            // On any other failure, the site's error or a default message is shown. The account is
            // then reloaded, which replaces _server with the site's current copy.
            if (!result.Success)
            {
                this.ShowNickError(string.IsNullOrWhiteSpace(result.Error)
                    ? "Не удалось создать персонажа. Попробуйте ещё раз."
                    : result.Error);
                await this.RefreshAccountAsync();
                return;
            }

            // result.Data is the nick as the site returned it. The local record is updated at once
            // so the block, button and hint change without waiting. The refresh that follows then
            // replaces the whole record with the site's version.
            this._server.AccountNick = result.Data;
            this._server.CanPlay = true;
            this._server.AccountProblem = "";

            this.NickBox.Text = "";
            this.ApplyAccount();
            this.UpdateHint();

            await this.RefreshAccountAsync();
            // Reloaded because the plugin status text ties editing to having a character.
            this.LoadPluginsAsync();
        }

        private void OnAccountSiteClick(object sender, RoutedEventArgs e)
        {
            this._shell.OpenUrl("https://calraro.example");
        }

        /// <summary>
        /// The button shows progress, then the result. After a failure, the failure text stays for
        /// 1.8 seconds before the normal caption returns. A refresh that is skipped because another
        /// call is busy reports true, so the caption goes straight back to normal.
        /// </summary>
        private async void OnAccountRefreshClick(object sender, RoutedEventArgs e)
        {
            this.AccountRefreshButton.Content = "Обновляем…";

            var updated = await this.RefreshAccountAsync();

            this.AccountRefreshButton.Content = updated ? "Обновить" : "Не удалось";

            if (!updated)
            {
                await Task.Delay(1800);
                this.AccountRefreshButton.Content = "Обновить";
            }
        }

        /// <summary>
        /// Refreshes the account and then the requirements, in that order. It is async void, so
        /// callers cannot await it.
        /// </summary>
        internal async void RefreshAccountQuietly()
        {
            await this.RefreshAccountAsync();
            await this.RefreshRequirementsAsync();
        }

        /// <returns><c>false</c> — связь не дошла, и кнопка «ИГРАТЬ» (она считается от CanPlay) всё ещё обещает не то.</returns>
        private async Task<bool> RefreshAccountAsync()
        {
            if (this._refreshingAccount || this._launching || this._creatingAccount)
            {
                return true;
            }

            this._refreshingAccount = true;
            var session = this._shell.CurrentSession;
            var result = await this._shell.Auth.GetServersAsync(session);
            this._refreshingAccount = false;

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(this._shell.CurrentSession, session))
                {
                    this._shell.SignOut(result.Error);
                }
                return true;
            }

            if (!result.Success)
            {
                return false;
            }

            foreach (var server in result.Data)
            {
                if (server.Id == this._server.Id)
                {
                    this._server = server;
                    this.ApplyAccount();
                    this.UpdateHint();
                    break;
                }
            }

            return true;
        }

        /// <summary>
        /// Settings are reloaded on each call, so a folder saved by the browse handlers is used
        /// straight away. Detection runs on the thread pool, and the continuation after the await
        /// returns to the UI thread before any control is touched.
        /// </summary>
        private async Task RefreshRequirementsAsync()
        {
            if (this._locating || this._launching)
            {
                return;
            }

            this._locating = true;
            var settings = SettingsStore.Load();
            var location = await Task.Run(() => GameLocator.Locate(settings));
            this._locating = false;

            this._location = location;

            // Steam counts as ready only when it is both found and signed in; running without a
            // signed-in account still shows a warning.
            var steamReady = location.SteamFound && location.SignedIn;

            this.SteamIcon.Data = (Geometry)this.FindResource(steamReady ? "IconSuccess" : "IconWarning");
            this.SteamIcon.Stroke = (Brush)this.FindResource(steamReady ? "AccentBrush" : "WarningBrush");

            // The branch order matters: each later branch can assume Steam was found and, further
            // down, that it is running.
            if (!location.SteamFound)
            {
                this.SteamStatusText.Text = "Не найден — установите Steam (store.steampowered.com) или укажите папку, в которой лежит steam.exe";
            }
            else if (!location.SteamRunning)
            {
                this.SteamStatusText.Text = "Не запущен — запустите Steam и войдите в свой аккаунт";
            }
            else if (!location.SignedIn)
            {
                this.SteamStatusText.Text = "Запущен, но в него не вошли — войдите в свой аккаунт Steam";
            }
            else
            {
                this.SteamStatusText.Text = "Запущен, аккаунт Steam " + GameLocator.ShortSteamId(location.SteamId) + " (по нему сервер узнаёт вас)";
            }

            // The start button appears only when Steam is installed but not running.
            this.SteamStartButton.Visibility = location.SteamFound && !location.SteamRunning ? Visibility.Visible : Visibility.Collapsed;
            this.SteamBrowseButton.Content = location.SteamFound ? "Изменить" : "Указать папку";

            // The game row treats a null RustPath as missing. The install button's caption matches
            // where OnRustInstallClick sends the user: the install link when Steam is found, the
            // store page otherwise.
            this.ApplyRequirement(this.RustIcon, this.RustStatusText, location.RustPath, "Установлена: ", "Не установлена — нужна лицензионная Rust в вашей библиотеке Steam");
            this.RustBrowseButton.Content = location.RustFound ? "Изменить" : "Указать папку";
            this.RustInstallButton.Visibility = location.RustFound ? Visibility.Collapsed : Visibility.Visible;
            this.RustInstallButton.Content = location.SteamFound ? "Установить" : "Страница в Steam";

            this.UpdateHint();
        }

        /// <summary>
        /// Shared by requirement rows: a non-null path marks the row as found and shows the path in
        /// both the text and the tooltip; a null path shows the warning icon, the missing text and
        /// no tooltip.
        /// </summary>
        private void ApplyRequirement(System.Windows.Shapes.Path icon, TextBlock text, string path, string foundPrefix, string missingText)
        {
            var found = path != null;

            icon.Data = (Geometry)this.FindResource(found ? "IconSuccess" : "IconWarning");
            icon.Stroke = (Brush)this.FindResource(found ? "AccentBrush" : "WarningBrush");

            text.Text = found ? foundPrefix + path : missingText;
            text.ToolTip = found ? path : null;
        }

        /// <summary>
        /// Does nothing during a launch, so the launch hints stay in place. With no detection
        /// result yet, the button is simply disabled. Otherwise, the hint names the first unmet
        /// condition in a fixed order: Steam found, game found, Steam running, signed in, character
        /// playable, Steam account match, then server reachability. An offline server changes only
        /// the text; the button stays enabled.
        /// </summary>
        private void UpdateHint()
        {
            if (this._launching)
            {
                return;
            }

            if (this._location == null)
            {
                this.PlayButton.IsEnabled = false;
                return;
            }

            // Идентификатор Steam нужен серверу, чтобы узнать игрока: одного ника с сайта для автоматики мало.
            this.PlayButton.IsEnabled = this._location.Ready && this._server.CanPlay && !this.SteamMismatch;

            if (!this._location.SteamFound)
            {
                this.SetHint("Steam не найден", "Rust запускается только через Steam. Установите Steam или укажите его папку в списке выше");
            }
            else if (!this._location.RustFound)
            {
                this.SetHint("Rust не установлена", "Нужна лицензионная Rust в вашей библиотеке Steam. Нажмите «Установить» в списке выше — Steam откроет установку");
            }
            else if (!this._location.SteamRunning)
            {
                // Лаунчер не умеет входить в чужой аккаунт: логин и пароль он не получает и хранить их не должен.
                this.SetHint("Запустите Steam", "Нажмите «Запустить Steam» в списке выше и войдите в аккаунт — кнопка «ИГРАТЬ» включится сама");
            }
            else if (!this._location.SignedIn)
            {
                this.SetHint("Войдите в Steam", "Steam запущен, но аккаунт не выбран. Войдите в Steam — кнопка «ИГРАТЬ» включится сама");
            }
            else if (!this._server.CanPlay)
            {
                this.SetHint(this._server.HasAccount ? "Персонаж на сервере недоступен" : "На этом сервере нет персонажа",
                    this._server.HasAccount
                        ? "Исправьте его в профиле на сайте calraro.example и нажмите «Обновить» в списке выше"
                        : "Введите ник в блоке «Персонаж на сервере» выше и нажмите «Создать персонажа»");
            }
            else if (this.SteamMismatch)
            {
                this.SetHint("В Steam открыт другой аккаунт",
                    "К персонажу привязан Steam " + GameLocator.ShortSteamId(this._server.AccountSteamId)
                    + ", а сейчас открыт " + GameLocator.ShortSteamId(this._location.SteamId) + ". Войдите в Steam под нужным аккаунтом");
            }
            else if (this._statusKnown && !this._serverOnline)
            {
                this.SetHint("Готов к запуску", "Сервер сейчас недоступен — подключиться может не получиться");
            }
            else
            {
                this.SetHint("Готов к запуску", "Лаунчер запустит Rust через Steam сразу на сервер. Сервер пускает только тех, кто нажал «ИГРАТЬ» здесь");
            }
        }

        private void SetHint(string title, string text)
        {
            this.LaunchHintTitle.Text = title;
            this.LaunchHintText.Text = text;
        }

        /// <summary>
        /// The picker opens at the current Steam path when one is known. Cancel returns null and
        /// changes nothing. A folder without steam.exe is refused with a dialog and not saved. A
        /// valid folder is saved to settings, and detection is rerun, which reads it back.
        /// </summary>
        private async void OnSteamBrowseClick(object sender, RoutedEventArgs e)
        {
            var path = FolderPicker.Pick(this._shell.Window, "Выберите папку Steam (в которой лежит steam.exe)", this._location != null ? this._location.SteamPath : null);
            if (path == null)
            {
                return;
            }

            if (!GameLocator.IsSteamFolder(path))
            {
                await this._shell.ShowMessageAsync("Steam не найден", "В выбранной папке нет steam.exe. Укажите папку, в которую установлен Steam.", DialogKind.Warning, "Понятно", null);
                return;
            }

            var settings = SettingsStore.Load();
            settings.SteamPath = path;
            SettingsStore.Save(settings);

            await this.RefreshRequirementsAsync();
        }

        /// <summary>
        /// Works only when Steam has been found. The status text is set straight after the start
        /// call and stays until the next requirement check replaces it. Any exception from starting
        /// is shown in a dialog.
        /// </summary>
        private async void OnSteamStartClick(object sender, RoutedEventArgs e)
        {
            if (this._location == null || !this._location.SteamFound)
            {
                return;
            }

            try
            {
                GameLauncher.StartSteam(this._location.SteamPath);

                this.SteamStatusText.Text = "Запускается… Войдите в свой аккаунт Steam";
                this.SteamStartButton.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                await this._shell.ShowMessageAsync("Не удалось запустить Steam", ex.Message, DialogKind.Error, "Понятно", null);
            }
        }

        /// <summary>
        /// Mirrors OnSteamBrowseClick, but checks for RustClient.exe and saves the path as
        /// RustPath.
        /// </summary>
        private async void OnRustBrowseClick(object sender, RoutedEventArgs e)
        {
            var path = FolderPicker.Pick(this._shell.Window, "Выберите папку Rust (в которой лежит RustClient.exe)", this._location != null ? this._location.RustPath : null);
            if (path == null)
            {
                return;
            }

            if (!GameLocator.IsRustFolder(path))
            {
                await this._shell.ShowMessageAsync("Rust не найдена", "В выбранной папке нет RustClient.exe. Укажите папку, в которую Steam установил игру.", DialogKind.Warning, "Понятно", null);
                return;
            }

            var settings = SettingsStore.Load();
            settings.RustPath = path;
            SettingsStore.Save(settings);

            await this.RefreshRequirementsAsync();
        }

        /// <summary>
        /// Uses InstallUrl when Steam is found and StoreUrl otherwise, matching the caption set in
        /// RefreshRequirementsAsync.
        /// </summary>
        private void OnRustInstallClick(object sender, RoutedEventArgs e)
        {
            this._shell.OpenUrl(this._location != null && this._location.SteamFound
                ? GameLauncher.InstallUrl
                : GameLauncher.StoreUrl);
        }

        /// <summary>
        /// The manual refresh awaits the shared core, so it is subject to the same guard as
        /// automatic loads.
        /// </summary>
        private async void OnPluginsRefreshClick(object sender, RoutedEventArgs e)
        {
            await this.LoadPluginsCoreAsync();
        }

        /// <summary>
        /// A fire-and-forget wrapper for callers that do not await; it goes through the same core
        /// and guard.
        /// </summary>
        private async void LoadPluginsAsync()
        {
            await this.LoadPluginsCoreAsync();
        }
        /// <summary>
        /// Skipped while a load or an option save is in progress. A failure keeps the current cards
        /// and only replaces the status text.
        /// </summary>
        private async Task LoadPluginsCoreAsync()
        {
            if (this._loadingPlugins || this._savingOption)
            {
                return;
            }

            this._loadingPlugins = true;
            // Same captured-session check as in account creation before signing out.
            var session = this._shell.CurrentSession;
            var result = await this._shell.Auth.GetPluginsAsync(session, this._server.Id);
            this._loadingPlugins = false;

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(this._shell.CurrentSession, session))
                {
                    this._shell.SignOut(result.Error);
                }
                return;
            }

            if (!result.Success)
            {
                this.PluginsStatusText.Text = "Не удалось получить список плагинов. Нажмите «Обновить».";
                return;
            }

            this.ShowPlugins(result.Data);
        }
        /// <summary>
        /// Rebuilds every card from scratch; the old checkboxes and their handlers are dropped with
        /// the panel's children. An empty list leaves the panel empty with an explanation. CanEdit
        /// decides both the status text and whether the toggles are enabled.
        /// </summary>
        private void ShowPlugins(PluginList list)
        {
            this.PluginsPanel.Children.Clear();

            if (list.Plugins.Count == 0)
            {
                this.PluginsStatusText.Text = "Сервер ещё не сообщил о своих плагинах — список появится после его запуска.";
                return;
            }

            this.PluginsStatusText.Text = list.CanEdit
                ? "Что установлено на сервере. Переключатели — ваши личные настройки: они действуют только для вас и применяются при следующем входе в игру."
                : "Что установлено на сервере. Создайте персонажа — и сможете настроить плагины под себя.";

            foreach (var plugin in list.Plugins)
            {
                this.PluginsPanel.Children.Add(this.BuildPluginCard(plugin, list.CanEdit));
            }
        }

        /// <summary>
        /// Builds one card: a header with the name and a right-aligned caption, an optional
        /// description, and one checkbox per option. For example, Loaded false with Version "1.2"
        /// gives the caption "выключен · версия 1.2", while a loaded plugin with no version gives
        /// an empty caption.
        /// </summary>
        private UIElement BuildPluginCard(PluginInfo plugin, bool canEdit)
        {
            var stack = new StackPanel();

            var header = new Grid();
            // The right margin of 110 keeps a long name, trimmed with an ellipsis, from running
            // under the caption.
            header.Children.Add(new TextBlock
            {
                Style = (Style)this.FindResource("BaseTextStyle"),
                FontWeight = System.Windows.FontWeights.SemiBold,
                Text = plugin.Name,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 0, 110, 0),
            });
            header.Children.Add(new TextBlock
            {
                Style = (Style)this.FindResource("CaptionText"),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
                Text = (plugin.Loaded ? "" : "выключен · ")
                    + (string.IsNullOrWhiteSpace(plugin.Version) ? "" : "версия " + plugin.Version),
            });
            stack.Children.Add(header);

            if (!string.IsNullOrWhiteSpace(plugin.Description))
            {
                stack.Children.Add(new TextBlock
                {
                    Style = (Style)this.FindResource("CaptionText"),
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, 3, 0, 0),
                    Text = plugin.Description,
                });
            }

            foreach (var option in plugin.Options)
            {
                var content = new StackPanel();
                content.Children.Add(new TextBlock
                {
                    Style = (Style)this.FindResource("BaseTextStyle"),
                    Text = option.Name,
                });
                if (!string.IsNullOrWhiteSpace(option.Description))
                {
                    content.Children.Add(new TextBlock
                    {
                        Style = (Style)this.FindResource("CaptionText"),
                        TextWrapping = TextWrapping.Wrap,
                        Margin = new Thickness(0, 2, 0, 0),
                        Text = option.Description,
                    });
                }

                // Starts at the option's current value and is disabled when the list cannot be
                // edited.
                var toggle = new CheckBox
                {
                    Style = (Style)this.FindResource("AccentCheckBox"),
                    IsChecked = option.Value,
                    IsEnabled = canEdit,
                    Margin = new Thickness(0, 10, 0, 0),
                    Content = content,
                };
                // The name and the id "Option_<plugin>_<option>" let UI automation find a specific
                // toggle.
                System.Windows.Automation.AutomationProperties.SetName(toggle, option.Name);
                System.Windows.Automation.AutomationProperties.SetAutomationId(toggle, "Option_" + plugin.Code + "_" + option.Code);

                // The handler captures this toggle and its codes, so each checkbox reports its own
                // plugin and option.
                var pluginCode = plugin.Code;
                var optionCode = option.Code;
                RoutedEventHandler toggled = (s, e) => this.OnOptionChanged(toggle, pluginCode, optionCode);
                // One handler serves both directions; OnOptionChanged reads the new state from the
                // box itself.
                toggle.Checked += toggled;
                toggle.Unchecked += toggled;

                stack.Children.Add(toggle);
            }

            // The background alpha is 153 of 255, about 60 percent. A plugin that is not loaded
            // also has its whole card dimmed to 0.6 opacity.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(153, 14, 20, 18)),
                BorderBrush = (Brush)this.FindResource("BorderSubtleBrush"),
                BorderThickness = new Thickness(1),
                CornerRadius = (System.Windows.CornerRadius)this.FindResource("RadiusMedium"),
                Padding = new Thickness(14, 10, 14, 12),
                Margin = new Thickness(0, 0, 0, 8),
                Opacity = plugin.Loaded ? 1 : 0.6,
                Child = stack,
            };
        }

        /// <summary>
        /// WPF raises Checked or Unchecked synchronously during the IsChecked write, so the flag is
        /// set only around that write and OnOptionChanged ignores the event it causes.
        /// </summary>
        private void RevertOption(CheckBox box, bool value)
        {
            this._revertingOption = true;
            box.IsChecked = value;
            this._revertingOption = false;
        }

        /// <summary>
        /// Sends a single toggle change. By the time this runs, box.IsChecked already holds the new
        /// value, and a null state counts as false.
        /// </summary>
        private async void OnOptionChanged(CheckBox box, string plugin, string option)
        {
            if (this._revertingOption)
            {
                return;
            }

            var value = box.IsChecked == true;

            // Пока записывается одна настройка, вторая не отправляется: их ответы пришли бы вразнобой.
            if (this._savingOption)
            {
                // Flips the box back to its state before the click, with no request sent.
                this.RevertOption(box, !value);
                return;
            }

            this._savingOption = true;
            // Same captured-session check before signing out on rejection.
            var session = this._shell.CurrentSession;
            var result = await this._shell.Auth.SetPluginOptionAsync(session, this._server.Id, plugin, option, value);
            this._savingOption = false;

            if (result.Status == ApiStatus.Rejected)
            {
                if (ReferenceEquals(this._shell.CurrentSession, session))
                {
                    this._shell.SignOut(result.Error);
                }
                return;
            }

            if (!result.Success)
            {
                // Не выдумываем состояние после сбоя: вернуть прежнее и сказать об этом.
                this.RevertOption(box, !value);
                await this._shell.ShowMessageAsync(
                    "Настройка не сохранена",
                    string.IsNullOrWhiteSpace(result.Error) ? "Не удалось связаться с сайтом. Попробуйте ещё раз." : result.Error,
                    DialogKind.Warning,
                    "Понятно",
                    null);
                return;
            }
            // On success, the list returned by the site rebuilds every card, so the toggles show
            // the values the site stored, and this box is discarded.
            this.ShowPlugins(result.Data);
        }

        /// <summary>
        /// The guard repeats the play button's enable conditions except the Steam match, which is
        /// checked after detection runs again. The sequence is: detect again, check the account
        /// match, get a pass from the site, start the game through Steam, stay in the busy state
        /// for 6 seconds in total (1.5 plus 4.5), then refresh the account.
        /// </summary>
        private async void OnPlayClick(object sender, RoutedEventArgs e)
        {
            if (this._launching || this._location == null || !this._location.Ready || !this._server.CanPlay)
            {
                return;
            }

            // Set before the first await, so a second click is refused at once and the timer's
            // requirement check skips.
            this.SetLaunching(true);

            // Проверяем Steam и Rust ещё раз прямо перед запуском.
            var settings = SettingsStore.Load();
            // settings is kept for the MinimizeOnLaunch check after the game starts.
            var location = await Task.Run(() => GameLocator.Locate(settings));

            if (!location.Ready)
            {
                // Stores the new result, ends the launch state, and then reruns the requirement
                // check, which redraws the rows and the hint.
                this._location = location;
                this.SetLaunching(false);
                await this.RefreshRequirementsAsync();
                return;
            }

            this._location = location;
            // Steam may have switched accounts since the last check; UpdateHint then explains it.
            if (this.SteamMismatch)
            {
                // Clearing the launch state runs UpdateHint, which explains the mismatch with the
                // fresh _location.
                this.SetLaunching(false);
                return;
            }
            this.SetHint("Проверяем аккаунт…", "Получаем пропуск на сервер");

            var session = this._shell.CurrentSession;
            // A missing session is handled like a rejection without sending any request, which
            // leads to sign-out below.
            var auth = session != null
                ? await this._shell.Auth.PrepareJoinAsync(session, this._server.Id, location.SteamId)
                : AuthResult.Rejected("Войдите в аккаунт заново.");

            if (auth.Status == ApiStatus.Rejected)
            {
                this.SetLaunching(false);
                this._shell.SignOut(auth.Error);
                return;
            }

            // The launch state must be cleared before RefreshAccountAsync, because that method
            // returns early while _launching is set.
            if (auth.Status == ApiStatus.Denied)
            {
                this.SetLaunching(false);
                await this._shell.ShowMessageAsync("На этот сервер пока не зайти", auth.Error, DialogKind.Warning, "Понятно", null);
                await this.RefreshAccountAsync();
                return;
            }

            if (!auth.Success)
            {
                this.SetLaunching(false);
                // A network failure, or an error with no text, gets a generic message; otherwise
                // the site's own error is shown.
                var text = auth.NetworkFailure || string.IsNullOrWhiteSpace(auth.Error)
                    ? "Не удалось связаться с сайтом. Проверьте интернет и нажмите «ИГРАТЬ» ещё раз."
                    : auth.Error;
                await this._shell.ShowMessageAsync("Не удалось начать игру", text, DialogKind.Warning, "Понятно", null);
                return;
            }

            // Repeats the hint from SetLaunching, because the pass step replaced it with "checking
            // account".
            this.SetHint("Запускаем игру…", "Rust подключается к серверу «" + this._server.Name + "»");

            try
            {
                // Starts the game with the server address from the pass, using the Steam path from
                // this fresh detection.
                GameLauncher.Launch(auth.Address, location.SteamPath);
            }
            catch (Exception ex)
            {
                this.SetLaunching(false);
                await this._shell.ShowMessageAsync("Не удалось запустить игру", ex.Message, DialogKind.Error, "Понятно", null);
                return;
            }

            // The window is minimised 1.5 seconds after the start, and only if the saved setting
            // asks for it.
            await Task.Delay(1500);

            if (settings.MinimizeOnLaunch)
            {
                this._shell.WindowState = WindowState.Minimized;
            }

            // Steam открывает окно игры не сразу, и через секунду кнопка «ИГРАТЬ» снова стала бы активной.
            await Task.Delay(4500);

            // Cleared before the refresh, since RefreshAccountAsync skips while _launching is set.
            this.SetLaunching(false);

            await this.RefreshAccountAsync();
        }
        /// <summary>
        /// Sets the flag and switches the progress bar and button caption. Turning it on disables
        /// the button and shows the launch hint. Turning it off calls UpdateHint, which must come
        /// after the flag is cleared because UpdateHint returns early while a launch is running.
        /// </summary>
        private void SetLaunching(bool launching)
        {
            this._launching = launching;

            this.LaunchProgress.IsIndeterminate = launching;
            this.LaunchProgress.Visibility = launching ? Visibility.Visible : Visibility.Collapsed;
            this.PlayButtonText.Text = launching ? "ЗАПУСК…" : "ИГРАТЬ";

            if (launching)
            {
                this.PlayButton.IsEnabled = false;
                this.SetHint("Запускаем игру…", "Rust подключается к серверу «" + this._server.Name + "»");
            }
            else
            {
                this.UpdateHint();
            }
        }
    }
}
