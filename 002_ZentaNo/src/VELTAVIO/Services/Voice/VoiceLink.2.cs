namespace VELTAVIO.Services.Voice
{
    internal enum VoiceLinkState { Connecting, Waiting, Ready, Muted }

    internal struct VoiceGain
    {
        public int Speaker;
        /// <summary>
        /// Each channel gain is a byte, ranging 0 to 255.
        /// </summary>
        public byte Left;
        public byte Right;
    }
}
