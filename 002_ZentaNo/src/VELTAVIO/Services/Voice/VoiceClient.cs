using System;

namespace VELTAVIO.Services.Voice
{
    /// <summary>
    /// Голосовой чат в игре: связывает VoiceLink с микрофоном и динамиками.
    /// </summary>
    internal sealed class VoiceClient : IDisposable
    {
        /// <summary>
        /// Запускает голосовой чат к прокси на хосте шлюза; null — чат не запущен.
        /// </summary>
        public static VoiceClient TryStart(string gateBaseUrl, int port, string keyHex, LauncherSettings settings, int gameProcessId)
        {
            throw new NotImplementedException();
        }

        public void Dispose()
        {
            throw new NotImplementedException();
        }
    }
}
