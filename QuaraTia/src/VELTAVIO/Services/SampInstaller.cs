using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Threading;

namespace VELTAVIO.Services
{
    /// <summary>Официальный установщик клиента SA-MP: откуда скачать и как проверить.</summary>
    internal sealed class SampPackage
    {
        public string Version;
        public string FileName;
        public string Url;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// Скачивание официального установщика SA-MP и установка клиента в папку игры.
    /// </summary>
    internal static class SampInstaller
    {
        public const string Version = "0.3.DL-R1";

        private const int TimeoutMs = 30000;

        /// <summary>Куда кладётся скачанный установщик: папка данных модуля.</summary>
        internal static string PathOf(SampPackage package)
        {
            return Path.Combine(AppConfig.DataDirectory, package.FileName);
        }

        /// <summary>Установщик из настроек подключения.</summary>
        public static SampPackage PackageFor(ServerConfig config)
        {
            return new SampPackage
            {
                Version = Version,
                FileName = "sa-mp-" + Version + "-install.exe",
                Url = config.SampUrl,
                Size = config.SampSize,
                Sha256 = config.SampSha256
            };
        }

        /// <summary>Установщик уже скачан и прошёл проверку.</summary>
        public static bool HasDownloaded(SampPackage package)
        {
            // Without a SHA-256 from the settings no file counts as checked, so nothing is run
            // unchecked.
            if (string.IsNullOrWhiteSpace(package.Sha256))
            {
                return false;
            }
            try
            {
                return Matches(PathOf(package), package);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Путь к скачанному и проверенному установщику; progress получает (скачано, всего).
        /// </summary>
        public static string EnsureDownloaded(SampPackage package, Action<long, long> progress, CancellationToken cancel)
        {
            // Адрес и сумма берутся из samp.json; встроенных значений нет.
            if (string.IsNullOrWhiteSpace(package.Url) || string.IsNullOrWhiteSpace(package.Sha256))
            {
                throw new InstallException("Сервер не указал, откуда скачать установщик SA-MP. Поставьте клиент SA-MP " + package.Version + " сами или обратитесь к администрации сервера.");
            }
            string target = PathOf(package);
            if (HasDownloaded(package))
            {
                return target;
            }
            // The file is written under a temporary name and renamed only after the check, so a
            // broken or foreign download never looks like a downloaded installer.
            string part = target + ".part";
            try
            {
                Directory.CreateDirectory(AppConfig.DataDirectory);
                var request = (HttpWebRequest)WebRequest.Create(package.Url.Trim());
                request.UserAgent = "CALRARO-Games-SAMP-Launcher/" + AppConfig.Version;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                using (cancel.Register(request.Abort))
                using (var response = (HttpWebResponse)request.GetResponse())
                using (Stream input = response.GetResponseStream())
                using (var output = new FileStream(part, FileMode.Create, FileAccess.Write))
                {
                    // The size from the settings wins; the server's length is the fallback.
                    long total = package.Size > 0 ? package.Size : Math.Max(0, response.ContentLength);
                    long done = 0;
                    var buffer = new byte[81920];
                    int read;
                    while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        cancel.ThrowIfCancellationRequested();
                        output.Write(buffer, 0, read);
                        done += read;
                        if (progress != null)
                        {
                            progress(done, total);
                        }
                    }
                }
                if (!Matches(part, package))
                {
                    File.Delete(part);
                    throw new InstallException("Скачанный установщик SA-MP не прошёл проверку (размер или контрольная сумма не совпадают). Попробуйте ещё раз позже.");
                }
                // Pre-Core File.Move does not overwrite.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(part, target);
                return target;
            }
            catch (WebException ex)
            {
                cancel.ThrowIfCancellationRequested();
                Log.Write("SA-MP: сбой скачивания — " + ex.Message);
                throw new InstallException("Не удалось скачать установщик SA-MP. Проверьте интернет и попробуйте ещё раз.");
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("SA-MP: сбой записи — " + ex.Message);
                throw new InstallException("Нет доступа к папке " + AppConfig.DataDirectory + " или на диске мало места.");
            }
        }

        /// <summary>Тихая установка клиента в папку игры.</summary>
        public static void Install(string installer, SampPackage package, string gameFolder, int timeoutMs)
        {
            // Установщик SA-MP собран NSIS: /S — без окон, /D — папка, последним и без кавычек.
            Log.Write("SA-MP: установка " + package.Version + " в " + gameFolder);
            using (Process process = Start(installer, "/S /D=" + gameFolder, false))
            {
                if (!process.WaitForExit(timeoutMs))
                {
                    try { process.Kill(); } catch (Exception) { }
                    throw new InstallException("Установщик SA-MP не закончил работу за " + timeoutMs / 1000 + " с.");
                }
                if (process.ExitCode != 0)
                {
                    throw new InstallException("Установщик SA-MP завершился с ошибкой (код " + process.ExitCode + ").");
                }
            }
            // A clean exit without samp.dll means the installer put the client somewhere else.
            if (!File.Exists(Path.Combine(gameFolder, GameLocator.SampDll)))
            {
                throw new InstallException("Установщик SA-MP завершился, но samp.dll в папке игры не появился.");
            }
        }

        /// <summary>Установщик обычным окном, с уже указанной папкой игры.</summary>
        public static void RunInteractive(string installer, SampPackage package, string gameFolder)
        {
            // The window is not waited for: the requirements refresh picks up samp.dll later.
            Start(installer, "/D=" + gameFolder, true).Dispose();
        }

        /// <summary>
        /// Запуск установщика; UseShellExecute lets Windows ask for elevation, which NSIS
        /// installers request. A refused prompt or a missing file becomes an InstallException.
        /// </summary>
        private static Process Start(string installer, string arguments, bool window)
        {
            try
            {
                var info = new ProcessStartInfo(installer, arguments)
                {
                    UseShellExecute = true,
                    WindowStyle = window ? ProcessWindowStyle.Normal : ProcessWindowStyle.Hidden
                };
                Process process = Process.Start(info);
                if (process == null)
                {
                    throw new InstallException("Не удалось запустить установщик SA-MP.");
                }
                return process;
            }
            catch (Win32Exception ex)
            {
                // 1223: the user declined the elevation prompt.
                throw new InstallException(ex.NativeErrorCode == 1223
                    ? "Установка отменена: установщику SA-MP нужны права администратора."
                    : "Не удалось запустить установщик SA-MP: " + ex.Message);
            }
        }

        /// <summary>Файл есть, его размер (если задан) и SHA-256 совпадают с пакетом.</summary>
        private static bool Matches(string file, SampPackage package)
        {
            var info = new FileInfo(file);
            if (!info.Exists || (package.Size > 0 && info.Length != package.Size))
            {
                return false;
            }
            using (var stream = info.OpenRead())
            using (var sha = SHA256.Create())
            {
                return string.Equals(GateClient.ToHex(sha.ComputeHash(stream)), package.Sha256.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    /// <summary>Сбой скачивания или установки SA-MP; Message показывается игроку.</summary>
    internal sealed class InstallException : Exception
    {
        public InstallException(string message) : base(message)
        {
        }
    }
}
