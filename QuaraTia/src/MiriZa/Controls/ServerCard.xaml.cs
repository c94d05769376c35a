/*
 * Fills a launcher start-page card from a ServerInfo and keeps it current. The constructor sets
 * automation ids from the server id and then calls Update, which rewrites the card's texts, the
 * mode badge and the account line with its colour, and passes the images to ApplyImages. SetStatus
 * is called separately to show the online count. A click raises Activated with the card as sender.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using MiriZa.Services;

namespace MiriZa.Controls
{
    /// <summary>Карточка одного сервера на стартовой странице лаунчера.</summary>
    public partial class ServerCard : UserControl
    {
        /// <summary>
        /// These hold the last requested image addresses. ApplyImages compares against them to skip
        /// reloading an unchanged image and to drop results that arrive after the address has
        /// changed.
        /// </summary>
        string _iconUrl;
        string _backgroundUrl;

        /// <summary>Сервер, который показывает карточка.</summary>
        internal ServerInfo Server { get; private set; }

        /// <summary>Клик по карточке — открыть страницу сервера.</summary>
        public event EventHandler Activated;

        internal ServerCard(ServerInfo server)
        {
            InitializeComponent();
            // Each automation id is a fixed prefix plus the server id, so server id 7 gives
            // "ServerCard_7".
            AutomationProperties.SetAutomationId(CardButton, "ServerCard_" + server.Id);
            AutomationProperties.SetAutomationId(AccountText, "ServerCardAccount_" + server.Id);
            Update(server);
        }

        internal void Update(ServerInfo server)
        {
            Server = server;

            NameText.Text = server.Name;
            NameText.ToolTip = server.Name;
            MonogramText.Text = server.Monogram;
            // A null description becomes empty. Carriage returns are removed and line feeds become
            // spaces, so "a\r\nb" shows as "a b".
            DescriptionText.Text = (server.Description ?? "").Replace("\r", "").Replace("\n", " ");

            bool hasMode = !string.IsNullOrWhiteSpace(server.ModeTitle);
            ModeText.Text = server.ModeTitle;
            // The badge is collapsed when the mode title is null, empty or whitespace.
            ModeBadge.Visibility = hasMode ? Visibility.Visible : Visibility.Collapsed;

            AccountText.Text = server.HasAccount
                ? "Ваш персонаж: " + server.AccountNick
                : "Персонажа нет — создайте";
            // The account line uses the accent brush when the server can be played and the warning
            // brush otherwise. Both brushes are looked up as resources.
            AccountText.Foreground = (System.Windows.Media.Brush)FindResource(server.CanPlay ? "AccentBrush" : "WarningBrush");
            // Почему нельзя зайти — в подсказке.
            AccountText.ToolTip = (server.CanPlay || string.IsNullOrWhiteSpace(server.AccountProblem)) ? null : server.AccountProblem;
            AutomationProperties.SetName(CardButton, server.Name);

            ApplyImages(server);
        }

        void ApplyImages(ServerInfo server)
        {
            // Only a changed background address restarts loading. The cover stays hidden until the
            // new image arrives.
            if (_backgroundUrl != server.BackgroundUrl)
            {
                _backgroundUrl = server.BackgroundUrl;
                CoverImage.Visibility = Visibility.Collapsed;
                // The address is captured for each request so the callback can tell whether it is
                // still the current one.
                var url = _backgroundUrl;
                RemoteImage.Load(url, img =>
                {
                    if (url != _backgroundUrl) return; // успели обновить на новый сервер
                    CoverImage.Background = new System.Windows.Media.ImageBrush(img) { Stretch = System.Windows.Media.Stretch.UniformToFill };
                    CoverImage.Visibility = Visibility.Visible;
                });
            }

            if (_iconUrl != server.IconUrl)
            {
                _iconUrl = server.IconUrl;
                IconFrame.Visibility = Visibility.Collapsed;
                var url = _iconUrl;
                RemoteImage.Load(url, img =>
                {
                    // This is the same stale-result check as for the background.
                    if (url != _iconUrl) return;
                    IconImage.Source = img;
                    IconFrame.Visibility = Visibility.Visible;
                });
            }
        }

        /// <summary>Онлайн / максимум игроков или «Сервер недоступен».</summary>
        internal void SetStatus(ServerStatus status)
        {
            // A null status counts as offline.
            bool online = status != null && status.Online;
            StatusDot.Fill = (System.Windows.Media.Brush)FindResource(online ? "AccentBrush" : "DangerBrush");
            if (!online)
            {
                OnlineText.Text = "Сервер недоступен";
                return;
            }
            // A positive maximum from the status wins; otherwise the server's configured maximum
            // is used. Players 12 with status max 0 and server max 50 shows "12 / 50". With both
            // at 0 it shows only the count with the online suffix. Server is always set because
            // the constructor calls Update.
            int max = status.MaxPlayers > 0 ? status.MaxPlayers : Server.MaxPlayers;
            OnlineText.Text = max > 0 ? status.Players + " / " + max : status.Players + " онлайн";
        }

        void OnClick(object sender, RoutedEventArgs e)
        {
            // The handler is copied to a local before the null check, so it cannot become null
            // between the check and the call.
            var handler = Activated;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
