/*
 * Builds one process-wide launcher configuration on first access to Current. It starts from
 * default endpoint URLs. Non-blank values from a JSON file in the hub data directory replace those
 * defaults. Normalize then adds trailing slashes to the base URLs and puts the host of each
 * endpoint into the allowed host list. Load runs at most once under the Sync lock, and later reads
 * of Current return the same instance, so edits to the file are only picked up by a new process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using QuaraTia.Hub;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Конфигурация лаунчера: адреса сервера, сайта и обновлений, а также белый список хостов.
    /// Все поля получают значения по умолчанию, указывающие на боевой сервер.
    /// </summary>
    public class AppConfig
    {
        /// <summary>
        /// Null until the first read of Current, then holds the loaded configuration for the rest
        /// of the process.
        /// </summary>
        private static AppConfig _current;
        private static readonly object Sync = new object();

        public const string FileName = "minecraft.json";

        [JsonProperty("apiBaseUrl")]
        public string ApiBaseUrl { get; set; }

        [JsonProperty("cdnBaseUrl")]
        public string CdnBaseUrl { get; set; }

        [JsonProperty("modsBaseUrl")]
        public string ModsBaseUrl { get; set; }

        [JsonProperty("filesBaseUrl")]
        public string FilesBaseUrl { get; set; }

        [JsonProperty("updateBaseUrl")]
        public string UpdateBaseUrl { get; set; }

        [JsonProperty("websiteUrl")]
        public string WebsiteUrl { get; set; }

        [JsonProperty("allowedHosts")]
        public List<string> AllowedHosts { get; set; }

        [JsonProperty("checkUpdates")]
        public bool CheckUpdates { get; set; }

        /// <summary>
        /// The outer null check avoids taking the lock on every read; the inner one stops a thread
        /// that waited on the lock from loading a second time.
        /// </summary>
        public static AppConfig Current
        {
            get
            {
                if (_current == null)
                {
                    lock (Sync)
                    {
                        if (_current == null) _current = Load();
                    }
                }
                return _current;
            }
        }

        /// <summary>
        /// Returns a new object on every call, so Load can overwrite its fields without affecting
        /// any other instance.
        /// </summary>
        public static AppConfig CreateDefault()
        {
            return new AppConfig
            {
                ApiBaseUrl     = "https://calraro.example/games/api/launcher/",
                CdnBaseUrl     = "https://calraro.example/games/servers/minecraft/",
                ModsBaseUrl    = "https://calraro.example/games/servers/minecraft/minecraft/",
                FilesBaseUrl   = "https://calraro.example/games/servers/minecraft/minecraft/",
                UpdateBaseUrl  = "https://calraro.example/updates/",
                WebsiteUrl     = "https://calraro.example",
                AllowedHosts   = new List<string> { "calraro.example", "www.calraro.example", "api.mcsrvstat.us" },
                CheckUpdates   = true
            };
        }

        private static AppConfig Load()
        {
            AppConfig config = CreateDefault();
            // minecraft.json в папке данных лаунчера перекрывает адреса по умолчанию. Отсутствующий
            // или битый файл оставляет значения по умолчанию.
            try
            {
                string path = Path.Combine(HubConfig.DataDirectory, FileName);
                if (File.Exists(path))
                {
                    // A file that deserializes to null leaves the defaults as they are; malformed
                    // JSON throws and is logged by the catch below.
                    AppConfig loaded = JsonConvert.DeserializeObject<AppConfig>(File.ReadAllText(path, Encoding.UTF8));
                    if (loaded != null) config = Merge(config, loaded);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось прочитать " + FileName + ": " + ex.Message);
            }
            // Normalize also runs when no file exists, so the default host list always gets the
            // endpoint hosts checked against it.
            config.Normalize();
            return config;
        }

        /// <summary>
        /// Writes into the defaults object itself: each URL keeps its default unless the file gives
        /// a non-blank value, and that value is used trimmed.
        /// </summary>
        private static AppConfig Merge(AppConfig defaults, AppConfig loaded)
        {
            defaults.ApiBaseUrl    = Pick(loaded.ApiBaseUrl,    defaults.ApiBaseUrl);
            defaults.CdnBaseUrl    = Pick(loaded.CdnBaseUrl,    defaults.CdnBaseUrl);
            defaults.ModsBaseUrl   = Pick(loaded.ModsBaseUrl,   defaults.ModsBaseUrl);
            defaults.FilesBaseUrl  = Pick(loaded.FilesBaseUrl,  defaults.FilesBaseUrl);
            defaults.UpdateBaseUrl = Pick(loaded.UpdateBaseUrl, defaults.UpdateBaseUrl);
            defaults.WebsiteUrl    = Pick(loaded.WebsiteUrl,    defaults.WebsiteUrl);
            defaults.CheckUpdates  = loaded.CheckUpdates;

            // A missing or empty host list in the file keeps the default list; a non-empty one
            // replaces it entirely, and Normalize later adds the endpoint hosts back.
            if (loaded.AllowedHosts != null && loaded.AllowedHosts.Count > 0)
            {
                defaults.AllowedHosts = loaded.AllowedHosts;
            }

            return defaults;
        }

        private static string Pick(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// WebsiteUrl gets no trailing slash, unlike the five base URLs, but its host is still
        /// added to the allowed list.
        /// </summary>
        private void Normalize()
        {
            ApiBaseUrl    = EnsureTrailingSlash(ApiBaseUrl);
            CdnBaseUrl    = EnsureTrailingSlash(CdnBaseUrl);
            ModsBaseUrl   = EnsureTrailingSlash(ModsBaseUrl);
            FilesBaseUrl  = EnsureTrailingSlash(FilesBaseUrl);
            UpdateBaseUrl = EnsureTrailingSlash(UpdateBaseUrl);

            if (AllowedHosts == null) AllowedHosts = new List<string>();

            // Хосты нужных endpoint'ов должны быть в белом списке, иначе они недостижимы.
            AddHostOf(ApiBaseUrl);
            AddHostOf(CdnBaseUrl);
            AddHostOf(ModsBaseUrl);
            AddHostOf(FilesBaseUrl);
            AddHostOf(UpdateBaseUrl);
            AddHostOf(WebsiteUrl);
        }

        /// <summary>
        /// Null, blank and non-absolute URLs are skipped. Hosts are compared case-insensitively, so
        /// "Calraro.example" is not added beside "calraro.example".
        /// </summary>
        private void AddHostOf(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return;

            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) return;

            bool exists = false;
            foreach (string host in AllowedHosts)
            {
                if (string.Equals(host, uri.Host, StringComparison.OrdinalIgnoreCase))
                {
                    exists = true;
                    break;
                }
            }
            if (!exists) AllowedHosts.Add(uri.Host);
        }

        private static string EnsureTrailingSlash(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;
            url = url.Trim();
            return url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/";
        }
    }
}
