/*
 * Shows the game strip and an info panel for the game under the pointer. SetGames rebuilds the
 * cards and locks each one whose code has no session in the hub window; RefreshLocks re-reads
 * those sessions later. A card focus change only records the game and restarts a 140 ms timer, so
 * ApplyFocus updates the panel and the window backdrop once after the pointer settles, not for
 * every card it crosses. Horizontal scrolling moves a little each rendered frame toward a clamped
 * target, and wheel or button input arriving during that motion extends the same target.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using QuaraTia.Hub.Controls;

namespace QuaraTia.Hub.Pages
{
    /// <summary>Главный экран лаунчера: выбор игры, описание и запуск.</summary>
    public partial class HomePage : UserControl
    {
        private readonly MainWindow _hub;
        /// <summary>
        /// Debounces focus changes. Each card event restarts it, and only a quiet 140 ms lets
        /// ApplyFocus run.
        /// </summary>
        private readonly DispatcherTimer _focusTimer;
        /// <summary>
        /// The wheel moves one step per notch, and the arrow buttons move two steps.
        /// </summary>
        private const double CardStep = 236; // ширина карточки плюс зазор
        /// <summary>
        /// The game whose card currently reports focus, or null when none does. _shown is the game
        /// in the info panel; it catches up with this field only when the timer fires.
        /// </summary>
        private GameDescriptor _focused;
        private GameDescriptor _shown;
        /// <summary>
        /// Meaningful only while _scrolling is true. It is the clamped offset the frame handler
        /// eases toward.
        /// </summary>
        private double _scrollTarget;
        /// <summary>
        /// Prevents OnScrollFrame from being subscribed to CompositionTarget.Rendering more than
        /// once.
        /// </summary>
        private bool _scrolling;

        internal HomePage(MainWindow hub)
        {
            InitializeComponent();
            _hub = hub;
            _focusTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
            // The tick stops the timer first, so each restart yields at most one ApplyFocus.
            _focusTimer.Tick += (s, e) => { _focusTimer.Stop(); ApplyFocus(); };
            // Starts in the neutral state without animation, so the title is already non-empty
            // before the first ApplyFocus.
            ShowInfo(null, false);
        }

        /// <summary>
        /// Returns the displayed game, not the hovered one, so it can lag the pointer by up to the
        /// timer interval.
        /// </summary>
        internal GameDescriptor FocusedGame { get { return _shown; } }

        internal void SetGames(IList<GameDescriptor> games)
        {
            Cards.Children.Clear();
            _focused = null;
            for (int i = 0; i < games.Count; i++)
            {
                // Only the first card gets no left gap; every later card is offset 16 pixels.
                var card = new GameCard { Margin = new Thickness(i == 0 ? 0 : 16, 0, 0, 0) };
                // The position passed is 1-based, so the first of three games is set up as 1 of 3.
                card.Setup(games[i], i + 1, games.Count);
                card.SetLocked(!_hub.HasSession(games[i].Code));
                card.FocusChanged += OnCardFocusChanged;
                card.Chosen += c => _hub.OpenGame(c.Game);
                Cards.Children.Add(card);
            }
            CardsScroll.ScrollToHorizontalOffset(0);
            ShowCounters();
            EmptyPanel.Visibility = games.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            // With _focused cleared, this returns the panel to the neutral text if a game was
            // shown. If the panel is already neutral, it does nothing.
            ApplyFocus();
        }

        internal void RefreshLocks()
        {
            // The cast assumes every child of Cards is a GameCard, as SetGames guarantees.
            foreach (GameCard card in Cards.Children) card.SetLocked(!_hub.HasSession(card.Game.Code));
            // Re-colours the state pill, because the session for the shown game may have changed.
            if (_shown != null) ShowState(_shown);
            ShowCounters();
        }

        private void ShowCounters()
        {
            int total = Cards.Children.Count;
            int ready = 0;
            foreach (GameCard card in Cards.Children)
                if (_hub.HasSession(card.Game.Code)) ready++;
            // The "00" format pads to two digits, so 7 displays as "07" and 12 stays "12".
            GamesCountText.Text = total.ToString("00");
            ReadyCountText.Text = ready.ToString("00");
            ReadyTotalText.Text = "из " + total;
        }

        internal void PlayEntrance()
        {
            int index = 0;
            foreach (GameCard card in Cards.Children)
            {
                // Staggers the cards by 140 ms each, so the third card (index 2) starts at 280 ms.
                var delay = TimeSpan.FromMilliseconds(140 * index++);
                // Each card starts 26 pixels low and invisible, then rises and fades in.
                var lift = new TranslateTransform(0, 26);
                card.RenderTransform = lift;
                card.Opacity = 0;
                var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
                card.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(700)) { BeginTime = delay, EasingFunction = ease });
                lift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(26, 0, TimeSpan.FromMilliseconds(900)) { BeginTime = delay, EasingFunction = ease });
            }
            InfoPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(800)));
        }

        private void OnCardsWheel(object sender, MouseWheelEventArgs e)
        {
            // Leaves the event unhandled so the wheel can still reach an outer scroller when the
            // cards all fit.
            if (CardsScroll.ScrollableWidth <= 0) return; // всё помещается без прокрутки
            e.Handled = true;
            // A positive Delta (wheel up) scrolls left by one card step.
            ScrollCardsBy(e.Delta > 0 ? -CardStep : CardStep);
        }

        private void OnPrevClick(object sender, RoutedEventArgs e) { ScrollCardsBy(-CardStep * 2); }

        private void OnNextClick(object sender, RoutedEventArgs e) { ScrollCardsBy(CardStep * 2); }

        private void OnCardsScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // The 1-pixel tolerance hides an arrow at each edge despite fractional offsets.
            PrevButton.Visibility = CardsScroll.HorizontalOffset > 1 ? Visibility.Visible : Visibility.Collapsed;
            NextButton.Visibility = CardsScroll.HorizontalOffset < CardsScroll.ScrollableWidth - 1 ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void ScrollCardsBy(double delta)
        {
            // During a running animation, new input adds to the pending target rather than to the
            // current offset. Two quick notches therefore travel 472 pixels in total.
            double current = _scrolling ? _scrollTarget : CardsScroll.HorizontalOffset;
            // Clamped to the scrollable range. With ScrollableWidth 300, offset 200 and delta 472,
            // the target becomes 300.
            _scrollTarget = Math.Max(0, Math.Min(CardsScroll.ScrollableWidth, current + delta));
            if (_scrolling) return;
            _scrolling = true;
            CompositionTarget.Rendering += OnScrollFrame;
        }

        private void OnScrollFrame(object sender, EventArgs e)
        {
            double current = CardsScroll.HorizontalOffset;
            double diff = _scrollTarget - current;
            // Snaps to the target and unsubscribes once within 0.6 pixels, or as soon as the page
            // is unloaded, so the handler does not stay attached to the global rendering event.
            if (Math.Abs(diff) < 0.6 || !IsLoaded)
            {
                CardsScroll.ScrollToHorizontalOffset(_scrollTarget);
                CompositionTarget.Rendering -= OnScrollFrame;
                _scrolling = false;
                return;
            }
            // Moves 12% of the remaining distance each frame, which gives an ease-out. A 100-pixel
            // gap moves 12 pixels, then 10.56 of the remaining 88.
            CardsScroll.ScrollToHorizontalOffset(current + diff * 0.12);
        }

        private void OnCardFocusChanged(GameCard card, bool focused)
        {
            // Losing focus clears the field only if it still names this card's game. If B gains
            // focus before A reports losing it, B stays recorded.
            if (focused) _focused = card.Game;
            else if (ReferenceEquals(_focused, card.Game)) _focused = null;
            _focusTimer.Stop();
            _focusTimer.Start();
        }

        private void ApplyFocus()
        {
            // Skips the redraw when the panel already shows the focused game. An empty title
            // forces it to redraw anyway.
            if (ReferenceEquals(_shown, _focused) && InfoTitle.Text.Length > 0) return;
            ShowInfo(_focused, true);
            // The backdrop follows the same game; null is passed through when no card is focused.
            _hub.ShowHomeBackdrop(_focused);
        }

        private void ShowInfo(GameDescriptor game, bool animate)
        {
            _shown = game;
            if (game == null)
            {
                OverlineText.Text = "ЕДИНЫЙ ЛАУНЧЕР";
                InfoTitle.Text = "Выберите игру";
                InfoTagline.Text = "Один аккаунт — все игры TALRINIA";
                InfoText.Text = "Наведите на карточку, чтобы узнать об игре, и нажмите, чтобы открыть её серверы. "
                    + "Клиенты, моды и обновления лаунчер ставит сам.";
                StatePill.Visibility = Visibility.Collapsed;
            }
            else
            {
                OverlineText.Text = "TALRINIA ИГРЫ";
                InfoTitle.Text = game.Title;
                InfoTagline.Text = game.Tagline;
                InfoText.Text = game.Description;
                StatePill.Visibility = Visibility.Visible;
                ShowState(game);
            }
            // Only the constructor asks for no animation.
            if (!animate) return;
            // The panel slides in from 10 pixels left while fading up from 0.2 opacity, both over
            // 520 ms.
            var lift = new TranslateTransform(-10, 0);
            InfoPanel.RenderTransform = lift;
            var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
            lift.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(-10, 0, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
            InfoPanel.BeginAnimation(OpacityProperty, new DoubleAnimation(0.2, 1, TimeSpan.FromMilliseconds(520)) { EasingFunction = ease });
        }

        private void ShowState(GameDescriptor game)
        {
            // The pill uses the same session check that locks the card, so a locked card always
            // shows the warning colour and text.
            bool ready = _hub.HasSession(game.Code);
            StateDot.Fill = (Brush)FindResource(ready ? "AccentBrush" : "WarningBrush");
            StateText.Text = ready ? "Вход выполнен" : "Нужно подтвердить вход";
        }
    }
}
