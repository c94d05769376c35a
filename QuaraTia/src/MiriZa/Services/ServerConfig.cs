using System;
using System.IO;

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
        /// The built-in defaults, with the API address from rust.json in the data folder when the
        /// file holds one. A missing or broken file leaves the defaults.
        /// </summary>
        public static ServerConfig Load()
        {
            ServerConfig config = new ServerConfig();
            try
            {
                string file = Path.Combine(AppConfig.DataDirectory, AppConfig.ServerConfigFileName);
                string apiUrl = File.Exists(file) ? Json.GetString(Json.ParseObject(File.ReadAllText(file)), "apiUrl") : null;
                if (!string.IsNullOrWhiteSpace(apiUrl)) config.ApiUrl = apiUrl.Trim();
            }
            catch (Exception)
            {
            }
            return config;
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
