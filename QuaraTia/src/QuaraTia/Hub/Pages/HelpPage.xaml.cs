/*
 * Builds the help screen. At construction, each question and answer pair in a fixed table becomes
 * a styled card appended to the Questions panel, in table order. Five click handlers each pass a
 * link from HubConfig to the hosting window's OpenUrl. The window reference is kept only for those
 * handlers; the question text never changes after the page is built.
 */
using System.Windows;
using System.Windows.Controls;

namespace QuaraTia.Hub.Pages
{
    /// <summary>Экран помощи: частые вопросы и ссылки проекта.</summary>
    public partial class HelpPage : UserControl
    {
        /// <summary>
        /// Used only by the link handlers, which leave opening the address to the hub window.
        /// </summary>
        private readonly MainWindow _hub;

        /// <summary>
        /// Each inner array is read as a pair: index 0 is the question and index 1 the answer. An
        /// entry with fewer than two elements would throw IndexOutOfRangeException in the
        /// constructor.
        /// </summary>
        private static readonly string[][] Faq =
        {
            new[] { "Как начать играть?", "Войдите аккаунтом TALRINIA Игры, на главной выберите игру и сервер и нажмите «Играть». Клиент, моды и обновления лаунчер скачает сам — саму игру (GTA V, GTA San Andreas, Rust) нужно иметь на компьютере, а Minecraft ставится полностью." },
            new[] { "Где взять ник и пароль?", "Это ник и пароль модуля «TALRINIA Игры» — они задаются в профиле на calraro.example при подключении модуля. Пароль от самого аккаунта CALRARO может отличаться." },
            new[] { "На карточке игры замок — что это?", "В игры лаунчер входит сам, пароль для каждой вводить не нужно. Замок означает, что войти в игру пока не получилось: её сервер недоступен или у вас ещё нет аккаунта в этой игре. Откройте карточку — лаунчер попробует ещё раз и покажет причину." },
            new[] { "На сервере пишут, что у меня нет аккаунта", "Общий аккаунт один, а персонаж на каждом сервере свой. Создайте его в профиле на сайте (TALRINIA Игры → нужная игра) или прямо на экране сервера, если там есть кнопка создания." },
            new[] { "Лаунчер не находит игру", "Откройте «Настройки», выберите игру и укажите папку вручную. Для GTA V — папку с GTA5.exe, для SA:MP — с gta_sa.exe (версия 1.0 US), для Rust — папку Steam." },
            new[] { "Игра не запускается или вылетает", "Проверьте, что антивирус не блокирует лаунчер и папку игры, а на диске есть свободное место. Если не помогло — напишите в поддержку и приложите снимок ошибки." },
            new[] { "Пропала одна из игр", "Список игр приходит с сайта. Если игру временно закрыли на обслуживание, её карточка скрывается и в лаунчере — она вернётся сама, когда работы закончатся." }
        };

        internal HelpPage(MainWindow hub)
        {
            // Must run before the loop, because Questions is created by the XAML markup and the
            // loop adds children to it.
            InitializeComponent();
            _hub = hub;
            foreach (var q in Faq)
            {
                // One card body holds two stacked text blocks, the bold question and then the
                // wrapped answer.
                var body = new StackPanel();
                body.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("SubtitleText"),
                    FontWeight = FontWeights.SemiBold,
                    Text = q[0],
                    TextWrapping = TextWrapping.Wrap
                });
                // The 7-pixel top margin separates the answer from its question inside the same
                // card.
                body.Children.Add(new TextBlock
                {
                    Style = (Style)FindResource("SecondaryText"),
                    Text = q[1],
                    TextWrapping = TextWrapping.Wrap,
                    LineHeight = 20,
                    Margin = new Thickness(0, 7, 0, 0)
                });
                // FindResource throws if any of the three style keys is missing, so a renamed
                // style stops the page from being built at all. The 10-pixel bottom margin spaces
                // the cards.
                Questions.Children.Add(new Border
                {
                    Style = (Style)FindResource("HubGlass"),
                    Padding = new Thickness(22, 16, 22, 18),
                    Margin = new Thickness(0, 0, 0, 10),
                    Child = body
                });
            }
        }

        /// <summary>
        /// Each handler opens one configured address through the hub and keeps no state of its own.
        /// </summary>
        private void OnSupportClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.HelpUrl); }

        private void OnRulesClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.RulesUrl); }

        private void OnVkClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.VkUrl); }

        private void OnDiscordClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.DiscordUrl); }

        private void OnSiteClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.SiteUrl); }
    }
}
