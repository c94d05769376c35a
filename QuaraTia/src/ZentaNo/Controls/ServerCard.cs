/*
 * Shows one server as a card: it follows the Server model in its DataContext, fades in cover and
 * icon art as the model reports them, and raises the bubbling CardActivated event on a left click,
 * Enter or Space. Changing the DataContext detaches the old model, subscribes to the new one and
 * sets the mods badge, monogram and any art already present. PropertyChanged may arrive off the UI
 * thread and is re-queued onto the Dispatcher before touching controls. Unloaded drops the
 * subscription and Loaded restores it, so a card never keeps listening while out of the tree.
 * Hover and keyboard focus only run opacity and transform animations.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

using ZentaNo.Models;

namespace ZentaNo.Controls
{
    /// <summary>
    /// One server card in the grid. Layers the backdrop (monogram → cover), art hooks, and keyboard
    /// focus. CardActivated bubbles up to whatever hosts the grid.
    /// </summary>
    public partial class ServerCard : UserControl
    {
        /// <summary>
        /// Bubble routing lets one handler on an ancestor catch activation from every card inside
        /// it.
        /// </summary>
        public static readonly RoutedEvent CardActivatedEvent = EventManager.RegisterRoutedEvent(
            "CardActivated", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(ServerCard));

        /// <summary>
        /// Attached-event accessor so markup on any element can listen for CardActivated; an
        /// element that is not a UIElement is ignored.
        /// </summary>
        public static void AddCardActivatedHandler(DependencyObject element, RoutedEventHandler handler)
        {
            if (element is UIElement uiElement) uiElement.AddHandler(CardActivatedEvent, handler);
        }

        public static void RemoveCardActivatedHandler(DependencyObject element, RoutedEventHandler handler)
        {
            if (element is UIElement uiElement) uiElement.RemoveHandler(CardActivatedEvent, handler);
        }

        /// <summary>
        /// Instance event over the same routed event, so direct subscribers and ancestor handlers
        /// see one raise.
        /// </summary>
        public event RoutedEventHandler CardActivated
        {
            add { AddHandler(CardActivatedEvent, value); }
            remove { RemoveHandler(CardActivatedEvent, value); }
        }

        /// <summary>
        /// The model this card is subscribed to; null means detached, which OnLoaded uses as its
        /// cue to subscribe again.
        /// </summary>
        Server _server;

        public ServerCard()
        {
            InitializeComponent();

            DataContextChanged += OnDataContextChanged;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            MouseEnter += (s, e) => SetHover(true);
            MouseLeave += (s, e) => SetHover(false);
            MouseLeftButtonUp += OnMouseLeftButtonUp;
            KeyDown += OnKeyDown;
            GotKeyboardFocus += (s, e) => Fade(FocusRing, 1, 120);
            LostKeyboardFocus += (s, e) => Fade(FocusRing, 0, 120);
        }

        public Server Server { get { return _server; } }

        void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // Unsubscribing first keeps a replaced model from pushing art into a card that now
            // shows another server.
            Detach();

            _server = e.NewValue as Server;
            if (_server == null) return;

            _server.PropertyChanged += OnServerPropertyChanged;

            ModsBadge.Visibility = _server.HasMods ? Visibility.Visible : Visibility.Collapsed;
            MonogramText.Text = BuildMonogram(_server.DisplayName);

            // The grid recycles container content: a backdrop already on the model has to show at once,
            // not wait for a PropertyChanged that will never fire again. Opacity is bound to nothing.
            if (_server.Background != null) CoverImage.Opacity = 1;
            if (_server.Icon != null) IconImage.Opacity = 1;

            UpdatePlaceholder();
        }

        // Art lands on a background thread; PropertyChanged fires there too.
        void OnServerPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Re-enters this method on the UI thread, so the branches below only ever run with
            // dispatcher access.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke(new Action(() => OnServerPropertyChanged(sender, e)));
                return;
            }

            if (e.PropertyName == "Background")
            {
                UpdatePlaceholder();

                // Checked again because a queued call can run after Detach has already cleared
                // _server.
                if (_server != null && _server.Background != null)
                {
                    Fade(CoverImage, 1, 320);
                }
            }
            else if (e.PropertyName == "Icon")
            {
                UpdatePlaceholder();

                if (_server != null && _server.Icon != null) Fade(IconImage, 1, 320);
            }
        }

        /// <summary>
        /// The cover placeholder stays until a background exists, while the icon holder is hidden
        /// until an icon exists.
        /// </summary>
        void UpdatePlaceholder()
        {
            bool hasBackground = _server != null && _server.Background != null;
            CoverPlaceholder.Visibility = hasBackground ? Visibility.Collapsed : Visibility.Visible;

            bool hasIcon = _server != null && _server.Icon != null;
            IconHolder.Visibility = hasIcon ? Visibility.Visible : Visibility.Collapsed;
        }

        static string BuildMonogram(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "?";

            // For example " alpha " trims to "alpha" and gives "A"; null, empty or whitespace
            // gives "?".
            return name.Trim().Substring(0, 1).ToUpperInvariant();
        }

        /// <summary>
        /// A card loaded again with the same data context gets no DataContextChanged, so the model
        /// Unloaded let go is hooked again here.
        /// </summary>
        void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Builds event args with a null old value so the normal attach path runs; skipped when
            // a model is still attached.
            if (_server == null) OnDataContextChanged(this, new DependencyPropertyChangedEventArgs(DataContextProperty, null, DataContext));
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            Detach();
        }

        void Detach()
        {
            if (_server != null)
            {
                _server.PropertyChanged -= OnServerPropertyChanged;
                _server = null;
            }
        }

        void OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            Activate();
            // Marking the mouse-up handled stops it bubbling on; activation travels as its own
            // routed event.
            e.Handled = true;
        }

        void OnKeyDown(object sender, KeyEventArgs e)
        {
            // Only Return and Space activate; any other key is left unhandled for parents.
            if (e.Key != Key.Return && e.Key != Key.Space) return;

            Activate();
            e.Handled = true;
        }

        void Activate()
        {
            RaiseEvent(new RoutedEventArgs(CardActivatedEvent, this));
        }

        // Cheap cover zoom + lift while hovered.
        void SetHover(bool hovered)
        {
            Fade(HoverBorder, hovered ? 1 : 0, 150);

            // Hovered cards rise 6 units and their cover grows to 1.05 on both axes; leaving
            // returns to 0 and 1.0.
            AnimateDouble(LiftTransform, TranslateTransform.YProperty, hovered ? -6 : 0, 180);
            AnimateDouble(CoverScale, ScaleTransform.ScaleXProperty, hovered ? 1.05 : 1.0, 260);
            AnimateDouble(CoverScale, ScaleTransform.ScaleYProperty, hovered ? 1.05 : 1.0, 260);
        }

        static void Fade(UIElement element, double to, int durationMs)
        {
            var animation = new DoubleAnimation
            {
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            // With only To set, a new fade starts from the current value, so a focus or hover
            // reversal mid-animation continues smoothly.
            element.BeginAnimation(OpacityProperty, animation);
        }

        static void AnimateDouble(Transform transform, System.Windows.DependencyProperty property, double to, int durationMs)
        {
            // A missing transform is skipped rather than animated.
            if (transform == null) return;

            var animation = new DoubleAnimation
            {
                To = to,
                Duration = new Duration(TimeSpan.FromMilliseconds(durationMs)),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };

            transform.BeginAnimation(property, animation);
        }
    }
}
