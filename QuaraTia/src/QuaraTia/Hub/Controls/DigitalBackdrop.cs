/*
 * Layers a settled image, an incoming image, a tint, a scanline pattern and a canvas of
 * short-lived effects, in that draw order, above a background fill. Show swaps pictures by key.
 * The incoming picture goes on _front behind a moving gradient opacity mask, while RunScanBar and
 * RunNoise add shapes to _effects and the scanline opacity pulses. When the wipe ends, or a newer
 * Show interrupts it, Settle moves the picture to _back and clears the effects.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;

namespace QuaraTia.Hub.Controls
{
    /// <summary>
    /// Фон окна лаунчера: новая картинка проявляется цифровой шторкой слева
    /// направо, по экрану проходит светящаяся полоса, вспыхивают короткие
    /// помехи, а строки развёртки кратко пульсируют и возвращаются к заданному уровню.
    /// </summary>
    internal sealed class DigitalBackdrop : Grid
    {
        /// <summary>
        /// One duration is shared by the wipe, the scan bar and the scanline pulse, so all three
        /// end together.
        /// </summary>
        private const double WipeSeconds = 1.05;
        /// <summary>
        /// Width of the soft wipe edge as a fraction of the control width. The mask stops start
        /// this far left of 0 and end this far right of 1, so the edge enters and leaves fully
        /// off-screen.
        /// </summary>
        private const double EdgeWidth = 0.26;

        /// <summary>
        /// _back holds the settled picture; _front holds a picture only while a wipe is running.
        /// </summary>
        private readonly Image _back = NewLayer();
        private readonly Image _front = NewLayer();
        private readonly Rectangle _scrim = new Rectangle();
        private readonly Rectangle _scanlines = new Rectangle
        {
            Opacity = 0,
            IsHitTestVisible = false,
        };
        private readonly Canvas _effects = new Canvas
        {
            IsHitTestVisible = false,
            ClipToBounds = true,
        };
        private readonly Random _random = new Random();

        private string _currentKey;
        /// <summary>
        /// Incremented by each Show. A wipe's Completed handler compares its captured value, so an
        /// interrupted wipe cannot settle the transition that replaced it.
        /// </summary>
        private int _generation;
        private double _scanlineLevel;

        public DigitalBackdrop()
        {
            ClipToBounds = true;
            IsHitTestVisible = false;
            Children.Add(new Rectangle { Fill = (Brush)System.Windows.Application.Current.FindResource("AppBackgroundBrush") });
            Children.Add(_back);
            Children.Add(_front);
            Children.Add(_scrim);
            Children.Add(_scanlines);
            Children.Add(_effects);
            _scanlines.Fill = CreateScanlineBrush();
        }

        public Brush Scrim
        {
            get { return _scrim.Fill; }
            set { _scrim.Fill = value; }
        }

        public double ScanlineLevel
        {
            get { return _scanlineLevel; }
            set
            {
                _scanlineLevel = value;
                // Animates from the current opacity to the new level over 300 ms; Show later
                // replaces this animation with its pulse.
                _scanlines.BeginAnimation(OpacityProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(300)));
            }
        }

        public void Show(string key, ImageSource source, bool animate)
        {
            // A repeated key is ignored. Because _currentKey starts null, this includes a null key
            // on the first call.
            if (key == _currentKey)
            {
                return;
            }

            _currentKey = key;
            var generation = ++_generation;
            // Finishes any running wipe at once, so the new wipe starts over a complete picture
            // and leftover effects are removed.
            Settle();

            // Without animation, or before layout has given the control a width, the picture is
            // set on _back directly.
            if (!animate || ActualWidth <= 0)
            {
                _back.Source = source;
                return;
            }

            // Black marks where _front shows. Both stops move together: edge goes from -0.26 to 1
            // and clear from 0 to 1.26. Halfway through the eased progress they sit at 0.37 and
            // 0.63. At that point the left 37% is fully shown, 37–63% fades out, and the rest
            // still shows _back.
            var edge = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Black, -EdgeWidth);
            var clear = new System.Windows.Media.GradientStop(System.Windows.Media.Colors.Transparent, 0);
            var mask = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0),
            };
            mask.GradientStops.Add(edge);
            mask.GradientStops.Add(clear);

            _front.Source = source;
            _front.OpacityMask = mask;
            _front.Opacity = 1;

            var duration = new Duration(TimeSpan.FromSeconds(WipeSeconds));
            var ease = new SineEase { EasingMode = EasingMode.EaseInOut };

            var wipe = new DoubleAnimation(-EdgeWidth, 1, duration) { EasingFunction = ease };
            // Only the newest wipe may settle; Settle also removes the scan bar and noise strips
            // left in _effects.
            wipe.Completed += delegate
            {
                if (generation != _generation)
                {
                    return;
                }
                Settle();
            };
            edge.BeginAnimation(System.Windows.Media.GradientStop.OffsetProperty, wipe);
            clear.BeginAnimation(System.Windows.Media.GradientStop.OffsetProperty,
                new DoubleAnimation(0, 1 + EdgeWidth, duration) { EasingFunction = ease });

            RunScanBar(duration, ease);
            RunNoise();

            // Key frames pulse the scanlines to 0.14, 0.08 and 0.12, then back to the resting
            // level. FillBehavior.Stop then releases the property to the base value set just
            // below, so the end shows no jump.
            var pulse = new DoubleAnimationUsingKeyFrames { Duration = duration };
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.14, KeyTime.FromPercent(0.25)));
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.08, KeyTime.FromPercent(0.5)));
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(0.12, KeyTime.FromPercent(0.7)));
            pulse.KeyFrames.Add(new LinearDoubleKeyFrame(_scanlineLevel, KeyTime.FromPercent(1)));
            pulse.FillBehavior = FillBehavior.Stop;
            _scanlines.Opacity = _scanlineLevel;
            _scanlines.BeginAnimation(OpacityProperty, pulse);
        }

        private void Settle()
        {
            if (_front.Source != null)
            {
                _back.Source = _front.Source;
                _front.Source = null;
            }
            _front.OpacityMask = null;
            _front.Opacity = 0;
            _effects.Children.Clear();
        }

        private void RunScanBar(Duration duration, System.Windows.Media.Animation.IEasingFunction ease)
        {
            var width = ActualWidth;
            var height = ActualHeight;
            var accent = (System.Windows.Media.Color)System.Windows.Application.Current.FindResource("AccentColor");

            // Мягкое свечение во всю высоту и тонкая яркая линия идут вместе.
            var glow = new Rectangle
            {
                Width = 90,
                Height = height,
            };
            var gradient = new LinearGradientBrush
            {
                StartPoint = new System.Windows.Point(0, 0),
                EndPoint = new System.Windows.Point(1, 0),
            };
            // The glow fades from transparent at both sides to alpha 46 in the middle of its 90
            // units.
            gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, accent.R, accent.G, accent.B), 0));
            gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(46, accent.R, accent.G, accent.B), 0.5));
            gradient.GradientStops.Add(new System.Windows.Media.GradientStop(System.Windows.Media.Color.FromArgb(0, accent.R, accent.G, accent.B), 1));
            glow.Fill = gradient;

            var line = new Rectangle
            {
                Width = 2,
                Height = height,
                Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(150, 190, 255, 180)),
            };

            foreach (var bar in new[] { glow, line })
            {
                var half = bar.Width / 2;
                var move = new TranslateTransform();
                bar.RenderTransform = move;
                _effects.Children.Add(bar);

                // Each bar's centre travels from 13% left of the control to 13% past its right
                // edge. At 1000 units wide, the 90-unit glow moves its left side from -175 to
                // 1085.
                move.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(-0.13 * width - half, 1.13 * width - half, duration) { EasingFunction = ease });

                // Opacity holds at 1 for 80% of the duration, then fades out over the last 20%.
                var fade = new DoubleAnimationUsingKeyFrames { Duration = duration };
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromPercent(0.8)));
                fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromPercent(1)));
                bar.BeginAnimation(OpacityProperty, fade);
            }
        }

        private void RunNoise()
        {
            var width = ActualWidth;
            var height = ActualHeight;
            var accent = (System.Windows.Media.Color)System.Windows.Application.Current.FindResource("AccentColor");

            // Six strips, each 18–68% of the width, placed wholly inside the control horizontally
            // and anywhere vertically.
            for (var i = 0; i < 6; i++)
            {
                var lineWidth = width * (0.18 + _random.NextDouble() * 0.5);
                // Heights are 1, 2 or 3 units, or 1, 6 or 11 for strips 0 and 3; alpha runs from
                // 18 to 45.
                var strip = new Rectangle
                {
                    Width = lineWidth,
                    Height = 1 + (_random.Next(0, 3) * (i % 3 == 0 ? 5 : 1)),
                    Fill = new SolidColorBrush(System.Windows.Media.Color.FromArgb(
                        (byte)_random.Next(18, 46), accent.R, accent.G, accent.B)),
                    Opacity = 0,
                };
                var slide = new TranslateTransform();
                strip.RenderTransform = slide;

                Canvas.SetLeft(strip, _random.NextDouble() * (width - lineWidth));
                Canvas.SetTop(strip, _random.NextDouble() * height);
                _effects.Children.Add(strip);

                // Each strip starts 80–699 ms in and is gone by at most 699 + 329 ms, before the
                // 1050 ms wipe completes and clears the canvas.
                var begin = TimeSpan.FromMilliseconds(_random.Next(80, 700));
                var flicker = new DoubleAnimationUsingKeyFrames { BeginTime = begin };
                flicker.KeyFrames.Add(new DiscreteDoubleKeyFrame(1.0, KeyTime.FromTimeSpan(TimeSpan.Zero)));
                flicker.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.30, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(70))));
                flicker.KeyFrames.Add(new DiscreteDoubleKeyFrame(0.90, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(130))));
                flicker.KeyFrames.Add(new DiscreteDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromMilliseconds(210 + _random.Next(0, 120)))));
                strip.BeginAnimation(OpacityProperty, flicker);
                // Each strip slides from an offset of -36 to 35 units back to its place over 320
                // ms.
                slide.BeginAnimation(TranslateTransform.XProperty,
                    new DoubleAnimation(_random.Next(-36, 36), 0, TimeSpan.FromMilliseconds(320)) { BeginTime = begin });
            }
        }

        private static Image NewLayer()
        {
            var image = new Image
            {
                Stretch = Stretch.UniformToFill,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            };
            RenderOptions.SetBitmapScalingMode(image, BitmapScalingMode.HighQuality);
            return image;
        }

        private static Brush CreateScanlineBrush()
        {
            // A 4×1 opaque row tiled in a 4×3 absolute cell gives one dark line every 3 units,
            // with two clear rows between, whatever the control size. The _scanlines opacity sets
            // how dark the lines look.
            var drawing = new System.Windows.Media.GeometryDrawing(
                new SolidColorBrush(System.Windows.Media.Color.FromArgb(255, 0, 0, 0)), null,
                new System.Windows.Media.RectangleGeometry(new Rect(0, 0, 4, 1)));
            var brush = new System.Windows.Media.DrawingBrush(drawing)
            {
                TileMode = System.Windows.Media.TileMode.Tile,
                Viewport = new Rect(0, 0, 4, 3),
                ViewportUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Viewbox = new Rect(0, 0, 4, 3),
                ViewboxUnits = System.Windows.Media.BrushMappingMode.Absolute,
                Stretch = System.Windows.Media.Stretch.None,
                AlignmentY = System.Windows.Media.AlignmentY.Top,
            };
            brush.Freeze();
            return brush;
        }
    }
}
