using System;

namespace RenviNia.Services
{
    // Настройки лаунчера, зашитые на этапе сборки: адрес API сайта и адрес загрузки FiveM.
    internal sealed class ServerConfig
    {
        /// <summary>
        /// The trailing slash is optional, because SiteAuthService adds one if missing.
        /// </summary>
        public string ApiUrl = "https://calraro.example/games/api/gtav/";

        /// <summary>
        /// Where FivemInstaller downloads FiveM.exe from. The client installs the rest of its files
        /// itself on first start.
        /// </summary>
        public string FivemUrl = "https://runtime.fivem.net/client/FiveM.exe";

        private static readonly ServerConfig Defaults = new ServerConfig();

        /// <summary>
        /// Always returns the built-in defaults and reads nothing. Every call gets the same
        /// instance, so a value changed on it holds for the whole program.
        /// </summary>
        public static ServerConfig Load()
        {
            return Defaults;
        }
    }

    internal sealed class ServerStatus
    {
        public bool Online;
        public int Players;
        public int MaxPlayers;
        public string Version;
    }
}
