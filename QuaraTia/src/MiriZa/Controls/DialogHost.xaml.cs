/*
 * Shows one modal message card over a scrim and gives the caller a Task<bool>. The task finishes
 * true on OK, and false on Cancel, on Escape, or when a newer message replaces the card. The only
 * state is the pending TaskCompletionSource: ShowMessageAsync sets it, Complete clears it, IsOpen
 * reports it, and the Escape handler acts only while it is set. Fade animates opacity with the
 * shared duration and easing resources. Root is collapsed only when the scrim fade-out finishes
 * and no newer message has been opened in the meantime.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MiriZa.Controls
{
    public partial class DialogHost : UserControl
    {
        /// <summary>
        /// Non-null exactly while a message is shown and unanswered; Complete nulls it before
        /// setting the result, so anything that runs afterwards sees the dialog as closed.
        /// </summary>
        private TaskCompletionSource<bool> _pending;

        public DialogHost()
        {
            InitializeComponent();
            // The preview (tunnelling) event reaches this control before focused children such as
            // the buttons, so Escape is caught here first.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        public bool IsOpen
        {
            get { return _pending != null; }
        }

        public Task<bool> ShowMessageAsync(string title, string text, DialogKind kind = DialogKind.Info,
            string okText = "Понятно", string cancelText = null)
        {
            // An earlier unanswered message is resolved as false instead of being left with a task
            // that never finishes.
            if (_pending != null)
            {
                Complete(false);
            }

            MessageTitle.Text = title;
            MessageText.Text = text;
            MessageScroll.ScrollToTop();
            OkButton.Content = okText;
            CancelButton.Content = cancelText ?? "";
            // A null cancelText collapses the second button to give a one-button message; an empty
            // string still shows an empty Cancel button.
            CancelButton.Visibility = cancelText != null ? Visibility.Visible : Visibility.Collapsed;

            string iconKey = "IconInfo";
            string strokeKey = "AccentBrush";

            // Info, and any kind not listed, keeps the defaults; Success changes only the icon;
            // Warning and Error share the warning icon and differ only in the stroke brush.
            switch (kind)
            {
                case DialogKind.Success:
                    iconKey = "IconSuccess";
                    break;

                case DialogKind.Warning:
                    iconKey = "IconWarning";
                    strokeKey = "WarningBrush";
                    break;

                case DialogKind.Error:
                    iconKey = "IconWarning";
                    strokeKey = "DangerBrush";
                    break;
            }

            MessageIcon.Data = (Geometry)FindResource(iconKey);
            MessageIcon.Stroke = (Brush)FindResource(strokeKey);

            // Must be set before the new fades start, so a scrim fade-out callback left from an
            // earlier Complete finds _pending non-null and leaves Root visible.
            _pending = new TaskCompletionSource<bool>();

            Root.Visibility = Visibility.Visible;
            Fade(Scrim, 1, null);
            Fade(MessageCard, 1, null);

            // Focus is queued on the dispatcher so it runs after Root has been made visible, not
            // while it may still be collapsed.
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
            if (_pending != null && e.Key == Key.Escape)
            {
                e.Handled = true;
                Complete(false);
            }
        }

        /// <summary>
        /// Safe to call twice: a Cancel click after Escape finds _pending already null and returns
        /// at once.
        /// </summary>
        private void Complete(bool result)
        {
            TaskCompletionSource<bool> pending = _pending;

            if (pending == null)
            {
                return;
            }

            // Cleared before the fades and before TrySetResult, so the fade callback and any code
            // run by the result both see the dialog as closed.
            _pending = null;

            Fade(MessageCard, 0, null);
            Fade(Scrim, 0, delegate
            {
                // If ShowMessageAsync ran during the fade-out, _pending is set again and Root
                // stays visible for the new card.
                if (_pending == null)
                {
                    Root.Visibility = Visibility.Collapsed;
                }
            });

            pending.TrySetResult(result);
        }

        private void Fade(UIElement element, double to, Action completed)
        {
            // No From value is given, so the animation starts at the current opacity and an
            // interrupted fade continues smoothly; FindResource throws if either resource key is
            // missing.
            DoubleAnimation animation = new DoubleAnimation(to, (Duration)FindResource("DurationNormal"))
            {
                EasingFunction = (IEasingFunction)FindResource("EaseOut")
            };

            if (completed != null)
            {
                animation.Completed += delegate(object s, EventArgs e) { completed(); };
            }

            element.BeginAnimation(UIElement.OpacityProperty, animation);
        }
    }
}
