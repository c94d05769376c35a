/*
 * Sets the game client's language in its options.txt to the code derived from the hub account
 * language. The file is written only when a "lang:" line differs or is missing. Any I/O error is
 * logged as a warning rather than thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using QuaraTia.Hub;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Язык Minecraft по языку аккаунта: строка "lang:" в options.txt клиента
    /// переписывается, если она отличается или отсутствует.
    /// </summary>
    internal static class GameLanguage
    {
        public static void Apply(string clientPath)
        {
            string code = HubLanguage.MinecraftCode();
            // A null code means there is no language to apply, so the file is not touched.
            if (code == null) return;

            try
            {
                string path = Path.Combine(clientPath, "options.txt");
                List<string> lines = File.Exists(path)
                    ? new List<string>(File.ReadAllLines(path, Encoding.UTF8))
                    : new List<string>();

                bool hadLang = false;
                bool changed = false;
                for (int index = 0; index < lines.Count; index++)
                {
                    if (!lines[index].StartsWith("lang:", StringComparison.Ordinal)) continue;
                    hadLang = true;
                    // The text after "lang:" is trimmed and compared ignoring case, so "lang:
                    // EN_US" matches code "en_us". Every "lang:" line is checked and rewritten,
                    // not only the first one.
                    if (!string.Equals(lines[index].Substring(5).Trim(), code, StringComparison.OrdinalIgnoreCase))
                    {
                        lines[index] = "lang:" + code;
                        changed = true;
                    }
                }
                if (!hadLang) { lines.Add("lang:" + code); changed = true; }
                if (!changed) return;

                // The client folder may not exist yet when options.txt is created from scratch.
                Directory.CreateDirectory(clientPath);
                File.WriteAllLines(path, lines, new UTF8Encoding(false));
                Logger.Info("Язык игры по аккаунту: " + code);
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось поставить язык игры: " + ex.Message);
            }
        }
    }
}
