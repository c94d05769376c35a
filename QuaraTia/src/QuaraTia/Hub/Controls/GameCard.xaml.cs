/*
 * Draws one selectable game tile and animates it between a resting look and a highlighted look.
 * Setup fills in the texts and the color and gray images. SizeChanged keeps the clip shape matched
 * to the card's size. Mouse and keyboard events all lead into SetFocused, which acts only when the
 * combined focus state flips; it restarts opacity, scale, shift and color animations toward one of
 * two targets and then raises FocusChanged. A click, Enter or Space raises Chosen.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace QuaraTia.Hub.Controls
{
    public partial class GameCard : UserControl
    {
        /// <summary>Цвет травления.</summary>
        public static readonly DependencyProperty EtchBrushProperty =
            DependencyProperty.Register(nameof(EtchBrush), typeof(Brush), typeof(GameCard), new PropertyMetadata(null));

        private static readonly Color RestEtch = Color.FromRgb(0x9A, 0xA8, 0xA1);
        private static readonly Color RestTitle = Color.FromRgb(0xB9, 0xC4, 0xBE);
        private static readonly Color FocusTitle = Color.FromRgb(0xF3, 0xFB, 0xF5);

        /// <summary>Отдельные кисти с анимацией — свойство DependencyProperty общее для всех.</summary>
        private readonly SolidColorBrush _etch = new SolidColorBrush(RestEtch);
        private readonly SolidColorBrush _title = new SolidColorBrush(RestTitle);
        private bool _focused;

        public GameCard()
        {
            InitializeComponent();
            // Giving the dependency property this card's own brush means anything that reads
            // EtchBrush follows the color animation that SetFocused runs on _etch.
            EtchBrush = _etch;
            TitleText.Foreground = _title;
            // The clip geometry is built from absolute coordinates and then frozen, so it is
            // rebuilt on every size change rather than resized.
            SizeChanged += (s, e) => Face.Clip = CreateShape(ActualWidth, ActualHeight);
            MouseEnter += (s, e) => SetFocused(true);
            // Увели мышь — проверяем клавиатуру: вернулся фокус, значит подсветку не гасим.
            MouseLeave += (s, e) => SetFocused(IsKeyboardFocused);
            GotKeyboardFocus += (s, e) => SetFocused(true);
            // Mirrors the mouse case: losing keyboard focus keeps the highlight while the pointer
            // is still over the card.
            LostKeyboardFocus += (s, e) => SetFocused(IsMouseOver);
            MouseLeftButtonUp += (s, e) => RaiseChosen();
            KeyDown += (_, e) =>
            {
                if (e.Key != Key.Enter && e.Key != Key.Space) return;
                // Marking Enter and Space as handled stops them from also reaching parent handlers
                // once the card has been chosen.
                e.Handled = true;
                RaiseChosen();
            };
        }

        public Brush EtchBrush
        {
            get => (Brush)GetValue(EtchBrushProperty);
            set => SetValue(EtchBrushProperty, value);
        }

        internal GameDescriptor Game { get; private set; }

        internal void Setup(GameDescriptor game, int number, int total)
        {
            Game = game;
            TitleText.Text = game.Title.ToUpperInvariant();
            TaglineText.Text = game.Tagline.ToUpperInvariant();
            // Counters are zero-padded to two digits, so number 3 of a total of 12 reads "03 /
            // 12"; values of 100 or more print three digits.
            CounterText.Text = number.ToString("00") + " / " + total.ToString("00");
            var color = GameArt.Card(game);
            ColorImage.Source = color;
            GrayImage.Source = GameArt.Gray(color);
        }

        internal event Action<GameCard, bool> FocusChanged;
        internal event Action<GameCard> Chosen;

        internal void SetLocked(bool locked)
        {
            LockBadge.Visibility = locked ? Visibility.Visible : Visibility.Collapsed;
        }

        private void RaiseChosen()
        {
            Chosen?.Invoke(this);
        }

        private void SetFocused(bool focused)
        {
            // Mouse and keyboard events can report the same state twice, for example MouseEnter on
            // a card that already has keyboard focus; returning here avoids restarting every
            // animation.
            if (_focused == focused) return;
            _focused = focused;

            var duration = TimeSpan.FromMilliseconds(focused ? 520 : 440);
            var ease = new QuinticEase { EasingMode = EasingMode.EaseOut };
            var accent = (Color)FindResource("AccentColor");

            /* Цветная картинка проявляется, затемнение уходит, травление окрашивается акцентом. */
            Fade(ColorImage, focused ? 1 : 0, duration, ease);
            // None of these animations sets From, so each one starts from the current animated
            // value, and a reversal halfway through carries on smoothly instead of jumping.
            Fade(Dim, focused ? 0 : 0.46, duration, ease);
            Fade(Tint, focused ? 1 : 0, duration, ease);
            Fade(FrameAccent, focused ? 1 : 0, duration, ease);
            Fade(RailAccent, focused ? 1 : 0, duration, ease);
            Fade(Glow, focused ? 0.2 : 0, duration, ease);
            Fade(OpenHint, focused ? 1 : 0, duration, ease);
            Fade(Etching, focused ? 0.62 : 0.22, duration, ease);
            Fade(Underline, focused ? 1 : 0, duration, ease);

            // The card grows by 2.5 percent and lifts by 6 units, while ImageZoom below moves the
            // other way, from 1.06 down to 1.0.
            Animate(Zoom, ScaleTransform.ScaleXProperty, focused ? 1.025 : 1.0, duration, ease);
            Animate(Zoom, ScaleTransform.ScaleYProperty, focused ? 1.025 : 1.0, duration, ease);
            Animate(Lift, TranslateTransform.YProperty, focused ? -6 : 0, duration, ease);

            /* «Камера» внутри медленнее самой карты: картинка дышит, а не прыгает. */
            Animate(ImageZoom, ScaleTransform.ScaleXProperty, focused ? 1.0 : 1.06,
                TimeSpan.FromMilliseconds(1100), ease);
            Animate(ImageZoom, ScaleTransform.ScaleYProperty, focused ? 1.0 : 1.06,
                TimeSpan.FromMilliseconds(1100), ease);
            Animate(UnderlineScale, ScaleTransform.ScaleXProperty, focused ? 1.0 : 0.2, duration, ease);

            _etch.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(focused ? accent : RestEtch, duration) { EasingFunction = ease });
            _title.BeginAnimation(SolidColorBrush.ColorProperty, new ColorAnimation(focused ? FocusTitle : RestTitle, duration) { EasingFunction = ease });

            // Raising the Z-index keeps the enlarged, lifted card drawn above its neighbours in
            // the parent panel.
            Panel.SetZIndex(this, focused ? 1 : 0);
            FocusChanged?.Invoke(this, focused);
        }

        private static void Fade(UIElement element, double to, TimeSpan duration, IEasingFunction ease)
        {
            // BeginAnimation replaces any opacity animation already running on the element, so
            // rapid focus changes never stack animations.
            element.BeginAnimation(OpacityProperty, new DoubleAnimation(to, duration) { EasingFunction = ease });
        }

        private static void Animate(Animatable target, DependencyProperty property, double to, TimeSpan duration, IEasingFunction ease)
        {
            target.BeginAnimation(property, new DoubleAnimation(to, duration) { EasingFunction = ease });
        }

        /// <summary>Форма карты: скругления по углам и большое скругление справа снизу.</summary>
        private static Geometry CreateShape(double width, double height)
        {
            const double corner = 8.0;
            var graph = new StreamGeometry();
            using (var ctx = graph.Open())
            {
                // The outline is traced clockwise from (8, 0). Three corners use an 8-unit radius
                // and the bottom-right corner uses a 40-unit one. For a 300 by 400 card, the right
                // edge stops at y 360 and arcs to (260, 400).
                ctx.BeginFigure(new Point(corner, 0), true, true);
                ctx.LineTo(new Point(width - corner, 0), true, false);
                ctx.ArcTo(new Point(width, corner), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(width, height - 40.0), true, false);
                ctx.ArcTo(new Point(width - 40.0, height), new Size(40.0, 40.0), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(corner, height), true, false);
                ctx.ArcTo(new Point(0, height - corner), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, false);
                ctx.LineTo(new Point(0, corner), true, false);
                ctx.ArcTo(new Point(corner, 0), new Size(corner, corner), 0, false, SweepDirection.Clockwise, true, false);
            }

            // Freezing makes the geometry immutable, so it can serve as a clip without change
            // tracking.
            graph.Freeze();
            return graph;
        }
    }
}
