/*
 * Shows one message card at a time and returns its answer as a Task<bool>. ShowMessageAsync fills
 * the card, stores a TaskCompletionSource in _pending and fades the card in. OnOkClick,
 * OnCancelClick and Escape all end in Complete, which clears _pending, fades the card out and
 * resolves the task.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace QuaraTia.Hub.Controls
{
    public partial class DialogHost : UserControl
    {
        /// <summary>
        /// Non-null exactly while a card is open; IsOpen and the Escape handler both read it.
        /// </summary>
        private TaskCompletionSource<bool> _pending;

        public DialogHost()
        {
            InitializeComponent();
            // The tunnelling preview event reaches the host before any focused child, so Escape is
            // caught even while a button has focus.
            PreviewKeyDown += OnPreviewKeyDown;
        }

        public bool IsOpen
        {
            get { return _pending != null; }
        }

        /// <summary>
        /// Показывает сообщение и возвращает результат. Singleton-диалог:
        /// если уже открыт — закрывает его с результатом false.
        /// </summary>
        public Task<bool> ShowMessageAsync(string title,
                                           string text,
                                           DialogKind kind = DialogKind.Info,
                                           string okText = "Понятно",
                                           string cancelText = null)
        {
            // A dialog that is already open is answered false before its text is overwritten, so
            // its caller is never left waiting.
            if (_pending != null)
            {
                Complete(false);
            }

            MessageTitle.Text = title;
            MessageText.Text = text;
            OkButton.Content = okText;
            CancelButton.Content = cancelText ?? string.Empty;
            CancelButton.Visibility = cancelText != null
                ? Visibility.Visible
                : Visibility.Collapsed;

            // Info and any unlisted kind keep these defaults; Warning and Error share one icon and
            // differ only in brush.
            var iconResource = "IconInfo";
            var accentResource = "AccentBrush";
            switch (kind)
            {
                case DialogKind.Success:
                    iconResource = "IconSuccess";
                    break;
                case DialogKind.Warning:
                    iconResource = "IconWarning";
                    accentResource = "WarningBrush";
                    break;
                case DialogKind.Error:
                    iconResource = "IconWarning";
                    accentResource = "DangerBrush";
                    break;
            }

            MessageIcon.Data = (System.Windows.Media.Geometry)FindResource(iconResource);
            MessageIcon.Stroke = (System.Windows.Media.Brush)FindResource(accentResource);

            // Created after the Complete(false) above, so the fade-out callback of the replaced
            // card sees a pending dialog and leaves Root visible.
            _pending = new TaskCompletionSource<bool>();

            Root.Visibility = Visibility.Visible;
            Fade(Scrim, 1);
            Fade(MessageCard, 1);

            // Focus is queued on the dispatcher instead of being set at once, so it runs after
            // this method has made Root visible.
            Dispatcher.BeginInvoke(new System.Action(delegate { OkButton.Focus(); }));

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
            if (_pending == null || e.Key != Key.Escape)
            {
                return;
            }

            e.Handled = true;
            Complete(false);
        }

        private void Complete(bool result)
        {
            var pending = _pending;
            if (pending == null)
            {
                return;
            }

            // Cleared before the task resolves, so a continuation that opens a new dialog sees
            // this one as closed, and a second click or Escape does nothing.
            _pending = null;

            Fade(MessageCard, 0);
            Fade(Scrim, 0, delegate
            {
                if (_pending == null)
                {
                    Root.Visibility = Visibility.Collapsed;
                }
            });

            pending.TrySetResult(result);
        }

        private void Fade(UIElement element, double to, System.Action completed = null)
        {
            // With only a target value, the animation starts from the current opacity, so a fade
            // reversed midway continues from where it was.
            var animation = new DoubleAnimation(to, (System.Windows.Duration)FindResource("DurationNormal"))
            {
                EasingFunction = (IEasingFunction)FindResource("EaseOut"),
            };
            if (completed != null)
            {
                animation.Completed += delegate { completed(); };
            }

            element.BeginAnimation(OpacityProperty, animation);
        }
    }
}
