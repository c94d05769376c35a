using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        /// <summary>
        /// How long to wait for the answer; a server that is slower counts as offline.
        /// </summary>
        private const int TimeoutMs = 2000;

        /// <summary>
        /// Состояние сервера; null — сервер не ответил. Never throws: a name that does not
        /// resolve to IPv4, no answer within the timeout and a malformed answer all give null.
        /// </summary>
        public static async Task<ServerStatus> QueryAsync(string ip, int port)
        {
            try
            {
                IPAddress address = await ResolveAsync(ip);
                if (address == null || port <= 0 || port > 65535)
                {
                    return null;
                }
                byte[] request = Header(address, port);
                using (var client = new UdpClient(AddressFamily.InterNetwork))
                {
                    // Connect only fixes the peer: answers from other addresses are dropped.
                    client.Connect(address, port);
                    var clock = Stopwatch.StartNew();
                    await client.SendAsync(request, request.Length);
                    Task<UdpReceiveResult> receive = client.ReceiveAsync();
                    if (await Task.WhenAny(receive, Task.Delay(TimeoutMs)) != receive)
                    {
                        // Disposing the client ends the pending receive.
                        return null;
                    }
                    int ping = (int)clock.ElapsedMilliseconds;
                    ServerStatus status = Parse(receive.Result.Buffer, request);
                    if (status != null)
                    {
                        status.PingMs = ping;
                    }
                    return status;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static async Task<IPAddress> ResolveAsync(string host)
        {
            IPAddress address;
            if (string.IsNullOrWhiteSpace(host))
            {
                return null;
            }
            if (IPAddress.TryParse(host.Trim(), out address))
            {
                return address.AddressFamily == AddressFamily.InterNetwork ? address : null;
            }
            // The query carries the server's IPv4 address, so only an IPv4 address will do.
            foreach (IPAddress candidate in await Dns.GetHostAddressesAsync(host.Trim()))
            {
                if (candidate.AddressFamily == AddressFamily.InterNetwork)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Запрос «i» (информация о сервере): "SAMP", четыре байта адреса, порт (младший байт
        /// первым) и код запроса.
        /// </summary>
        private static byte[] Header(IPAddress address, int port)
        {
            var packet = new byte[11];
            Encoding.ASCII.GetBytes("SAMP").CopyTo(packet, 0);
            address.GetAddressBytes().CopyTo(packet, 4);
            packet[8] = (byte)(port & 0xFF);
            packet[9] = (byte)(port >> 8);
            packet[10] = (byte)'i';
            return packet;
        }

        /// <summary>
        /// Ответ повторяет 11 байт запроса, затем: пароль (1 байт), игроки и максимум (по 2 байта),
        /// название, режим и язык (длина 4 байта и текст). Null when the echo does not match or the
        /// answer is cut short.
        /// </summary>
        private static ServerStatus Parse(byte[] answer, byte[] request)
        {
            if (answer == null || answer.Length < request.Length + 5)
            {
                return null;
            }
            for (int i = 0; i < request.Length; i++)
            {
                if (answer[i] != request[i])
                {
                    return null;
                }
            }
            try
            {
                using (var reader = new BinaryReader(new MemoryStream(answer, request.Length, answer.Length - request.Length)))
                {
                    reader.ReadByte(); // пароль
                    var status = new ServerStatus
                    {
                        Players = reader.ReadUInt16(),
                        MaxPlayers = reader.ReadUInt16()
                    };
                    ReadText(reader); // название
                    status.GameMode = ReadText(reader).Trim();
                    return status;
                }
            }
            catch (EndOfStreamException)
            {
                // A cut answer counts as no answer.
                return null;
            }
        }

        private static string ReadText(BinaryReader reader)
        {
            int length = reader.ReadInt32();
            if (length < 0 || length > 4096)
            {
                throw new EndOfStreamException();
            }
            // Серверы SA-MP пишут текст в кодировке Windows-1251.
            return Encoding.GetEncoding(1251).GetString(reader.ReadBytes(length));
        }
    }
}
