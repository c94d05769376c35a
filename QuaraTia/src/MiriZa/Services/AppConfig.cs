using System;
using System.IO;
using System.Reflection;

namespace MiriZa.Services
{
	internal static class AppConfig
	{
		/// <summary>Адрес сайта.</summary>
		public const string SiteUrl = "https://games-site.example";

		/// <summary>Адрес API по умолчанию.</summary>
		public const string ApiUrl = "https://games-site.example/games/api/rust/";

		/// <summary>Имя файла конфигурации сервера.</summary>
		public const string ServerConfigFileName = "rust.json";

		/// <summary>Steam AppID игры Rust.</summary>
		public const int RustAppId = 252490;

		/// <summary>Как часто обновлять состояние сервера.</summary>
		public const int StatusPollSeconds = 10;

		/// <summary>Сколько ждать ответа от самого сервера.</summary>
		public const int StatusTimeoutMs = 3000;

		/// <summary>При true вместо сайта используется тестовая авторизация (TestAuthService).</summary>
		public static readonly bool UseTestAuth = false;

		/// <summary>Папка с данными лаунчера.</summary>
		public static string DataDirectory
		{
			get
			{
				// This is per-user roaming AppData, so each Windows account keeps its own
				// settings.
				return Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"CALRARO Games", "RUST");
			}
		}

		/// <summary>Версия лаунчера — берётся из сборки.</summary>
		public static string Version
		{
			get
			{
				return Assembly.GetExecutingAssembly().GetName().Version.ToString(3);
			}
		}

		/// <summary>
		/// The site service takes its address from ServerConfig.Load(); the ApiUrl constant is not
		/// read here.
		/// </summary>
		public static IAuthService CreateAuthService()
		{
			if (UseTestAuth)
				return new TestAuthService();

			return new SiteAuthService(ServerConfig.Load().ApiUrl);
		}
	}
}
