using System.IO;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    internal static class AppConfig
    {
        /// <summary>
        /// Папка с данными SA:MP: настройки, кэш контрольных сумм. Лежит внутри папки данных
        /// лаунчера, поэтому переезжает вместе с ней (QUARATIA_DATA).
        /// </summary>
        public static string DataDirectory
        {
            get { return Path.Combine(HubConfig.DataDirectory, "SAMP"); }
        }

        /// <summary>Версия лаунчера — берётся из сборки.</summary>
        public static string Version
        {
            get { return HubConfig.Version; }
        }
    }
}
