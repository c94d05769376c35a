/*
 * A news list with a sidebar of per-game filter radio buttons and pages of three entries each. The
 * constructor draws the filters with empty counts and a pulsing skeleton placeholder. OnShown or
 * the refresh button calls Reload, which fetches entries through NewsService and stores them in
 * _all. It then rebuilds the filters and runs ApplyFilter, which copies the matching entries into
 * _shown and draws the first page through ShowPage. _filter and _page hold the current selection
 * between these steps.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using QuaraTia.Hub;

namespace QuaraTia.Hub.Pages
{
    /// <summary>Detailed game news with per-game filters.</summary>
    public partial class NewsPage : UserControl
    {
        /// <summary>
        /// Entries per page; PageCount and the start/end indexes in ShowPage are all derived from
        /// it.
        /// </summary>
        private const int PageSize = 3;
        private readonly MainWindow _hub;
        /// <summary>
        /// _loading blocks a second Reload while one is awaiting. _loaded turns true only after the
        /// first successful load, and from then on failures keep the old list and filter counts are
        /// shown.
        /// </summary>
        private bool _loading;
        private bool _loaded;
        /// <summary>
        /// Null means "all games"; otherwise it holds a GameName that entries must match exactly.
        /// </summary>
        private string _filter;
        private int _page;
        /// <summary>
        /// MinValue makes the first OnShown always reload, because the elapsed time is huge.
        /// </summary>
        private DateTime _loadedAt = DateTime.MinValue;
        private List<HubNews> _all = new List<HubNews>();
        private List<HubNews> _shown = new List<HubNews>();

        internal NewsPage(MainWindow hub)
        {
            InitializeComponent();
            _hub = hub;
            BuildFilters();
            ShowSkeleton();
        }

        internal void OnShown()
        {
            // A failed load leaves _loadedAt unchanged, so every later show retries. After a
            // success, showing the page 180 seconds later reloads (180 > 120), while showing it at
            // 60 seconds does not.
            if ((DateTime.UtcNow - _loadedAt).TotalSeconds > 120) Reload();
        }

        private void OnRefreshClick(object sender, RoutedEventArgs e) { Reload(); }

        private void OnSiteClick(object sender, RoutedEventArgs e)
        {
            _hub.OpenUrl(HubConfig.SiteUrl + "/games/");
        }

        private async void Reload()
        {
            // The guard is cleared only after the await returns, so clicks during a fetch are
            // ignored rather than queued.
            if (_loading) return;
            _loading = true;
            RefreshButton.IsEnabled = false;
            // The skeleton appears only before the first success; later refreshes leave the
            // current entries visible while loading.
            if (!_loaded) ShowSkeleton();
            var news = await NewsService.LoadAsync(_hub.Api, _hub.HubToken, _hub.VisibleGames);
            _loading = false;
            RefreshButton.IsEnabled = true;
            // A null result counts as a failure. Once news has loaded, the stale list stays
            // without any message.
            if (news == null)
            {
                if (!_loaded)
                {
                    Items.Children.Clear();
                    ShowState("Не удалось загрузить новости",
                        "Проверьте подключение к интернету и нажмите «Обновить» — или откройте новости на сайте.");
                }
                return;
            }
            _loaded = true;
            _loadedAt = DateTime.UtcNow;
            _all = news;
            // BuildFilters must run before ApplyFilter, because it resets _filter to null when the
            // selected game no longer appears in the new list.
            BuildFilters();
            ApplyFilter();
        }

        private void BuildFilters()
        {
            var counts = new Dictionary<string, int>();
            var order = new List<string>();
            // Counts are kept per GameName, and order keeps each game's first appearance in the
            // feed. Entries with a null or empty name get no filter of their own but still count
            // toward "all games".
            foreach (var entry in _all)
            {
                var key = entry.GameName ?? "";
                if (key.Length == 0) continue;
                if (!counts.ContainsKey(key)) { counts[key] = 0; order.Add(key); }
                counts[key]++;
            }
            if (_filter != null && !counts.ContainsKey(_filter)) _filter = null;
            Filters.Children.Clear();
            // The "all games" item uses the full count, including entries without a game name.
            Filters.Children.Add(FilterItem("Все игры", _all.Count, null));
            foreach (var key in order) Filters.Children.Add(FilterItem(key, counts[key], key));
        }

        private RadioButton FilterItem(string title, int count, string filter)
        {
            var content = new Grid();
            content.Children.Add(new TextBlock { Text = title, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("CaptionText"), Text = _loaded ? count.ToString(System.Globalization.CultureInfo.InvariantCulture) : "",
                HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center,
            });
            var item = new RadioButton
            {
                Style = (Style)FindResource("SideItem"), GroupName = "NewsFilter", Content = content,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                IsChecked = filter == _filter,
            };
            item.Checked += delegate(object s, RoutedEventArgs e)
            {
                // Re-checking the filter that is already active does not redraw the list.
                if (_filter != filter) { _filter = filter; ApplyFilter(); }
            };
            return item;
        }

        private void ApplyFilter()
        {
            _shown = new List<HubNews>();
            foreach (var entry in _all)
                if (_filter == null || entry.GameName == _filter) _shown.Add(entry);
            // An empty result hides the pager and shows the empty-state panel instead of an empty
            // page.
            if (_shown.Count == 0)
            {
                Items.Children.Clear();
                Pager.Visibility = Visibility.Collapsed;
                ShowState("Новостей пока нет", "Как только на серверах что-то изменится, новости появятся здесь.");
                return;
            }
            StatePanel.Visibility = Visibility.Collapsed;
            ShowPage(0);
        }

        /// <summary>
        /// Ceiling division with a minimum of one page. For 7 entries: (7 + 2) / 3 = 3 pages; for 0
        /// entries the result is still 1.
        /// </summary>
        private int PageCount { get { return Math.Max(1, (_shown.Count + PageSize - 1) / PageSize); } }

        private void ShowPage(int page)
        {
            // Clamps the requested page so the arrow buttons can pass _page ± 1 freely. For
            // example, -1 becomes 0, and 5 with 3 pages becomes 2.
            _page = Math.Max(0, Math.Min(page, PageCount - 1));
            // Removes any running animation, such as the endless skeleton pulse, before the new
            // page fades in from zero opacity.
            Items.BeginAnimation(OpacityProperty, null);
            Items.Children.Clear();
            var start = _page * PageSize;
            var end = Math.Min(_shown.Count, start + PageSize);
            for (int i = start; i < end; i++) Items.Children.Add(CreateItem(_shown[i]));
            Scroll.ScrollToTop();
            Items.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0, 1, (Duration)FindResource("DurationSlow")));

            Pager.Visibility = PageCount > 1 ? Visibility.Visible : Visibility.Collapsed;
            PageInfoText.Text = "Страница " + (_page + 1) + " из " + PageCount + "  ·  новостей: " + _shown.Count;
            PageButtons.Children.Clear();
            // A single page gets no buttons, though the info text above is still set.
            if (PageCount <= 1) return;
            // The previous arrow is disabled on the first page, and the next arrow on the last
            // page.
            PageButtons.Children.Add(PageButton("‹", _page - 1, _page > 0, false, "Предыдущая страница"));
            for (int p = 0; p < PageCount; p++)
                PageButtons.Children.Add(PageButton((p + 1).ToString(System.Globalization.CultureInfo.InvariantCulture), p, true, p == _page, null));
            PageButtons.Children.Add(PageButton("›", _page + 1, _page < PageCount - 1, false, "Следующая страница"));
        }

        private Button PageButton(string text, int page, bool enabled, bool current, string toolTip)
        {
            var button = new Button
            {
                Style = (Style)FindResource(current ? "PrimaryButton" : "SecondaryButton"),
                Content = text, Width = 36, MinWidth = 36, Height = 34, Padding = new Thickness(0),
                Margin = new Thickness(6, 0, 0, 0), IsEnabled = enabled,
                ToolTip = toolTip,
            };
            // The current page's button gets no click handler, so clicking it does nothing.
            if (!current) button.Click += delegate(object s, RoutedEventArgs e) { ShowPage(page); };
            return button;
        }

        private void ShowSkeleton()
        {
            StatePanel.Visibility = Visibility.Collapsed;
            Pager.Visibility = Visibility.Collapsed;
            Items.Children.Clear();
            // A faint white brush (alpha 22 of 255) shared by every placeholder bar.
            var bar = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(22, 255, 255, 255));
            for (int i = 0; i < 3; i++)
            {
                var block = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
                block.Children.Add(Bar(bar, 150, 12, 0));
                // The title bar shrinks per card (320, 280, 240) and the last bar grows (430, 460,
                // 490), so the three placeholders differ.
                block.Children.Add(Bar(bar, 320 - i * 40, 16, 14));
                block.Children.Add(Bar(bar, 560, 10, 14));
                block.Children.Add(Bar(bar, 430 + i * 30, 10, 9));
                Items.Children.Add(new Border
                {
                    Style = (Style)FindResource("HubGlass"), Padding = new Thickness(20, 20, 22, 22),
                    Margin = new Thickness(0, 0, 0, 12), Child = block,
                });
            }
            // Чуть видимый пульс загрузки — через анимацию прозрачности.
            Items.BeginAnimation(OpacityProperty, new System.Windows.Media.Animation.DoubleAnimation(0.45, 1.0, TimeSpan.FromSeconds(0.9))
            {
                AutoReverse = true,
                RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever,
                EasingFunction = new System.Windows.Media.Animation.SineEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut },
            });
        }

        private static Border Bar(System.Windows.Media.Brush brush, double width, double height, double top)
        {
            // A corner radius of half the height gives each bar fully rounded ends.
            return new Border
            {
                Width = width, Height = height, CornerRadius = new CornerRadius(height / 2),
                Background = brush, HorizontalAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, top, 0, 0),
            };
        }

        /// <summary>
        /// Stops the skeleton pulse but does not clear Items; callers clear it first when the list
        /// should disappear.
        /// </summary>
        private void ShowState(string title, string text)
        {
            Items.BeginAnimation(OpacityProperty, null);
            StateTitle.Text = title;
            StateText.Text = text;
            StatePanel.Visibility = Visibility.Visible;
        }

        private UIElement CreateItem(HubNews entry)
        {
            var meta = new StackPanel { Orientation = Orientation.Horizontal };
            if (!string.IsNullOrEmpty(entry.GameName)) meta.Children.Add(Pill(entry.GameName, true));
            if (!string.IsNullOrEmpty(entry.ServerName)) meta.Children.Add(Pill(entry.ServerName, false));
            if (entry.Date.HasValue)
                meta.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("CaptionText"), Text = entry.Date.Value.ToString("d MMMM yyyy", Russian),
                    VerticalAlignment = VerticalAlignment.Center,
                });
            var title = new TextBlock
            {
                Style = (Style)FindResource("SubtitleText"), FontSize = 16, Text = entry.Title,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0),
            };
            var text = new TextBlock
            {
                Style = (Style)FindResource("SecondaryText"), TextWrapping = TextWrapping.Wrap,
                LineHeight = 20, Margin = new Thickness(0, 6, 0, 0),
            };
            text.Inlines.Add(new Run(entry.Text));

            var block = new StackPanel { Margin = new Thickness(18, 0, 0, 0) };
            block.Children.Add(meta);
            block.Children.Add(title);
            // The body text is added only when it has visible characters, so title-only entries
            // have no empty gap.
            if (!string.IsNullOrWhiteSpace(entry.Text)) block.Children.Add(text);

            var content = new Grid();
            // A thin accent stripe on the card's left edge; the text block's 18-pixel left margin
            // keeps the text clear of it.
            content.Children.Add(new Border
            {
                Width = 2, CornerRadius = new CornerRadius(1), HorizontalAlignment = HorizontalAlignment.Left,
                Background = (System.Windows.Media.Brush)FindResource("AccentBrush"), Opacity = 0.8,
            });
            content.Children.Add(block);
            return new Border
            {
                Style = (Style)FindResource("HubGlass"), Padding = new Thickness(20, 18, 22, 18),
                Margin = new Thickness(0, 0, 0, 12), Child = content,
            };
        }

        private Border Pill(string text, bool accent)
        {
            return new Border
            {
                Style = (Style)FindResource(accent ? "AccentPill" : "GlassChip"),
                Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(9, 2, 9, 3),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Style = (Style)FindResource(accent ? "AccentPillText" : "CaptionText"), Text = text },
            };
        }

        private static readonly System.Globalization.CultureInfo Russian =
            new System.Globalization.CultureInfo("ru-RU");
    }
}
