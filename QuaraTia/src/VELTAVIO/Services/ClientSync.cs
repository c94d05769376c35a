using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Threading;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Ход проверки и обновления файлов клиента. While checking, Downloading is false and only the
    /// file counters are set; while downloading, the byte counters are set too.
    /// </summary>
    internal sealed class SyncProgress
    {
        public bool Downloading;
        public int FileIndex;
        public int FileCount;
        /// <summary>Путь текущего файла относительно папки игры.</summary>
        public string File;
        public long DoneBytes;
        /// <summary>0 — общий размер неизвестен.</summary>
        public long TotalBytes;
    }

    /// <summary>
    /// Сверка файлов клиента в папке игры с манифестом шлюза: суммы SHA-256 (через HashCache),
    /// докачка отличающихся файлов. Ни один путь манифеста не может выйти за папку игры.
    /// </summary>
    internal static class ClientSync
    {
        /// <summary>
        /// Runs synchronously; the caller moves it off the UI thread. Failures meant for the user
        /// are thrown as SyncException.
        /// </summary>
        public static void Run(GateClient gate, string gameFolder, IProgress<SyncProgress> progress, CancellationToken cancel)
        {
            // GateClient reports a failed request as SyncException itself.
            List<ManifestEntry> manifest = gate.GetManifestAsync(cancel).GetAwaiter().GetResult();

            string root = Path.GetFullPath(gameFolder);
            HashCache cache = HashCache.Load();
            try
            {
                // Сначала проверка: какие файлы нужно скачать.
                var stale = new List<KeyValuePair<ManifestEntry, string>>();
                long total = 0;
                for (int i = 0; i < manifest.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    ManifestEntry entry = manifest[i];
                    // Every path is checked before anything is written.
                    string target = Resolve(root, entry.Path);
                    Report(progress, false, i + 1, manifest.Count, entry.Path, 0, 0);
                    if (!IsCurrent(cache, target, entry))
                    {
                        stale.Add(new KeyValuePair<ManifestEntry, string>(entry, target));
                        total += Math.Max(0, entry.Size);
                    }
                }

                // Затем докачка: счётчики байт общие для всех файлов.
                long done = 0;
                for (int i = 0; i < stale.Count; i++)
                {
                    cancel.ThrowIfCancellationRequested();
                    ManifestEntry entry = stale[i].Key;
                    string target = stale[i].Value;
                    int index = i + 1;
                    long before = done;
                    Report(progress, true, index, stale.Count, entry.Path, done, total);
                    Download(gate, entry, target, cancel,
                        bytes => Report(progress, true, index, stale.Count, entry.Path, before + bytes, total));
                    cache.Remember(target, entry.Sha256.ToLowerInvariant());
                    done = before + Math.Max(0, entry.Size);
                }
                if (stale.Count > 0)
                {
                    Log.Write("Файлы клиента: обновлено " + stale.Count + " из " + manifest.Count + ", " + FormatSize(total) + ".");
                }
            }
            finally
            {
                cache.Save();
            }
        }

        /// <summary>
        /// Полный путь файла манифеста внутри папки игры. Either slash separates folders; a rooted
        /// path, ".." that climbs out, or anything that does not resolve inside the folder throws
        /// SyncException.
        /// </summary>
        internal static string Resolve(string root, string relative)
        {
            string full = null;
            if (!string.IsNullOrWhiteSpace(relative))
            {
                string local = relative.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
                try
                {
                    full = Path.IsPathRooted(local) ? null : Path.GetFullPath(Path.Combine(root, local));
                }
                catch (Exception)
                {
                    full = null;
                }
            }
            string prefix = root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            if (full == null || !full.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) || full.Length == prefix.Length)
            {
                throw new SyncException("Список файлов сервера содержит недопустимый путь: " + relative);
            }
            return full;
        }

        /// <summary>Файл на месте и его сумма совпадает с манифестом.</summary>
        private static bool IsCurrent(HashCache cache, string target, ManifestEntry entry)
        {
            try
            {
                var info = new FileInfo(target);
                // A size mismatch is settled without reading the file.
                return info.Exists && info.Length == entry.Size
                    && string.Equals(cache.HashOf(info), entry.Sha256, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // An unreadable file is downloaded again.
                return false;
            }
        }

        /// <summary>
        /// Скачивает файл рядом с целью, проверяет SHA-256 и только тогда заменяет им прежний.
        /// </summary>
        private static void Download(GateClient gate, ManifestEntry entry, string target, CancellationToken cancel, Action<long> progress)
        {
            string part = target + ".part";
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                gate.DownloadFileAsync(entry.Path, part, progress, cancel).GetAwaiter().GetResult();
                string hash;
                using (var stream = File.OpenRead(part))
                using (var sha = SHA256.Create())
                {
                    hash = GateClient.ToHex(sha.ComputeHash(stream));
                }
                if (!string.Equals(hash, entry.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    File.Delete(part);
                    throw new SyncException("Файл " + entry.Path + " скачался с ошибкой (контрольная сумма не совпала). Попробуйте ещё раз.");
                }
                // Pre-Core File.Move does not overwrite.
                if (File.Exists(target))
                {
                    File.Delete(target);
                }
                File.Move(part, target);
            }
            catch (SyncException)
            {
                throw;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                Log.Write("Файлы клиента: сбой записи " + target + " — " + ex.Message);
                throw new SyncException("Не удалось записать файл " + entry.Path + ". Закройте игру, если она запущена, и проверьте, что на диске есть место.");
            }
            catch (Exception ex)
            {
                Log.Write("Файлы клиента: сбой скачивания " + entry.Path + " — " + ex.Message);
                throw new SyncException("Не удалось скачать файл " + entry.Path + ". Проверьте интернет и попробуйте ещё раз.");
            }
        }

        private static void Report(IProgress<SyncProgress> progress, bool downloading, int index, int count, string file, long done, long total)
        {
            if (progress != null)
            {
                progress.Report(new SyncProgress
                {
                    Downloading = downloading,
                    FileIndex = index,
                    FileCount = count,
                    File = file,
                    DoneBytes = done,
                    TotalBytes = total
                });
            }
        }

        /// <summary>
        /// Размер для человека: 512 Б, 12 КБ, 3,4 МБ, 1,25 ГБ.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            CultureInfo russian = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes < 1024)
            {
                return bytes.ToString(russian) + " Б";
            }
            if (bytes < 1024L * 1024)
            {
                return (bytes / 1024d).ToString("0", russian) + " КБ";
            }
            if (bytes < 1024L * 1024 * 1024)
            {
                return (bytes / (1024d * 1024)).ToString("0.#", russian) + " МБ";
            }
            return (bytes / (1024d * 1024 * 1024)).ToString("0.##", russian) + " ГБ";
        }
    }

    /// <summary>Сбой обновления файлов клиента; Message показывается игроку.</summary>
    internal sealed class SyncException : Exception
    {
        public SyncException(string message) : base(message)
        {
        }
    }
}
