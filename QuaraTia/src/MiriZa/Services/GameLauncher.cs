using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace MiriZa.Services
{
	/// <summary>
	/// Запуск Rust через Steam с подключением к серверу (host:port).
	/// </summary>
	internal static class GameLauncher
	{
		// Адрес сервера приходит с сайта — защищаемся: только digits/letters/./-/: и порт, иначе не запускаем.
		private static readonly Regex AddressFormat = new Regex(@"\A[A-Za-z0-9.\-]{3,80}:[0-9]{1,5}\z");

		/// <summary>
		/// Запускает Rust через steam.exe и передаёт игре адрес сервера.
		/// </summary>
		public static void Launch(string address, string steamFolder)
		{
			if (string.IsNullOrWhiteSpace(address) || !AddressFormat.IsMatch(address))
				throw new InvalidOperationException("Сайт не сообщил адрес сервера. Попробуйте нажать «ИГРАТЬ» ещё раз.");

			string steamPath = string.IsNullOrWhiteSpace(steamFolder) ? null :
				Path.Combine(steamFolder, GameLocator.SteamExe);

			if (steamPath == null || !File.Exists(steamPath))
				throw new FileNotFoundException("Не найден steam.exe. Укажите папку Steam в настройках лаунчера.");

			// Если Rust уже запущена, Steam не запустит её повторно и не передаст адрес — игрок попадёт в меню.
			if (GameLocator.IsRustRunning())
				throw new InvalidOperationException("Rust уже запущена. Закройте игру и нажмите «ИГРАТЬ» ещё раз — иначе Steam не передаст ей адрес сервера.");

			// steam.exe is started directly, with the Steam folder as its working directory.
			var startInfo = new ProcessStartInfo(steamPath)
			{
				Arguments = LaunchArguments(address),
				WorkingDirectory = steamFolder,
				UseShellExecute = false
			};

			Process.Start(startInfo);
		}

		/// <summary>Аргументы steam.exe: Rust + connect host:port.</summary>
		internal static string LaunchArguments(string address)
		{
			// For example, "play.example.net:28015" gives "-applaunch 252490 +connect
			// play.example.net:28015".
			return "-applaunch " + AppConfig.RustAppId + " +connect " + address;
		}

		/// <summary>Запускает Steam напрямую через steam.exe.</summary>
		public static void StartSteam(string steamFolder)
		{
			string steamPath = string.IsNullOrWhiteSpace(steamFolder) ? null :
				Path.Combine(steamFolder, GameLocator.SteamExe);

			if (steamPath == null || !File.Exists(steamPath))
				throw new FileNotFoundException("Не найден steam.exe. Укажите папку Steam в настройках лаунчера.");

			var startInfo = new ProcessStartInfo(steamPath)
			{
				WorkingDirectory = steamFolder,
				UseShellExecute = false
			};

			Process.Start(startInfo);
		}

		/// <summary>Ссылка Steam на установку Rust (если игры нет).</summary>
		public static string InstallUrl
		{
			get { return "steam://install/" + AppConfig.RustAppId; }
		}

		/// <summary>Карточка Rust в браузере (без Steam).</summary>
		public static string StoreUrl
		{
			get { return "https://store.steampowered.com/app/" + AppConfig.RustAppId + "/Rust/"; }
		}
	}
}
