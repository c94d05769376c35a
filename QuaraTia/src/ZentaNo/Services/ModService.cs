/*
 * Downloads a server's mod jars into the mods folder from a list of candidate base URLs.
 * GetModsAsync asks the current backend for the names. DownloadModsAsync cleans the folder and
 * then runs one task per mod, four at a time, collecting the names that could not be fetched.
 * DownloadSingleModAsync tries each URL from GetModBaseUrls in turn. The first base URL that works
 * is kept in a static field, so later downloads in this and later calls try it first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Helpers;
using ZentaNo.Services.Backend;

namespace ZentaNo.Services
{
    public static class ModService
    {
        private const int MaxParallelDownloads = 4;
        /// <summary>
        /// Set by whichever download first succeeds and never cleared in the shown code.
        /// </summary>
        private static string _workingBaseUrl;

        public static Task<List<string>> GetModsAsync(string serverName, CancellationToken cancellationToken)
        {
            return BackendFactory.Current.GetServerModsAsync(serverName, cancellationToken);
        }

        public static async Task<List<string>> DownloadModsAsync(
            string serverName,
            IList<string> mods,
            IProgress<ModProgress> progress,
            CancellationToken cancellationToken)
        {
            List<string> failed = new List<string>();
            // An empty or null list returns right away, before the mods folder is touched.
            if (mods == null || mods.Count == 0) return failed;

            // Runs before any task starts, so cleaning never overlaps a download.
            PathHelper.CleanModsFolder();
            PathHelper.EnsureDirectoryExists(PathHelper.ModsPath);

            int total = mods.Count;
            int completed = 0;
            object failedSync = new object();

            // Моды независимы, поэтому скачиваются параллельно, но не больше четырёх одновременно.
            using (SemaphoreSlim throttle = new SemaphoreSlim(MaxParallelDownloads, MaxParallelDownloads))
            {
                List<Task> tasks = new List<Task>(total);
                foreach (string mod in mods)
                {
                    tasks.Add(Task.Run(async () =>
                    {
                        // The wait sits outside the try, so a wait cancelled by the token never
                        // releases a slot it did not take. Task.WhenAll then rethrows the
                        // cancellation.
                        await throttle.WaitAsync(cancellationToken).ConfigureAwait(false);
                        try
                        {
                            bool ok = await DownloadSingleModAsync(serverName, mod, cancellationToken).ConfigureAwait(false);
                            // List<T> is not thread-safe, so additions from parallel tasks go
                            // through the lock.
                            if (!ok)
                                lock (failedSync) { failed.Add(mod); }
                        }
                        finally
                        {
                            throttle.Release();
                            // Progress is reported even when the download threw or failed. Each
                            // report carries a distinct count from 1 to total, for example 1 to 10
                            // for ten mods, though reports can arrive out of order.
                            int done = Interlocked.Increment(ref completed);
                            if (progress != null) progress.Report(new ModProgress(done, total, mod));
                        }
                    }, cancellationToken));
                }
                // Exceptions from any task surface here. The returned list only holds mods whose
                // download returned false.
                await Task.WhenAll(tasks).ConfigureAwait(false);
            }

            if (failed.Count > 0)
                Logger.Warn("Не удалось скачать модов: " + failed.Count + " из " + total);

            return failed;
        }

        private static async Task<bool> DownloadSingleModAsync(string serverName, string modName, CancellationToken cancellationToken)
        {
            string safeServer = UrlGuard.SanitizeSegment(serverName);
            string safeMod = UrlGuard.SanitizeSegment(modName);
            // An empty sanitized name counts as a failure for this mod without any request being
            // made.
            if (string.IsNullOrEmpty(safeServer) || string.IsNullOrEmpty(safeMod))
            {
                Logger.Warn("Пропущен мод с недопустимым именем");
                return false;
            }

            string destination = Path.Combine(PathHelper.ModsPath, PathHelper.SanitizeFileName(safeMod) + ".jar");

            // Адреса перебираются по очереди; первый сработавший запоминается и пробуется первым.
            foreach (string baseUrl in GetModBaseUrls())
            {
                cancellationToken.ThrowIfCancellationRequested();
                string url = UrlGuard.BuildUrl(baseUrl, safeServer, "mods", safeMod + ".jar");
                // A base URL that UrlGuard rejects is skipped instead of ending the loop.
                if (url == null) continue;
                if (!await FileDownloadService.DownloadAsync(url, destination, null, cancellationToken).ConfigureAwait(false))
                    continue;

                if (_workingBaseUrl == null)
                {
                    _workingBaseUrl = baseUrl;
                    Logger.Info("Моды загружаются из " + baseUrl);
                }
                return true;
            }

            return false;
        }

        private static IEnumerable<string> GetModBaseUrls()
        {
            // Order is the remembered URL, then ModsBaseUrl, FilesBaseUrl and CdnBaseUrl, with
            // blanks and exact duplicates dropped. For example, if the remembered URL equals
            // FilesBaseUrl, the order is Files, Mods, Cdn.
            List<string> urls = new List<string>(3);
            if (!string.IsNullOrEmpty(_workingBaseUrl)) urls.Add(_workingBaseUrl);

            AppConfig config = AppConfig.Current;
            foreach (string custom in new[] { config.ModsBaseUrl, config.FilesBaseUrl, config.CdnBaseUrl })
            {
                if (!string.IsNullOrWhiteSpace(custom) && !urls.Contains(custom))
                    urls.Add(custom);
            }

            return urls;
        }
    }

    public class ModProgress
    {
        public int Completed { get; private set; }
        public int Total { get; private set; }
        public string CurrentMod { get; private set; }

        public ModProgress(int completed, int total, string currentMod)
        {
            Completed = completed;
            Total = total;
            CurrentMod = currentMod;
        }

        /// <summary>
        /// Returns 0 instead of dividing when Total is zero or negative.
        /// </summary>
        public double Fraction { get { return Total <= 0 ? 0 : (double)Completed / Total; } }
        public string Message { get { return "Загрузка модов: " + Completed + " из " + Total; } }
    }
}
