using System;
using System.Threading;

namespace VELTAVIO.Services
{
    /// <summary>Официальный установщик клиента SA-MP: откуда скачать и как проверить.</summary>
    internal sealed class SampPackage
    {
        public string Version;
        public string FileName;
        public string Url;
        public long Size;
        public string Sha256;
    }

    /// <summary>
    /// Скачивание официального установщика SA-MP и установка клиента в папку игры.
    /// </summary>
    internal static class SampInstaller
    {
        public const string Version = "0.3.DL-R1";

        /// <summary>Установщик из настроек подключения.</summary>
        public static SampPackage PackageFor(ServerConfig config)
        {
            return new SampPackage
            {
                Version = Version,
                FileName = "sa-mp-" + Version + "-install.exe",
                Url = config.SampUrl,
                Size = config.SampSize,
                Sha256 = config.SampSha256
            };
        }

        /// <summary>Установщик уже скачан и прошёл проверку.</summary>
        public static bool HasDownloaded(SampPackage package)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Путь к скачанному и проверенному установщику; progress получает (скачано, всего).
        /// </summary>
        public static string EnsureDownloaded(SampPackage package, Action<long, long> progress, CancellationToken cancel)
        {
            throw new NotImplementedException();
        }

        /// <summary>Тихая установка клиента в папку игры.</summary>
        public static void Install(string installer, SampPackage package, string gameFolder, int timeoutMs)
        {
            throw new NotImplementedException();
        }

        /// <summary>Установщик обычным окном, с уже указанной папкой игры.</summary>
        public static void RunInteractive(string installer, SampPackage package, string gameFolder)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Сбой скачивания или установки SA-MP; Message показывается игроку.</summary>
    internal sealed class InstallException : Exception
    {
        public InstallException(string message) : base(message)
        {
        }
    }
}
