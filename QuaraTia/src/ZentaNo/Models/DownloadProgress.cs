namespace ZentaNo.Models
{
    /// <summary>
    /// Ход загрузки одного файла.
    /// </summary>
    public class DownloadProgress
    {
        public long BytesReceived { get; private set; }

        /// <summary>Размер файла; 0, если сервер его не сообщил.</summary>
        public long TotalBytes { get; private set; }

        public DownloadProgress(long bytesReceived, long totalBytes)
        {
            BytesReceived = bytesReceived;
            TotalBytes = totalBytes;
        }

        /// <summary>
        /// An unknown size yields 0 rather than dividing by zero.
        /// </summary>
        public double Fraction { get { return TotalBytes <= 0 ? 0 : (double)BytesReceived / TotalBytes; } }
    }
}
