/*
 * Shows one message overlay at a time and hands the answer back as a Task<bool>. _pending is
 * non-null exactly while a dialog is open. OK, Cancel, Escape or a new ShowMessageAsync call all
 * go through Complete, which fades the card and scrim out and resolves the task.
 */
using System;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Threading;
using System.Threading.Tasks;

namespace RenviNia.Controls
{
    public partial class DialogHost : System.Windows.Controls.UserControl
    {
        TaskCompletionSource<bool> _pending;

        public bool IsOpen { get { return _pending != null; } }

        public DialogHost()
        {
            InitializeComponent();
            PreviewKeyDown += OnPreviewKeyDown;
        }

        /// <summary>Показать сообщение. true — нажали основную кнопку.</summary>
        public Task<bool> ShowMessageAsync(string title, string text, DialogKind kind = DialogKind.Info,
            string okText = "Понятно", string cancelText = null)
        {
            // A still-open dialog is resolved with false before its controls are reused for the
            // new message.
            if (_pending != null) Complete(false);

            MessageTitle.Text = title;
            MessageText.Text = text;
            MessageScroll.ScrollToTop();
            OkButton.Content = okText;
            CancelButton.Content = cancelText ?? "";
            CancelButton.Visibility = cancelText != null ? Visibility.Visible : Visibility.Collapsed;

            // Info and any kind not listed keep these defaults. Error reuses the warning icon with
            // the danger brush.
            string iconKey = "IconInfo", accentKey = "AccentBrush";
            switch (kind)
            {
                case DialogKind.Success: iconKey = "IconSuccess"; break;
                case DialogKind.Warning: iconKey = "IconWarning"; accentKey = "WarningBrush"; break;
                case DialogKind.Error: iconKey = "IconWarning"; accentKey = "DangerBrush"; break;
            }
            MessageIcon.Data = (Geometry)FindResource(iconKey);
            MessageIcon.Stroke = (Brush)FindResource(accentKey);

            _pending = new TaskCompletionSource<bool>();
            Root.Visibility = Visibility.Visible;
            Fade(Scrim, 1, null);
            Fade(MessageCard, 1, null);
            // Deferred so that focus is requested after the dispatcher has processed the root
            // becoming visible.
            Dispatcher.BeginInvoke(new Action(delegate { OkButton.Focus(); }));
            return _pending.Task;
        }

        void OnOkClick(object sender, RoutedEventArgs e) { Complete(true); }
        void OnCancelClick(object sender, RoutedEventArgs e) { Complete(false); }

        void OnPreviewKeyDown(object sender, KeyEventArgs e)
        {
            if (_pending == null || e.Key != Key.Escape) return;
            e.Handled = true;
            Complete(false);
        }

        void Complete(bool result)
        {
            TaskCompletionSource<bool> pending = _pending;
            if (pending == null) return;
            // Cleared before the task is resolved. A repeated click then finds nothing to
            // complete, and a continuation that opens a new dialog sees the host as closed.
            _pending = null;

            Fade(MessageCard, 0, null);
            Fade(Scrim, 0, new Action(delegate
            {
                // окно могли успеть переоткрыть — тогда его прятать нельзя
                if (_pending == null) Root.Visibility = Visibility.Collapsed;
            }));
            // The continuation may reopen the dialog synchronously, which is why the fade-out
            // callback checks _pending before collapsing Root.
            pending.TrySetResult(result);
        }

        void Fade(UIElement element, double to, Action completed)
        {
            DoubleAnimation anim = new DoubleAnimation(to, (Duration)FindResource("DurationNormal"));
            anim.EasingFunction = (IEasingFunction)FindResource("EaseOut");
            if (completed != null) anim.Completed += delegate { completed(); };
            // With no From value the animation starts at the current opacity and replaces any
            // running one, so a fade-out that interrupts a fade-in continues smoothly.
            element.BeginAnimation(UIElement.OpacityProperty, anim);
        }
    }
}
