using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace MiriZa.Services
{
	/// <summary>Что лаунчер нашёл на компьютере игрока.</summary>
	internal sealed class GameLocation
	{
		/// <summary>
		/// The found flags depend only on whether a path is null. Locate sets a path only after the
		/// exe has been seen in that folder.
		/// </summary>
		public bool SteamFound { get { return SteamPath != null; } }
		public bool RustFound  { get { return RustPath  != null; } }

		/// <summary>В Steam выполнен вход — только по реально запущенному Steam, не по настройкам.</summary>
		public bool SignedIn { get { return SteamId != null; } }

		/// <summary>Папка Steam, где лежит steam.exe.</summary>
		public string SteamPath;

		/// <summary>Папка Rust, где лежит RustClient.exe.</summary>
		public string RustPath;

		/// <summary>Запущен ли сейчас Steam.</summary>
		public bool SteamRunning;

		/// <summary>SteamID аккаунта вошедшего пользователя; null — вход не выполнен.</summary>
		public string SteamId;

		/// <summary>Готово к игре: Steam, вход и Rust — всё найдено.</summary>
		public bool Ready { get { return SteamFound && RustFound && SignedIn; } }
	}

	/// <summary>
	/// Находит, где установлен Steam, где установлен Rust и в какой аккаунт вошёл игрок.
	/// </summary>
	internal static class GameLocator
	{
		public const string SteamExe = "steam.exe";
		public const string RustExe  = "RustClient.exe";

		private static readonly Regex LibraryPathLine = new Regex(@"""path""\s*""([^""]+)""", RegexOptions.IgnoreCase);
		private static readonly Regex InstallDirLine  = new Regex(@"""installdir""\s*""([^""]+)""", RegexOptions.IgnoreCase);

		/// <summary>SteamID64 = эта константа + 32-битный номер аккаунта.</summary>
		private const long SteamIdBase = 76561197960265728L;

		public static GameLocation Locate(LauncherSettings settings)
		{
			// Null settings are allowed and mean a pure auto-search.
			string steam = FindSteam(settings == null ? null : settings.SteamPath);
			GameLocation location = new GameLocation();
			location.SteamPath = steam;
			location.RustPath = FindRust(settings == null ? null : settings.RustPath, steam);
			// The account is read even when no Steam folder was found, because it depends on the
			// running process, not on the folder.
			ReadActiveAccount(location);
			return location;
		}

		/// <summary>
		/// Папка Steam: сначала путь из настроек → реестр → стандартная папка в Program Files.
		/// Вход в аккаунт отсюда НЕ определяется — он привязан к запущенному процессу Steam.
		/// </summary>
		public static string FindSteam(string userPath)
		{
			// SteamExe holds a file path, so only its directory is used as a candidate.
			string fromRegistry = ReadRegistry(RegistryHive.CurrentUser, @"Software\Valve\Steam", "SteamExe");

			// Candidates are listed in priority order, and the first one that contains steam.exe
			// wins. Null or blank entries are skipped.
			string[] candidates =
			{
				userPath,
				ReadRegistry(RegistryHive.CurrentUser,  @"Software\Valve\Steam", "SteamPath"),
				fromRegistry == null ? null : SafeDirectoryName(fromRegistry),
				ReadRegistry(RegistryHive.LocalMachine, @"SOFTWARE\Valve\Steam", "InstallPath"),
				Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Steam")
			};

			foreach (string candidate in candidates)
			{
				string folder = CleanPath(candidate);
				if (IsSteamFolder(folder)) return folder;
			}

			return null;
		}

		/// <summary>
		/// Папка Rust ищется сразу в нескольких местах — не только в «steamapps\common\Rust».
		/// Библиотек Steam бывает много: их перечень лежит в libraryfolders.vdf.
		/// </summary>
		public static string FindRust(string userPath, string steamFolder)
		{
			// A user path without RustClient.exe quietly falls back to searching the libraries.
			string explicitPath = CleanPath(userPath);
			if (IsRustFolder(explicitPath)) return explicitPath;

			foreach (string library in SteamLibraries(steamFolder))
			{
				try
				{
					string steamapps = Path.Combine(library, "steamapps");

					// Папка установки берётся из appmanifest_252490.acf — там указано «installdir»,
					// а он не обязательно равен «Rust».
					string manifest = Path.Combine(steamapps, "appmanifest_" + AppConfig.RustAppId + ".acf");

					// "Rust" is used when the manifest is missing or has no installdir line.
					string installDir = "Rust";
					if (File.Exists(manifest))
					{
						Match match = InstallDirLine.Match(File.ReadAllText(manifest, System.Text.Encoding.UTF8));
						if (match.Success) installDir = Unescape(match.Groups[1].Value);
					}

					string candidate = Path.Combine(steamapps, "common", installDir);
					if (IsRustFolder(candidate)) return candidate;
				}
				catch (Exception)
				{
					// Пропускаем битую библиотеку и проверяем дальше.
				}
			}

			return null;
		}

		/// <summary>Короткая запись SteamID: последние четыре цифры.</summary>
		public static string ShortSteamId(string steamId)
		{
			if (string.IsNullOrEmpty(steamId)) return "";
			// For example, "76561197960278073" becomes "…8073". IDs of 4 characters or fewer are
			// kept whole.
			return "…" + (steamId.Length > 4 ? steamId.Substring(steamId.Length - 4) : steamId);
		}

		public static bool IsSteamFolder(string folder)
		{
			return FileExists(folder, SteamExe);
		}

		public static bool IsRustFolder(string folder)
		{
			return FileExists(folder, RustExe);
		}

		/// <summary>Запущен ли процесс RustClient.exe прямо сейчас.</summary>
		public static bool IsRustRunning()
		{
			try
			{
				// GetProcessesByName expects the name without ".exe".
				Process[] processes = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(RustExe));
				// Only the count is needed, so each Process handle is disposed at once.
				foreach (Process process in processes) process.Dispose();
				return processes.Length > 0;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Вход в Steam: ActiveUser из реестра, если процесс Steam с записанным pid жив.
		/// </summary>
		private static void ReadActiveAccount(GameLocation location)
		{
			try
			{
				using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam\ActiveProcess"))
				{
					if (key == null) return;

					// A pid of 0 or a dead process means Steam is not running, and SteamId then
					// stays null whatever ActiveUser holds.
					int pid = Convert.ToInt32(key.GetValue("pid", 0), CultureInfo.InvariantCulture);
					location.SteamRunning = pid > 0 && IsProcessAlive(pid);
					if (!location.SteamRunning) return;

					// The DWORD is read as int and masked back to unsigned 32 bits, so -1 becomes
					// 4294967295. An ActiveUser of 0 yields no SteamId.
					long account = Convert.ToInt32(key.GetValue("ActiveUser", 0), CultureInfo.InvariantCulture) & 0xFFFFFFFFL;
					location.SteamId = SteamIdFromAccount(account);
				}
			}
			catch (Exception)
			{
				// Нет реестра или запись не прочитана — считаем, что вход не выполнен.
			}
		}

		private static bool IsProcessAlive(int pid)
		{
			try
			{
				using (Process process = Process.GetProcessById(pid))
				{
					return !process.HasExited;
				}
			}
			catch (Exception)
			{
				return false; // процесса уже нет
			}
		}

		/// <summary>SteamID64 = base + AccountID (uint32).</summary>
		internal static string SteamIdFromAccount(long accountId)
		{
			// For example, account 12345 gives 76561197960265728 + 12345 = 76561197960278073. Zero
			// or a negative number means no user.
			if (accountId <= 0) return null;
			return (SteamIdBase + accountId).ToString(CultureInfo.InvariantCulture);
		}

		/// <summary>Пути библиотек из libraryfolders.vdf.</summary>
		internal static List<string> LibrariesFromVdf(string vdf)
		{
			var result = new List<string>();
			foreach (Match match in LibraryPathLine.Matches(vdf ?? ""))
			{
				string path = CleanPath(Unescape(match.Groups[1].Value));
				// This duplicate check is case-sensitive; SteamLibraries repeats it ignoring case.
				if (path != null && !result.Contains(path)) result.Add(path);
			}

			return result;
		}

		/// <summary>Список библиотек Steam: основная папка плюс всё из libraryfolders.vdf.</summary>
		private static List<string> SteamLibraries(string steamFolder)
		{
			var result = new List<string>();
			if (string.IsNullOrWhiteSpace(steamFolder)) return result;

			// The main Steam folder always comes first, so it is searched before any other
			// library.
			result.Add(steamFolder);

			// libraryfolders.vdf лежит либо в steamapps, либо в config — встречается в обоих местах.
			foreach (string relative in new[] { @"steamapps\libraryfolders.vdf", @"config\libraryfolders.vdf" })
			{
				try
				{
					string file = Path.Combine(steamFolder, relative);
					if (!File.Exists(file)) continue;

					string vdf = File.ReadAllText(file, System.Text.Encoding.UTF8);
					foreach (string path in LibrariesFromVdf(vdf))
					{
						// Paths that differ only in letter case count as one library.
						if (!result.Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)))
							result.Add(path);
					}
				}
				catch (Exception)
				{
					// Нечитаемый файл не должен ломать поиск папки с игрой.
				}
			}

			return result;
		}

		/// <summary>VDF-строки используют двойные обратные слеши.</summary>
		private static string Unescape(string value)
		{
			// For example, "D:\\SteamLibrary" becomes "D:\SteamLibrary".
			return (value ?? "").Replace(@"\\", @"\");
		}

		private static string ReadRegistry(RegistryHive hive, string subKey, string valueName)
		{
			// The 64-bit view is tried first, then the 32-bit view. The first non-blank string
			// wins, and values that are not strings are ignored.
			foreach (RegistryView view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
			{
				try
				{
					using (RegistryKey root = RegistryKey.OpenBaseKey(hive, view))
					using (RegistryKey key = root.OpenSubKey(subKey))
					{
						if (key == null) continue;

						string value = key.GetValue(valueName) as string;
						if (!string.IsNullOrWhiteSpace(value)) return value;
					}
				}
				catch (Exception)
				{
					// Нет доступа или раздела — продолжаем поиск по другим источникам.
				}
			}

			return null;
		}

		private static string SafeDirectoryName(string path)
		{
			try
			{
				// For example, "c:/program files (x86)/steam/steam.exe" becomes "c:\program files
				// (x86)\steam". A path that throws gives null.
				return Path.GetDirectoryName(path.Replace('/', '\\'));
			}
			catch (Exception)
			{
				return null;
			}
		}

		private static string CleanPath(string path)
		{
			if (string.IsNullOrWhiteSpace(path)) return null;
			path = path.Trim().Trim('"').Trim().Replace('/', '\\');
			// A root such as "C:\" keeps its slash. Blank input gives null, unlike the version in
			// SettingsView, which gives "".
			if (path.Length > 3) path = path.TrimEnd('\\');
			return path.Length == 0 ? null : path;
		}

		private static bool FileExists(string folder, string fileName)
		{
			if (string.IsNullOrWhiteSpace(folder)) return false;
			try
			{
				// Path.Combine throws on invalid path characters, and that case counts as "file
				// not there".
				return File.Exists(Path.Combine(folder, fileName));
			}
			catch (Exception)
			{
				return false;
			}
		}
	}
}
