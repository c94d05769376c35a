using System;
using System.IO;
using System.Reflection;

namespace RenviNia.Services
{
    internal static class AppConfig
    {
        /// <summary>При true вместо сайта используется тестовая авторизация (TestAuthService).</summary>
        public static readonly bool UseTestAuth = false;

        /// <summary>Папка с данными лаунчера.</summary>
        public static string DataDirectory
        {
            get
            {
                // This is per-user roaming AppData, so each Windows account keeps its own
                // settings and session.
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "CALRARO Games", "GTA5");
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
        /// The site service takes its address from ServerConfig.Load().
        /// </summary>
        public static IAuthService CreateAuthService()
        {
            if (UseTestAuth)
            {
                return new TestAuthService();
            }

            return new SiteAuthService(ServerConfig.Load().ApiUrl);
        }
    }
}
