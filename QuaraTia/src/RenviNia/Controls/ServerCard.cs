/*
 * Renders one ServerInfo as a clickable card that can be refreshed in place through Update. Text,
 * badge and account colouring are set directly. Cover and icon images load asynchronously and are
 * matched against the last requested URL, so a slow load cannot overwrite a newer one. SetStatus
 * fills the online line separately, and a click raises Activated with the card as sender.
 */
using System;
using System.Windows.Media;
using RenviNia.Services;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows;

namespace RenviNia.Controls
{
    /// <summary>Панель сервера: обложка с именем, бейдж режима, ник аккаунта, онлайн.</summary>
    public partial class ServerCard : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Holds the last requested image URLs. An unchanged URL is not reloaded, and a callback
        /// for an older URL is dropped.
        /// </summary>
        string _iconUrl;
        string _backgroundUrl;

        internal ServerInfo Server { get; private set; }

        internal ServerCard(ServerInfo server)
        {
            InitializeComponent();
            // Automation ids come from the id given here; Update only refreshes the automation
            // name.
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
            // Узкая карточка: длинное описание в одну строку обрубается, а на два
            // вылезает из-под кнопок. Переносы схлопываются — текст течёт сплошняком.
            DescriptionText.Text = (server.Description ?? "").Replace("\r", "").Replace("\n", " ");

            bool hasMode = !string.IsNullOrWhiteSpace(server.ModeTitle);
            ModeText.Text = server.ModeTitle;
            ModeBadge.Visibility = hasMode ? Visibility.Visible : Visibility.Collapsed;

            // HasAccount picks the text but CanPlay picks the colour, so an existing character
            // that cannot play shows its nick in the warning brush.
            AccountText.Text = server.HasAccount ? "Ваш персонаж: " + server.AccountNick : "Персонажа нет — создайте";
            AccountText.Foreground = (Brush)FindResource(server.CanPlay ? "AccentBrush" : "WarningBrush");
            // The problem tooltip appears only when play is blocked and a non-blank reason is
            // given.
            AccountText.ToolTip = server.CanPlay || string.IsNullOrWhiteSpace(server.AccountProblem) ? null : server.AccountProblem;

            AutomationProperties.SetName(CardButton, server.Name);

            ApplyImages(server);
        }

        void ApplyImages(ServerInfo server)
        {
            // Картинки грузятся асинхронно: показываем, только если адрес не сменился,
            // пока шла загрузка.
            if (_backgroundUrl != server.BackgroundUrl)
            {
                _backgroundUrl = server.BackgroundUrl;
                // The old cover stays hidden until the new image arrives.
                CoverImage.Visibility = Visibility.Collapsed;
                string url = _backgroundUrl;
                RemoteImage.Load(url, delegate(ImageSource image)
                {
                    if (url != _backgroundUrl) return;
                    CoverImage.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                    CoverImage.Visibility = Visibility.Visible;
                });
            }

            if (_iconUrl != server.IconUrl)
            {
                _iconUrl = server.IconUrl;
                IconFrame.Visibility = Visibility.Collapsed;
                string url = _iconUrl;
                RemoteImage.Load(url, delegate(ImageSource image)
                {
                    if (url != _iconUrl) return;
                    IconImage.Source = image;
                    IconFrame.Visibility = Visibility.Visible;
                });
            }
        }

        internal void SetStatus(ServerStatus status)
        {
            // A null status counts as offline.
            bool online = status != null && status.Online;
            StatusDot.Fill = (Brush)FindResource(online ? "AccentBrush" : "DangerBrush");

            if (!online)
            {
                OnlineText.Text = "Сервер недоступен";
                return;
            }

            // Если в статусе лимита нет — берём его из карточки сервера.
            int max = status.MaxPlayers > 0 ? status.MaxPlayers : Server.MaxPlayers;
            OnlineText.Text = max > 0 ? status.Players + " / " + max : status.Players + " онлайн";
        }

        public event EventHandler Activated;

        void OnClick(object sender, RoutedEventArgs e)
        {
            if (Activated != null) Activated(this, EventArgs.Empty);
        }
    }
}
