/*
 * Persists the signed-in user and the launcher settings in the app data folder. The session is
 * encrypted with DPAPI for the current Windows user before it reaches disk; the settings are
 * stored as plain JSON. Both loaders turn any failure into a usable result: null for the session
 * and defaults for the settings. Session saving swallows errors, and settings saving reports them
 * only as a false result.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace RenviNia.Services
{
    internal sealed class Session
    {
        public string Username;
        public string SessionToken;
    }

    // Сессия хранится зашифрованной привязкой к машине и пользователю Windows (DPAPI).
    internal static class SessionStore
    {
        /// <summary>
        /// Extra entropy mixed into Protect and Unprotect. Both calls must use the same bytes, so
        /// changing them makes every saved session unreadable.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALRARO.Games.GTA5.session");

        private static string FilePath
        {
            get { return Path.Combine(AppConfig.DataDirectory, "session.dat"); }
        }

        /// <summary>
        /// Reads, decrypts and parses inside one try. A missing file, data protected for another
        /// user or machine, broken JSON or a blank username all give null, which means signed out.
        /// The token may come back null when its field is missing.
        /// </summary>
        public static Session Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }
                byte[] cipher = File.ReadAllBytes(FilePath);
                byte[] plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
                var json = Json.ParseObject(Encoding.UTF8.GetString(plain));
                var username = Json.GetString(json, "username");
                if (string.IsNullOrWhiteSpace(username))
                {
                    return null;
                }
                return new Session
                {
                    Username = username,
                    SessionToken = Json.GetString(json, "sessionToken")
                };
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static void Save(string username, string sessionToken)
        {
            try
            {
                // A null token is written as an empty string, which HasToken in the service treats
                // as having no session.
                var payload = Json.Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "username", username },
                    { "sessionToken", sessionToken ?? "" }
                });
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(payload),
                    Entropy, DataProtectionScope.CurrentUser);
                // The data folder is created on first save. Any failure is swallowed, so a session
                // that could not be stored is simply not restored at the next start.
                Directory.CreateDirectory(AppConfig.DataDirectory);
                File.WriteAllBytes(FilePath, cipher);
            }
            catch (Exception) { }
        }

        public static void Clear()
        {
            try
            {
                if (File.Exists(FilePath))
                {
                    File.Delete(FilePath);
                }
            }
            catch (Exception) { }
        }
    }

    internal sealed class LauncherSettings
    {
        /// <summary>
        /// Empty paths mean nothing was chosen. The locator cleans blank candidates to null and
        /// moves on to the automatic search.
        /// </summary>
        public string GtaPath = "";
        public string FivemPath = "";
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
            var settings = new LauncherSettings();
            try
            {
                if (!File.Exists(FilePath))
                {
                    return settings;
                }
                // Missing keys keep the defaults, and minimizeOnLaunch defaults to true, as in the
                // class itself.
                var json = Json.ParseObject(File.ReadAllText(FilePath, Encoding.UTF8));
                if (json == null)
                {
                    return settings;
                }
                settings.GtaPath = Json.GetString(json, "gtaPath") ?? "";
                settings.FivemPath = Json.GetString(json, "fivemPath") ?? "";
                settings.MinimizeOnLaunch = Json.GetBool(json, "minimizeOnLaunch", true);
            }
            catch (Exception) { }
            return settings;
        }

        public static bool Save(LauncherSettings settings)
        {
            try
            {
                var payload = Json.Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "gtaPath", settings.GtaPath ?? "" },
                    { "fivemPath", settings.FivemPath ?? "" },
                    { "minimizeOnLaunch", settings.MinimizeOnLaunch }
                });
                Directory.CreateDirectory(AppConfig.DataDirectory);
                // Written as UTF-8 without a byte order mark. Any exception, including from null
                // settings, makes the method return false.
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
