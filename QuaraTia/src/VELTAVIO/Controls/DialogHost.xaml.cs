/*
 * Shows one message at a time over the window and returns the user's answer as a Task<bool>.
 * ShowMessageAsync fills the card, fades the scrim and card in, and stores a pending completion
 * source. OK gives true; Cancel, Escape or a newer message gives false, and all of these go
 * through Complete. The pending source is the only state: IsOpen reads it, and a non-null value
 * means a caller is still waiting.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace VELTAVIO.Controls
{
    public partial class DialogHost
    {
        /// <summary>
        /// Set while a message is shown, and cleared by Complete before the result is published.
        /// </summary>
        private TaskCompletionSource<bool> _pending;

        public DialogHost()
        {
            InitializeComponent();
            PreviewKeyDown += OnPreviewKeyDown;
        }

        public bool IsOpen
        {
            get { return _pending != null; }
        }

        public Task<bool> ShowMessageAsync(string title, string text, DialogKind kind = DialogKind.Info,
            string okText = "Понятно", string cancelText = null)
        {
            // A new message replaces an unanswered one: the earlier caller's task completes with
            // false before this message takes over the card.
            if (_pending != null) Complete(false);

            MessageTitle.Text = title;
            MessageText.Text = text;
            OkButton.Content = okText;
            CancelButton.Content = cancelText ?? "";
            // Without cancelText the dialog has only the OK button, so a click can only give true;
            // Escape still gives false.
            CancelButton.Visibility = cancelText != null ? Visibility.Visible : Visibility.Collapsed;

            var iconKey = "IconInfo";
            var brushKey = "AccentBrush";
            switch (kind)
            {
                case DialogKind.Success: iconKey = "IconSuccess"; break;
                case DialogKind.Warning: iconKey = "IconWarning"; brushKey = "WarningBrush"; break;
                case DialogKind.Error: iconKey = "IconWarning"; brushKey = "DangerBrush"; break;
            }
            MessageIcon.Data = (Geometry)FindResource(iconKey);
            MessageIcon.Stroke = (Brush)FindResource(brushKey);

            _pending = new TaskCompletionSource<bool>();
            Root.Visibility = Visibility.Visible;
            Fade(Scrim, 1, null);
            Fade(MessageCard, 1, null);
            // Focus is queued on the dispatcher instead of being set here, so it runs after the
            // current work that made the layer visible.
            Dispatcher.BeginInvoke(new Action(delegate { OkButton.Focus(); }));
            return _pending.Task;
        }

        private void OnOkClick(object sender, RoutedEventArgs e)
        {
            Complete(true);
        }

        private void OnCancelClick(object sender, RoutedEventArgs e)
        {
            Complete(false);
        }

        private void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_pending == null || e.Key != Key.Escape) return;
            e.Handled = true;
            Complete(false);
        }

        private void Complete(bool result)
        {
            var pending = _pending;
            if (pending == null) return;
            _pending = null;

            // Слой прячем только после того, как затемнение погаснет, и только если
            // за это время не открыли новое сообщение.
            Fade(MessageCard, 0, null);
            Fade(Scrim, 0, delegate { if (_pending == null) Root.Visibility = Visibility.Collapsed; });
            // The task completes only after _pending is cleared and the fade-outs have started. A
            // caller that opens the next message straight from its continuation is therefore not
            // treated as replacing an open one.
            pending.TrySetResult(result);
        }

        private void Fade(UIElement element, double to, Action completed)
        {
            var animation = new DoubleAnimation(to, (Duration)FindResource("DurationNormal"));
            animation.EasingFunction = (IEasingFunction)FindResource("EaseOut");
            if (completed != null) animation.Completed += delegate { completed(); };
            element.BeginAnimation(OpacityProperty, animation);
        }
    }
}
