using System;
using System.Globalization;
using System.Threading;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Ход проверки и обновления файлов клиента. While checking, Downloading is false and only the
    /// file counters are set; while downloading, the byte counters are set too.
    /// </summary>
    internal sealed class SyncProgress
    {
        public bool Downloading;
        public int FileIndex;
        public int FileCount;
        /// <summary>Путь текущего файла относительно папки игры.</summary>
        public string File;
        public long DoneBytes;
        /// <summary>0 — общий размер неизвестен.</summary>
        public long TotalBytes;
    }

    /// <summary>
    /// Сверка файлов клиента в папке игры с манифестом шлюза: суммы SHA-256 (через HashCache),
    /// докачка отличающихся файлов. Ни один путь манифеста не может выйти за папку игры.
    /// </summary>
    internal static class ClientSync
    {
        /// <summary>
        /// Runs synchronously; the caller moves it off the UI thread. Failures meant for the user
        /// are thrown as SyncException.
        /// </summary>
        public static void Run(GateClient gate, string gameFolder, IProgress<SyncProgress> progress, CancellationToken cancel)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Размер для человека: 512 Б, 12 КБ, 3,4 МБ, 1,25 ГБ.
        /// </summary>
        public static string FormatSize(long bytes)
        {
            CultureInfo russian = CultureInfo.GetCultureInfo("ru-RU");
            if (bytes < 1024)
            {
                return bytes.ToString(russian) + " Б";
            }
            if (bytes < 1024L * 1024)
            {
                return (bytes / 1024d).ToString("0", russian) + " КБ";
            }
            if (bytes < 1024L * 1024 * 1024)
            {
                return (bytes / (1024d * 1024)).ToString("0.#", russian) + " МБ";
            }
            return (bytes / (1024d * 1024 * 1024)).ToString("0.##", russian) + " ГБ";
        }
    }

    /// <summary>Сбой обновления файлов клиента; Message показывается игроку.</summary>
    internal sealed class SyncException : Exception
    {
        public SyncException(string message) : base(message)
        {
        }
    }
}
