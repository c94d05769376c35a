using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

using RenviNia.Controls;
using RenviNia.Services;
using FolderPicker = VELTAVIO.Services.FolderPicker;

namespace RenviNia.Views
{
    public partial class SettingsView : UserControl
    {
        private readonly ShellWindow _shell;

        public SettingsView(ShellWindow shell)
        {
            InitializeComponent();
            _shell = shell;

            LauncherSettings settings = SettingsStore.Load();
            GtaPathBox.Text = settings.GtaPath;
            FivemPathBox.Text = settings.FivemPath;
            MinimizeCheckBox.IsChecked = settings.MinimizeOnLaunch;

            // Detection waits for Loaded, so the constructor shows the saved values at once and
            // the registry and disk checks happen afterwards.
            Loaded += async (s, e) => await ShowDetectedAsync();
        }

        private async Task ShowDetectedAsync()
        {
            // Fresh settings make the hint show what the launcher finds on its own, ignoring the
            // typed paths. The search runs off the UI thread because it reads the registry and
            // disk.
            GameLocation location = await Task.Run(() => GameLocator.Locate(new LauncherSettings()));

            GtaDetectedText.Text = location.GtaFound
                ? "Найдена автоматически: " + location.GtaPath
                : "Автоматически не найдена — укажите папку, в которой лежит GTA5.exe (версия Legacy)";

            FivemDetectedText.Text = location.FivemFound
                ? "Найден автоматически: " + location.FivemPath
                : "Автоматически не найден — лаунчер скачает клиент сам, или укажите папку вручную";

            // Пустое поле = «искать автоматически». Найденный путь показываем только в пустом поле,
            // введённый игроком путь не заменяем.
            if (location.GtaFound && CleanPath(GtaPathBox.Text).Length == 0)
            {
                GtaPathBox.Text = location.GtaPath;
            }
            if (location.FivemFound && CleanPath(FivemPathBox.Text).Length == 0)
            {
                FivemPathBox.Text = location.FivemPath;
            }
        }

        private void OnBackClick(object sender, RoutedEventArgs e)
        {
            _shell.ShowPrevious();
        }

        private void OnGtaBrowseClick(object sender, RoutedEventArgs e)
        {
            string folder = FolderPicker.Pick(_shell.Window, "Выберите папку, в которой лежит GTA5.exe",
                GtaPathBox.Text.Trim());
            if (folder != null)
            {
                GtaPathBox.Text = folder;
            }
        }

        private void OnFivemBrowseClick(object sender, RoutedEventArgs e)
        {
            string folder = FolderPicker.Pick(_shell.Window, "Выберите папку FiveM (в которой лежит FiveM.exe)",
                FivemPathBox.Text.Trim());
            if (folder != null)
            {
                FivemPathBox.Text = folder;
            }
        }

        /// <summary>
        /// Empty paths are saved first, meaning "detect automatically". The detected paths that
        /// then appear in the boxes are shown but not saved.
        /// </summary>
        private async void OnDefaultsClick(object sender, RoutedEventArgs e)
        {
            GtaPathBox.Text = "";
            FivemPathBox.Text = "";
            MinimizeCheckBox.IsChecked = true;
            Save("Настройки сброшены: папки определяются автоматически");
            await ShowDetectedAsync();
        }

        private async void OnSaveClick(object sender, RoutedEventArgs e)
        {
            string gtaPath = CleanPath(GtaPathBox.Text);
            string fivemPath = CleanPath(FivemPathBox.Text);

            // An empty field is allowed and means auto-detect. Only a non-empty path has to
            // contain GTA5.exe or FiveM.exe.
            if (gtaPath.Length > 0 && !GameLocator.IsGtaFolder(gtaPath))
            {
                await _shell.ShowMessageAsync("GTA V не найдена",
                    "В указанной папке нет GTA5.exe. Проверьте путь или очистите поле — тогда лаунчер поищет игру сам.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            if (fivemPath.Length > 0 && !GameLocator.IsFivemFolder(fivemPath))
            {
                await _shell.ShowMessageAsync("FiveM не найден",
                    "В указанной папке нет FiveM.exe. Проверьте путь или очистите поле — тогда лаунчер поищет FiveM сам.",
                    DialogKind.Warning, "Понятно", null);
                return;
            }

            // The cleaned paths are written back so the boxes match what gets stored.
            GtaPathBox.Text = gtaPath;
            FivemPathBox.Text = fivemPath;
            Save("Настройки сохранены");
        }

        private void Save(string message)
        {
            var settings = new LauncherSettings
            {
                GtaPath = CleanPath(GtaPathBox.Text),
                FivemPath = CleanPath(FivemPathBox.Text),
                MinimizeOnLaunch = MinimizeCheckBox.IsChecked == true
            };

            // If saving fails, the status text and its animation are skipped.
            if (!SettingsStore.Save(settings))
            {
                _shell.ShowError("Не удалось сохранить настройки",
                    "Нет доступа к папке " + AppConfig.DataDirectory
                    + ". Проверьте права и свободное место на диске.");
                return;
            }

            SavedText.Text = message;
            // The text fades in over 0.2 s, stays fully visible until 2.6 s, and is gone by 3.2 s.
            var fade = new DoubleAnimationUsingKeyFrames();
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(0.2))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(1, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(2.6))));
            fade.KeyFrames.Add(new LinearDoubleKeyFrame(0, KeyTime.FromTimeSpan(TimeSpan.FromSeconds(3.2))));
            SavedText.BeginAnimation(OpacityProperty, fade);
        }

        /// <summary>
        /// This strips spaces and surrounding quotes, then trailing slashes only beyond 3
        /// characters, so "C:\" keeps its slash. Null gives "", not null.
        /// </summary>
        private static string CleanPath(string path)
        {
            path = (path ?? "").Trim().Trim('"').Trim();
            if (path.Length > 3)
            {
                path = path.TrimEnd('\\', '/');
            }
            return path;
        }
    }
}
