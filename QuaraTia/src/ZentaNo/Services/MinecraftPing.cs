/*
 * Asks a Minecraft server for its player counts using the Server List Ping exchange over TCP.
 * QueryAsync connects, sends a handshake followed by an empty status request, each framed with a
 * VarInt length, then reads the reply's length, packet id and JSON string. Parse pulls
 * players.online and players.max out of the JSON. Timeouts and network failures become
 * Status.Down, while cancellation by the caller lets the exception through. WriteVarInt,
 * ReadVarIntAsync and ReadExactlyAsync implement the length-prefixed encoding shared by every
 * packet.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ZentaNo.Services
{
    /// <summary>
    /// Легковесный клиент протокола Server List Ping. Он читает только онлайн.
    /// </summary>
    public static class MinecraftPing
    {
        private const int ProtocolVersion = 47; // Minecraft 1.8.x
        /// <summary>
        /// Upper bound of 524288 bytes for the JSON length the server announces. It stops a hostile
        /// or broken length from allocating a huge buffer.
        /// </summary>
        private const int MaxResponseBytes = 512 * 1024;

        /// <summary>
        /// Immutable result. Down is one shared instance used for every unreachable server.
        /// </summary>
        public sealed class Status
        {
            public Status(bool isUp, int online, int max)
            {
                IsUp = isUp;
                Online = online;
                Max = max;
            }

            public bool IsUp { get; private set; }
            public int Online { get; private set; }
            public int Max { get; private set; }

            public static readonly Status Down = new Status(false, 0, 0);
        }

        public static async Task<Status> QueryAsync(string host, int port, TimeSpan timeout, CancellationToken cancellationToken)
        {
            using (TcpClient client = new TcpClient())
            using (CancellationTokenSource timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken))
            using (timeoutSource.Token.Register(() => client.Close()))
            {
                timeoutSource.CancelAfter(timeout);
                try
                {
                    await client.ConnectAsync(host, port).ConfigureAwait(false);
                    NetworkStream stream = client.GetStream();
                    await SendAsync(stream, BuildHandshake(host, port)).ConfigureAwait(false);
                    await SendAsync(stream, new byte[] { 0 }).ConfigureAwait(false); // Status Request
                    // The outer packet length is read and ignored, because the JSON's own length
                    // prefix drives the body read.
                    await ReadVarIntAsync(stream).ConfigureAwait(false);
                    int packetId = await ReadVarIntAsync(stream).ConfigureAwait(false);
                    if (packetId != 0x00) throw new InvalidDataException("Неожиданный пакет " + packetId);
                    int length = await ReadVarIntAsync(stream).ConfigureAwait(false);
                    if (length <= 0 || length > MaxResponseBytes) throw new InvalidDataException("Размер ответа " + length);
                    byte[] body = await ReadExactlyAsync(stream, length).ConfigureAwait(false);
                    return Parse(Encoding.UTF8.GetString(body));
                }
                catch (Exception) when (timeoutSource.IsCancellationRequested && !cancellationToken.IsCancellationRequested)
                {
                    return Status.Down;
                }
                catch (SocketException) when (!cancellationToken.IsCancellationRequested)
                {
                    return Status.Down;
                }
                catch (IOException) when (!cancellationToken.IsCancellationRequested)
                {
                    return Status.Down;
                }
                catch (ObjectDisposedException) when (!cancellationToken.IsCancellationRequested)
                {
                    return Status.Down;
                }
            }
        }

        /// <summary>
        /// A missing players object or missing fields give 0, and negative numbers are clamped to
        /// 0. IsUp is true whenever valid JSON arrived.
        /// </summary>
        private static Status Parse(string json)
        {
            JToken players = JObject.Parse(json)["players"];
            int online = (int?)players?["online"] ?? 0;
            int max = (int?)players?["max"] ?? 0;
            return new Status(true, Math.Max(0, online), Math.Max(0, max));
        }

        /// <summary>
        /// Handshake body: packet id 0, protocol version, host as a UTF-8 string with a VarInt
        /// length, port as two big-endian bytes, and next state 1. For example, port 25565 (0x63DD)
        /// is written as 0x63, 0xDD.
        /// </summary>
        private static byte[] BuildHandshake(string host, int port)
        {
            using (MemoryStream packet = new MemoryStream())
            {
                WriteVarInt(packet, 0x00);
                WriteVarInt(packet, ProtocolVersion);
                byte[] hostBytes = Encoding.UTF8.GetBytes(host);
                WriteVarInt(packet, hostBytes.Length);
                packet.Write(hostBytes, 0, hostBytes.Length);
                packet.WriteByte((byte)(port >> 8));
                packet.WriteByte((byte)(port & 0xFF));
                WriteVarInt(packet, 1); // next state: status
                return packet.ToArray();
            }
        }

        /// <summary>
        /// Prepends the VarInt length. The one-byte status request { 0 } goes out as { 1, 0 }.
        /// </summary>
        private static async Task SendAsync(Stream stream, byte[] packet)
        {
            using (MemoryStream framed = new MemoryStream())
            {
                WriteVarInt(framed, packet.Length);
                framed.Write(packet, 0, packet.Length);
                byte[] bytes = framed.ToArray();
                await stream.WriteAsync(bytes, 0, bytes.Length).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Writes 7 bits per byte, low group first, with the high bit marking that more bytes
        /// follow. For example, 300 becomes 0xAC, 0x02. Negative values are cast to uint and take
        /// five bytes.
        /// </summary>
        private static void WriteVarInt(Stream stream, int value)
        {
            uint unsigned = unchecked((uint)value);
            do
            {
                byte part = (byte)(unsigned & 0x7F);
                unsigned >>= 7;
                if (unsigned != 0) part |= 0x80;
                stream.WriteByte(part);
            } while (unsigned != 0);
        }

        private static async Task<int> ReadVarIntAsync(Stream stream)
        {
            int value = 0;
            // Positions 0, 7, 14, 21 and 28 allow at most five bytes. A sixth continuation byte
            // throws.
            for (int position = 0; position < 35; position += 7)
            {
                byte[] current = await ReadExactlyAsync(stream, 1).ConfigureAwait(false);
                value |= (current[0] & 0x7F) << position;
                if ((current[0] & 0x80) == 0) return value;
            }
            throw new InvalidDataException("Слишком длинное число VarInt");
        }

        private static async Task<byte[]> ReadExactlyAsync(Stream stream, int count)
        {
            byte[] buffer = new byte[count];
            int offset = 0;
            while (offset < count)
            {
                int read = await stream.ReadAsync(buffer, offset, count - offset).ConfigureAwait(false);
                // A zero-byte read means end of stream, so it is reported as an IOException rather
                // than looping forever.
                if (read == 0) throw new IOException("Сервер закрыл соединение");
                offset += read;
            }
            return buffer;
        }
    }
}
