/*
 * Shows an animated loading screen and later removes it with a fade. On Loaded it starts three
 * endlessly rotating rings, a sliding bar and a one-time fade-and-scale entrance. SetStatus swaps
 * the status line in the meantime. HideAsync fades the root out, collapses the control, stops the
 * endless animations and then completes its task.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaraTia.Hub.Controls
{
    public partial class SplashOverlay : UserControl
    {
        public SplashOverlay()
        {
            InitializeComponent();
            CompanyText.Text = "ООО «БРЕНКС»  |  LLC CALRARO";
            VersionText.Text = "версия " + HubConfig.Version;
            // Loaded can fire again if the control is added back to a tree, which restarts every
            // animation from its start value.
            Loaded += (s, e) => Start();
        }

        public void SetStatus(string text)
        {
            StatusText.Text = text;
        }

        private void Start()
        {
            // Different periods and one reversed direction keep the rings out of step: 46, 5.5 and
            // 9 seconds per turn.
            Spin(RingA, 360, 46);
            Spin(RingB, 360, 5.5);
            Spin(RingC, -360, 9);

            // Without AutoReverse, the bar slides from -70 to 220 and then jumps back to -70 on
            // each 1.25-second cycle.
            BarShift.BeginAnimation(TranslateTransform.XProperty,
                new DoubleAnimation(-70, 220, TimeSpan.FromSeconds(1.25))
                {
                    RepeatBehavior = RepeatBehavior.Forever,
                    EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
                });

            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            Body.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { EasingFunction = ease });
            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.94, 1.0, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease });
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.94, 1.0, TimeSpan.FromMilliseconds(900)) { EasingFunction = ease });
        }

        private static void Spin(RotateTransform ring, double to, double seconds)
        {
            ring.BeginAnimation(RotateTransform.AngleProperty,
                new DoubleAnimation(0, to, TimeSpan.FromSeconds(seconds)) { RepeatBehavior = RepeatBehavior.Forever });
        }

        public Task HideAsync()
        {
            var done = new TaskCompletionSource<bool>();
            // Hit testing is turned off at once, so input reaches whatever lies beneath while the
            // overlay is still fading.
            IsHitTestVisible = false;

            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };
            var span = TimeSpan.FromMilliseconds(850);
            ContentScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(1.05, span) { EasingFunction = ease });
            ContentScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(1.05, span) { EasingFunction = ease });

            var fade = new DoubleAnimation(0, span) { EasingFunction = ease };
            fade.Completed += (s, e) =>
            {
                Visibility = Visibility.Collapsed;
                // Останавливаем анимации, чтобы они не ели ресурсы под скрытым экраном.
                RingA.BeginAnimation(RotateTransform.AngleProperty, null);
                RingB.BeginAnimation(RotateTransform.AngleProperty, null);
                RingC.BeginAnimation(RotateTransform.AngleProperty, null);
                BarShift.BeginAnimation(TranslateTransform.XProperty, null);
                // The returned task completes only after the fade has ended and the control has
                // been collapsed.
                done.TrySetResult(true);
            };
            Root.BeginAnimation(OpacityProperty, fade);
            return done.Task;
        }
    }
}
