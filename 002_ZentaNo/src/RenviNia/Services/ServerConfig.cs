using System;

namespace RenviNia.Services
{
    // Настройки лаунчера, зашитые на этапе сборки: адрес API сайта.
    internal sealed class ServerConfig
    {
        /// <summary>
        /// The trailing slash is optional, because SiteAuthService adds one if missing.
        /// </summary>
        public string ApiUrl = "https://calraro.example/games/api/gtav/";

        /// <summary>
        /// Always returns the built-in defaults and reads nothing.
        /// </summary>
        public static ServerConfig Load()
        {
            return new ServerConfig();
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
