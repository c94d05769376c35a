/*
 * Plays short WPF fade, slide and scale transitions on an element and returns a task that ends
 * when the storyboard completes. Each public method sets starting values, builds a Storyboard from
 * CreateDouble animations and passes it to RunAsync, which turns the Completed event into a task.
 * EnsureTranslate and EnsureScale supply the transform being animated, and both may replace the
 * element's RenderTransform.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Анимации переходов окон: короткие Storyboard только по opacity и transform.
    /// Каждый вызов — отдельный Storyboard на элементе.
    /// </summary>
    public static class Animate
    {
        // Длительности по умолчанию.
        private static readonly Duration Fast = new Duration(TimeSpan.FromMilliseconds(130));
        private static readonly Duration Normal = new Duration(TimeSpan.FromMilliseconds(220));

        // Общее сглаживание всех анимаций — CubicEase EaseOut (мягкое замедление к концу).
        private static readonly IEasingFunction EaseOut = new CubicEase { EasingMode = EasingMode.EaseOut };

        /// <summary>Появление с подъёмом по Y и fade: только opacity и transform.</summary>
        public static Task FadeInAsync(FrameworkElement element, double fromOffsetY = 12, int durationMs = 220)
        {
            // A null element gets an already finished task, so callers can await without checking.
            if (element == null) return Task.FromResult(false);

            // Starting values are applied directly, so the first rendered frame already shows the
            // element transparent and shifted, and the animations run from these same values.
            var translate = EnsureTranslate(element);
            element.Visibility = Visibility.Visible;
            element.Opacity = 0;
            translate.Y = fromOffsetY;

            var sb = new Storyboard();
            sb.Children.Add(CreateDouble(element, "Opacity", 0, 1, durationMs));
            // Offsets within 0.01 of zero skip the slide and animate opacity only; with
            // fromOffsetY 12 the element rises from 12 px below to 0 while fading from 0 to 1.
            if (Math.Abs(fromOffsetY) > 0.01)
                sb.Children.Add(CreateDouble(translate, "Y", fromOffsetY, 0, durationMs));
            return RunAsync(sb, element);
        }

        /// <summary>Скрытие: fade + лёгкий сдвиг вверх, без возврата opacity назад.</summary>
        public static Task FadeOutAsync(FrameworkElement element, double toOffsetY = -8, int durationMs = 130)
        {
            if (element == null) return Task.FromResult(false);

            // Both animations start from the current values, so a fade-out begun during a fade-in
            // continues from where the element is; opacity 0.6 goes to 0 over 130 ms. Visibility
            // is left unchanged.
            var translate = EnsureTranslate(element);
            var sb = new Storyboard();
            sb.Children.Add(CreateDouble(element, "Opacity", element.Opacity, 0, durationMs));
            if (Math.Abs(toOffsetY) > 0.01)
                sb.Children.Add(CreateDouble(translate, "Y", translate.Y, toOffsetY, durationMs));
            return RunAsync(sb, element);
        }

        /// <summary>Появление с мягким сдвигом масштаба для модальных окон.</summary>
        public static Task ScaleInAsync(FrameworkElement element, int durationMs = 200)
        {
            if (element == null) return Task.FromResult(false);

            // The scale starts at 0.96 and grows to 1 about the element's centre, which
            // EnsureScale sets as the transform origin.
            var scale = EnsureScale(element);
            element.Visibility = Visibility.Visible;
            element.Opacity = 0;
            scale.ScaleX = 0.96;
            scale.ScaleY = 0.96;

            return RunAsync(new Storyboard
            {
                Children =
                {
                    CreateDouble(element, "Opacity", 0, 1, durationMs),
                    CreateDouble(scale, "ScaleX", 0.96, 1, durationMs),
                    CreateDouble(scale, "ScaleY", 0.96, 1, durationMs)
                }
            }, element);
        }

        /// <summary>Скрытие с мягким сдвигом масштаба для модальных окон.</summary>
        public static Task ScaleOutAsync(FrameworkElement element, int durationMs = 130)
        {
            if (element == null) return Task.FromResult(false);

            var scale = EnsureScale(element);
            return RunAsync(new Storyboard
            {
                Children =
                {
                    CreateDouble(element, "Opacity", element.Opacity, 0, durationMs),
                    CreateDouble(scale, "ScaleX", scale.ScaleX, 0.97, durationMs),
                    CreateDouble(scale, "ScaleY", scale.ScaleY, 0.97, durationMs)
                }
            }, element);
        }

        /// <summary>Плавное изменение непрозрачности.</summary>
        public static Task FadeToAsync(FrameworkElement element, double to, int durationMs = 130)
        {
            if (element == null) return Task.FromResult(false);

            // Starts from the current effective opacity, so it can redirect a fade already in
            // progress.
            return RunAsync(new Storyboard
            {
                Children = { CreateDouble(element, "Opacity", element.Opacity, to, durationMs) }
            }, element);
        }

        private static DoubleAnimation CreateDouble(DependencyObject target, string property,
                                                    double from, double to, int durationMs)
        {
            // Durations of zero or less fall back to the 130 ms Fast value. HoldEnd keeps the end
            // value in effect after completion, so the element stays at its final opacity and
            // transform instead of returning to the base values.
            var animation = new DoubleAnimation
            {
                From = from,
                To = to,
                Duration = durationMs <= 0 ? Fast : new Duration(TimeSpan.FromMilliseconds(durationMs)),
                EasingFunction = EaseOut,
                FillBehavior = FillBehavior.HoldEnd
            };
            Storyboard.SetTarget(animation, target);
            Storyboard.SetTargetProperty(animation, new PropertyPath(property));
            return animation;
        }

        // Запускает storyboard; задача завершается по Completed
        // или сразу, если запустить не удалось.
        private static Task RunAsync(Storyboard storyboard, FrameworkElement scope)
        {
            // The result is true when the storyboard reports Completed and false when Begin
            // throws; TrySetResult makes a second completion harmless.
            var completion = new TaskCompletionSource<bool>();
            EventHandler handler = null;
            handler = (s, e) =>
            {
                storyboard.Completed -= handler;
                completion.TrySetResult(true);
            };
            storyboard.Completed += handler;

            try
            {
                // Begin uses the element as the containing scope and makes the storyboard
                // controllable; the default handoff replaces any animation already running on the
                // same properties.
                storyboard.Begin(scope, true);
            }
            catch (Exception e)
            {
                Logger.Warn("Анимация не запустилась: " + e.Message);
                completion.TrySetResult(false);
            }
            return completion.Task;
        }

        private static TranslateTransform EnsureTranslate(FrameworkElement element)
        {
            var existing = element.RenderTransform as TranslateTransform;
            // Frozen transforms cannot be animated, so they are passed over.
            if (existing != null && !existing.IsFrozen) return existing;

            // Ищем подходящий сдвиг внутри группы преобразований.
            var group = element.RenderTransform as TransformGroup;
            // Inside a TransformGroup the first unfrozen TranslateTransform is reused, and the
            // group's other transforms stay intact.
            if (group != null)
            {
                foreach (var child in group.Children)
                {
                    var t = child as TranslateTransform;
                    if (t != null && !t.IsFrozen) return t;
                }
            }

            // Otherwise the whole RenderTransform is replaced, which discards any scale or group
            // set before.
            var created = new TranslateTransform();
            element.RenderTransform = created;
            return created;
        }

        private static ScaleTransform EnsureScale(FrameworkElement element)
        {
            // Unlike EnsureTranslate, this does not look inside a TransformGroup, and any other
            // transform is replaced by a fresh 1:1 scale.
            var existing = element.RenderTransform as ScaleTransform;
            if (existing != null && !existing.IsFrozen) return existing;

            var scale = new ScaleTransform(1, 1);
            // Centring the origin makes the scale shrink and grow about the middle rather than the
            // top-left corner.
            element.RenderTransformOrigin = new Point(0.5, 0.5);
            element.RenderTransform = scale;
            return scale;
        }

        /// <summary>Убрать или вернуть видимость с фейдом через opacity.</summary>
        public static async Task SetVisibleAsync(FrameworkElement element, bool visible, int durationMs = 150)
        {
            if (element == null) return;
            if (visible)
            {
                // An element that is already visible and at least 0.99 opaque counts as shown, so
                // nothing is played.
                if (element.Visibility == Visibility.Visible && element.Opacity >= 0.99) return;
                element.Visibility = Visibility.Visible;
                // The fade starts from the current opacity; an element at 0.4 fades from 0.4 to 1
                // over 150 ms.
                await FadeToAsync(element, 1, durationMs);
            }
            else
            {
                if (element.Visibility != Visibility.Visible) return;
                await FadeToAsync(element, 0, durationMs);
                // Collapsing only after the fade keeps the element in layout while it fades, so
                // the surrounding content moves once, at the end.
                element.Visibility = Visibility.Collapsed;
            }
        }
    }
}
