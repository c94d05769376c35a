/*
 * Reads and writes the launcher's Steam path, Rust path and minimize-on-launch flag in
 * settings.json in the data folder. Load always returns a usable object: a missing or unreadable
 * file gives the field defaults, and any key absent from the file keeps its default. Save reports
 * success or failure as a bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace MiriZa.Services
{
    internal sealed class LauncherSettings
    {
        public string SteamPath = "";
        public string RustPath = "";
        public bool MinimizeOnLaunch = true;
    }

    internal static class SettingsStore
    {
        private static string FilePath
        {
            get { return Path.Combine(AppConfig.DataDirectory, "settings.json"); }
        }

        public static LauncherSettings Load()
        {
            LauncherSettings settings = new LauncherSettings();

            try
            {
                if (!File.Exists(FilePath))
                {
                    return settings;
                }

                Dictionary<string, object> obj = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));

                if (obj == null)
                {
                    return settings;
                }

                // Missing keys give empty paths and a true minimize flag, so a file without
                // minimizeOnLaunch behaves as if no file existed for that setting.
                settings.SteamPath = Json.GetString(obj, "steamPath") ?? "";
                settings.RustPath = Json.GetString(obj, "rustPath") ?? "";
                settings.MinimizeOnLaunch = Json.GetBool(obj, "minimizeOnLaunch", true);
            }
            catch (Exception)
            {
            }

            return settings;
        }

        public static bool Save(LauncherSettings settings)
        {
            try
            {
                string json = Json.Serialize(new Dictionary<string, object>
                {
                    { "steamPath", settings.SteamPath ?? "" },
                    { "rustPath", settings.RustPath ?? "" },
                    { "minimizeOnLaunch", settings.MinimizeOnLaunch }
                });

                Directory.CreateDirectory(AppConfig.DataDirectory);
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(FilePath, json, new UTF8Encoding(false));
                return true;
            }
            catch (Exception)
            {
                // Any failure, such as a folder that cannot be written, returns false.
                return false;
            }
        }
    }
}
