using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using ZentaNo.Helpers;

namespace ZentaNo.Controls
{
    /// <summary>
    /// The app's own dialogs. Nothing here is a native Windows window: they are drawn over the module itself.
    /// </summary>
    public partial class DialogHost : UserControl
    {
        /// <summary>
        /// Non-null only while a message dialog waits for an answer; CompleteMessage clears it
        /// before resolving, so the first answer wins and later ones do nothing.
        /// </summary>
        TaskCompletionSource<bool> _messageCompletion;
        bool _progressVisible;

        public DialogHost()
        {
            InitializeComponent();
        }

        /// <summary>True while a message or progress dialog is showing.</summary>
        public bool IsAnyDialogOpen { get { return _messageCompletion != null || _progressVisible; } }

        /// <summary>
        /// Completes once the dialog is dismissed; OK, Enter and Escape all close it the same way.
        /// </summary>
        public Task ShowMessageAsync(string title, string message, DialogKind kind = DialogKind.Info)
        {
            return ShowAsync(title, message, kind, false, "Понятно", null);
        }

        public Task ShowErrorAsync(string message)
        {
            return ShowAsync("Что-то пошло не так", message, DialogKind.Error, false, "Понятно", null);
        }

        /// <summary>
        /// True only on OK or Enter; false on Cancel, on Escape, or when another message dialog
        /// replaces this one.
        /// </summary>
        public Task<bool> ShowConfirmAsync(string title, string message, string okText = "Да", string cancelText = "Отмена")
        {
            return ShowAsync(title, message, DialogKind.Warning, true, okText, cancelText);
        }

        async Task<bool> ShowAsync(string title, string message, DialogKind kind, bool withCancel, string okText, string cancelText)
        {
            // A new dialog replaces whatever was showing and closes it as cancelled.
            CompleteMessage(false);

            MessageTitle.Text = title ?? string.Empty;
            MessageText.Text = message ?? string.Empty;
            MessageIcon.Data = ResolveIcon(kind);
            MessageIcon.Stroke = ResolveBrush(kind);
            OkButton.Content = okText ?? "Понятно";
            CancelButton.Content = cancelText ?? "Отмена";
            CancelButton.Visibility = withCancel ? Visibility.Visible : Visibility.Collapsed;

            // Set before Root is shown, so a progress card closing during this fade-in sees a
            // dialog open and leaves the scrim up.
            _messageCompletion = new TaskCompletionSource<bool>();
            Root.Visibility = Visibility.Visible;
            MessageLayer.Visibility = Visibility.Visible;
            await Animate.FadeToAsync(Scrim, 1, 140);
            await Animate.ScaleInAsync(MessageCard, 180);
            // Focus goes to OK so the card can be answered from the keyboard straight away.
            OkButton.Focus();

            bool result = await _messageCompletion.Task;

            await Animate.ScaleOutAsync(MessageCard, 120);
            // A dialog opened meanwhile shows on the same layer, so it stays up.
            if (_messageCompletion == null) MessageLayer.Visibility = Visibility.Collapsed;
            await UpdateScrimAsync();
            return result;
        }

        void OkButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteMessage(true);
        }

        void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CompleteMessage(false);
        }

        void CompleteMessage(bool result)
        {
            // The field is cleared before TrySetResult because continuations may run inline. A
            // caller that opens the next dialog from them must find the field free, and its new
            // source must not be overwritten with null afterwards.
            TaskCompletionSource<bool> pending = _messageCompletion;
            if (pending == null) return;

            _messageCompletion = null;
            pending.TrySetResult(result);
        }

        /// <summary>
        /// Keyboard routing lives on the module shell so the message dialog gets Enter/Escape for free.
        /// </summary>
        public bool HandleKey(Key key)
        {
            // Only a message dialog takes keys; while just the progress card shows, false is
            // returned and the shell keeps Enter and Escape.
            if (_messageCompletion == null) return false;

            if (key == Key.Return)
            {
                CompleteMessage(true);
                return true;
            }

            if (key == Key.Escape)
            {
                // On a confirm, Escape means Cancel (false). With no Cancel button it resolves
                // true, the same as OK.
                CompleteMessage(CancelButton.Visibility != Visibility.Visible);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Shows the "please wait" card and returns the handle used to update or close it.
        /// </summary>
        public ProgressScope ShowProgress(string title, string status = null)
        {
            // Every field is reset because the previous progress card may have left the bar
            // determinate with a percent showing.
            ProgressTitle.Text = title ?? "Подождите";
            ProgressStatus.Text = status ?? "Подготовка…";
            ProgressBarControl.IsIndeterminate = true;
            ProgressBarControl.Value = 0;
            ProgressPercent.Visibility = Visibility.Collapsed;
            _progressVisible = true;

            Root.Visibility = Visibility.Visible;
            ProgressLayer.Visibility = Visibility.Visible;
            // Not awaited on purpose: the handle is handed back immediately so the caller can start its
            // work right away, while the card finishes animating in behind it.
            _ = Animate.FadeToAsync(Scrim, 1, 140);
            _ = Animate.ScaleInAsync(ProgressLayer, 180);

            return new ProgressScope(this);
        }

        internal void UpdateProgress(string status, double? fraction)
        {
            // Updates after the card has closed are dropped.
            if (!_progressVisible) return;

            if (status != null) ProgressStatus.Text = status;

            if (fraction.HasValue)
            {
                // Out-of-range fractions are clamped, not rejected. For example, 0.456 gives "46
                // %" and 1.7 gives "100 %".
                double clamped = fraction.Value;
                if (clamped < 0) clamped = 0;
                if (clamped > 1) clamped = 1;

                ProgressBarControl.IsIndeterminate = false;
                ProgressBarControl.Value = clamped;
                ProgressPercent.Visibility = Visibility.Visible;
                ProgressPercent.Text = ((int)Math.Round(clamped * 100)).ToString() + " %";
            }
            else
            {
                // A null fraction switches back to the indeterminate bar and hides the percent.
                ProgressBarControl.IsIndeterminate = true;
                ProgressPercent.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Started fire-and-forget from Dispose. The flag is cleared before the animation, so a
        /// second call returns at once.
        /// </summary>
        internal async void HideProgress()
        {
            if (!_progressVisible) return;

            _progressVisible = false;
            await Animate.ScaleOutAsync(ProgressLayer, 120);
            // A progress card shown meanwhile uses the same layer, so it stays up.
            if (!_progressVisible) ProgressLayer.Visibility = Visibility.Collapsed;
            await UpdateScrimAsync();
        }

        // The scrim is the one dim layer shared by every dialog, so only take it down once nothing is
        // showing anymore. Checked again after the fade, so a quick close can't race the next open.
        async Task UpdateScrimAsync()
        {
            if (IsAnyDialogOpen) return;

            await Animate.FadeToAsync(Scrim, 0, 140);
            if (!IsAnyDialogOpen) Root.Visibility = Visibility.Collapsed;
        }

        Geometry ResolveIcon(DialogKind kind)
        {
            switch (kind)
            {
                case DialogKind.Success:
                    return TryFindResource("IconSuccess") as Geometry;
                case DialogKind.Warning:
                case DialogKind.Error:
                    return TryFindResource("IconWarning") as Geometry;
                default:
                    return TryFindResource("IconInfo") as Geometry;
            }
        }

        Brush ResolveBrush(DialogKind kind)
        {
            switch (kind)
            {
                case DialogKind.Warning:
                    return TryFindResource("WarningBrush") as Brush;
                case DialogKind.Error:
                    return TryFindResource("DangerBrush") as Brush;
                default:
                    return TryFindResource("AccentBrush") as Brush;
            }
        }
    }

    /// <summary>
    /// Handle for an open progress dialog.
    /// </summary>
    public sealed class ProgressScope : IDisposable
    {
        /// <summary>
        /// Nulled on Dispose, so Report after Dispose does nothing and the card is hidden only
        /// once.
        /// </summary>
        DialogHost _host;

        internal ProgressScope(DialogHost host)
        {
            _host = host;
        }

        public void Report(string status)
        {
            if (_host != null) _host.UpdateProgress(status, null);
        }

        public void Report(string status, double fraction)
        {
            if (_host != null) _host.UpdateProgress(status, fraction);
        }

        public void Dispose()
        {
            DialogHost host = _host;
            _host = null;
            if (host != null) host.HideProgress();
        }
    }
}
