using System;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Helpers;
using ZentaNo.Models;

namespace ZentaNo.Services
{
    /// <summary>
    /// Загрузка файла по разрешённому адресу. Файл пишется рядом под именем ".part" и
    /// встаёт на место только целиком, так что оборванная загрузка не оставляет битого файла.
    /// </summary>
    public static class FileDownloadService
    {
        private const int BufferSize = 81920;

        // Windows error codes carried in the low word of IOException.HResult.
        private const int ErrorHandleDiskFull = 39;
        private const int ErrorDiskFull = 112;

        /// <summary>
        /// Returns false for a refused address, an HTTP error or a network failure, which are
        /// logged. Cancellation by the token is rethrown, and a full disk becomes
        /// <see cref="DiskFullException"/>.
        /// </summary>
        public static async Task<bool> DownloadAsync(string url, string destinationPath,
                                                     IProgress<DownloadProgress> progress,
                                                     CancellationToken cancellationToken)
        {
            if (!UrlGuard.IsAllowed(url))
            {
                Logger.Warn("Адрес загрузки не прошёл проверку: " + url);
                return false;
            }

            string partPath = destinationPath + ".part";
            try
            {
                PathHelper.EnsureDirectoryExists(Path.GetDirectoryName(destinationPath));

                // ResponseHeadersRead streams the body instead of buffering a whole Java runtime in
                // memory.
                using (HttpResponseMessage response = await Http.DownloadClient
                    .GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                    .ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn("Загрузка " + url + " вернула " + (int)response.StatusCode);
                        return false;
                    }

                    long total = response.Content.Headers.ContentLength ?? 0;
                    using (Stream source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (FileStream target = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize, true))
                    {
                        byte[] buffer = new byte[BufferSize];
                        long received = 0;
                        int read;
                        while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken).ConfigureAwait(false)) > 0)
                        {
                            await target.WriteAsync(buffer, 0, read, cancellationToken).ConfigureAwait(false);
                            received += read;
                            if (progress != null) progress.Report(new DownloadProgress(received, total));
                        }
                    }
                }

                // The pre-Core File.Move cannot overwrite, so the old file goes first.
                if (File.Exists(destinationPath)) File.Delete(destinationPath);
                File.Move(partPath, destinationPath);
                return true;
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                DeleteQuietly(partPath);
                throw;
            }
            catch (IOException ex) when (IsDiskFull(ex))
            {
                DeleteQuietly(partPath);
                Logger.Error("Нет места на диске для " + destinationPath, ex);
                throw new DiskFullException("На диске закончилось место", ex);
            }
            catch (Exception ex)
            {
                // An HttpClient timeout also lands here, as a cancellation the token did not ask
                // for.
                DeleteQuietly(partPath);
                Logger.Warn("Не удалось скачать " + url + ": " + ex.Message);
                return false;
            }
        }

        private static bool IsDiskFull(IOException ex)
        {
            int code = ex.HResult & 0xFFFF;
            return code == ErrorDiskFull || code == ErrorHandleDiskFull;
        }

        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch { }
        }
    }
}
