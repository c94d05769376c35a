/*
 * Keeps the signed-in user's name and session token between runs in session.dat in the data
 * folder. The file is encrypted with Windows DPAPI for the current user plus a fixed extra
 * entropy, so only the same Windows account can read it back. Load returns null for a missing,
 * undecryptable or username-less file, Save writes, and Clear deletes. All three swallow every
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace MiriZa.Services
{
    internal sealed class Session
    {
        public string Username;
        public string SessionToken;
    }

    internal static class SessionStore
    {
        /// <summary>
        /// Save and Load must use the same bytes; if they differ, existing files fail to decrypt
        /// and Load treats that as no session.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALRARO.Games.RUST.session");

        private static string FilePath
        {
            get { return Path.Combine(AppConfig.DataDirectory, "session.dat"); }
        }

        public static Session Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }

                byte[] encrypted = File.ReadAllBytes(FilePath);
                // Throws for a file written by another Windows user or a corrupted file; the catch
                // turns that into null.
                byte[] plain = ProtectedData.Unprotect(encrypted, Entropy, DataProtectionScope.CurrentUser);
                string json = Encoding.UTF8.GetString(plain);
                Dictionary<string, object> obj = Json.ParseObject(json);
                string username = Json.GetString(obj, "username");

                // A file with a token but no username still counts as no session.
                if (string.IsNullOrWhiteSpace(username))
                {
                    return null;
                }

                return new Session
                {
                    Username = username,
                    SessionToken = Json.GetString(obj, "sessionToken")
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
                // A null token is stored as an empty string, which SiteAuthService's HasToken
                // treats the same as no token.
                string json = Json.Serialize(new Dictionary<string, object>
                {
                    { "username", username },
                    { "sessionToken", sessionToken ?? "" }
                });
                byte[] plain = Encoding.UTF8.GetBytes(json);
                byte[] encrypted = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
                // Creates the data folder on first save so WriteAllBytes has somewhere to write.
                Directory.CreateDirectory(AppConfig.DataDirectory);
                File.WriteAllBytes(FilePath, encrypted);
            }
            catch (Exception)
            {
            }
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
            catch (Exception)
            {
            }
        }
    }
}
