using System;
using System.Threading.Tasks;

namespace VELTAVIO.Services
{
    /// <summary>Ответ сервера SA-MP на запрос состояния.</summary>
    internal sealed class ServerStatus
    {
        public int Players;
        public int MaxPlayers;
        public int PingMs;
        /// <summary>Режим, который сообщает сам сервер; может быть пустым.</summary>
        public string GameMode;
    }

    /// <summary>
    /// Опрос сервера по протоколу запросов SA-MP (UDP на игровой порт).
    /// </summary>
    internal static class ServerStatusService
    {
        /// <summary>Состояние сервера; null — сервер не ответил.</summary>
        public static Task<ServerStatus> QueryAsync(string ip, int port)
        {
            throw new NotImplementedException();
        }
    }
}
