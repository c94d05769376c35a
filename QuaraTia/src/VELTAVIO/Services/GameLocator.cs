/*
 * Finds the GTA San Andreas folder and describes it for display and before launch. FindGame
 * prefers the folder from settings when it holds gta_sa.exe. Otherwise it walks a lazily produced
 * candidate list: the default folder, the launcher folder and its parent, registry entries, and
 * common folders on fixed drives. Describe then fills a GameLocation with the exe size check and
 * the samp.dll version state. Candidate paths pass through CleanPath, and file, registry and drive
 * errors are caught and treated as "not found" rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Сведения о найденной игре: папка, соответствие размера gta_sa.exe и состояние
    /// клиента SA-MP.
    /// </summary>
    internal sealed class GameLocation
    {
        /// <summary>
        /// Set only by Describe, and only when the folder holds gta_sa.exe; while it is null the
        /// other fields keep their defaults.
        /// </summary>
        public string GamePath;
        public bool ExeVersionOk;
        public SampState Samp;
        public string SampVersion;

        public bool GameFound { get { return GamePath != null; } }

        /// <summary>
        /// Ready ignores ExeVersionOk: a game whose exe has an unexpected size still counts as
        /// ready if samp.dll is a supported version.
        /// </summary>
        public bool Ready { get { return GameFound && Samp == SampState.Supported; } }

        public string ExePath { get { return GamePath == null ? null : Path.Combine(GamePath, GameLocator.GameExe); } }
    }

    /// <summary>
    /// Поиск папки игры: сначала папка, указанная пользователем, затем автоопределение.
    /// Для найденной папки проверяются размер gta_sa.exe и версия samp.dll.
    /// </summary>
    internal static class GameLocator
    {
        public const string GameExe = "gta_sa.exe";
        public const string SampDll = "samp.dll";
        public const string CefAsi = "cef.asi";

        public const string SampInstallHelp =
            "Для игры нужен клиент SA-MP версии 0.3.7-R1, 0.3.7-R3 или 0.3.DL-R1. " +
            "Лаунчер ставит его сам: на главном экране, в плашке «Клиент SA-MP», нажмите «Установить» — " +
            "он скачает официальный установщик SA-MP 0.3.DL-R1 и поставит клиент в папку с игрой.";

        /// <summary>Штатная папка игры лаунчера.</summary>
        public static string DefaultGameFolder
        {
            get { return QuaraTia.Hub.HubPaths.Game(new[] { "SAMP", "GTA San Andreas" }); }
        }

        /// <summary>Сведения о папке для экрана и перед запуском.</summary>
        public static GameLocation Locate(LauncherSettings settings)
        {
            // A null settings object is handled like an empty user path, so only auto-detection
            // runs.
            return Describe(FindGame(settings != null ? settings.GamePath : null));
        }

        /// <summary>Разбор папки; если игра не найдена, GamePath остаётся null.</summary>
        public static GameLocation Describe(string folder)
        {
            var location = new GameLocation();
            if (!IsGameFolder(folder))
            {
                return location;
            }
            location.GamePath = folder;
            // The exe is compared with one fixed byte size. A missing or unreadable file gets -1
            // from FileSize and so gives false.
            location.ExeVersionOk = FileSize(Path.Combine(folder, GameExe)) == 14383616L;
            location.Samp = CheckSamp(folder, out location.SampVersion);
            return location;
        }

        /// <summary>
        /// Папка игры или null. Сначала путь из настроек, дальше автопоиск; среди
        /// находок предпочитается та, в которой уже есть samp.dll, — иначе берётся
        /// первая найденная.
        /// </summary>
        public static string FindGame(string userPath)
        {
            string picked = CleanPath(userPath);
            // A user path wins as soon as it holds gta_sa.exe, even without samp.dll; the
            // candidates below are then never produced.
            if (IsGameFolder(picked))
            {
                return picked;
            }
            string fallback = null;
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // AutoCandidates is an iterator, so registry reads and the drive scan happen only as
            // far as this loop gets. An early return skips the rest.
            foreach (string candidate in AutoCandidates())
            {
                string folder = CleanPath(candidate);
                // Null candidates, such as a missing registry value or a failed parent lookup, are
                // skipped. seen drops repeats case-insensitively after cleaning, so "C:\Games\GTA
                // San Andreas\" and "c:/games/gta san andreas" count once.
                if (folder == null || !seen.Add(folder) || !IsGameFolder(folder))
                {
                    continue;
                }
                if (FileExists(folder, SampDll))
                {
                    return folder;
                }
                // When no folder has samp.dll, the first game folder in candidate order is kept.
                // The order in AutoCandidates and CommonFolders therefore sets the preference.
                if (fallback == null)
                {
                    fallback = folder;
                }
            }
            return fallback;
        }

        /// <summary>Папка, в которой лежит gta_sa.exe.</summary>
        public static bool IsGameFolder(string folder)
        {
            return FileExists(folder, GameExe);
        }

        /// <summary>Ник из настроек SA-MP в реестре.</summary>
        public static string SampPlayerName()
        {
            return ReadValue(Registry.CurrentUser, "Software\\SAMP", "PlayerName");
        }

        internal static SampState CheckSamp(string folder, out string version)
        {
            // version stays null for Missing and when an exception ends the check; the exception
            // case returns Unsupported, not Missing.
            version = null;
            try
            {
                string path = Path.Combine(folder, SampDll);
                if (!File.Exists(path))
                {
                    return SampState.Missing;
                }
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
                // Only major, minor and build are compared, so any private part is accepted:
                // 0.3.7.x maps to "0.3.7" and 0.3.8.x maps to "0.3.DL".
                if (info.FileMajorPart == 0 && info.FileMinorPart == 3 && info.FileBuildPart == 7)
                {
                    version = "0.3.7";
                    return SampState.Supported;
                }
                if (info.FileMajorPart == 0 && info.FileMinorPart == 3 && info.FileBuildPart == 8)
                {
                    version = "0.3.DL";
                    return SampState.Supported;
                }
                bool hasVersion = info.FileMajorPart != 0 || info.FileMinorPart != 0
                    || info.FileBuildPart != 0 || info.FilePrivatePart != 0;
                version = hasVersion
                    ? info.FileMajorPart + "." + info.FileMinorPart + "." + info.FileBuildPart
                    : null;
                return SampState.Unsupported;
            }
            catch (Exception)
            {
                return SampState.Unsupported;
            }
        }

        /// <summary>
        /// Где искать игру: штатная папка, папка лаунчера и её родитель, пути из реестра
        /// и типичные папки на локальных дисках.
        /// </summary>
        private static IEnumerable<string> AutoCandidates()
        {
            // The trailing backslash is trimmed so that ParentOf really goes one level up. For
            // C:\Launcher\ GetDirectoryName would return C:\Launcher, while for C:\Launcher it
            // returns C:\.
            string own = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
            yield return DefaultGameFolder;
            yield return Path.Combine(own, "GTA San Andreas");
            yield return own;
            yield return ParentOf(own);
            // The SA-MP and Rockstar registry values point at an exe, so FolderOfExe turns each
            // into its folder. The Steam InstallLocation below is already a folder and is yielded
            // as read.
            yield return FolderOfExe(ReadValue(Registry.CurrentUser, "Software\\SAMP", "gta_sa_exe"));
            yield return FolderOfExe(ReadValue(RegistryHive.LocalMachine,
                "SOFTWARE\\Rockstar Games\\GTA San Andreas\\Installation", "ExePath"));
            yield return ReadValue(RegistryHive.LocalMachine,
                "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\Steam App 12120",
                "InstallLocation");
            // Типичные папки на каждом локальном диске.
            foreach (string root in FixedDriveRoots())
            {
                // All common folders on one drive are yielded before any on the next drive.
                foreach (string relative in CommonFolders)
                {
                    yield return Path.Combine(root, relative);
                }
            }
        }

        /// <summary>Корни локальных дисков: оптические приводы и сетевые не ищутся.</summary>
        private static List<string> FixedDriveRoots()
        {
            var roots = new List<string>();
            try
            {
                foreach (DriveInfo drive in DriveInfo.GetDrives())
                {
                    // Each drive has its own try, so one drive that throws does not drop the
                    // others; the outer try covers GetDrives itself.
                    try
                    {
                        // Only fixed, ready drives are kept. Their roots look like C:\ and are
                        // combined with each relative path in CommonFolders.
                        if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                        {
                            roots.Add(drive.RootDirectory.FullName);
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return roots;
        }

        private static string ParentOf(string folder)
        {
            try
            {
                return Path.GetDirectoryName(folder);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Папка exe-файла; путь, не оканчивающийся на .exe, возвращается как есть.
        /// </summary>
        internal static string FolderOfExe(string exePath)
        {
            string folder = CleanPath(exePath);
            if (folder == null)
            {
                return null;
            }
            try
            {
                // Example: "C:\Games\GTA\gta_sa.exe" in quotes becomes C:\Games\GTA. A path
                // without the .exe ending comes back cleaned but otherwise unchanged.
                return folder.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                    ? Path.GetDirectoryName(folder)
                    : folder;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadValue(RegistryKey root, string subKey, string valueName)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    // A value that is not a string reads as null, as does a missing key or a blank
                    // string.
                    var value = key != null ? key.GetValue(valueName) as string : null;
                    return string.IsNullOrWhiteSpace(value) ? null : value;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string ReadValue(RegistryHive hive, string subKey, string valueName)
        {
            // The key is read through the 64-bit view first and then the 32-bit view, so a value
            // under either branch is found; the first non-null value wins.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
                    {
                        string value = ReadValue(root, subKey, valueName);
                        if (value != null)
                        {
                            return value;
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        /// <summary>Санитайз: без кавычек и завершающего слэша; корень диска остаётся корнем.</summary>
        internal static string CleanPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Example: ' "C:/Games/GTA/" ' becomes C:\Games\GTA\ here, and the next step removes
            // the final backslash.
            path = path.Trim().Trim('"').Trim().Replace('/', '\\');
            // Paths of three characters or fewer keep their backslash, so C:\ stays a drive root
            // instead of turning into C:, which names the current directory of drive C.
            if (path.Length > 3)
            {
                path = path.TrimEnd('\\');
            }
            // A path made only of quotes, such as "", becomes empty after trimming and is returned
            // as null.
            return path.Length == 0 ? null : path;
        }

        /// <summary>Размер файла; -1 — файла нет или он недоступен.</summary>
        private static long FileSize(string file)
        {
            try
            {
                return new FileInfo(file).Length;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private static bool FileExists(string folder, string fileName)
        {
            // Null or blank folders answer false without touching the file system, so IsGameFolder
            // and Describe can take a null path directly.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }
            try
            {
                // Path.Combine can throw on a malformed path; that exception is caught and
                // reported as a missing file.
                return File.Exists(Path.Combine(folder, fileName));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// These paths are relative to each fixed drive root, and their order is the search order
        /// within a drive.
        /// </summary>
        private static readonly string[] CommonFolders =
        {
            @"GTA San Andreas",
            @"Games\GTA San Andreas",
            @"GTA-MTA\GTA San Andreas",
            @"Games\GTA-MTA\GTA San Andreas",
            @"Rockstar Games\GTA San Andreas",
            @"Games\Rockstar Games\GTA San Andreas",
            @"Program Files (x86)\Rockstar Games\GTA San Andreas",
            @"Program Files\Rockstar Games\GTA San Andreas",
            @"Program Files (x86)\Steam\steamapps\common\Grand Theft Auto San Andreas",
            @"Program Files\Steam\steamapps\common\Grand Theft Auto San Andreas",
            @"Steam\steamapps\common\Grand Theft Auto San Andreas",
            @"SteamLibrary\steamapps\common\Grand Theft Auto San Andreas",
            @"Games\Steam\steamapps\common\Grand Theft Auto San Andreas",
            @"Games\SteamLibrary\steamapps\common\Grand Theft Auto San Andreas",
            @"GTA SA",
            @"Games\GTA SA",
            @"GTA San Andreas SAMP",
            @"Games\GTA San Andreas SAMP",
            @"SAMP",
            @"Games\SAMP",
        };
    }
}
