/*
 * Shows one Server's details and drives the game launch from it. SetServer fills the static texts
 * and subscribes to the server's PropertyChanged, so online counts and images that arrive later
 * come back through OnServerPropertyChanged on the UI thread. Activation refresh and launch share
 * one CancellationTokenSource: each new operation cancels the previous one, and unloading the view
 * cancels whatever is running. PlayButton_Click runs the launch chain of account check, servers
 * list, mods, Java and game process, with _launching keeping the button disabled until it ends.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using ZentaNo.Controls;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services;
using ZentaNo.Services.Backend;

namespace ZentaNo.Views
{
    /// <summary>
    /// Страница сервера: обложка, значок и кнопка запуска.
    /// </summary>
    public partial class ServerView : UserControl
    {
        /// <summary>
        /// Server currently shown; Detach unsubscribes from it before it is replaced.
        /// </summary>
        private Server _server;
        /// <summary>
        /// Token source of the latest activation refresh or launch; CancelPending cancels, disposes
        /// and clears it.
        /// </summary>
        private CancellationTokenSource _cancellation;
        /// <summary>
        /// True while a launch runs; it blocks repeated clicks and keeps the play button disabled.
        /// </summary>
        private bool _launching;

        public ServerView()
        {
            InitializeComponent();
            // Cancels pending loads or a launch once the view leaves the visual tree.
            Unloaded += (s, e) => CancelPending();
        }

        public void SetServer(Server server)
        {
            // Unsubscribing first stops the previous server's events from updating this view.
            Detach();
            _server = server;

            // Passing null only unsubscribes; the texts from the previous server stay on screen.
            if (_server == null) return;

            _server.PropertyChanged += OnServerPropertyChanged;

            ServerNameText.Text = server.DisplayName;
            // Takes the first character of the trimmed name in upper case, e.g. " survival" gives
            // "S"; a blank name gives "?".
            MonogramText.Text = string.IsNullOrWhiteSpace(server.DisplayName)
                ? "?"
                : server.DisplayName.Trim().Substring(0, 1).ToUpperInvariant();
            TitleText.Text = server.DisplayName;
            VersionText.Text = string.IsNullOrWhiteSpace(server.Version) ? "—" : server.Version;
            KindText.Text = server.HasMods ? "С модами" : "Ванильная";
            DescriptionText.Text = string.IsNullOrWhiteSpace(server.Description)
                ? "Описание сервера пока не заполнено."
                : server.Description;
            LaunchHintText.Text = server.HasMods
                ? "Перед запуском лаунчер обновит модификации сборки"
                : "Лаунчер проверит файлы и запустит игру";

            UpdateOnlineText();
            // Without animation, switching servers shows the known images at once instead of
            // fading them in.
            ApplyImages(animated: false);
        }

        public async Task OnActivatedAsync()
        {
            if (_server == null) return;

            // Replaces the shared token, cancelling the operation the old one belonged to.
            CancelPending();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;

            UpdatePlayButtonState();

            try
            {
                // Nothing is read from these calls directly; the view updates only when the server
                // raises PropertyChanged for the affected properties.
                await ServerService.LoadImagesAsync(_server, token);
                await ServerService.UpdateOnlineAsync(_server, token);
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Failures are only logged; the view keeps the values it already shows.
                Logger.Warn("Не удалось обновить данные сервера: " + ex.Message);
            }
        }

        private void OnServerPropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The event may be raised off the UI thread, so the same call is re-posted to the
            // dispatcher before any control is touched.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnServerPropertyChanged(sender, e)));
                return;
            }

            // Online-related properties only refresh the text and return, since they don't affect
            // the images.
            if (e.PropertyName == nameof(Server.OnlineLabel)
                || e.PropertyName == nameof(Server.OnlinePlayers)
                || e.PropertyName == nameof(Server.IsOnlineKnown)
                || e.PropertyName == nameof(Server.IsServerUp))
            {
                UpdateOnlineText();
                return;
            }

            if (e.PropertyName == nameof(Server.Background) || e.PropertyName == nameof(Server.Icon))
                ApplyImages(animated: true);
        }

        private void UpdateOnlineText()
        {
            if (_server == null) return;

            // Three states: unknown shows "—", known but down shows the "server off" text, and up
            // shows the player count, e.g. "12".
            if (!_server.IsOnlineKnown)
                OnlineText.Text = "—";
            else
                OnlineText.Text = _server.IsServerUp ? _server.OnlinePlayers.ToString() : "сервер выключен";
        }

        private void ApplyImages(bool animated)
        {
            if (_server == null) return;

            // ReferenceEquals skips reassigning an image that is already shown; a null image keeps
            // the old Source and is hidden through opacity below.
            if (_server.Background != null && !ReferenceEquals(CoverImage.Source, _server.Background))
                CoverImage.Source = _server.Background;

            if (_server.Icon != null && !ReferenceEquals(IconImage.Source, _server.Icon))
                IconImage.Source = _server.Icon;

            // пока нет обложки — на подложке лежит её замена с буквой сервера
            CoverPlaceholder.Visibility = _server.Background == null ? Visibility.Visible : Visibility.Collapsed;
            IconHolder.Visibility = _server.Icon == null ? Visibility.Collapsed : Visibility.Visible;

            // Opacity 0 hides any earlier image still left in Source.
            SetOpacity(CoverImage, _server.Background != null ? 1 : 0, animated);
            SetOpacity(IconImage, _server.Icon != null ? 1 : 0, animated);
        }

        private static void SetOpacity(UIElement element, double value, bool animated)
        {
            if (!animated)
            {
                // Removing the animation first matters, because a held animated value would
                // otherwise override the direct Opacity assignment.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = value;
                return;
            }

            // With no From, the fade starts at the current opacity and eases out over 300 ms.
            var animation = new DoubleAnimation
            {
                To = value,
                Duration = new Duration(TimeSpan.FromMilliseconds(300)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }

        private void UpdatePlayButtonState()
        {
            bool running = ShellWindow.Instance.Game.IsGameRunning;
            // Enabled only when no game is running, no launch is in progress and a server is set.
            PlayButton.IsEnabled = !running && !_launching && _server != null;
            PlayButtonText.Text = running ? "ИГРА ЗАПУЩЕНА" : "ИГРАТЬ";
            LaunchHintTitle.Text = running ? "Игра уже запущена" : "Готов к запуску";
        }

        private async void PlayButton_Click(object sender, RoutedEventArgs e)
        {
            // Guards against a second click while a launch is still running.
            if (_launching || _server == null) return;

            var shell = ShellWindow.Instance;

            if (shell.Game.IsGameRunning)
            {
                await shell.Dialogs.ShowMessageAsync(
                    "Игра уже запущена",
                    "Minecraft уже работает. Закройте игру, чтобы запустить её заново.",
                    DialogKind.Info);
                return;
            }

            var user = SessionManager.CurrentUser;
            // With no session user, an error is shown and the shell logs out without asking.
            if (user == null)
            {
                await shell.Dialogs.ShowErrorAsync("Сессия истекла. Войдите в аккаунт заново.");
                await shell.LogoutAsync(confirm: false);
                return;
            }

            // Set before the first await, so a second click is rejected at once.
            _launching = true;
            UpdatePlayButtonState();

            CancelPending();
            _cancellation = new CancellationTokenSource();
            var token = _cancellation.Token;

            try
            {
                // The progress scope is disposed explicitly before every other dialog, so the
                // progress window is gone before the message appears.
                using (var scope = shell.Dialogs.ShowProgress("Запуск игры", "Проверяем аккаунт…"))
                {
                    if (!await GameLaunchService.IsUserActivatedAsync(user.Username, token))
                    {
                        scope.Dispose();
                        await shell.Dialogs.ShowMessageAsync(
                            "Аккаунт не активирован",
                            "Активируйте аккаунт в личном кабинете на сайте, чтобы играть.",
                            DialogKind.Warning);
                        return;
                    }

                    scope.Report("Обновляем список серверов…");
                    await GameLaunchService.DownloadServersDatAsync(_server.Name, token);

                    scope.Report(_server.HasMods ? "Получаем список модификаций…" : "Проверяем файлы игры…");

                    List<string> mods;
                    try
                    {
                        mods = await ModService.GetModsAsync(_server.Name, token);
                    }
                    catch (BackendUnavailableException ex) when (!_server.HasMods)
                    {
                        // У ванильного сервера дополнений быть может и не может — игру это не мешает запустить
                        Logger.Warn("Список дополнений ванильного сервера не получен: " + ex.Message);
                        mods = new List<string>();
                    }

                    // An empty list skips the download step entirely.
                    if (mods.Count > 0)
                    {
                        // Progress created here posts its callbacks to the UI thread's context, so
                        // scope.Report runs on the UI thread.
                        var progress = new Progress<ModProgress>(p =>
                            scope.Report(p.Message + " — " + p.CurrentMod, p.Fraction));

                        var failed = await ModService.DownloadModsAsync(_server.Name, mods, progress, token);

                        // Failed mods are ignored for a vanilla server; for a modded one the user
                        // chooses, e.g. "2 of 10" failed.
                        if (failed.Count > 0 && _server.HasMods)
                        {
                            // Модовый сервер без полного набора модов не пропустит — честно предупреждаем
                            scope.Dispose();
                            bool launchAnyway = await shell.Dialogs.ShowConfirmAsync(
                                "Часть модов не скачалась",
                                $"Не удалось загрузить модов: {failed.Count} из {mods.Count}.\nБез них сервер может не пустить в игру. Запустить всё равно?",
                                "Запустить", "Отмена");

                            // Returning inside try still runs finally, which resets _launching.
                            if (!launchAnyway) return;
                        }
                    }

                    scope.Report("Проверяем Java…");
                    string javaExe = PathHelper.GetJavaPathForVersion(_server.Version);
                    // The Java check runs on the thread pool so the window stays responsive.
                    await Task.Run(() => JavaTrust.Ensure(javaExe));

                    scope.Report("Запускаем Minecraft…");
                    // Launch returns null on success, otherwise the error text to show.
                    string error = shell.Game.Launch(_server, user);
                    if (error != null)
                    {
                        scope.Dispose();
                        await shell.Dialogs.ShowErrorAsync(error);
                        return;
                    }
                }

                // The delay uses the token, so a cancelled launch doesn't minimize the window.
                await Task.Delay(1200, token); // дать процессу увериться, что он стартовал
                shell.WindowState = WindowState.Minimized;
            }
            catch (OperationCanceledException)
            {
            }
            catch (DiskFullException)
            {
                await shell.Dialogs.ShowErrorAsync("На диске закончилось место. Освободите место и попробуйте снова.");
            }
            catch (Exception ex)
            {
                Logger.Error("Ошибка при запуске игры", ex);
                await shell.Dialogs.ShowErrorAsync("Не удалось запустить игру. Подробности записаны в журнал.");
            }
            finally
            {
                // Runs on every exit path, early returns included, so the button is always
                // re-enabled.
                _launching = false;
                UpdatePlayButtonState();
            }
        }

        /// <summary>
        /// Лаунчер вызывает это, когда Minecraft закрылся.
        /// </summary>
        public void OnGameExited()
        {
            // The game has exited, so the button goes back to its ready state.
            UpdatePlayButtonState();

            if (_server != null)
            {
                var cts = _cancellation;
                // Refreshes the online count only while the current token is live; the task is not
                // awaited, so its errors aren't observed here.
                if (cts != null && !cts.IsCancellationRequested)
                    ServerService.UpdateOnlineAsync(_server, cts.Token);
            }
        }

        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            await ShellWindow.Instance.NavigateToServersAsync();
        }

        private void Detach()
        {
            if (_server != null)
            {
                // Unsubscribing keeps the old server from calling back into this view.
                _server.PropertyChanged -= OnServerPropertyChanged;
                _server = null;
            }
        }

        private void CancelPending()
        {
            if (_cancellation == null) return;
            // Cancel then Dispose; any exception from either is ignored.
            try { _cancellation.Cancel(); _cancellation.Dispose(); }
            catch { }
            // Cleared so later calls see no pending operation.
            _cancellation = null;
        }
    }
}
