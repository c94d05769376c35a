/*
 * Builds one shop tile per game, with the cover art, a darkening gradient, the title, a blurb and
 * a button. A game counts as ready when it has a ShopUrl. The button then opens the shop; without
 * one it opens SiteUrl, and it is disabled when neither exists. SetGames replaces all tiles on
 * each call.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using QuaraTia.Hub;

namespace QuaraTia.Hub.Pages
{
    /// <summary>Game shops — every game gets its own cover and store link; purchases arrive to the account automatically.</summary>
    public partial class ShopPage : UserControl
    {
        private readonly MainWindow _hub;

        internal ShopPage(MainWindow hub)
        {
            InitializeComponent();
            _hub = hub;
        }

        internal void SetGames(IList<GameDescriptor> games)
        {
            Items.Children.Clear();
            foreach (var game in games) Items.Children.Add(CreateItem(game));
        }

        private UIElement CreateItem(GameDescriptor game)
        {
            bool ready = game.ShopUrl != null;
            var body = new Grid { Height = 310, ClipToBounds = true };
            var art = new System.Windows.Controls.Image { Source = GameArt.Card(game), Stretch = System.Windows.Media.Stretch.UniformToFill };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(art, System.Windows.Media.BitmapScalingMode.HighQuality);
            body.Children.Add(art);
            // A vertical gradient (90°) from transparent at the top to nearly opaque dark at the
            // bottom, where the title sits on the art.
            body.Children.Add(new Border
            {
                Background = new System.Windows.Media.LinearGradientBrush(
                    System.Windows.Media.Color.FromArgb(0, 6, 10, 9),
                    System.Windows.Media.Color.FromArgb(242, 9, 13, 12), 90),
            });
            body.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("HeadText"), FontSize = 28, Text = game.Title,
                VerticalAlignment = VerticalAlignment.Bottom, Margin = new Thickness(22, 0, 22, 14),
            });

            var shopButton = new Button
            {
                Style = (Style)FindResource(ready ? "PrimaryButton" : "SecondaryButton"), Height = 42,
                Margin = new Thickness(0, 16, 0, 0),
                Content = ready ? "Открыть магазин" : (game.SiteUrl != null ? "Страница игры" : "Скоро"),
                IsEnabled = ready || game.SiteUrl != null,
            };
            string url = game.ShopUrl ?? game.SiteUrl;
            shopButton.Click += delegate(object s, RoutedEventArgs e) { _hub.OpenUrl(url); };
            var info = new StackPanel { Margin = new Thickness(22, 12, 22, 22) };
            info.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("SecondaryText"), TextWrapping = TextWrapping.Wrap, LineHeight = 19, Height = 78,
                Text = ready
                    ? "Привилегии, наборы и игровые предметы для серверов " + game.Title + ". Покупки приходят на ваш аккаунт автоматически."
                    : "Магазин этой игры готовится к открытию. Следите за новостями — сообщим, когда он заработает.",
            });
            info.Children.Add(shopButton);

            var content = new StackPanel();
            content.Children.Add(body);
            content.Children.Add(info);
            var tile = new Border { Style = (Style)FindResource("HubGlass"), Width = 280, Margin = new Thickness(0, 0, 16, 16), Child = content };
            // The rounded clip is rebuilt on every size change, because it must match the
            // content's actual size, with an 11-pixel corner radius.
            content.SizeChanged += delegate(object s, SizeChangedEventArgs e)
            {
                content.Clip = new System.Windows.Media.RectangleGeometry(new Rect(0, 0, content.ActualWidth, content.ActualHeight), 11, 11);
            };
            return tile;
        }
    }
}
