/*
 * Keeps a UDP link to a voice proxy at one fixed endpoint. The constructor opens a socket, starts
 * a background receive thread and starts a timer that sends a hello with the 16-byte key every two
 * seconds. Hello replies set the session id, state and player id, and only after that can
 * SendFrame send voice. Incoming voice frames and mix tables are parsed on the receive thread and
 * raised as events, so handlers run off the UI thread. Every packet starts with 'B', 'V', the
 * version and a type byte; multi-byte fields are little-endian.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace VELTAVIO.Services.Voice
{
    /// <summary>
    /// Every state except Connecting comes from the status byte of a hello reply; Connecting is the
    /// starting state and the state after the proxy goes silent.
    /// </summary>
    internal enum VoiceLinkState { Connecting, NotInGame, Ready, Rejected }

    internal struct VoiceGain
    {
        public int Speaker;
        public byte Left;
        public byte Right;
    }

    // UDP-связка голосового чата с прокси: рукопожатие, keepalive, приём кадров.
    // Голос в чистом UDP — потерянный кадр не должен задерживать следующие (в TCP
    // пакеты стояли бы в очереди за потерянным).
    // При смене сети IP/порт у клиента новые: достаточно снова прислать hello,
    // и прокси переучит адрес — сессия жива, пока есть хоть какие-то пакеты.
    internal sealed class VoiceLink : IDisposable
    {
        private const byte Version = 1;
        private const byte TypeHello = 1;
        private const byte TypeVoice = 2;
        private const byte TypeMix = 3;
        private const byte TypeBye = 4;

        // hello идёт и пока нет ответа — это же и проковыривает NAT.
        private const int HelloIntervalMs = 2000;

        // Если прокси уже отвечал, а потом замолчал дольше этого срока, связь
        // снова считается устанавливаемой.
        private const int SilenceMs = 7000;

        private readonly IPEndPoint _gate;
        private readonly byte[] _key;
        private readonly Socket _socket;
        private readonly Thread _receiver;
        private readonly Timer _hello;
        private volatile bool _closed;

        /// <summary>
        /// Session id from the last hello reply, echoed in voice and bye packets; it stays zero
        /// until a reply arrives.
        /// </summary>
        private uint _sid;
        /// <summary>
        /// Incremented before each voice send, so the first frame carries 1; it wraps from 65535 to
        /// 0.
        /// </summary>
        private ushort _seq;

        public event Action<int, ushort, byte[]> FrameReceived;
        /// <summary>Микс-матрица: кому, с какой громкостью слышен каждый чужой голос.</summary>
        public event Action<VoiceGain[]> MixReceived;
        public event Action<VoiceLinkState> StateChanged;

        public VoiceLinkState State { get; private set; }
        public int PlayerId { get; private set; }

        private long _lastReply = -1; // мс от старта процесса; -1 — ответа ещё не было

        public VoiceLink(IPAddress address, int port, string keyHex)
        {
            _key = ParseKey(keyHex);
            if (_key == null) throw new ArgumentException("Некорректный ключ голосового чата.");

            _gate = new IPEndPoint(address, port);
            PlayerId = -1;
            State = VoiceLinkState.Connecting;

            _socket = new Socket(address.AddressFamily, SocketType.Dgram, System.Net.Sockets.ProtocolType.Udp);
            // На Windows отправка UDP-пакета, для которого прокси ещё не ответил
            // ICMP «порт недоступен», помечает сокет как отключённый и после этого
            // выбрасывает исключения на приёме. Голосовому сокету ICMP не нужен.
            try { _socket.IOControl(-1744830452, new byte[4], null); } catch (Exception) { }
            // The socket is bound before the receive thread starts, because receiving on an
            // unbound UDP socket fails; port 0 lets the system choose the port.
            _socket.Bind(new IPEndPoint(address.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0));

            _receiver = new Thread(ReceiveLoop) { IsBackground = true, Name = "voice-link" };
            _receiver.Start();

            // A due time of 0 sends the first hello at once; the timer callback runs on a pool
            // thread at the same time as the receive thread.
            _hello = new Timer(delegate { SendHello(); }, null, 0, HelloIntervalMs);
        }

        internal static byte[] ParseKey(string hex)
        {
            // Accepts exactly 32 hex digits of either case, two per byte with the high digit
            // first; any other length or character gives null, which the constructor turns into
            // ArgumentException.
            if (hex == null || hex.Length != 32) return null;
            var bytes = new byte[16];
            for (int i = 0; i < 16; i++)
            {
                int hi = HexValue(hex[i * 2]), lo = HexValue(hex[i * 2 + 1]);
                if (hi < 0 || lo < 0) return null;
                bytes[i] = (byte)((hi << 4) | lo);
            }
            return bytes;
        }

        private static int HexValue(char c)
        {
            if (c >= '0' && c <= '9') return c - '0';
            if (c >= 'a' && c <= 'f') return c - 'a' + 10;
            if (c >= 'A' && c <= 'F') return c - 'A' + 10;
            return -1;
        }

        private static long Now
        {
            get { return System.Diagnostics.Stopwatch.GetTimestamp() * 1000 / System.Diagnostics.Stopwatch.Frequency; }
        }

        private void SendHello()
        {
            if (_closed) return;
            var heard = Interlocked.Read(ref _lastReply);
            // Once a reply has been heard, more than seven seconds without any packet sets the
            // link back to Connecting with no player id; hellos keep going in either case.
            if (heard >= 0 && Now - heard > SilenceMs) SetState(VoiceLinkState.Connecting, -1);

            var packet = new byte[4 + 16];
            Header(packet, TypeHello);
            System.Buffer.BlockCopy(_key, 0, packet, 4, 16);
            Send(packet);
        }

        public void SendFrame(byte[] frame)
        {
            if (_closed || State != VoiceLinkState.Ready || frame == null) return;
            // Voice packet layout: 4-byte header, session id in bytes 4–7, sequence in bytes 8–9,
            // then the frame; e.g. a 100-byte frame gives a 110-byte packet.
            var packet = new byte[10 + frame.Length];
            Header(packet, TypeVoice);
            uint sid = _sid;
            packet[4] = (byte)sid; packet[5] = (byte)(sid >> 8); packet[6] = (byte)(sid >> 16); packet[7] = (byte)(sid >> 24);
            ushort seq = unchecked(++_seq);
            packet[8] = (byte)seq; packet[9] = (byte)(seq >> 8);
            System.Buffer.BlockCopy(frame, 0, packet, 10, frame.Length);
            Send(packet);
        }

        private void ReceiveLoop()
        {
            var buffer = new byte[2048];
            // The endpoint must be of the socket's family, or ReceiveFrom throws at once.
            EndPoint any = new IPEndPoint(_gate.AddressFamily == AddressFamily.InterNetworkV6 ? IPAddress.IPv6Any : IPAddress.Any, 0);
            while (!_closed)
            {
                int length;
                try { length = _socket.ReceiveFrom(buffer, ref any); }
                catch (SocketException) { if (_closed) break; continue; }
                catch (Exception) { break; }

                var from = (IPEndPoint)any;
                // Datagrams from any other address or port are ignored, as are those without the
                // 'B', 'V', version header.
                if (from.Port != _gate.Port || !from.Address.Equals(_gate.Address)) continue;
                if (length < 4 || buffer[0] != 'B' || buffer[1] != 'V' || buffer[2] != Version) continue;
                try { Handle(buffer, length); } catch (Exception ex) { Log.Write("Голос: сбой при разборе пакета — " + ex.Message); }
            }
        }

        private void Handle(byte[] data, int length)
        {
            // Any packet from the proxy with a valid header, of any type, counts as a reply for
            // the silence check.
            Interlocked.Exchange(ref _lastReply, Now);
            switch (data[3])
            {
                case TypeHello:
                {
                    // Hello reply: session id in bytes 4–7, status in byte 8 (0 Ready, 2
                    // NotInGame, anything else Rejected), and player id in bytes 9–10, where
                    // 0xFFFF means no player.
                    if (length != 11) return;
                    _sid = (uint)(data[4] | data[5] << 8 | data[6] << 16 | data[7] << 24);
                    int id = data[9] | data[10] << 8;
                    VoiceLinkState state = data[8] == 0 ? VoiceLinkState.Ready
                        : data[8] == 2 ? VoiceLinkState.NotInGame : VoiceLinkState.Rejected;
                    SetState(state, id == 0xFFFF ? -1 : id);
                    break;
                }
                case TypeVoice:
                {
                    // Incoming voice has a speaker id in bytes 4–5 and a sequence in bytes 6–7,
                    // with no session id; payloads of 1 to 400 bytes are accepted.
                    if (length <= 8 || length > 408) return;
                    var frame = new byte[length - 8];
                    System.Buffer.BlockCopy(data, 8, frame, 0, frame.Length);
                    if (FrameReceived != null) FrameReceived(data[4] | data[5] << 8, (ushort)(data[6] | data[7] << 8), frame);
                    break;
                }
                case TypeMix:
                {
                    // Mix packet: the entry count is in byte 4, followed by four bytes per entry,
                    // and the length must match exactly; e.g. two entries need 5 + 2*4 = 13 bytes.
                    if (length < 5 || length != 5 + data[4] * 4) return;
                    var mix = new VoiceGain[data[4]];
                    for (int i = 0; i < mix.Length; i++)
                    {
                        int at = 5 + i * 4;
                        mix[i] = new VoiceGain { Speaker = data[at] | data[at + 1] << 8, Left = data[at + 2], Right = data[at + 3] };
                    }
                    if (MixReceived != null) MixReceived(mix);
                    break;
                }
            }
        }

        private void SetState(VoiceLinkState state, int playerId)
        {
            // StateChanged fires only when the state or player id actually changes, so repeated
            // identical hello replies raise nothing.
            bool changed = state != State || playerId != PlayerId;
            State = state;
            PlayerId = playerId;
            if (changed && StateChanged != null) StateChanged(state);
        }

        private static void Header(byte[] packet, byte type)
        {
            packet[0] = (byte)'B';
            packet[1] = (byte)'V';
            packet[2] = Version;
            packet[3] = type;
        }

        private void Send(byte[] packet)
        {
            try { _socket.SendTo(packet, _gate); }
            catch (Exception) { }
        }

        public void Dispose()
        {
            if (_closed) return;
            // A bye carrying the session id is sent only if a hello reply has set one, and it must
            // go out before the socket is closed below.
            if (_sid != 0)
            {
                var bye = new byte[8];
                Header(bye, TypeBye);
                bye[4] = (byte)_sid; bye[5] = (byte)(_sid >> 8); bye[6] = (byte)(_sid >> 16); bye[7] = (byte)(_sid >> 24);
                Send(bye);
            }
            // Setting _closed makes the receive loop stop, and closing the socket interrupts its
            // blocked ReceiveFrom so it can exit.
            _closed = true;
            _hello.Dispose();
            try { _socket.Close(); }
            catch (Exception) { }
        }
    }
}
