/*
 * Finds the FiveM and GTA V folders on the player's machine by walking ordered candidate lists and
 * taking the first folder that really holds the expected exe. Locate runs the FiveM search first
 * because the GTA search reads the game path FiveM saved in its CitizenFX.ini. Candidates come
 * from saved settings, folders beside the launcher and in app data, the fivem protocol handler,
 * Rockstar and Steam registry keys, and Epic manifests. File and registry reads swallow their own
 * exceptions, so a broken source only drops that candidate, and a search that finds nothing yields
 * null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace RenviNia.Services
{
    // Что лаунчер нашёл на компьютере игрока.
    internal sealed class GameLocation
    {
        public bool GtaFound { get { return GtaPath != null; } }
        public bool FivemFound { get { return FivemPath != null; } }

        public string GtaPath;      // папка, где лежит GTA5.exe
        public string FivemPath;    // папка, где лежит FiveM.exe

        // Готово к игре: найдены и GTA V, и FiveM.
        public bool Ready { get { return GtaFound && FivemFound; } }
    }

    // Поиск FiveM и GTA V: проверенный путь -> вместе с лаунчером -> автопоиск.
    // FiveM ищем по имени exe: папка FiveM расположена по-разному на ПК разных игроков, путь жёстко не задаём.
    internal static class GameLocator
    {
        public const string FivemExe = "FiveM.exe";
        private const string GtaExe = "GTA5.exe";

        /// <summary>
        /// Matches an IVPath line anywhere in the ini text, with the key in any case; Multiline
        /// makes ^ match at each line start. Group 1 takes the rest of the line, so 'IVPath =
        /// D:\Games\GTAV' gives D:\Games\GTAV after trimming.
        /// </summary>
        private static readonly Regex GtaPathLine = new Regex(
            @"^[ \t]*IVPath[ \t]*=[ \t]*([^\r\n]+)",
            RegexOptions.Multiline | RegexOptions.IgnoreCase);

        // Клиентские файлы лауншера, как у остальных проектов hub: общий GTA V рядом с лаунчером.
        public static string FivemBesideLauncher
        {
            get { return QuaraTia.Hub.HubPaths.Game("GTA V", "FiveM"); }
        }

        public static string FivemInAppData
        {
            get { return Path.Combine(AppConfig.DataDirectory, "FiveM"); }
        }

        /// <summary>
        /// Null settings mean a search with no user paths. FiveM is resolved first and its folder
        /// is passed to FindGta, so the GTA path FiveM remembers outranks the registry.
        /// </summary>
        public static GameLocation Locate(LauncherSettings settings)
        {
            string fivem = FindFivem(settings != null ? settings.FivemPath : null);
            return new GameLocation
            {
                FivemPath = fivem,
                GtaPath = FindGta(settings != null ? settings.GtaPath : null, fivem)
            };
        }

        /// <summary>
        /// Returns the first candidate, cleaned of quotes and trailing slashes, that holds
        /// FiveM.exe, so the user's own path wins over every automatic location. The protocol
        /// handler is read from the registry before the loop, even when an earlier candidate
        /// matches.
        /// </summary>
        public static string FindFivem(string userPath)
        {
            string protocol = FivemProtocolExe();
            foreach (string candidate in new[]
            {
                userPath, FivemBesideLauncher, QuaraTia.Hub.HubPaths.Legacy("FiveM"), FivemInAppData,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FiveM"),
                protocol != null ? Path.GetDirectoryName(protocol) : null
            })
            {
                string path = CleanPath(candidate);
                if (IsFivemFolder(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// The candidate sequence is produced lazily, so registry keys and Epic manifests are read
        /// only when no earlier candidate proves to be a GTA folder.
        /// </summary>
        public static string FindGta(string userPath, string fivemFolder)
        {
            foreach (string candidate in GtaCandidates(userPath, fivemFolder))
            {
                string folder = NormalizeGtaFolder(candidate);
                if (folder != null)
                {
                    return folder;
                }
            }
            return null;
        }

        public static bool IsGtaFolder(string folder)
        {
            return FileExists(folder, GtaExe);
        }

        public static bool IsFivemFolder(string folder)
        {
            return FileExists(folder, FivemExe);
        }

        // fivem handler from the protocol registry: its folder is the FiveM folder itself.
        public static string FivemProtocolExe()
        {
            // The per-user class key is checked before the merged classes root. A command counts
            // only when the exe it names exists on disk.
            foreach (string command in new[]
            {
                ReadDefaultValue(Registry.CurrentUser, @"Software\Classes\fivem\shell\open\command"),
                ReadDefaultValue(Registry.ClassesRoot, @"fivem\shell\open\command")
            })
            {
                string exe = ExePathFromCommand(command);
                try
                {
                    if (exe != null && File.Exists(exe))
                    {
                        return exe;
                    }
                }
                catch (Exception){ }
            }
            return null;
        }

        // "C:\...\FiveM.exe" --foreground "%1" -> C:\...\FiveM.exe
        internal static string ExePathFromCommand(string command)
        {
            if (string.IsNullOrWhiteSpace(command))
            {
                return null;
            }
            command = command.Trim();
            if (command[0] == '"')
            {
                int end = command.IndexOf('"', 1);
                return end > 1 ? command.Substring(1, end - 1) : null;
            }
            int exeEnd = command.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            return exeEnd > 0 ? command.Substring(0, exeEnd + 4) : null;
        }

        internal static string GtaPathFromIni(string ini)
        {
            // Null text is matched as empty and only the first IVPath line is used. A value that
            // is blank after trimming comes back as an empty string, and CleanPath later drops it.
            Match match = GtaPathLine.Match(ini ?? "");
            return match.Success ? match.Groups[1].Value.Trim() : null;
        }

        private static IEnumerable<string> GtaCandidates(string userPath, string fivemFolder)
        {
            yield return userPath;
            foreach (string fromIni in GtaPathsFromFivemConfig(fivemFolder))
            {
                yield return fromIni;
            }
            yield return ReadRegistry(RegistryHive.LocalMachine,
                @"SOFTWARE\Rockstar Games\Grand Theft Auto V", "InstallFolder");
            yield return ReadRegistry(RegistryHive.LocalMachine,
                @"SOFTWARE\Rockstar Games\GTAV", "InstallFolderSteam");
            yield return ReadRegistry(RegistryHive.LocalMachine,
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 271590", "InstallLocation");
            foreach (string epic in EpicInstallLocations())
            {
                yield return epic;
            }
        }

        // FiveM remembers the game folder in CitizenFX.ini: inside FiveM.app or next to FiveM.exe.
        private static List<string> GtaPathsFromFivemConfig(string fivemFolder)
        {
            // A missing FiveM folder gives an empty list. The ini inside FiveM.app comes before
            // the one beside FiveM.exe, and an unreadable file is skipped without stopping the
            // other.
            var paths = new List<string>();
            if (string.IsNullOrWhiteSpace(fivemFolder))
            {
                return paths;
            }
            foreach (string ini in new[]
            {
                Path.Combine(fivemFolder, "FiveM.app", "CitizenFX.ini"),
                Path.Combine(fivemFolder, "CitizenFX.ini")
            })
            {
                try
                {
                    if (!File.Exists(ini))
                    {
                        continue;
                    }
                    string path = GtaPathFromIni(File.ReadAllText(ini, Encoding.UTF8));
                    if (path != null)
                    {
                        paths.Add(path);
                    }
                }
                catch (Exception) { }
            }
            return paths;
        }

        // A game folder is the one holding GTA5.exe; users sometimes point at the exe itself.
        private static string NormalizeGtaFolder(string candidate)
        {
            // Accepts the folder itself or, when the path points inside the game folder, its
            // parent. D:\GTA\GTA5.exe fails the first check because it looks for
            // D:\GTA\GTA5.exe\GTA5.exe, then passes as D:\GTA.
            string path = CleanPath(candidate);
            if (path == null)
            {
                return null;
            }
            if (IsGtaFolder(path))
            {
                return path;
            }
            try
            {
                string parent = Path.GetDirectoryName(path);
                if (parent != null && IsGtaFolder(parent))
                {
                    return parent;
                }
            }
            catch (Exception) { }
            return null;
        }

        private static List<string> EpicInstallLocations()
        {
            var locations = new List<string>();
            try
            {
                // Every .item file in this folder is parsed as JSON on its own, so a bad file only
                // skips itself. A manifest whose DisplayName contains the title adds its
                // InstallLocation, which may be null.
                string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                    @"Epic\EpicGamesLauncher\Data\Manifests");
                if (!Directory.Exists(dir))
                {
                    return locations;
                }
                foreach (string item in Directory.GetFiles(dir, "*.item"))
                {
                    try
                    {
                        Dictionary<string, object> manifest = Json.ParseObject(File.ReadAllText(item, Encoding.UTF8));
                        string name = Json.GetString(manifest, "DisplayName");
                        if (name != null && name.IndexOf("Grand Theft Auto V", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            locations.Add(Json.GetString(manifest, "InstallLocation"));
                        }
                    }
                    catch (Exception) { }
                }
            }
            catch (Exception) { }
            return locations;
        }

        private static string ReadRegistry(RegistryHive hive, string subKey, string valueName)
        {
            // Each hive is read through the 64-bit view first, then the 32-bit one, and the first
            // non-blank string value wins. A value of another type is ignored.
            foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
            {
                try
                {
                    using (RegistryKey baseKey = RegistryKey.OpenBaseKey(hive, view))
                    using (RegistryKey key = baseKey.OpenSubKey(subKey))
                    {
                        if (key == null)
                        {
                            continue;
                        }
                        var value = key.GetValue(valueName) as string;
                        if (!string.IsNullOrWhiteSpace(value))
                        {
                            return value;
                        }
                    }
                }
                catch (Exception) { }
            }
            return null;
        }

        private static string ReadDefaultValue(RegistryKey root, string subKey)
        {
            try
            {
                using (RegistryKey key = root.OpenSubKey(subKey))
                {
                    // A null value name reads the key's default value, which holds the shell
                    // command line.
                    return key != null ? key.GetValue(null) as string : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string CleanPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return null;
            }
            // Strips spaces and surrounding quotes and turns forward slashes into backslashes, so
            // ' "D:/Games/GTA V/" ' becomes D:\Games\GTA V. Trailing backslashes are removed only
            // from paths longer than three characters, so a drive root such as C:\ keeps its
            // slash.
            path = path.Trim().Trim('"').Trim().Replace('/', '\\');
            if (path.Length > 3)
            {
                path = path.TrimEnd('\\');
            }
            return path.Length == 0 ? null : path;
        }

        private static bool FileExists(string folder, string fileName)
        {
            if (string.IsNullOrWhiteSpace(folder))
            {
                return false;
            }
            try
            {
                // Any exception while building or probing the path counts as not found.
                return File.Exists(Path.Combine(folder, fileName));
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
