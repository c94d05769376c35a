/*
 * A settings page with a side list made of a launcher section plus one section per game. Picking a
 * section asks the hub to show it, and Select then rebuilds the list and switches between the
 * general panel and GameHost, where a game's settings appear. Rebuild also refreshes the user
 * name, initial, avatar and a row per game showing whether a session exists. _building keeps
 * Checked events raised during a rebuild from navigating.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaraTia.Hub;

namespace QuaraTia.Hub.Pages
{
    /// <summary>
    /// Centralised settings, standard for every game: a list of game categories
    /// on the left and the selected game's settings on the right.
    /// </summary>
    public partial class SettingsPage : UserControl
    {
        /// <summary>
        /// Section code for the launcher's own settings; it is the default and also what
        /// Select(null) falls back to.
        /// </summary>
        private const string GeneralSection = "";

        private readonly MainWindow _hub;
        private IList<GameDescriptor> _games = new List<GameDescriptor>();
        private string _section = GeneralSection;
        private bool _building;

        internal SettingsPage(MainWindow hub)
        {
            InitializeComponent();
            _hub = hub;
            VersionText.Text = "Лаунчер ВЕКТОРИКС Игры, версия " + HubConfig.Version;
            CompanyText.Text = "ООО «ВЕКТОРИКС»  |  LLC CALRARO" + "   ·   © 2026 ВЕКТОРИКС Решения. Все права защищены.";
            RequisitesText.Text = "ИНН 0000000000  |  ОГРН 0000000000000";
        }

        internal string Section { get { return _section; } }
        internal ContentControl Host { get { return GameHost; } }

        internal void SetGames(IList<GameDescriptor> games)
        {
            _games = games;
            // The current section is kept only if it is the general one or matches a code in the
            // new list; otherwise selection returns to the launcher section.
            bool exists = _section == GeneralSection;
            foreach (var game in games) exists |= game.Code == _section;
            if (!exists) _section = GeneralSection;
            Rebuild();
        }

        internal void Rebuild()
        {
            // While set, section Checked handlers return early, so re-creating the radio buttons
            // cannot call back into the hub.
            _building = true;

            Sections.Children.Clear();
            Sections.Children.Add(CreateSection("Лаунчер", GeneralSection));
            foreach (var game in _games) Sections.Children.Add(CreateSection(game.Title, game.Code));
            _building = false;

            var name = _hub.UserName ?? "";
            UserNameText.Text = name;
            // Only the first character is taken and upper-cased; an empty name gives an empty
            // initial.
            UserInitial.Text = name.Length > 0 ? name.Substring(0, 1).ToUpperInvariant() : "";
            ShowAvatar(_hub.Avatar);

            GameRows.Children.Clear();
            foreach (var game in _games) GameRows.Children.Add(CreateGameRow(game));
        }

        internal void ShowAvatar(System.Windows.Media.ImageSource avatar)
        {
            // Without an avatar, the ellipse is cleared and collapsed.
            UserAvatar.Fill = avatar == null ? null : new ImageBrush(avatar) { Stretch = Stretch.UniformToFill };
            UserAvatar.Visibility = avatar != null ? Visibility.Visible : Visibility.Collapsed;
        }

        internal void Select(string section)
        {
            _section = section ?? GeneralSection;
            Rebuild();
            bool general = _section == GeneralSection;
            GeneralPanel.Visibility = general ? Visibility.Visible : Visibility.Collapsed;
            GameHost.Visibility = general ? Visibility.Collapsed : Visibility.Visible;
            // Leaving a game section drops whatever the hub put into GameHost.
            if (general) GameHost.Content = null;
        }

        private RadioButton CreateSection(string title, string code)
        {
            var item = new RadioButton
            {
                Style = (Style)FindResource("SideItem"),
                GroupName = "SettingsSections",
                Content = title,
                IsChecked = code == _section,
            };
            item.Checked += delegate(object s, RoutedEventArgs e)
            {
                if (_building) return;
                // Navigation goes through the hub rather than calling Select directly.
                _hub.ShowSettings(code);
            };
            return item;
        }

        private UIElement CreateGameRow(GameDescriptor game)
        {
            // Session state decides the dot colour, the caption and the button label. Both labels
            // lead to the same ShowSettings call.
            bool loggedIn = _hub.HasSession(game.Code);
            var row = new Grid { Margin = new Thickness(0), Height = 46 };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            row.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 8, Height = 8, VerticalAlignment = VerticalAlignment.Center,
                Fill = (System.Windows.Media.Brush)FindResource(loggedIn ? "AccentBrush" : "WarningBrush"),
            });

            var info = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
            info.Children.Add(new TextBlock { Style = (Style)FindResource("BodyText"), Text = game.Title });
            info.Children.Add(new TextBlock
            {
                Style = (Style)FindResource("CaptionText"), Margin = new Thickness(10, 1, 0, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Text = loggedIn ? "вход выполнен" : "нужно подтвердить вход",
            });
            Grid.SetColumn(info, 1);
            row.Children.Add(info);

            var action = new Button
            {
                Style = (Style)FindResource("LinkButton"), VerticalAlignment = VerticalAlignment.Center,
                Content = loggedIn ? "Настройки игры" : "Подтвердить вход",
            };
            action.Click += delegate(object s, RoutedEventArgs e) { _hub.ShowSettings(game.Code); };
            Grid.SetColumn(action, 2);
            row.Children.Add(action);

            return new Border
            {
                BorderBrush = (Brush)FindResource("BorderSubtleBrush"), BorderThickness = new Thickness(0, 1, 0, 0),
                Child = row,
            };
        }

        private void OnCloseClick(object sender, RoutedEventArgs e) { _hub.CloseSettings(); }

        private void OnProfileClick(object sender, RoutedEventArgs e)
        {
            _hub.OpenUrl(HubConfig.ProfileUrl);
        }

        private void OnLogoutClick(object sender, RoutedEventArgs e) { _hub.RequestLogout(); }

        private void OnDataFolderClick(object sender, RoutedEventArgs e)
        {
            try
            {
                var folder = HubConfig.DataDirectory;
                // Creates the folder if it is absent so the shell has something to open. Any
                // failure ends in the error dialog showing the full data path.
                System.IO.Directory.CreateDirectory(folder);
                // Shell execution hands the folder path to the system shell, which opens it in the
                // file manager.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(folder) { UseShellExecute = true });
            }
            catch (Exception) { _hub.ShowError("Не удалось открыть папку", "Папка данных лаунчера: " + HubConfig.DataDirectory); }
        }
    }
}
