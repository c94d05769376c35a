/*
 * Two sign-in pages pass a password to the hub window and react to its answer. The account page
 * takes a login and password and leaves navigation on success to the hub. The game gate takes only
 * the password, then opens the game or its settings. In both, Enter and the button lead to the
 * same StartLogin, and a busy flag keeps a second attempt from starting while one is awaited.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace QuaraTia.Hub.Pages
{
    public partial class AuthPage
    {
        private readonly MainWindow _hub;
        /// <summary>
        /// Set by SetBusy and checked first in StartLogin. It stays true after a successful login,
        /// so the page stays locked.
        /// </summary>
        private bool _busy;

        internal AuthPage(MainWindow hub, string login, string error)
        {
            InitializeComponent();
            _hub = hub;
            LoginBox.Text = login ?? "";
            // A null or blank error hides the error line, so a page opened without one shows no
            // message.
            ShowError(error);
            // Type straight away: the cursor lands in the login field, or in the password field when
            // the login is already there.
            Loaded += (s, e) => Dispatcher.BeginInvoke(new System.Action(() =>
            {
                if (LoginBox.Text.Length == 0) LoginBox.Focus(); else PassBox.Focus();
            }), DispatcherPriority.Input);
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                // Marking Return as handled in the tunnelling preview stops the focused control
                // from also acting on the key. It makes Enter submit from either box.
                e.Handled = true;
                StartLogin();
            };
        }

        private void OnLoginClick(object sender, RoutedEventArgs e) { StartLogin(); }
        private void OnRegisterClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.ProfileUrl); }

        private async void StartLogin()
        {
            if (_busy) return;
            // Only the login is trimmed. The password goes to the hub exactly as typed.
            string login = LoginBox.Text.Trim(), pass = PassBox.Password;
            if (login.Length == 0 || pass.Length == 0) { ShowError("Введите ник и пароль TALRINIA Игры"); return; }
            SetBusy(true); ShowError(null);
            // The hub reports progress on the button; on success it moves on, an error stays on this page.
            string error = await _hub.LoginAsync(login, pass, t => LoginButton.Content = t);
            // The password is cleared after every attempt, successful or not, so a retry needs it
            // typed again.
            PassBox.Clear();
            // A null error means success. The controls stay disabled and the hub changes the page,
            // so nothing here is re-enabled.
            if (error == null) return;
            SetBusy(false);
            ShowError(error);
            PassBox.Focus();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            LoginButton.IsEnabled = !busy;
            LoginButton.Content = busy ? "Проверяем…" : "Войти";
            LoginBox.IsEnabled = !busy; PassBox.IsEnabled = !busy;
        }

        private void ShowError(string error)
        {
            ErrorText.Text = error ?? "";
            ErrorText.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
        }
    }

    /// <summary>
    /// The inline sign-in for one game: asks for the account password again and, once confirmed,
    /// opens the game or its settings.
    /// </summary>
    public partial class GameGate
    {
        private readonly MainWindow _hub;
        private readonly GameDescriptor _game;
        private readonly bool _forSettings;
        private bool _busy;

        internal GameGate(MainWindow hub, GameDescriptor game, string reason, bool forSettings)
        {
            InitializeComponent();
            _hub = hub; _game = game; _forSettings = forSettings;
            TitleText.Text = "Вход в " + game.Title;
            AccountText.Text = "Аккаунт: " + hub.UserName;
            // A blank reason gets a default prompt naming the game. Any other reason is shown
            // trimmed.
            ReasonText.Text = string.IsNullOrWhiteSpace(reason) ? "Чтобы открыть " + game.Title + ", подтвердите вход: введите пароль TALRINIA Игры ещё раз." : reason.Trim();
            BackButton.Visibility = forSettings ? Visibility.Collapsed : Visibility.Visible;
            if (forSettings) Grid.SetColumnSpan(LoginButton, 2); // with the back button hidden the confirm button takes the whole row
            // Besides spanning both columns, the button moves to the first column and loses its
            // margin, so it lines up where the hidden back button was.
            if (forSettings) { Grid.SetColumn(LoginButton, 0); LoginButton.Margin = new Thickness(0); }
            Loaded += (s, e) => Dispatcher.BeginInvoke(new System.Action(() => PassBox.Focus()), DispatcherPriority.Input);
            PreviewKeyDown += (s, e) =>
            {
                if (e.Key != Key.Return) return;
                e.Handled = true;
                StartLogin();
            };
        }

        private void OnBackClick(object sender, RoutedEventArgs e) { _hub.ShowHome(); }
        private void OnSiteClick(object sender, RoutedEventArgs e) { _hub.OpenUrl(HubConfig.ProfileUrl); }
        private void OnLoginClick(object sender, RoutedEventArgs e) { StartLogin(); }

        private async void StartLogin()
        {
            if (_busy) return;
            string pass = PassBox.Password;
            if (pass.Length == 0) { ShowError("Введите пароль TALRINIA Игры"); return; }
            SetBusy(true); ShowError(null);
            Hub.GameLoginResult result = await _hub.LoginToGameAsync(_game, pass);
            PassBox.Clear();
            // Any status other than Ok counts as a failure and keeps the gate open for another
            // try.
            if (result.Status == Hub.GameLoginStatus.Ok)
            {
                // On success the gate stays busy while the hub replaces it with the settings for
                // the game's code or with the game itself.
                if (_forSettings) _hub.ShowSettings(_game.Code); else _hub.OpenGame(_game);
                return;
            }
            SetBusy(false);
            // A failure that carries no text still shows a generic message, so the error line
            // never stays hidden after a failed attempt.
            ShowError(string.IsNullOrWhiteSpace(result.Error) ? "Не удалось войти. Попробуйте позже." : result.Error);
            PassBox.Focus();
        }

        private void SetBusy(bool busy)
        {
            _busy = busy;
            LoginButton.IsEnabled = !busy;
            LoginButton.Content = busy ? "Проверяем…" : "Подтвердить вход";
            PassBox.IsEnabled = !busy;
        }

        private void ShowError(string error)
        {
            ErrorText.Text = error ?? "";
            ErrorText.Visibility = string.IsNullOrWhiteSpace(error) ? Visibility.Collapsed : Visibility.Visible;
        }
    }
}
