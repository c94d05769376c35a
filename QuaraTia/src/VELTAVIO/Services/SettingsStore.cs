using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    internal sealed class LauncherSettings
    {
        /// <summary>Папка игры, указанная пользователем; пусто — искать автоматически.</summary>
        public string GamePath = "";
        /// <summary>Последний выбранный сервер; 0 — не выбирался.</summary>
        public int ServerId;
        /// <summary>Ник для старого режима шлюза, когда у серверов нет своих персонажей.</summary>
        public string Nick = "";
        public bool MinimizeOnLaunch = true;
        /// <summary>Голосовой чат в игре.</summary>
        public bool VoiceEnabled = true;
    }

    internal static class SettingsStore
    {
        private static string FilePath
        {
            get { return Path.Combine(AppConfig.DataDirectory, "settings.json"); }
        }

        /// <summary>
        /// Never throws. A missing file or one that is not a JSON object gives the defaults, and
        /// missing keys keep theirs.
        /// </summary>
        public static LauncherSettings Load()
        {
            var settings = new LauncherSettings();
            try
            {
                if (!File.Exists(FilePath))
                {
                    return settings;
                }
                var json = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                if (json == null)
                {
                    return settings;
                }
                settings.GamePath = Json.GetString(json, "gamePath") ?? "";
                settings.ServerId = Json.GetInt(json, "serverId") ?? 0;
                settings.Nick = Json.GetString(json, "nick") ?? "";
                settings.MinimizeOnLaunch = Json.GetBool(json, "minimizeOnLaunch", true);
                settings.VoiceEnabled = Json.GetBool(json, "voiceEnabled", true);
            }
            catch (Exception) { }
            return settings;
        }

        /// <summary>
        /// Returns false instead of throwing on any serialization or I/O failure.
        /// </summary>
        public static bool Save(LauncherSettings settings)
        {
            try
            {
                // Null strings are written as empty, so Load reads them back as empty.
                var payload = Json.Serialize(new Dictionary<string, object>
                {
                    { "gamePath", settings.GamePath ?? "" },
                    { "serverId", settings.ServerId },
                    { "nick", settings.Nick ?? "" },
                    { "minimizeOnLaunch", settings.MinimizeOnLaunch },
                    { "voiceEnabled", settings.VoiceEnabled }
                });
                // The folder may not exist yet on first run.
                Directory.CreateDirectory(AppConfig.DataDirectory);
                // UTF-8 without a byte order mark.
                File.WriteAllText(FilePath, payload, new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
