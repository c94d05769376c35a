using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services.Backend;

namespace ZentaNo.Services
{
    /// <summary>
    /// Запуск Minecraft и слежение за его процессом: одновременно работает не больше одной игры.
    /// </summary>
    public class GameLaunchService
    {
        private readonly object _sync = new object();
        /// <summary>The running game, or null. Cleared when the process exits.</summary>
        private Process _process;

        /// <summary>
        /// Raised on a pool thread when the game process exits.
        /// </summary>
        public event EventHandler GameExited;

        public bool IsGameRunning
        {
            get { lock (_sync) { return _process != null; } }
        }

        /// <summary>
        /// Запускает игру на сервер от имени пользователя: Java нужной версии с аргументами
        /// <see cref="LaunchArguments.Build"/> в папке клиента. Возвращает null при успехе,
        /// иначе текст для игрока.
        /// </summary>
        public string Launch(Server server, User user)
        {
            if (IsGameRunning) return "Minecraft уже запущен. Закройте игру, чтобы запустить её заново.";

            string java = PathHelper.GetJavaPathForVersion(server.Version);
            if (!File.Exists(java))
            {
                Logger.Warn("Java не найдена: " + java);
                return "Не найдена Java для этой версии игры. Перезапустите лаунчер — он докачает недостающие файлы.";
            }

            string arguments;
            try
            {
                arguments = LaunchArguments.Build(server.Arg1, server.Arg2, server.Arg3, server.Arg4, server.Arg5,
                                                  user.Username, user.Uuid, user.AccessToken,
                                                  user.Memory, user.Width, user.Height);
            }
            catch (InvalidOperationException ex)
            {
                // Build's messages are written for the player.
                Logger.Warn("Аргументы запуска отклонены: " + ex.Message);
                return ex.Message;
            }

            string client = PathHelper.ClientPath;
            GameLanguage.Apply(client);

            Process process = new Process
            {
                StartInfo = new ProcessStartInfo(java, arguments)
                {
                    WorkingDirectory = client,
                    UseShellExecute = false,
                    CreateNoWindow = true
                },
                EnableRaisingEvents = true
            };
            process.Exited += OnProcessExited;

            // Stored before Start, so an exit that fires at once still finds and clears it.
            lock (_sync) { _process = process; }
            try
            {
                process.Start();
            }
            catch (Exception ex)
            {
                lock (_sync) { if (_process == process) _process = null; }
                process.Exited -= OnProcessExited;
                process.Dispose();
                Logger.Error("Не удалось запустить Java", ex);
                return "Не удалось запустить Minecraft. Подробности записаны в журнал.";
            }

            // The arguments carry the access token, so they are not written to the log.
            Logger.Info("Minecraft запущен на сервер " + server.Name);
            return null;
        }

        private void OnProcessExited(object sender, EventArgs e)
        {
            Process process = sender as Process;
            lock (_sync)
            {
                if (_process == process) _process = null;
            }

            if (process != null)
            {
                try { Logger.Info("Minecraft закрыт, код " + process.ExitCode); }
                catch { }
                process.Dispose();
            }

            var handler = GameExited;
            if (handler != null) handler(this, EventArgs.Empty);
        }

        /// <summary>Активирован ли аккаунт на сервере авторизации.</summary>
        public static Task<bool> IsUserActivatedAsync(string username, CancellationToken cancellationToken)
        {
            return BackendFactory.Current.IsActivatedAsync(username, cancellationToken);
        }

        /// <summary>
        /// Кладёт в клиент servers.dat сервера — список серверов в меню игры. Сбой только
        /// записывается в журнал: прежний список остаётся, и игре он не мешает.
        /// </summary>
        public static async Task DownloadServersDatAsync(string serverName, CancellationToken cancellationToken)
        {
            string server = UrlGuard.SanitizeSegment(serverName);
            string url = string.IsNullOrEmpty(server) ? null : UrlGuard.BuildUrl(AppConfig.Current.FilesBaseUrl, server, "servers.dat");
            if (url == null)
            {
                Logger.Warn("Адрес servers.dat для сервера не собран");
                return;
            }

            string target = Path.Combine(PathHelper.ClientPath, "servers.dat");
            if (!await FileDownloadService.DownloadAsync(url, target, null, cancellationToken).ConfigureAwait(false))
                Logger.Warn("servers.dat не обновлён для " + server);
        }
    }
}
