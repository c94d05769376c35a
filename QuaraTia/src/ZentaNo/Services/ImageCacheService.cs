using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZentaNo.Helpers;

namespace ZentaNo.Services
{
    /// <summary>
    /// Картинки серверов: память процесса, затем файл на диске, затем сеть.
    /// Без сети остаются картинки, уже лежащие в кеше.
    /// </summary>
    public static class ImageCacheService
    {
        /// <summary>A file younger than this is used without asking the network.</summary>
        private static readonly TimeSpan DiskLifetime = TimeSpan.FromDays(1);

        /// <summary>
        /// Keyed by width and address, so the same picture decoded at two sizes is kept twice.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Memory = new Dictionary<string, ImageSource>();
        private static readonly object Sync = new object();

        private static string CacheDirectory
        {
            get { return Path.Combine(PathHelper.UserDataPath, "cache", "images"); }
        }

        /// <summary>
        /// Returns a frozen image decoded to decodeWidth pixels wide, or null for an empty or
        /// refused address, or when the picture can be neither downloaded nor read from the cache.
        /// Cancellation is rethrown.
        /// </summary>
        public static async Task<ImageSource> GetImageAsync(string url, int decodeWidth, CancellationToken cancellationToken)
        {
            if (string.IsNullOrWhiteSpace(url) || !UrlGuard.IsAllowed(url)) return null;

            string key = decodeWidth + "|" + url;
            lock (Sync)
            {
                ImageSource cached;
                if (Memory.TryGetValue(key, out cached)) return cached;
            }

            string file = Path.Combine(CacheDirectory, Hash(url) + ".img");
            byte[] bytes = null;
            bool fresh = false;
            try
            {
                FileInfo info = new FileInfo(file);
                if (info.Exists)
                {
                    bytes = File.ReadAllBytes(file);
                    fresh = DateTime.UtcNow - info.LastWriteTimeUtc < DiskLifetime;
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось прочитать кеш картинки: " + ex.Message);
            }

            if (!fresh)
            {
                byte[] downloaded = await DownloadAsync(url, cancellationToken).ConfigureAwait(false);
                if (downloaded != null)
                {
                    bytes = downloaded;
                    try
                    {
                        Directory.CreateDirectory(CacheDirectory);
                        File.WriteAllBytes(file, bytes);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warn("Не удалось сохранить картинку в кеш: " + ex.Message);
                    }
                }
            }

            if (bytes == null) return null;

            ImageSource image = Decode(bytes, decodeWidth);
            if (image == null) return null;
            lock (Sync) { Memory[key] = image; }
            return image;
        }

        /// <summary>Null on any failure except cancellation by the token.</summary>
        private static async Task<byte[]> DownloadAsync(string url, CancellationToken cancellationToken)
        {
            try
            {
                using (HttpResponseMessage response = await Http.Client.GetAsync(url, cancellationToken).ConfigureAwait(false))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        Logger.Warn("Картинка " + url + " вернула " + (int)response.StatusCode);
                        return null;
                    }
                    return await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                throw;
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось загрузить картинку " + url + ": " + ex.Message);
                return null;
            }
        }

        private static ImageSource Decode(byte[] bytes, int decodeWidth)
        {
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                if (decodeWidth > 0) image.DecodePixelWidth = decodeWidth;
                // OnLoad reads the stream during EndInit; Freeze lets the UI thread use an image
                // decoded on a pool thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось разобрать картинку: " + ex.Message);
                return null;
            }
        }

        private static string Hash(string url)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(url))).Replace("-", "").ToLowerInvariant();
            }
        }
    }
}
