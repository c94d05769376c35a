/*
 * A clickable tile for one game server. Update fills the name, monogram, description, mode badge
 * and accessibility name, then starts loading the cover and icon. SetAccount and SetStatus fill
 * the character line and the online line as those answers arrive separately. The tile can be
 * updated again with new server data, so each image load is keyed by its URL and stale results are
 * dropped. A click raises Activated with the tile as the sender.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using VELTAVIO.Services;

namespace VELTAVIO.Controls
{
    public partial class ServerCard
    {
        private string _iconUrl;
        private string _imageUrl;

        /// <summary>
        /// The server most recently passed to Update; ApplyImages compares against it to notice a
        /// newer update.
        /// </summary>
        internal GameServer Server { get; private set; }

        public event EventHandler Activated;

        internal ServerCard(GameServer server)
        {
            InitializeComponent();
            AutomationProperties.SetAutomationId(CardButton, "ServerCard_" + server.Id);
            AccountText.Text = "";  // аккаунт подтянется с API — плитка строится до ответа
            Update(server);
        }

        internal void Update(GameServer server)
        {
            // Данные могут прийти второй раз (открыл список, потом принудительно
            // обновил) — текст и заливку просто переставляем, внешний вид у плитки один.
            Server = server;
            NameText.Text = server.Name;
            NameText.ToolTip = server.Name;
            // The monogram comes from the mode when one is set, otherwise from the name; e.g. mode
            // "Hard-Core PvP" splits into Hard, Core and PvP and gives "HC".
            MonogramText.Text = Monogram(server.Mode.Length > 0 ? server.Mode : server.Name);
            // Line breaks are flattened so the description stays on one line: "\r\n" becomes a
            // single space.
            DescriptionText.Text = (server.Description ?? "").Replace("\r", "").Replace("\n", " ");
            ModeText.Text = server.Mode;
            ModeBadge.Visibility = server.Mode.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
            AutomationProperties.SetName(CardButton, server.Title);
            ApplyImages(server);
        }

        internal void SetAccount(ServerAccount account)
        {
            if (account == null || account.Pending)
            {
                AccountText.Text = "";
                AccountText.ToolTip = null;
                return;
            }
            if (account.Nick == null)
            {
                AccountText.Text = account.NickRejected ? "Ник не принят" : "Персонажа нет — создайте";
            }
            else
            {
                AccountText.Text = "Ваш персонаж: " + account.Nick;
            }
            // Если играть нельзя — подсветка предупреждением, а причина уходит в подсказку.
            AccountText.Foreground = (Brush)FindResource(account.CanPlay ? "AccentBrush" : "WarningBrush");
            // A tooltip appears only when play is blocked and the problem text is not blank.
            AccountText.ToolTip = account.CanPlay || string.IsNullOrWhiteSpace(account.Problem) ? null : account.Problem;
        }

        /// <summary>
        /// Started without being awaited from Update. Each await can let another Update change
        /// _imageUrl, _iconUrl or Server before the method resumes.
        /// </summary>
        private async void ApplyImages(GameServer server)
        {
            // Ключ URL: для каждой плитки свой — список обновляется дважды подряд,
            // и ответ от старых ссылок доезжает после новых, затирая свежую картинку.
            if (_imageUrl != server.ImageUrl)
            {
                var url = _imageUrl = server.ImageUrl;
                CoverImage.Visibility = Visibility.Collapsed;
                if (url != null)
                {
                    var image = await PictureCache.GetAsync(url, 600);
                    // The image is applied only if this URL is still the current one, so a slower,
                    // earlier load cannot overwrite a newer cover; a null image leaves the cover
                    // hidden.
                    if (image != null && url == _imageUrl)
                    {
                        // Заполнение с обрезкой: так обложка и ширится, и режется по центру.
                        CoverImage.Background = new ImageBrush(image) { Stretch = Stretch.UniformToFill };
                        CoverImage.Visibility = Visibility.Visible;
                    }
                }
            }
            // A newer Update ran during the cover load; the icon is now its to set.
            if (server != Server) return;
            // The icon follows the same URL-keyed pattern as the cover.
            if (_iconUrl != server.IconUrl)
            {
                var url = _iconUrl = server.IconUrl;
                IconFrame.Visibility = Visibility.Collapsed;
                if (url != null)
                {
                    var image = await PictureCache.GetAsync(url, 128);
                    if (image != null && url == _iconUrl)
                    {
                        IconImage.Source = image;
                        IconFrame.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        internal void SetStatus(ServerStatus status)
        {
            StatusDot.Fill = (Brush)FindResource(status != null ? "AccentBrush" : "DangerBrush");
            // With a positive maximum the text reads, e.g., "12 / 50", otherwise "12 онлайн"; a
            // null status means the server could not be reached and turns the dot to the danger
            // brush.
            OnlineText.Text = status == null ? "Сервер недоступен"
                : status.MaxPlayers > 0 ? status.Players + " / " + status.MaxPlayers : status.Players + " онлайн";
        }

        private static string Monogram(String source)
        {
            var result = "";
            // Takes the first character of each word, skips words that start with punctuation, and
            // stops at two characters; a source with no such words gives an empty string.
            foreach (var word in source.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (char.IsLetterOrDigit(word[0])) result += Char.ToUpperInvariant(word[0]);
                if (result.Length == 2) break;
            }
            return result;
        }

        private void OnClick(object sender, RoutedEventArgs e)
        {
            var handler = Activated;
            if (handler != null) handler(this, EventArgs.Empty);
        }
    }
}
