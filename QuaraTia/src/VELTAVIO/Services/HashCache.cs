/*
 * Keeps SHA-256 hashes of files between runs so that unchanged files are not read again. Load
 * restores entries from the JSON file in the data directory. HashOf returns a stored hash only
 * while a file's length and last-write ticks still match; otherwise it reads the file and stores
 * the new hash. Remember records a hash the caller already has, and Save writes the entries back.
 * HashOf and Remember set the dirty flag, and Save writes only when it is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Кэш контрольных сумм файлов: путь→(размер, дата изменения, SHA-256) в файле
    /// hashes.json папки данных лаунчера. Повторная проверка не читает уже считанные
    /// файлы заново; запись кэша сверяется по размеру и дате изменения, при любом
    /// расхождении сумма считается заново.
    /// </summary>
    internal sealed class HashCache
    {
        /// <summary>
        /// Keys are full paths compared case-insensitively; a later entry for the same path
        /// replaces an earlier one.
        /// </summary>
        private readonly Dictionary<string, Item> _items =
            new Dictionary<string, Item>(StringComparer.OrdinalIgnoreCase);
        private bool _dirty;

        private static string FilePath
        {
            get { return Path.Combine(AppConfig.DataDirectory, "hashes.json"); }
        }

        public static HashCache Load()
        {
            var cache = new HashCache();
            try
            {
                // A missing or unreadable cache file gives an empty cache. An error part way
                // through keeps the entries already read.
                if (!File.Exists(FilePath))
                {
                    return cache;
                }
                var root = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                foreach (var o in Json.GetList(root, "files"))
                {
                    var file = o as Dictionary<string, object>;
                    var path = Json.GetString(file, "path");
                    long? size = Json.GetLong(file, "size");
                    long? stamp = Json.GetLong(file, "mtime");
                    var hash = Json.GetString(file, "sha256");
                    // An entry lacking any of the four values is dropped rather than stored
                    // half-filled.
                    if (!string.IsNullOrEmpty(path) && size.HasValue && stamp.HasValue
                        && !string.IsNullOrEmpty(hash))
                    {
                        cache._items[path] = new Item
                        {
                            Size = size.Value,
                            Stamp = stamp.Value,
                            Sha256 = hash
                        };
                    }
                }
            }
            catch (Exception) { }
            return cache;
        }

        /// <summary>Контрольная сумма файла; если файл не менялся, берётся из кэша.</summary>
        public string HashOf(FileInfo info)
        {
            // The stamp is LastWriteTimeUtc in ticks, the same form Remember stores and Save
            // writes as mtime.
            long stamp = info.LastWriteTimeUtc.Ticks;
            Item item;
            if (_items.TryGetValue(info.FullName, out item) && item.Size == info.Length
                && item.Stamp == stamp)
            {
                return item.Sha256;
            }
            string hash;
            // Any change in length or stamp forces a full read. The stream shares read access
            // only, so opening fails while another handle has the file open for writing, and that
            // exception reaches the caller.
            using (var stream = new FileStream(info.FullName, FileMode.Open, FileAccess.Read,
                FileShare.Read, 64 * 1024, FileOptions.SequentialScan))
            using (var sha = SHA256.Create())
            {
                hash = GateClient.ToHex(sha.ComputeHash(stream));
            }
            _items[info.FullName] = new Item { Size = info.Length, Stamp = stamp, Sha256 = hash };
            _dirty = true;
            return hash;
        }

        /// <summary>
        /// Запоминает сумму файла, только что скачанного и проверенного по манифесту, —
        /// чтобы следующая проверка не читала такой файл заново.
        /// </summary>
        public void Remember(string file, string hash)
        {
            try
            {
                // Size and stamp are taken at this moment, so call this only after the file is
                // fully written. For a missing file, reading Length throws, and nothing is
                // recorded.
                var info = new FileInfo(file);
                _items[info.FullName] = new Item { Size = info.Length, Stamp = info.LastWriteTimeUtc.Ticks, Sha256 = hash };
                _dirty = true;
            }
            catch (Exception) { }
        }

        /// <summary>Сохраняет кэш, если он изменился; записи об удалённых файлах отбрасываются.</summary>
        public void Save()
        {
            // A cache with no changes skips the write entirely. After a failed write _dirty stays
            // true, so a later Save tries again.
            if (!_dirty)
            {
                return;
            }
            try
            {
                var list = new List<object>();
                foreach (var pair in _items)
                {
                    // Entries for files that no longer exist are left out of the file but stay in
                    // memory for the rest of the run.
                    if (File.Exists(pair.Key))
                    {
                        list.Add(new Dictionary<string, object>
                        {
                            { "path", pair.Key },
                            { "size", pair.Value.Size },
                            { "mtime", pair.Value.Stamp },
                            { "sha256", pair.Value.Sha256 }
                        });
                    }
                }
                Directory.CreateDirectory(AppConfig.DataDirectory);
                // The file is written as UTF-8 without a byte-order mark, and Load reads it back
                // with Encoding.UTF8.
                File.WriteAllText(FilePath, Json.Serialize(new Dictionary<string, object>
                {
                    { "files", list }
                }), new UTF8Encoding(false));
                _dirty = false;
            }
            catch (Exception) { }
        }

        private sealed class Item
        {
            public long Size;
            public long Stamp;
            public string Sha256;
        }
    }
}
