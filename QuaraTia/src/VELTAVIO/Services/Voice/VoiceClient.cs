using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Threading;
using NAudio.Codecs;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VELTAVIO.Services.Voice
{
    /// <summary>
    /// Голосовой чат в игре: связывает VoiceLink с микрофоном и динамиками.
    /// </summary>
    internal sealed class VoiceClient : IDisposable
    {
        // Кадр — 20 мс речи: 8 кГц, моно, G.711 μ-law, 160 байт (прокси пропускает до 400).
        private const int SampleRate = 8000;
        private const int FrameSamples = 160;

        private readonly VoiceLink _link;
        private readonly WaveInEvent _microphone;
        private readonly WaveOutEvent _speakers;
        private readonly MixingSampleProvider _mixer;
        private readonly Process _game;
        /// <summary>
        /// Speakers and gains are touched only from the link's receive thread, which raises both
        /// FrameReceived and MixReceived.
        /// </summary>
        private readonly Dictionary<int, Speaker> _voices = new Dictionary<int, Speaker>();
        private Dictionary<int, VoiceGain> _gains = new Dictionary<int, VoiceGain>();
        private int _disposed;

        private VoiceClient(VoiceLink link, Process game)
        {
            _link = link;
            _game = game;

            _mixer = new MixingSampleProvider(WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, 2)) { ReadFully = true };
            _speakers = new WaveOutEvent { DesiredLatency = 150 };
            _microphone = new WaveInEvent { WaveFormat = new WaveFormat(SampleRate, 16, 1), BufferMilliseconds = 20 };
        }

        /// <summary>Открывает устройства; без микрофона или динамиков бросает исключение.</summary>
        private void Start()
        {
            _speakers.Init(_mixer);
            _speakers.Play();
            _microphone.DataAvailable += OnMicrophone;
            _link.FrameReceived += OnFrame;
            _link.MixReceived += OnMix;
            _link.StateChanged += state => Log.Write("Голос: " + state);
            _microphone.StartRecording();

            // Чат живёт, пока идёт игра.
            _game.EnableRaisingEvents = true;
            _game.Exited += delegate { Dispose(); };
            if (_game.HasExited)
            {
                Dispose();
            }
        }

        /// <summary>
        /// Запускает голосовой чат к прокси на хосте шлюза; null — чат не запущен.
        /// </summary>
        public static VoiceClient TryStart(string gateBaseUrl, int port, string keyHex, LauncherSettings settings, int gameProcessId)
        {
            if (settings != null && !settings.VoiceEnabled)
            {
                return null;
            }
            if (port <= 0 || port > 65535)
            {
                Log.Write("Голос: шлюз не сообщил порт голосового чата.");
                return null;
            }
            VoiceLink link = null;
            Process game = null;
            VoiceClient client = null;
            try
            {
                // The proxy runs on the gate's host.
                string host = ServerConfig.HostOf(gateBaseUrl);
                IPAddress address;
                if (!IPAddress.TryParse(host, out address))
                {
                    address = Dns.GetHostAddresses(host)[0];
                }
                game = Process.GetProcessById(gameProcessId);
                link = new VoiceLink(address, port, keyHex);
                client = new VoiceClient(link, game);
                client.Start();
                return client;
            }
            catch (Exception ex)
            {
                // No microphone or speakers, a bad key, or a game that is already gone: the game
                // runs without voice.
                Log.Write("Голос: чат не запущен — " + ex.Message);
                if (client != null)
                {
                    client.Dispose();
                }
                else if (link != null)
                {
                    link.Dispose();
                }
                if (client == null && game != null)
                {
                    game.Dispose();
                }
                return null;
            }
        }

        private void OnMicrophone(object sender, WaveInEventArgs e)
        {
            int samples = e.BytesRecorded / 2;
            for (int start = 0; start < samples; start += FrameSamples)
            {
                var frame = new byte[Math.Min(FrameSamples, samples - start)];
                for (int i = 0; i < frame.Length; i++)
                {
                    int at = (start + i) * 2;
                    frame[i] = MuLawEncoder.LinearToMuLawSample((short)(e.Buffer[at] | e.Buffer[at + 1] << 8));
                }
                // VoiceLink sends only while Ready.
                _link.SendFrame(frame);
            }
        }

        private void OnFrame(int speakerId, ushort sequence, byte[] frame)
        {
            Speaker speaker;
            if (!_voices.TryGetValue(speakerId, out speaker))
            {
                speaker = new Speaker(SampleRate);
                speaker.Sequence = (ushort)(sequence - 1);
                _voices[speakerId] = speaker;
                ApplyGain(speakerId, speaker);
                _mixer.AddMixerInput(speaker.Output);
            }
            // A late or repeated frame is dropped; the sequence wraps after 65535.
            if ((short)(sequence - speaker.Sequence) <= 0)
            {
                return;
            }
            speaker.Sequence = sequence;
            var pcm = new byte[frame.Length * 2];
            for (int i = 0; i < frame.Length; i++)
            {
                short sample = MuLawDecoder.MuLawToLinearSample(frame[i]);
                pcm[i * 2] = (byte)sample;
                pcm[i * 2 + 1] = (byte)(sample >> 8);
            }
            speaker.Buffer.AddSamples(pcm, 0, pcm.Length);
        }

        private void OnMix(VoiceGain[] mix)
        {
            var gains = new Dictionary<int, VoiceGain>();
            foreach (VoiceGain gain in mix)
            {
                gains[gain.Speaker] = gain;
            }
            _gains = gains;
            foreach (var pair in _voices)
            {
                ApplyGain(pair.Key, pair.Value);
            }
        }

        /// <summary>Громкость из последнего микса; кого в нём нет, того не слышно.</summary>
        private void ApplyGain(int speakerId, Speaker speaker)
        {
            VoiceGain gain;
            bool heard = _gains.TryGetValue(speakerId, out gain);
            speaker.Output.LeftVolume = heard ? gain.Left / 255f : 0f;
            speaker.Output.RightVolume = heard ? gain.Right / 255f : 0f;
        }

        public void Dispose()
        {
            // Called by the view and by the game's exit, possibly both.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            try { _microphone.StopRecording(); } catch (Exception) { }
            _microphone.Dispose();
            _link.Dispose();
            try { _speakers.Stop(); } catch (Exception) { }
            _speakers.Dispose();
            _game.Dispose();
            Log.Write("Голос: чат остановлен.");
        }

        /// <summary>Голос одного игрока: очередь звука и его громкость слева и справа.</summary>
        private sealed class Speaker
        {
            public readonly BufferedWaveProvider Buffer;
            public readonly MonoToStereoSampleProvider Output;
            public ushort Sequence;

            public Speaker(int sampleRate)
            {
                // The queue answers silence while empty, so the speaker stays in the mix between
                // phrases; a backlog over a second is dropped rather than delayed.
                Buffer = new BufferedWaveProvider(new WaveFormat(sampleRate, 16, 1))
                {
                    BufferDuration = TimeSpan.FromSeconds(1),
                    DiscardOnBufferOverflow = true,
                    ReadFully = true
                };
                Output = new MonoToStereoSampleProvider(Buffer.ToSampleProvider());
            }
        }
    }
}
