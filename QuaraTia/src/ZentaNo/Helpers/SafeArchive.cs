using System;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Проверка и распаковка скачанных архивов. Ни один файл архива не может лечь
    /// за пределы папки распаковки.
    /// </summary>
    public static class SafeArchive
    {
        /// <summary>
        /// True when the file's SHA-256 equals the expected hex, compared case-insensitively.
        /// A missing file or a blank expectation gives false.
        /// </summary>
        public static bool VerifySha256(string path, string expectedHex)
        {
            if (string.IsNullOrWhiteSpace(expectedHex) || string.IsNullOrEmpty(path) || !File.Exists(path)) return false;
            return string.Equals(ComputeSha256(path), expectedHex.Trim(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>SHA-256 файла строчными hex-цифрами без разделителей.</summary>
        private static string ComputeSha256(string path)
        {
            using (FileStream stream = File.OpenRead(path))
            using (SHA256 sha = SHA256.Create())
            {
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
            }
        }

        /// <summary>
        /// Распаковывает архив в папку, заменяя существующие файлы. Запись, путь которой
        /// выходит за папку (абсолютный или с ".."), прерывает распаковку исключением.
        /// </summary>
        public static void Extract(string zipPath, string destinationDirectory)
        {
            string root = Path.GetFullPath(destinationDirectory);
            string rootWithSeparator = root.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            Directory.CreateDirectory(root);

            using (ZipArchive archive = ZipFile.OpenRead(zipPath))
            {
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    string target = Path.GetFullPath(Path.Combine(root, entry.FullName));
                    if (!target.StartsWith(rootWithSeparator, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException("Архив содержит недопустимый путь: " + entry.FullName);

                    // Entries ending with a separator are folders and carry no data.
                    if (string.IsNullOrEmpty(entry.Name))
                    {
                        Directory.CreateDirectory(target);
                        continue;
                    }

                    Directory.CreateDirectory(Path.GetDirectoryName(target));
                    entry.ExtractToFile(target, true);
                }
            }
        }
    }
}
