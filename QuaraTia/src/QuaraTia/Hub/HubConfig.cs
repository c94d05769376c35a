/*
 * Holds launcher settings and local storage. HubConfig supplies site and API URLs whose defaults
 * can be overridden, on first use, by an optional launcher.json in the data folder. HubPaths finds
 * game folders beside the launcher and moves legacy folders into Games. HubSessionStore keeps a
 * HubSession as DPAPI-encrypted JSON, writing nulls as empty strings and reading them back as
 * nulls. Loading a session also sets HubLanguage.Current, which passes every change on to UiLang.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace QuaraTia.Hub
{
    internal static class HubConfig
    {
        public const string ConfigFileName = "launcher.json";

        private static string _siteUrl = "https://calraro.example";
        private static string _apiUrl = "https://calraro.example/games/api/hub/";
        private static string _discordUrl = "https://discord.gg/INVITE_CODE";
        private static string _helpUrl = "https://calraro.example/solutions/help";
        /// <summary>
        /// Stays null unless launcher.json provides a link. UpdateUrl then builds one from the site
        /// URL.
        /// </summary>
        private static string _updateUrl;

        // launcher.json из папки данных читается один раз. Нет файла, он испорчен или адрес
        // неверен - остаётся адрес по умолчанию.
        static HubConfig()
        {
            // If reading the file fails, all keys keep their defaults. When it is read, each key
            // is checked on its own, so a bad apiUrl does not affect discordUrl.
            try
            {
                Dictionary<string, object> json = Json.ParseObject(File.ReadAllText(Path.Combine(DataDirectory, ConfigFileName)));
                string site = Link(Json.GetString(json, "siteUrl"));
                // Link returns AbsoluteUri, which adds a trailing slash to a bare-host URL.
                // Trimming it keeps derived links such as SiteUrl + "/games/" free of a double
                // slash.
                if (site != null) { _siteUrl = site.TrimEnd('/'); }
                // The API URL keeps its trailing slash, which HubApi relies on when it appends
                // endpoint names.
                _apiUrl = Link(Json.GetString(json, "apiUrl")) ?? _apiUrl;
                _discordUrl = Link(Json.GetString(json, "discordUrl")) ?? _discordUrl;
                _helpUrl = Link(Json.GetString(json, "helpUrl")) ?? _helpUrl;
                _updateUrl = Link(Json.GetString(json, "updateUrl"));
            }
            catch (Exception) { }
        }

        public static string SiteUrl { get { return _siteUrl; } }
        public static string ApiUrl { get { return _apiUrl; } }
        public static string DiscordUrl { get { return _discordUrl; } }
        public static string HelpUrl { get { return _helpUrl; } }
        /// <summary>
        /// These derived links read _siteUrl each time, so they follow a siteUrl override from
        /// launcher.json.
        /// </summary>
        public static string UpdateUrl { get { return _updateUrl ?? (_siteUrl + "/games/launcher/version.json"); } }
        public static string DownloadUrl { get { return _siteUrl + "/games/"; } }
        public static string RulesUrl { get { return _siteUrl + "/solutions/assets/docs/roles.pdf"; } }
        public static string ProfileUrl { get { return _siteUrl + "/solutions/"; } }

        /// <summary>
        /// Same checks as HubApi.ImageLink, without the https upgrade. It returns null for blank
        /// input, input over 500 characters, non-absolute URLs, or schemes other than http and
        /// https.
        /// </summary>
        private static string Link(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value.Length > 500) { return null; }
            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) { return null; }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { return null; }
            return uri.AbsoluteUri;
        }

        // Папка собственных данных: доступна на запись независимо от того, где
        // установлен лаунчер.
        public static string DataDirectory
        {
            get
            {
                // A non-blank QUARATIA_DATA replaces the default data folder, trimmed. The session
                // file moves with it.
                string custom = Environment.GetEnvironmentVariable("QUARATIA_DATA");
                if (!string.IsNullOrWhiteSpace(custom))
                {
                    return custom.Trim();
                }
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                                    "CALRARO Games", "Launcher");
            }
        }

        public static string Version
        {
            // ToString(3) gives major.minor.build and drops the revision. The result also goes
            // into the User-Agent of every request.
            get { return Assembly.GetExecutingAssembly().GetName().Version.ToString(3); }
        }

        public const string CompanyLine = "ООО «БРЕНКС»  |  LLC CALRARO";
        public const string CompanyRequisites = "ИНН 0000000000  |  ОГРН 0000000000000";
        public const string Copyright = "© 2026 БРЕНКС Решения. Все права защищены.";
        public const string VkUrl = "https://vk.com/calraro";

        public const int GamesRefreshSeconds = 60;
    }

    /// <summary>
    /// Holds the account language sent by the hub, or null when there is none.
    /// </summary>
    internal static class HubLanguage
    {
        private static string _current;
        public static string Current
        {
            get { return _current; }
            set
            {
                _current = value;

                // Every set, including null, is passed to UiLang.
                UiLang.AccountLanguage(value);
            }
        }

        public static string MinecraftCode()
        {
            // Matching ignores case and surrounding spaces, so " RU " gives "ru_ru". Any other
            // value, or null, returns null.
            switch ((Current ?? "").Trim().ToLowerInvariant())
            {
                case "ru": return "ru_ru";
                case "en": return "en_us";
                case "zh": return "zh_cn";
                // "ar" maps to the same code as "en".
                case "ar": return "en_us";
                default: return null;
            }
        }
    }

    internal static class HubPaths
    {
        public const string GamesFolderName = "Games";

        // Корень установки: папка, в которой лежит сам лаунчер.
        public static string Root
        {
            // BaseDirectory usually ends with a separator. Trimming it gives a root without one.
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\', '/'); }
        }

        public static string GamesRoot
        {
            get { return Path.Combine(Root, GamesFolderName); }
        }

        /// <summary>
        /// With no parts this returns GamesRoot itself. Each part is joined in order beneath it.
        /// </summary>
        public static string Game(params string[] parts)
        {
            string path = GamesRoot;
            foreach (string part in parts) { path = Path.Combine(path, part); }
            return path;
        }

        public static string Legacy(string name)
        {
            return Path.Combine(Root, name);
        }

        /// <summary>
        /// Returns the folder under Games. If that folder does not exist yet but a legacy folder of
        /// the given name sits in the root, it moves the legacy folder there first. When both
        /// exist, the new path wins and the legacy folder is left alone.
        /// </summary>
        public static string Adopt(string legacyName, params string[] parts)
        {
            string path = Game(parts);
            try
            {
                string legacy = Legacy(legacyName);
                if (!Directory.Exists(path) && Directory.Exists(legacy))
                {
                    // If the move fails, for example because the folder is in use, the legacy path
                    // is returned so the caller still works in the old place. A failure in the
                    // existence checks falls through to the new path.
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        Directory.Move(legacy, path);
                    }
                    catch (Exception) { return legacy; }
                }
            }
            catch (Exception) { }
            return path;
        }
    }

    internal sealed class HubSession
    {
        public string Username;
        /// <summary>
        /// Starts as an empty string rather than null. Load and Save keep it that way.
        /// </summary>
        public string HubToken = "";
        public string AvatarUrl;

        public string Lang;

        /// <summary>
        /// Null means no list was stored, which is different from an empty list. Save writes the
        /// key only when the list is not null.
        /// </summary>
        public List<string> VisibleGames;

        /// <summary>
        /// Keyed by game code. Load fills it from saved entries that have both a code and a token.
        /// </summary>
        public Dictionary<string, GameSession> Games = new Dictionary<string, GameSession>();

        /// <summary>
        /// Both maps are keyed by game code. Save merges their keys, so a game with only one URL
        /// still gets a stored entry.
        /// </summary>
        public Dictionary<string, string> CardUrls = new Dictionary<string, string>();
        public Dictionary<string, string> BackgroundUrls = new Dictionary<string, string>();
    }

    // Сессия живёт в %AppData%\CALRARO Games\Launcher\session.dat, прикрытая
    // DPAPI CurrentUser: читать её сможет только учётная запись, вошедшая
    // на этом компьютере.
    internal static class HubSessionStore
    {
        /// <summary>
        /// Protect and Unprotect must use the same entropy. With different bytes, Unprotect throws
        /// and Load returns null.
        /// </summary>
        private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("CALRARO.Games.Launcher.session");

        private static string FilePath
        {
            get { return Path.Combine(HubConfig.DataDirectory, "session.dat"); }
        }

        /// <summary>
        /// Returns null when the file is absent, cannot be decrypted or parsed, or has a blank
        /// username. Any exception ends in that null.
        /// </summary>
        public static HubSession Load()
        {
            try
            {
                if (!File.Exists(FilePath))
                {
                    return null;
                }
                byte[] raw = ProtectedData.Unprotect(File.ReadAllBytes(FilePath), Entropy,
                                                     DataProtectionScope.CurrentUser);
                Dictionary<string, object> stored = Json.ParseObject(Encoding.UTF8.GetString(raw));

                string username = Json.GetString(stored, "username");
                if (string.IsNullOrWhiteSpace(username))
                {
                    return null;
                }

                HubSession session = new HubSession { Username = username, HubToken = Json.GetString(stored, "hubToken") ?? "" };
                string avatar = Json.GetString(stored, "avatar");
                // Save writes missing values as "", so empty strings are turned back into null
                // here.
                session.AvatarUrl = string.IsNullOrEmpty(avatar) ? null : avatar;
                string lang = Json.GetString(stored, "lang");
                session.Lang = string.IsNullOrEmpty(lang) ? null : lang;

                // Loading has a side effect: it sets the global language, which also reaches
                // UiLang.
                HubLanguage.Current = session.Lang;

                List<object> visible = Json.GetList(stored, "visibleGames");
                if (visible != null)
                {
                    session.VisibleGames = new List<string>();
                    // Entries that are not strings are dropped.
                    foreach (object entry in visible) { if (entry is string) { session.VisibleGames.Add((string)entry); } }
                }
                List<object> art = Json.GetList(stored, "art");
                if (art != null)
                {
                    foreach (object item in art)
                    {
                        Dictionary<string, object> entry = item as Dictionary<string, object>;
                        string code = Json.GetString(entry, "code");
                        if (string.IsNullOrEmpty(code)) { continue; }
                        string card = Json.GetString(entry, "card");
                        string background = Json.GetString(entry, "background");
                        // Empty URLs are skipped because Save writes "" for a game that has only
                        // one of the two.
                        if (!string.IsNullOrEmpty(card)) { session.CardUrls[code] = card; }
                        if (!string.IsNullOrEmpty(background)) { session.BackgroundUrls[code] = background; }
                    }
                }

                List<object> games = Json.GetList(stored, "games");
                if (games != null)
                {
                    foreach (object item in games)
                    {
                        Dictionary<string, object> entry = item as Dictionary<string, object>;
                        string code = Json.GetString(entry, "code");
                        string token = Json.GetString(entry, "token");
                        // Entries missing a code or a token are skipped. When codes repeat, the
                        // later entry overwrites the earlier one.
                        if (string.IsNullOrEmpty(code) || string.IsNullOrEmpty(token)) { continue; }

                        // Falls back to the hub username when the entry has none.
                        GameSession game = new GameSession { Code = code, Username = Json.GetString(entry, "username") ?? username, Token = token };
                        object extra;
                        if (entry.TryGetValue("extra", out extra) && extra is Dictionary<string, object>)
                        {
                            foreach (KeyValuePair<string, object> pair in (Dictionary<string, object>)extra)
                            {
                                // Only string values are restored. Anything else is dropped.
                                if (pair.Value is string) { game.Extra[pair.Key] = (string)pair.Value; }
                            }
                        }
                        session.Games[code] = game;
                    }
                }
                return session;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Builds a JSON tree, encrypts it for the current user and overwrites session.dat. Any
        /// failure is swallowed, so the previous file may remain.
        /// </summary>
        public static void Save(HubSession session)
        {
            try
            {
                List<object> games = new List<object>();
                foreach (GameSession game in session.Games.Values)
                {
                    Dictionary<string, object> extra = new Dictionary<string, object>();
                    // Null extras are stored as "". Load then restores them as empty strings, not
                    // null.
                    foreach (KeyValuePair<string, string> pair in game.Extra) { extra[pair.Key] = pair.Value ?? ""; }
                    games.Add(new Dictionary<string, object>
                    {
                        { "code", game.Code },
                        { "username", game.Username },
                        { "token", game.Token ?? "" },
                        { "extra", extra }
                    });
                }

                Dictionary<string, object> stored = new Dictionary<string, object>
                {
                    { "username", session.Username },
                    { "hubToken", session.HubToken ?? "" },
                    { "avatar", session.AvatarUrl ?? "" },
                    { "lang", session.Lang ?? "" },
                    { "games", games }
                };
                List<object> art = new List<object>();
                // Card codes come first, then background-only codes, so each game gets one art
                // entry holding both URLs, with "" for a missing one.
                List<string> codes = new List<string>(session.CardUrls.Keys);
                foreach (string code in new List<string>(session.BackgroundUrls.Keys)) { if (!codes.Contains(code)) { codes.Add(code); } }
                foreach (string code in codes)
                {
                    string card; session.CardUrls.TryGetValue(code, out card);
                    string background; session.BackgroundUrls.TryGetValue(code, out background);
                    art.Add(new Dictionary<string, object>
                    {
                        { "code", code },
                        { "card", card ?? "" }, { "background", background ?? "" }
                    });
                }
                stored["art"] = art;

                if (session.VisibleGames != null)
                {
                    stored["visibleGames"] = new List<object>(session.VisibleGames);
                }

                byte[] data = ProtectedData.Protect(Encoding.UTF8.GetBytes(Json.Serialize(stored)), Entropy,
                                                    DataProtectionScope.CurrentUser);
                // Creates the data folder first, since File.WriteAllBytes does not create missing
                // directories.
                Directory.CreateDirectory(HubConfig.DataDirectory);
                File.WriteAllBytes(FilePath, data);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Deletes session.dat if it exists. Errors are ignored, so a locked file stays.
        /// </summary>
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
}
