using System;

namespace MiriZa.Services
{
    internal sealed class ServerConfig
    {
        /// <summary>
        /// Endpoint names are appended to this; SiteAuthService adds the trailing slash if it is
        /// missing.
        /// </summary>
        public string ApiUrl = "https://games-site.example/games/api/rust/";

        /// <summary>
        /// Always returns the built-in defaults; nothing is read from disk.
        /// </summary>
        public static ServerConfig Load()
        {
            return new ServerConfig();
        }
    }

    /// <summary>Текущее состояние игрового сервера.</summary>
    internal sealed class ServerStatus
    {
        public bool Online;
        public int Players;
        public int MaxPlayers;
        public string Version;
        public string Info;
    }
}
