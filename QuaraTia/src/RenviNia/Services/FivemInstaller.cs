using System;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace RenviNia.Services
{
    // Фоновая установка клиента FiveM в папку «FiveM» рядом с лаунчером.
    // Скачивается только FiveM.exe: остальные файлы клиент доустанавливает сам при первом запуске.
    internal static class FivemInstaller
    {
        private const int TimeoutMs = 30000;

        private static readonly object Sync = new object();
        private static bool _running;

        public static InstallState State { get; private set; }
        public static int Percent { get; private set; }
        public static string Error { get; private set; }

        /// <summary>
        /// Raised on a worker thread whenever State, Percent or Error changes. Handlers move to
        /// their own dispatcher.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Returns at once. Does nothing while a download runs, and the worker does nothing when
        /// FiveM is already found.
        /// </summary>
        public static void EnsureInBackground()
        {
            lock (Sync)
            {
                if (_running)
                {
                    return;
                }
                _running = true;
            }
            Task.Run(() => Run());
        }

        private static void Run()
        {
            try
            {
                // The same search as the server screen, so a FiveM the player already has is
                // never downloaded again.
                LauncherSettings settings = SettingsStore.Load();
                if (GameLocator.FindFivem(settings.FivemPath) != null)
                {
                    return;
                }
                SetState(InstallState.Downloading, 0, null);
                Download(ServerConfig.Load().FivemUrl, GameLocator.FivemBesideLauncher);
                SetState(InstallState.Done, 100, null);
            }
            catch (WebException)
            {
                SetState(InstallState.Failed, Percent, "Проверьте интернет и попробуйте ещё раз.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                SetState(InstallState.Failed, Percent,
                    "Нет доступа к папке " + GameLocator.FivemBesideLauncher + " или на диске мало места.");
            }
            catch (Exception)
            {
                SetState(InstallState.Failed, Percent, "Попробуйте ещё раз позже.");
            }
            finally
            {
                lock (Sync)
                {
                    _running = false;
                }
            }
        }

        private static void Download(string url, string folder)
        {
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, GameLocator.FivemExe);
            // The file is written under a temporary name and renamed at the end, so a broken
            // download never looks like an installed FiveM.
            string part = target + ".part";

            var request = (HttpWebRequest)WebRequest.Create(url);
            request.UserAgent = "CALRARO-Games-GTA5-Launcher/" + AppConfig.Version;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            using (var response = (HttpWebResponse)request.GetResponse())
            using (Stream input = response.GetResponseStream())
            using (var output = new FileStream(part, FileMode.Create, FileAccess.Write))
            {
                // Without a length from the server the percent stays at 0 until the end.
                long total = response.ContentLength;
                long done = 0;
                var buffer = new byte[81920];
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    if (total > 0)
                    {
                        int percent = (int)Math.Min(99, done * 100 / total);
                        if (percent != Percent)
                        {
                            SetState(InstallState.Downloading, percent, null);
                        }
                    }
                }
                if (done == 0 || (total > 0 && done != total))
                {
                    throw new WebException("Incomplete download");
                }
            }

            // Pre-Core File.Move does not overwrite.
            if (File.Exists(target))
            {
                File.Delete(target);
            }
            File.Move(part, target);
        }

        private static void SetState(InstallState state, int percent, string error)
        {
            State = state;
            Percent = percent;
            Error = error;
            Action handler = Changed;
            if (handler != null)
            {
                handler();
            }
        }
    }
}
