/*
 * Keeps per-game card and blurred background images taken from URLs that the caller supplies.
 * Apply is the single entry point: it compares the new URL set with what is already applied, drops
 * images whose URL changed, shows any locally cached copies at once, then downloads all new URLs
 * in parallel. When a download finishes it is written to a disk cache keyed by a hash of its URL
 * and shown. Card and Blur read the shared static dictionaries, and Changed tells listeners to
 * fetch the images again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace QuaraTia.Hub
{
    // Картинки с сайта: фон и карточка под каждую сборку. Загружаются асинхронно, с локальным
    // кешем: без сети в лончере остаётся то, что лежит в кеше.
    internal static class RemoteArt
    {
        /// <summary>
        /// 10 seconds, applied to both the response timeout and the read timeout of each image
        /// request.
        /// </summary>
        private const int TimeoutMs = 10 * 1000;
        /// <summary>
        /// 8 * 1024 * 1024 = 8,388,608 bytes; a body larger than this is abandoned.
        /// </summary>
        private const int MaxBytes = 8 * 1024 * 1024;
        private const int CardWidth = 440;
        /// <summary>
        /// Decoded card images keyed by game code, without a prefix.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cards = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// Pre-blurred backgrounds keyed by game code, without a prefix.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Blurs = new Dictionary<string, BitmapSource>();
        /// <summary>
        /// URL last requested for each prefixed key ("card:" or "blur:" plus game code); it marks a
        /// key as in progress or shown, and it is checked after a download to tell whether the
        /// result is still wanted.
        /// </summary>
        private static readonly Dictionary<string, string> Applied = new Dictionary<string, string>();

        // Сработает, когда загрузился новый набор картинок: тогда окно перерисует фоны и карточки.
        public static event Action Changed;

        public static BitmapSource Card(string code)
        {
            BitmapSource image;
            return Cards.TryGetValue(code, out image) ? image : null;
        }

        public static BitmapSource Blur(string code)
        {
            BitmapSource image;
            return Blurs.TryGetValue(code, out image) ? image : null;
        }

        private static string CacheDirectory { get { return Path.Combine(HubConfig.DataDirectory, "cache"); } }

        public static async void Apply(IDictionary<string, string> cards, IDictionary<string, string> backgrounds)
        {
            // Both prefixes are five characters long, so Substring(5) elsewhere gets back the game
            // code; empty URLs are left out, which removes that image.
            var wanted = new Dictionary<string, string>();
            if (cards != null)
                foreach (var kv in cards) if (!string.IsNullOrEmpty(kv.Value)) wanted["card:" + kv.Key] = kv.Value;
            if (backgrounds != null)
                foreach (var kv in backgrounds) if (!string.IsNullOrEmpty(kv.Value)) wanted["blur:" + kv.Key] = kv.Value;

            bool changed = false;
            foreach (var key in new List<string>(Applied.Keys))
            {
                // A key whose URL is unchanged is kept and not downloaded again.
                if (wanted.ContainsKey(key) && wanted[key] == Applied[key]) continue;
                Applied.Remove(key);
                // The image is dropped when its URL changed or disappeared; changed is set only if
                // an image was actually removed.
                changed |= Store(key).Remove(key.Substring(5));
            }

            // Сначала отвечаем из кеша, без сети: окно перерисуется сразу.
            var fresh = new List<KeyValuePair<string, string>>();
            var cached = new Dictionary<string, byte[]>();
            foreach (var kv in wanted)
            {
                if (Applied.ContainsKey(kv.Key)) continue;
                // Recording the URL before downloading lets the later check notice whether a newer
                // Apply call replaced it.
                Applied[kv.Key] = kv.Value;
                fresh.Add(kv);
                var bytes = ReadCache(kv.Value);
                cached[kv.Key] = bytes;
                if (bytes != null) changed |= Show(kv.Key, bytes);
            }
            // One Changed event covers all removals and cache hits, before any network work
            // starts.
            if (changed) Raise();
            if (fresh.Count == 0) return;

            var tasks = new List<Task<byte[]>>();
            foreach (var kv in fresh) tasks.Add(DownloadAsync(kv.Value));
            // All downloads run at the same time; results come back in the same order as fresh.
            var downloaded = await Task.WhenAll(tasks);

            changed = false;
            for (int i = 0; i < fresh.Count; i++)
            {
                var key = fresh[i].Key;
                var url = fresh[i].Value;
                var bytes = downloaded[i];
                string current;
                // Skips failed downloads and results whose key now maps to another URL or to none,
                // which happens when a newer Apply call ran while this one awaited.
                if (bytes == null || !Applied.TryGetValue(key, out current) || current != url) continue;
                // Identical bytes were already shown from the cache, so they are neither decoded
                // again nor announced again.
                if (Same(bytes, cached[key])) continue;
                WriteCache(url, bytes);
                changed |= Show(key, bytes);
            }
            if (changed) Raise();
        }

        /// <summary>
        /// Any key without the "card:" prefix is a background.
        /// </summary>
        private static Dictionary<string, BitmapSource> Store(string key) { return key.StartsWith("card:") ? Cards : Blurs; }

        private static void Raise()
        {
            // Copying the delegate first means a handler removed at the same moment cannot leave a
            // null to be invoked.
            var h = Changed;
            if (h != null) h();
        }

        // Карточка показывается в малом окне, фон - в полном; декодируем под размер на экране.
        private static bool Show(string key, byte[] bytes)
        {
            try
            {
                bool card = key.StartsWith("card:");
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                // Cards decode to 440 px wide and backgrounds to 1180 px, which matches the
                // 1180-pixel-wide blur target.
                image.DecodePixelWidth = card ? CardWidth : 1180;
                // OnLoad reads all pixels during EndInit, so the MemoryStream is no longer needed
                // afterwards; Freeze makes the image usable from other threads.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                // Bytes that fail to decode are caught below and return false, so a bad file
                // leaves the previous image in place.
                Store(key)[key.Substring(5)] = card ? image : MakeBlur(image);
                return true;
            }
            catch (Exception) { return false; }
        }

        // Размытый фон готовим однажды при замене картинки, чтобы каждый кадр только рисовался,
        // а не фильтровался.
        private static BitmapSource MakeBlur(BitmapSource source)
        {
            // The negative margin makes the image 24 px larger than the clip on each side, so the
            // blur's faded edges lie outside the 1180x720 area.
            var content = new Image
            {
                Source = source,
                Stretch = Stretch.UniformToFill,
                Margin = new Thickness(-24),
                Effect = new BlurEffect { Radius = 14, KernelType = KernelType.Gaussian }
            };
            var border = new Border { Width = 1180, Height = 720, ClipToBounds = true, Child = content };
            // The border is never placed in a window, so Measure and Arrange must be called by
            // hand; without them it has no size and renders nothing.
            border.Measure(new Size(1180, 720));
            border.Arrange(new Rect(0, 0, 1180, 720));
            // The bitmap is 1180x720 at 96 DPI, so one device-independent unit equals one pixel.
            var target = new RenderTargetBitmap(1180, 720, 96, 96, PixelFormats.Pbgra32);
            target.Render(border);
            target.Freeze();
            return target;
        }

        internal static Task<byte[]> DownloadAsync(string url)
        {
            return Task.Run(delegate
            {
                try
                {
                    Uri uri;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return null;
                    // Only absolute http and https URLs are fetched; anything else yields null.
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) return null;
                    var request = (HttpWebRequest)WebRequest.Create(uri);
                    request.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                    request.Timeout = TimeoutMs;
                    request.ReadWriteTimeout = TimeoutMs;
                    var stream = new MemoryStream();
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (var body = response.GetResponseStream())
                    {
                        var buffer = new byte[32768];
                        int read;
                        while ((read = body.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            stream.Write(buffer, 0, read);
                            // Checked after each 32 KB chunk, so at most one chunk more than the
                            // limit is read before giving up.
                            if (stream.Length > MaxBytes) return null;
                        }
                    }
                    // An empty body counts as a failure, just like an error, a timeout or an
                    // oversized body.
                    return stream.Length > 0 ? stream.ToArray() : null;
                }
                catch (Exception) { return null; }
            });
        }

        private static string CachePath(string url)
        {
            using (var sha = SHA1.Create())
            {
                var hash = new StringBuilder();
                // SHA-1 gives 20 bytes, written as 40 lowercase hex characters, so each URL maps
                // to one fixed file name such as "<40 hex>.img".
                foreach (var b in sha.ComputeHash(Encoding.UTF8.GetBytes(url))) hash.Append(b.ToString("x2"));
                return Path.Combine(CacheDirectory, hash + ".img");
            }
        }

        internal static byte[] ReadCache(string url)
        {
            try
            {
                var path = CachePath(url);
                // A missing file or a read error both give null, which Apply treats as "nothing
                // cached".
                return File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            catch (Exception) { return null; }
        }

        internal static void WriteCache(string url, byte[] bytes)
        {
            try
            {
                // The cache folder is created on the first write; write errors are ignored, so the
                // image is still shown but is not cached.
                Directory.CreateDirectory(CacheDirectory);
                File.WriteAllBytes(CachePath(url), bytes);
            }
            catch (Exception) { }
        }

        private static bool Same(byte[] a, byte[] b)
        {
            // Null on either side counts as different, so a first download with no cached copy is
            // always shown.
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }
    }
}
