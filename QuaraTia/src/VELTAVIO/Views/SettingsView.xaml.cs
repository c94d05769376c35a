using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using VELTAVIO.Controls;
using VELTAVIO.Services;

namespace VELTAVIO.Views
{
    /// <summary>
    /// Настройки SA:MP: папка игры, сворачивание при запуске и голосовой чат. Выбранный сервер
    /// и ник из настроек здесь не меняются и сохраняются как были.
    /// </summary>
    public partial class SettingsView : UserControl
    {
        private readonly ShellWindow _shell;

        public SettingsView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            LauncherSettings settings = SettingsStore.Load();
            GamePathBox.Text = settings.GamePath;
            MinimizeCheckBox.IsChecked = settings.MinimizeOnLaunch;
            VoiceCheckBox.IsChecked = settings.VoiceEnabled;

            // The saved values show at once; the search, which reads the registry and the disks,
            // waits for Loaded.
            Loaded += async (s, e) => await ShowDetectedAsync();
        }

        /// <summary>
        /// Что лаунчер находит сам, без папки из настроек: пустое поле означает «искать
        /// автоматически».
        /// </summary>
        private async Task ShowDetectedAsync()
        {
            string folder = await Task.Run(() => GameLocator.FindGame(null));
            GameDetectedText.Text = folder != null
                ? "Найдена автоматически: " + folder
                : "Автоматически не найдена — укажите папку, в которой лежит gta_sa.exe";
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            _shell.ShowServer();
        }

        private void OnGameBrowseClick(object sender, RoutedEventArgs e)
        {
            string folder = FolderPicker.Pick(_shell.Window, "Выберите папку, в которой лежит gta_sa.exe",
                GamePathBox.Text.Trim());
            if (folder != null)
            {
                GamePathBox.Text = folder;
            }
        }

        private async void OnDefaultsClick(object sender, RoutedEventArgs e)
        {
            GamePathBox.Text = "";
            MinimizeCheckBox.IsChecked = true;
            VoiceCheckBox.IsChecked = true;
            Save("Настройки сброшены: папка игры определяется автоматически");
            await ShowDetectedAsync();
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            string gamePath = GameLocator.CleanPath(GamePathBox.Text) ?? "";
            // An empty field is allowed and means auto-detect. Only a non-empty path has to hold
            // gta_sa.exe.
            if (gamePath.Length > 0 && !GameLocator.IsGameFolder(gamePath))
            {
                await _shell.ShowMessageAsync("GTA San Andreas не найдена",
                    "В указанной папке нет gta_sa.exe. Проверьте путь или очистите поле — тогда лаунчер поищет игру сам.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }
            // The cleaned path is written back so the box matches what gets stored.
            GamePathBox.Text = gamePath;
            Save("Настройки сохранены");
        }

        private void Save(string message)
        {
            LauncherSettings settings = SettingsStore.Load();
            settings.GamePath = GameLocator.CleanPath(GamePathBox.Text) ?? "";
            settings.MinimizeOnLaunch = MinimizeCheckBox.IsChecked == true;
            settings.VoiceEnabled = VoiceCheckBox.IsChecked == true;

            if (!SettingsStore.Save(settings))
            {
                _shell.ShowError("Не удалось сохранить настройки",
                    "Нет доступа к папке " + AppConfig.DataDirectory + ". Проверьте права и свободное место на диске.");
                return;
            }

            SavedText.Text = message;
            // The text fades in over 0.2 s, stays until 2.6 s and is gone by 3.2 s.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.2))));
            SavedText.BeginAnimation(OpacityProperty, fade);
        }
    }
}
