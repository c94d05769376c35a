using System.Collections.Generic;
using System.Text;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Список серверов для экранов: из сведений шлюза, а если шлюз не ответил или серверов не
    /// прислал — один сервер из настроек подключения.
    /// </summary>
    internal static class ServerList
    {
        /// <summary>
        /// Строка из ответа шлюза в одну строку: управляющие символы становятся пробелами, края
        /// обрезаются, длина не больше maxLength. Null gives "", never null.
        /// </summary>
        public static string CleanLine(string text, int maxLength)
        {
            if (text == null)
            {
                return "";
            }
            var line = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                line.Append(char.IsControl(c) ? ' ' : c);
            }
            string result = line.ToString().Trim();
            return result.Length > maxLength ? result.Substring(0, maxLength).TrimEnd() : result;
        }

        /// <summary>
        /// Never empty: views take the first server without a check. A server without an address
        /// gets the configured one, and without a port the gate's game port.
        /// </summary>
        public static List<GameServer> Resolve(GateInfo info, ServerConfig config)
        {
            var servers = new List<GameServer>();
            int gamePort = info != null && info.GamePort > 0 ? info.GamePort : config.Port;
            if (info != null)
            {
                foreach (GameServer server in info.Servers)
                {
                    if (server == null)
                    {
                        continue;
                    }
                    if (string.IsNullOrWhiteSpace(server.Ip))
                    {
                        server.Ip = config.Ip;
                    }
                    if (server.Port <= 0)
                    {
                        server.Port = gamePort;
                    }
                    servers.Add(server);
                }
            }
            if (servers.Count == 0)
            {
                string name = info != null ? CleanLine(info.Name, 64) : "";
                servers.Add(new GameServer
                {
                    Name = name.Length > 0 ? name : "GTA SA:MP",
                    Ip = config.Ip,
                    Port = gamePort,
                    Password = config.Password
                });
            }
            return servers;
        }

        /// <summary>Сервер с данным id, иначе первый в списке.</summary>
        public static GameServer Pick(List<GameServer> servers, int preferredId)
        {
            foreach (GameServer server in servers)
            {
                if (server.Id == preferredId)
                {
                    return server;
                }
            }
            return servers.Count > 0 ? servers[0] : null;
        }

        /// <summary>
        /// Название сервера новости; null для общей записи (id 0) и для сервера не из списка.
        /// </summary>
        public static string NameOf(List<GameServer> servers, int serverId)
        {
            if (serverId <= 0)
            {
                return null;
            }
            foreach (GameServer server in servers)
            {
                if (server.Id == serverId)
                {
                    return server.Name;
                }
            }
            return null;
        }
    }
}
