/*
 * Edits the user's game settings: window width, window height and memory in megabytes.
 * OnActivatedAsync refreshes the memory hint every time but loads settings only once per view,
 * from UserSettingsService for the session user and otherwise from UserSettings.Default. The
 * memory slider and memory box mirror each other, and _suppressSync stops changes made by code
 * from echoing back through the handlers. The boxes are normalized when they lose focus and again
 * on save; the values then go to the server and into the session once it accepts them.
 */
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using ZentaNo.Controls;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services;

namespace ZentaNo.Views
{
    /// <summary>
    /// Страница настроек игры: разрешение окна и память.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        /// <summary>
        /// Set while code writes the controls, so the change handlers skip syncing.
        /// </summary>
        private bool _suppressSync;
        /// <summary>
        /// Set only after settings are applied; a cancelled load leaves it false, so the next
        /// activation tries again.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Token source of the current load or save; CancelPending cancels and clears it.
        /// </summary>
        private CancellationTokenSource _cancellation;

        public SettingsView()
        {
            InitializeComponent();
            // Cancels a pending load or save once the view is unloaded.
            Unloaded += (s, e) => CancelPending();
        }

        public async Task OnActivatedAsync()
        {
            VersionValueText.Text = AppInfo.VersionString;

            int recommended = SystemInfo.RecommendedMaxMemoryMb;
            int total = SystemInfo.TotalMemoryMb;
            // Integer division in GB, e.g. 16384 MB total and 8192 MB recommended give 16 and 8,
            // while 12000 MB gives 11; a total of 0 means unknown and shows the generic text.
            MemoryHintText.Text = total > 0
                ? $"Всего на компьютере {total / 1024} ГБ — рекомендуем не больше {recommended / 1024} ГБ"
                : "Сколько памяти выделить игре";

            // The hint is refreshed on each activation, but settings are loaded only once.
            if (_loaded) return;
            await LoadAsync();
        }

        private async Task LoadAsync()
        {
            CancelPending();
            _cancellation = new CancellationTokenSource();

            // The defaults stay in place when there is no username or the load fails.
            UserSettings settings = UserSettings.Default;

            try
            {
                string username = SessionManager.Username;
                if (!string.IsNullOrEmpty(username))
                    settings = await UserSettingsService.LoadAsync(username, _cancellation.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancelled: nothing is applied and _loaded stays false.
                return;
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось загрузить настройки", ex);
                // After the error the defaults are still applied below.
                await ShellWindow.Instance.Dialogs.ShowErrorAsync(
                    "Не удалось загрузить настройки. Показаны значения по умолчанию.");
            }

            Apply(settings);
            _loaded = true;
        }

        private void Apply(UserSettings settings)
        {
            // Setting the slider raises ValueChanged; suppression keeps that handler from
            // rewriting MemoryBox, and the labels are updated once at the end.
            _suppressSync = true;

            WidthBox.Text = settings.Width.ToString(CultureInfo.InvariantCulture);
            HeightBox.Text = settings.Height.ToString(CultureInfo.InvariantCulture);
            MemorySlider.Value = settings.Memory;
            MemoryBox.Text = settings.Memory.ToString(CultureInfo.InvariantCulture);

            _suppressSync = false;
            UpdateMemoryLabels();
        }

        private void MemorySlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null and IsInitialized checks cover the event firing before all controls are
            // created.
            if (_suppressSync || !IsInitialized || MemoryBox == null) return;

            _suppressSync = true;
            // The cast truncates, e.g. 4096.7 becomes 4096.
            MemoryBox.Text = ((int)MemorySlider.Value).ToString(CultureInfo.InvariantCulture);
            _suppressSync = false;
            UpdateMemoryLabels();
        }

        private void MemoryBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (_suppressSync) return;

            // The normalized value goes to the slider with sync suppressed, so ValueChanged
            // doesn't write the box back.
            int value = ValidationHelper.NormalizeNumericBox(MemoryBox, UserSettings.MinMemory, UserSettings.MaxMemory,
                UserSettings.Default.Memory);

            _suppressSync = true;
            MemorySlider.Value = value;
            _suppressSync = false;

            UpdateMemoryLabels();
        }

        private void ResolutionBox_LostFocus(object sender, RoutedEventArgs e)
        {
            var box = sender as TextBox;
            if (box == null) return;

            // The sender decides whether the width or the height limits apply.
            if (box == WidthBox)
                ValidationHelper.NormalizeNumericBox(box, UserSettings.MinWidth, UserSettings.MaxWidth, UserSettings.Default.Width);
            else
                ValidationHelper.NormalizeNumericBox(box, UserSettings.MinHeight, UserSettings.MaxHeight, UserSettings.Default.Height);
        }

        private void UpdateMemoryLabels()
        {
            if (MemorySlider == null || MemoryValueText == null || MemoryWarning == null || MemoryWarningText == null) return;

            int value = (int)MemorySlider.Value;

            double gb = value / 1024.0;
            // 4096 MB gives 4.0 and shows "4"; 2560 MB gives 2.5 and shows "2.5" with the current
            // culture's separator.
            string text = Math.Abs(gb % 1) < 0.01 ? gb.ToString("0") : gb.ToString("0.0");
            MemoryValueText.Text = text + " ГБ";

            int recommended = SystemInfo.RecommendedMaxMemoryMb;
            // Warns only when total memory is known and the value is above the recommended amount;
            // the text changes only when the warning is shown.
            bool overLimit = SystemInfo.TotalMemoryMb > 0 && value > recommended;

            if (overLimit)
                MemoryWarningText.Text = $"Выделено больше памяти, чем стоит отдавать игре на этом компьютере. Если Minecraft не запустится — уменьшите значение до {recommended / 1024} ГБ.";

            // Fades the warning in or out over 160 ms; the task is not awaited.
            Animate.SetVisibleAsync(MemoryWarning, overLimit, 160);
        }

        private void Preset_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            if (button == null) return;

            string tag = button.Tag as string;
            if (string.IsNullOrEmpty(tag)) return;

            // A tag such as "1920x1080" fills width 1920 and height 1080; any other shape is
            // ignored, and the values are only checked on focus loss or save.
            string[] parts = tag.Split('x');
            if (parts.Length != 2) return;

            _suppressSync = true;
            WidthBox.Text = parts[0];
            HeightBox.Text = parts[1];
            _suppressSync = false;
        }

        private void DefaultsButton_Click(object sender, RoutedEventArgs e)
        {
            // Only resets the controls; nothing is stored until Save.
            Apply(UserSettings.Default);
        }

        private async void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            var shell = ShellWindow.Instance;

            // Normalized again because preset or typed text may not have passed through LostFocus
            // yet.
            int width = ValidationHelper.NormalizeNumericBox(WidthBox, UserSettings.MinWidth, UserSettings.MaxWidth, UserSettings.Default.Width);
            int height = ValidationHelper.NormalizeNumericBox(HeightBox, UserSettings.MinHeight, UserSettings.MaxHeight, UserSettings.Default.Height);
            int memory = ValidationHelper.NormalizeNumericBox(MemoryBox, UserSettings.MinMemory, UserSettings.MaxMemory, UserSettings.Default.Memory);

            var settings = new UserSettings { Width = width, Height = height, Memory = memory };

            if (!settings.IsValid())
            {
                await shell.Dialogs.ShowMessageAsync("Проверьте значения", UserSettings.ValidationMessage, DialogKind.Warning);
                return;
            }

            string username = SessionManager.Username;
            if (string.IsNullOrEmpty(username))
            {
                await shell.Dialogs.ShowErrorAsync("Сессия истекла. Войдите заново.");
                return;
            }

            // Disabled during the save to block repeated clicks; finally restores it.
            SaveButton.IsEnabled = false;
            SaveButton.Content = "Сохраняем…";

            CancelPending();
            _cancellation = new CancellationTokenSource();

            try
            {
                // False means the server refused the settings, while transport errors arrive as
                // exceptions.
                bool ok = await UserSettingsService.SaveAsync(username, settings, _cancellation.Token);

                if (ok)
                {
                    // The session copy changes only after the server accepts the settings.
                    SessionManager.UpdateSettings(settings);
                    await shell.Dialogs.ShowMessageAsync("Готово", "Настройки сохранены.", DialogKind.Success);
                }
                else
                {
                    await shell.Dialogs.ShowErrorAsync("Сервер не принял настройки. Попробуйте ещё раз.");
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось сохранить настройки", ex);
                await shell.Dialogs.ShowErrorAsync("Не удалось сохранить настройки. Проверьте соединение.");
            }
            finally
            {
                SaveButton.IsEnabled = true;
                SaveButton.Content = "Сохранить";
            }
        }

        private async void BackButton_Click(object sender, RoutedEventArgs e)
        {
            await ShellWindow.Instance.NavigateBackFromSettingsAsync();
        }

        private void CancelPending()
        {
            if (_cancellation == null) return;
            // Cancel then Dispose; any exception from either is ignored.
            try { _cancellation.Cancel(); _cancellation.Dispose(); }
            catch { }
            // Cleared so the next load or save starts a fresh token.
            _cancellation = null;
        }
    }
}
