/*
 * Provides the launcher's display names and its assembly version, which is read once and cached.
 * It also gives the path of the running executable, falling back to the entry assembly location
 * when the process module can't be read.
 */
using System;
using System.Diagnostics;
using System.Reflection;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Сведения о самом исполняемом файле лаунчера: название, версия и путь.
    /// </summary>
    public static class AppInfo
    {
        public const string ProductName  = "TALRINIA Игры";
        public const string LauncherName = "Лаунчер TALRINIA Игры";

        private static readonly Lazy<Version> LazyVersion = new Lazy<Version>(ReadVersion);

        public static Version Version
        {
            get { return LazyVersion.Value; }
        }

        public static string VersionString
        {
            get
            {
                Version v = Version;
                return v.Major + "." + v.Minor + "." + v.Build;
            }
        }

        public static string ExecutablePath
        {
            get
            {
                try
                {
                    using (Process process = Process.GetCurrentProcess())
                    {
                        return process.MainModule.FileName;
                    }
                }
                catch
                {
                    // Returns an empty string when no entry assembly is available either.
                    return Assembly.GetEntryAssembly() != null ? Assembly.GetEntryAssembly().Location : string.Empty;
                }
            }
        }

        private static Version ReadVersion()
        {
            try
            {
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                if (version != null) return version;
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось определить версию сборки: " + ex.Message);
            }
            // Used when the version is null or reading it throws, so Version never returns null.
            return new Version(1, 0, 0, 0);
        }
    }
}
