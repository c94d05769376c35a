/*
 * Gives WPF elements a frosted background through the attached IsEnabled property. When it turns
 * true, a once-loaded, frozen blurred image is wrapped in an ImageBrush. The brush's Viewbox is
 * set to the element's bounds measured relative to the host passed to SetHost. The Viewbox is
 * recomputed on every LayoutUpdated and whenever the nearest ScrollViewer ancestor scrolls. Until
 * SetHost receives a laid-out root, the measured region stays empty and no background is set.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Стеклянная панель: фоном ставится заранее размытая картинка BackgroundBlur.jpg.
    ///
    /// Картинка растягивается не на окно, а на координаты панели: из неё вырезается тот участок,
    /// который панель занимает в общем корне. Участок пересчитывается при каждой раскладке
    /// и при прокрутке содержащего панель ScrollViewer.
    /// </summary>
    public static class Glass
    {
        private const string BlurSource = "pack://application:,,,/Images/minecraft/BackgroundBlur.jpg";
        private static BitmapImage _image;
        /// <summary>
        /// Shared by every glass panel; while it is null, MeasureShare returns Empty and nothing is
        /// drawn.
        /// </summary>
        private static FrameworkElement _host;

        /// <summary>Точка отсчёта: общий корень всех панелей, полный размер фона в его координатах.</summary>
        public static void SetHost(FrameworkElement host)
        {
            _host = host;
        }

        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.RegisterAttached("IsEnabled", typeof(bool), typeof(Glass),
                new PropertyMetadata(false, OnIsEnabledChanged));

        public static void SetIsEnabled(DependencyObject target, bool value)
        {
            target.SetValue(IsEnabledProperty, value);
        }

        public static bool GetIsEnabled(DependencyObject target)
        {
            return (bool)target.GetValue(IsEnabledProperty);
        }

        private static void OnIsEnabledChanged(DependencyObject target, DependencyPropertyChangedEventArgs e)
        {
            FrameworkElement element = target as FrameworkElement;
            if (element == null) return;
            // Only a change to true attaches the brush and handlers; a change back to false
            // returns here.
            if (!(e.NewValue is bool) || !(bool)e.NewValue) return;

            BitmapImage image = LoadImage();
            if (image == null) return;

            ImageBrush brush = new ImageBrush(image);
            // Fill stretches the selected region over the whole element, so the region's fractions
            // must equal the element's share of the host for the image to line up with the host's
            // full-size background.
            brush.Stretch = Stretch.Fill;
            // Участок картинки задаётся в долях её размера.
            brush.ViewboxUnits = BrushMappingMode.RelativeToBoundingBox;

            // Holds the last applied region for this closure; LayoutUpdated fires on any layout
            // pass, so an unchanged region is skipped.
            Rect previous = Rect.Empty;
            EventHandler onLayout = delegate
            {
                Rect view = MeasureShare(element);
                if (view.IsEmpty || view == previous) return;

                previous = view;
                brush.Viewbox = view;
                // The brush is assigned on the first non-empty region; later passes only move its
                // Viewbox.
                if (!object.ReferenceEquals(GetBackground(element), brush))
                {
                    SetBackground(element, brush);
                }
            };

            element.LayoutUpdated += onLayout;

            // Панель может оказаться внутри прокрутки: её смещение меняется без новой раскладки,
            // поэтому после загрузки подписываемся на прокрутку ближайшего ScrollViewer.
            RoutedEventHandler onLoaded = null;
            onLoaded = delegate
            {
                // The handler removes itself, so reloading the element doesn't attach another
                // ScrollChanged handler.
                element.Loaded -= onLoaded;

                ScrollViewer scroller = FindScroller(element);
                if (scroller == null) return;
                scroller.ScrollChanged += delegate { onLayout(null, EventArgs.Empty); };
            };
            element.Loaded += onLoaded;

            // Runs once immediately in case layout is already done; if it isn't, the region is
            // empty and LayoutUpdated applies it later.
            onLayout(null, EventArgs.Empty);
        }

        private static ScrollViewer FindScroller(DependencyObject element)
        {
            DependencyObject parent = VisualTreeHelper.GetParent(element);
            while (parent != null)
            {
                ScrollViewer scroller = parent as ScrollViewer;
                if (scroller != null) return scroller;
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;
        }

        /// <summary>Доля окна, которую занимает панель; Empty, если координаты ещё не известны.</summary>
        private static Rect MeasureShare(FrameworkElement element)
        {
            if (_host == null) return Rect.Empty;
            if (_host.ActualWidth <= 0 || _host.ActualHeight <= 0) return Rect.Empty;
            if (element.ActualWidth <= 0 || element.ActualHeight <= 0) return Rect.Empty;
            if (!element.IsVisible || !element.IsDescendantOf(_host)) return Rect.Empty;

            Point position;
            // TransformToAncestor throws InvalidOperationException when the two elements aren't
            // connected, which is treated as unknown coordinates.
            try { position = element.TransformToAncestor(_host).Transform(new Point(0, 0)); }
            catch (InvalidOperationException) { return Rect.Empty; }

            // Example: a 1000x800 host and a 300x400 panel at (100, 200) give the Viewbox (0.1,
            // 0.25, 0.3, 0.5).
            return new Rect(
                position.X / _host.ActualWidth,
                position.Y / _host.ActualHeight,
                element.ActualWidth / _host.ActualWidth,
                element.ActualHeight / _host.ActualHeight);
        }

        private static Brush GetBackground(FrameworkElement element)
        {
            Border border = element as Border;
            if (border != null) return border.Background;

            Panel panel = element as Panel;
            if (panel != null) return panel.Background;

            Control control = element as Control;
            return control != null ? control.Background : null;
        }

        private static void SetBackground(FrameworkElement element, Brush brush)
        {
            Border border = element as Border;
            if (border != null) { border.Background = brush; return; }

            Panel panel = element as Panel;
            if (panel != null) { panel.Background = brush; return; }

            Control control = element as Control;
            if (control != null) control.Background = brush;
        }

        private static BitmapImage LoadImage()
        {
            // The image is loaded once and frozen so every panel shares one bitmap; a failed load
            // leaves _image null, and the next enable tries again.
            if (_image != null) return _image;

            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.UriSource = new Uri(BlurSource, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                _image = image;
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось загрузить размытый фон: " + ex.Message);
            }
            return _image;
        }
    }
}
