/*
 * One window handles both installing or updating the launcher and uninstalling it, as chosen by
 * the constructor flag. It moves through the Step states: Options while the user picks settings,
 * Working while a background job runs, then Done or Failed. OnActionClick checks the input, asks
 * for confirmation where needed and passes an Installer call to Work. Work runs that call on the
 * thread pool and relays progress text back to the window. Finish then shows the result panel,
 * where the same action button either starts the launcher and closes or just closes. The window
 * cannot be closed while Working, and an uninstall window calls Program.DeleteSelfLater once it
 * closes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Forms;
using System.Windows.Input;

namespace LanleLia
{
    public partial class SetupWindow : Window
    {
        /// <summary>
        /// The action button and the Closing handler both decide what to do from this state, so
        /// each panel switch must set it.
        /// </summary>
        private enum Step { Options, Working, Done, Failed }

        private readonly bool _uninstall;
        /// <summary>
        /// Null means no install record was found; it selects update or fresh-install wording and
        /// whether an uninstall has anything to remove.
        /// </summary>
        private readonly string _installed;
        private Step _step = Step.Options;
        /// <summary>
        /// For uninstall this comes from the install record in the constructor; for install it is
        /// set only after CheckFolder accepts the path, and StartLauncher uses it after Done.
        /// </summary>
        private string _folder;

        public SetupWindow(bool uninstall)
        {
            InitializeComponent();
            _uninstall = uninstall;
            _installed = Installer.InstalledFolder();
            VersionText.Text = "версия " + Installer.Version;

            if (uninstall)
            {
                Title = "TALRINIA Игры — удаление";
                OptionsPanel.Visibility = Visibility.Collapsed;
                if (_installed == null)
                {
                    // With nothing to remove, the window goes straight to Done, so the action
                    // button only closes it.
                    Finish("Лаунчер не установлен", "Запись об установке не найдена — удалять нечего.", offerRun: false);
                    return;
                }
                _folder = _installed;
                UninstallPanel.Visibility = Visibility.Visible;
                UninstallText.Text = "Лаунчер будет удалён из папки\n" + _installed
                    + "\nСами игры (GTA V, Rust, GTA San Andreas в других папках) это не затронет.";
                ActionButton.Content = "Удалить";
            }
            else
            {
                // An existing install only changes the wording; the folder box still starts at
                // DefaultFolder, not at _installed.
                if (_installed != null)
                {
                    OptionsTitle.Text = "Обновление лаунчера";
                    ActionButton.Content = "Обновить";
                }
                FolderBox.Text = Installer.DefaultFolder;
                // Putting the caret at the end keeps the tail of a long path visible.
                FolderBox.CaretIndex = FolderBox.Text.Length;
            }

            Closing += OnClosing;
        }
        private void OnHeaderMouseDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove needs a pressed mouse button, so it is called only while the button is
            // down.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void OnCloseClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Work also disables the close buttons, but this also stops other ways of closing the
            // window mid-job.
            if (_step == Step.Working)
            {
                e.Cancel = true;
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // This runs on any close of an uninstall window, including one closed without running
            // Uninstall.
            if (_uninstall)
            {
                Program.DeleteSelfLater();
            }
        }

        // --- Параметры установки ---

        private void OnFolderChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            string problem;
            // CheckFolder returns null and sets problem when it rejects the text; otherwise it
            // returns the resolved path used below.
            string resolved = Installer.CheckFolder(FolderBox.Text, out problem);
            if (resolved == null)
            {
                FolderHint.Text = problem;
                FolderHint.Foreground = (System.Windows.Media.Brush)FindResource("Danger");
                ActionButton.IsEnabled = false;
                return;
            }

            // A negative value means the free space is unknown, so the hint leaves it out.
            // 53687091200 bytes / 1024³ = 50 shows "50", and 12.34 shows "12.3".
            long free = Installer.FreeBytes(resolved);
            string freeText = free >= 0 ? "Свободно на диске: " + (free / 1024d / 1024d / 1024d).ToString("0.#") + " ГБ. " : "";
            FolderHint.Text = freeText + "Игры могут занять десятки гигабайт — выбирайте диск с запасом.";
            FolderHint.Foreground = (System.Windows.Media.Brush)FindResource("Muted");
            ActionButton.IsEnabled = true;
        }

        private void OnBrowseClick(object sender, RoutedEventArgs e)
        {
            using (var dialog = new FolderBrowserDialog())
            {
                dialog.Description = "Куда установить лаунчер TALRINIA Игры";
                // Диалог сам не создаёт папку — без этого флажка создание
                // новой отмечено недоступным, и единственный выход был
                // вписать путь вручную, зная, что его нет.
                dialog.ShowNewFolderButton = true;
                // A cancelled dialog leaves the folder box as it was.
                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                string path = dialog.SelectedPath;
                try
                {
                    // The chosen folder is kept only if it already holds an install or is empty.
                    // Otherwise a fixed subfolder is added, so picking a drive root with files
                    // yields root\subfolder.
                    bool ourFolder = Installer.IsOurFolder(path);
                    bool emptyFolder = Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length == 0;
                    if (!ourFolder && !emptyFolder)
                    {
                        path = Path.Combine(path, "CALRARO Games");
                    }
                }
                catch (Exception)
                {
                    // If the check itself throws, for example when the folder cannot be listed,
                    // the subfolder is added the same way.
                    path = Path.Combine(path, "CALRARO Games");
                }
                FolderBox.Text = path;
            }
        }

        private async void OnActionClick(object sender, RoutedEventArgs e)
        {
            // After a result is shown this button only closes the window; it starts the launcher
            // only after a successful install with RunCheck ticked.
            if (_step == Step.Done || _step == Step.Failed)
            {
                if (_step == Step.Done && !_uninstall && RunCheck.IsChecked == true)
                {
                    Installer.StartLauncher(_folder);
                }
                Close();
                return;
            }
            // Clicks during Working are ignored.
            if (_step != Step.Options)
            {
                return;
            }

            if (_uninstall)
            {
                // Checkbox values are read here on the UI thread because the job lambda runs on
                // the thread pool.
                bool removeGames = RemoveGamesCheck.IsChecked == true;
                bool removeData = RemoveDataCheck.IsChecked == true;
                // Confirmation is asked only when the Games folder is to be removed; answering No
                // keeps the window in Options.
                if (removeGames && System.Windows.MessageBox.Show(this,
                        "Папка Games будет удалена целиком:\n" + Path.Combine(_folder, "Games")
                        + "\n\nВ ней клиент Майнкрафта, FiveM, SA-MP и всё, что вы положили туда сами. Продолжить?",
                        "TALRINIA Игры", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
                await Work("Удаляем…", stage => Installer.Uninstall(_folder, removeGames, removeData, stage),
                    "Лаунчер удалён",
                    removeGames ? "Лаунчер и файлы игр удалены." : "Лаунчер удалён. Папка Games оставлена на месте: " + Path.Combine(_folder, "Games"));
                return;
            }

            string problem;
            // The folder is checked again here; invalid text does nothing, since the hint already
            // explains the problem.
            string folder = Installer.CheckFolder(FolderBox.Text, out problem);
            if (folder == null)
            {
                return;
            }
            _folder = folder;

            // Declining leaves the window in Options with nothing changed.
            if (Installer.LauncherRunning(folder))
            {
                if (System.Windows.MessageBox.Show(this, "Лаунчер сейчас открыт. Для установки он будет закрыт. Продолжить?",
                        "TALRINIA Игры", System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) != System.Windows.MessageBoxResult.Yes)
                {
                    return;
                }
            }

            // The options are built here on the UI thread for the same reason as the uninstall
            // checkboxes.
            var options = new InstallOptions
            {
                Folder = folder,
                DesktopShortcut = DesktopCheck.IsChecked == true,
                StartMenuShortcut = StartMenuCheck.IsChecked == true
            };
            await Work("Устанавливаем…", stage => Installer.Install(options, stage),
                "Готово",
                "Лаунчер установлен в\n" + folder + "\n"
                + "Игры он поставит сам в подпапку Games, когда вы их выберете.");
        }

        /// <summary>
        /// The job gets a stage callback for progress text; the two done strings are used only if
        /// it finishes without throwing.
        /// </summary>
        private async Task Work(string title, Action<Action<string>> job, string doneTitle, string doneText)
        {
            _step = Step.Working;
            OptionsPanel.Visibility = Visibility.Collapsed;
            UninstallPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Visible;
            ProgressTitle.Text = title;
            ActionButton.IsEnabled = false;
            CancelButton.IsEnabled = false;
            CloseButton.IsEnabled = false;

            string failure = null;
            Action<string> stage = text =>
            {
                // The job runs off the UI thread, so each stage text is posted to the Dispatcher
                // rather than set directly.
                Dispatcher.BeginInvoke(new Action(() => StageText.Text = text));
            };
            try
            {
                // The await resumes on the UI thread, so Finish can update the controls.
                await Task.Run(() => job(stage));
            }
            catch (SetupException ex)
            {
                // SetupException messages are shown as they are; any other exception gets a
                // generic prefix.
                failure = ex.Message;
            }
            catch (Exception ex)
            {
                failure = "Непредвиденная ошибка: " + ex.Message;
            }

            if (failure == null)
            {
                // The run option is offered only after an install, never after an uninstall.
                Finish(doneTitle, doneText, offerRun: !_uninstall);
            }
            else
            {
                Finish(_uninstall ? "Удалить не получилось" : "Установить не получилось", failure, offerRun: false, failed: true);
            }
        }

        private void Finish(string title, string text, bool offerRun, bool failed = false)
        {
            _step = failed ? Step.Failed : Step.Done;
            OptionsPanel.Visibility = Visibility.Collapsed;
            UninstallPanel.Visibility = Visibility.Collapsed;
            ProgressPanel.Visibility = Visibility.Collapsed;
            DonePanel.Visibility = Visibility.Visible;
            DoneTitle.Text = title;
            DoneText.Text = text;
            RunCheck.Visibility = offerRun ? Visibility.Visible : Visibility.Collapsed;
            // When offered, starting the launcher is ticked by default.
            RunCheck.IsChecked = offerRun;
            CancelButton.Visibility = Visibility.Collapsed;
            CloseButton.IsEnabled = true;
            ActionButton.IsEnabled = true;
            // The label matches what the click will do: "Готово" can also start the launcher,
            // "Закрыть" only closes.
            ActionButton.Content = offerRun ? "Готово" : "Закрыть";
        }
    }
}
