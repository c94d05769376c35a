namespace VELTAVIO.Services
{
    /// <summary>
    /// Игровой сервер из списка шлюза. Name, Mode and Description are never null; an empty Mode
    /// or Description means the gate gave none.
    /// </summary>
    internal sealed class GameServer
    {
        public int Id;
        public string Name = "";
        public string Mode = "";
        public string Description = "";
        /// <summary>
        /// Empty means the gate's own host (see ToConfig).
        /// </summary>
        public string Ip;
        public int Port;
        public string Password;
        /// <summary>Null — картинки нет, остаётся заглушка.</summary>
        public string IconUrl;
        public string ImageUrl;

        /// <summary>Название с режимом, например «Calraro · Role Play».</summary>
        public string Title
        {
            get { return string.IsNullOrEmpty(Mode) ? Name ?? "" : Name + " · " + Mode; }
        }

        /// <summary>Параметры подключения к этому серверу для запуска игры.</summary>
        public ServerConfig ToConfig(string gateBaseUrl)
        {
            return new ServerConfig
            {
                Gate = gateBaseUrl,
                Ip = string.IsNullOrWhiteSpace(Ip) ? ServerConfig.HostOf(gateBaseUrl) : Ip,
                Port = Port,
                Password = Password
            };
        }
    }
}
