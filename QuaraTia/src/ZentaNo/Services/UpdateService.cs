/*
 * Updates the launcher from a version.txt published at the configured update URL.
 * CheckForUpdatesAsync downloads and parses that line and returns an UpdateInfo only when the
 * version is newer, a checksum is present and the download link passes UrlGuard. DownloadAsync
 * fetches the archive and verifies its SHA-256, deleting it on mismatch. Install then extracts it
 * and launches a hidden batch script. Callers are expected to run the three steps in order and
 * pass Install the path returned by DownloadAsync.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Helpers;
using ZentaNo.Models;

namespace ZentaNo.Services
{
    /// <summary>
    /// Обновление из version.txt. Скрипт ждёт завершения текущего процесса,
    /// копирует файлы и только после этого запускает новую версию.
    /// </summary>
    public static class UpdateService
    {
        private const string UpdateFileName = "CALRARO_Update.zip";
        private const string ExtractFolderName = "CALRARO_Update";

        public static async Task<UpdateInfo> CheckForUpdatesAsync(CancellationToken cancellationToken)
        {
            try
            {
                // A null URL means UpdateBaseUrl was rejected, so no update is reported.
                string url = UrlGuard.BuildUrl(AppConfig.Current.UpdateBaseUrl, "version.txt");
                if (url == null) return null;
                UpdateInfo info;
                using (var response = await Http.Client.GetAsync(url, cancellationToken).ConfigureAwait(false))
                    info = Parse(await response.EnsureSuccessStatusCode().Content.ReadAsStringAsync().ConfigureAwait(false));
                if (info == null) return null;
                // Version compares numerically, so 1.2.10 is newer than 1.2.9.
                if (info.Version <= AppInfo.Version)
                {
                    Logger.Info("Обновлений нет (текущая версия " + AppInfo.VersionString + ")");
                    return null;
                }
                if (string.IsNullOrWhiteSpace(info.Sha256))
                {
                    Logger.Warn("В version.txt нет контрольной суммы — обновление отклонено");
                    return null;
                }
                if (!UrlGuard.IsAllowed(info.DownloadUrl))
                {
                    Logger.Warn("Ссылка на обновление не прошла проверку");
                    return null;
                }
                return info;
            }
            catch (OperationCanceledException) { return null; }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось проверить обновления: " + ex.Message);
                return null;
            }
        }

        internal static UpdateInfo Parse(string content)
        {
            if (string.IsNullOrWhiteSpace(content)) return null;
            // For example, "2.1.0|<url>|fixes|1|<hash>" gives version 2.1.0 and a mandatory
            // update. Because fields are split on '|', the changelog cannot contain that
            // character, and fields after the fifth are ignored.
            string[] parts = content.Trim().Split('|');
            // Версия | ссылка | список изменений | обязательность | SHA256
            if (parts.Length < 2) return null;
            Version version;
            if (!Version.TryParse(parts[0].Trim(), out version)) return null;
            return new UpdateInfo
            {
                Version = version,
                DownloadUrl = parts[1].Trim(),
                Changelog = parts.Length > 2 ? parts[2].Trim() : string.Empty,
                IsMandatory = parts.Length > 3 && parts[3].Trim() == "1",
                Sha256 = parts.Length > 4 ? parts[4].Trim() : null
            };
        }

        public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<DownloadProgress> progress, CancellationToken cancellationToken)
        {
            if (info == null) return null;
            PathHelper.EnsureDirectoryExists(PathHelper.TempPath);
            string zipPath = Path.Combine(PathHelper.TempPath, UpdateFileName);
            if (!await FileDownloadService.DownloadAsync(info.DownloadUrl, zipPath, progress, cancellationToken).ConfigureAwait(false))
                return null;
            // The path is returned only after the checksum matches, so Install never sees an
            // unverified archive from this method.
            if (!SafeArchive.VerifySha256(zipPath, info.Sha256))
            {
                Logger.Error("Контрольная сумма обновления не совпала — файл удалён");
                try { File.Delete(zipPath); } catch { }
                return null;
            }
            Logger.Info("Обновление " + info.VersionString + " скачано и проверено");
            return zipPath;
        }

        public static bool Install(string verifiedZipPath)
        {
            try
            {
                if (string.IsNullOrEmpty(verifiedZipPath) || !File.Exists(verifiedZipPath)) return false;
                string extractPath = Path.Combine(PathHelper.TempPath, ExtractFolderName);
                // Leftovers from an earlier attempt are removed so they do not get copied along
                // with the new files.
                if (Directory.Exists(extractPath)) Directory.Delete(extractPath, true);
                SafeArchive.Extract(verifiedZipPath, extractPath);
                string script = Path.Combine(PathHelper.TempPath, "update.cmd");
                // Written without a BOM, because cmd would read BOM bytes as part of the first
                // command. The script switches to code page 65001, so the Cyrillic message
                // displays correctly.
                File.WriteAllText(script, BuildScript(extractPath, verifiedZipPath), new UTF8Encoding(false));
                // UseShellExecute is needed to run a .cmd file directly. A true return only means
                // the script started, and it keeps waiting until this process exits.
                Process.Start(new ProcessStartInfo
                {
                    FileName = script,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                    WorkingDirectory = PathHelper.TempPath
                });
                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Не удалось установить обновление", ex);
                return false;
            }
        }

        private static string BuildScript(string extractPath, string zipPath)
        {
            // The current process id is baked into the script so it can tell when the launcher has
            // exited.
            int currentPid = Process.GetCurrentProcess().Id;
            string destination = PathHelper.BaseDirectory.TrimEnd('\\');
            string appExe = AppInfo.ExecutablePath;
            StringBuilder script = new StringBuilder();
            script.AppendLine("@echo off");
            script.AppendLine("chcp 65001 >nul");
            script.AppendLine("setlocal");
            script.AppendLine();
            script.AppendLine(":waitloop");
            // find succeeds, giving errorlevel 0, while tasklist still lists the id. The loop
            // therefore polls once a second until the process is gone.
            script.AppendLine("tasklist /FI \"PID eq " + currentPid + "\" 2>nul | find \"" + currentPid + "\" >nul");
            script.AppendLine("if not errorlevel 1 (");
            script.AppendLine("  timeout /t 1 /nobreak >nul");
            script.AppendLine("  goto waitloop");
            script.AppendLine(")");
            script.AppendLine();
            // /E copies subfolders, including empty ones. /I treats the destination as a folder,
            // and /Y overwrites without prompting.
            script.AppendLine("xcopy /E /I /Y \"" + extractPath + "\\*\" \"" + destination + "\" >nul");
            // After a failed copy the script waits a few seconds, then still cleans up and starts
            // the app. It runs hidden, so nobody could answer a pause.
            script.AppendLine("if errorlevel 1 (");
            script.AppendLine("  echo Не удалось скопировать файлы обновления.");
            script.AppendLine("  timeout /t 5 /nobreak >nul");
            script.AppendLine(")");
            script.AppendLine();
            script.AppendLine("del /Q \"" + zipPath + "\" >nul 2>&1");
            script.AppendLine("rmdir /S /Q \"" + extractPath + "\" >nul 2>&1");
            script.AppendLine();
            // The empty quoted first argument is the window title, so start does not take the
            // executable path as the title.
            script.AppendLine("start \"\" \"" + appExe + "\"");
            // %~f0 expands to the script's own full path, so the script deletes itself last.
            script.AppendLine("del \"%~f0\"");
            return script.ToString();
        }
    }
}
