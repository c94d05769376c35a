using System;
using System.Globalization;
using System.IO;
using System.Text;
using QuaraTia.Hub;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Пути Minecraft-модуля: данные пользователя лежат в папке данных лаунчера,
    /// клиент игры и Java — в папке Games рядом с лаунчером.
    /// </summary>
    public static class PathHelper
    {
        private const string GameFolderName = "Minecraft";

        private static readonly object Sync = new object();
        private static string _clientPath;

        /// <summary>
        /// Журналы и временные файлы модуля: %AppData%\CALRARO Games\Launcher\Minecraft
        /// (или папка из QUARATIA_DATA).
        /// </summary>
        public static string UserDataPath
        {
            get { return Path.Combine(HubConfig.DataDirectory, GameFolderName); }
        }

        /// <summary>Папка для загрузок, которые ещё не разложены по местам.</summary>
        public static string TempPath
        {
            get { return Path.Combine(UserDataPath, "temp"); }
        }

        /// <summary>Папка, в которой лежит сам лаунчер.</summary>
        public static string BaseDirectory
        {
            get { return HubPaths.Root; }
        }

        /// <summary>
        /// Корень клиента: Games\Minecraft рядом с лаунчером. Папка Minecraft от прежней
        /// раскладки (в корне лаунчера) переносится туда один раз.
        /// </summary>
        public static string ClientPath
        {
            get
            {
                // Adopt touches the disk, so the answer is kept for the life of the process.
                if (_clientPath == null)
                {
                    lock (Sync)
                    {
                        if (_clientPath == null) _clientPath = HubPaths.Adopt(GameFolderName, GameFolderName);
                    }
                }
                return _clientPath;
            }
        }

        public static string ModsPath
        {
            get { return Path.Combine(ClientPath, "mods"); }
        }

        public static void EnsureDirectoryExists(string path)
        {
            if (string.IsNullOrEmpty(path)) return;
            Directory.CreateDirectory(path);
        }

        /// <summary>
        /// Убирает моды прошлого сервера: у каждого сервера свой набор, и чужой мод не пустит
        /// в игру. Вложенные папки не трогаются.
        /// </summary>
        public static void CleanModsFolder()
        {
            string mods = ModsPath;
            if (!Directory.Exists(mods)) return;

            foreach (string file in Directory.GetFiles(mods))
            {
                // A file that cannot be deleted is only logged; the download then overwrites it or
                // reports it as failed.
                try { File.Delete(file); }
                catch (Exception ex) { Logger.Warn("Не удалось удалить мод " + Path.GetFileName(file) + ": " + ex.Message); }
            }
        }

        /// <summary>
        /// Имя файла без недопустимых символов: каждый заменяется на '_'. Пустое имя даёт "_".
        /// </summary>
        public static string SanitizeFileName(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return "_";

            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder sb = new StringBuilder(name.Length);
            foreach (char c in name.Trim())
            {
                sb.Append(Array.IndexOf(invalid, c) >= 0 || c == '/' || c == '\\' ? '_' : c);
            }

            // "." and ".." would name the folder itself or its parent.
            string result = sb.ToString();
            return result.Trim('.').Length == 0 ? "_" : result;
        }

        /// <summary>
        /// java.exe нужной версии Minecraft: до 1.16 — Java 8, с 1.17 — Java 17,
        /// с 1.20.5 — Java 21. Пустая или непонятная версия считается старой.
        /// Путь имеет вид &lt;клиент&gt;\runtime\java-&lt;N&gt;\bin\java.exe.
        /// </summary>
        public static string GetJavaPathForVersion(string version)
        {
            string runtime = "java-" + JavaMajorFor(version).ToString(CultureInfo.InvariantCulture);
            return Path.Combine(ClientPath, "runtime", runtime, "bin", "java.exe");
        }

        /// <summary>
        /// "1.7.10" gives 8, "1.18.2" gives 17, "1.20.5" and "1.21" give 21. A version outside the
        /// "1.x" scheme (for example "26.1") gives 21.
        /// </summary>
        private static int JavaMajorFor(string version)
        {
            if (string.IsNullOrWhiteSpace(version)) return 8;

            string[] parts = version.Trim().Split('.');
            int major, minor, patch = 0;
            if (!int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out major)) return 8;
            if (major != 1) return major > 1 ? 21 : 8;
            if (parts.Length < 2 || !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out minor)) return 8;
            if (parts.Length > 2) int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out patch);

            if (minor <= 16) return 8;
            if (minor < 20 || (minor == 20 && patch < 5)) return 17;
            return 21;
        }
    }
}
