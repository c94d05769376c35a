using System;
using System.IO;
using System.Text;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Настройки подключения: адрес шлюза, игровой сервер по умолчанию, ссылка на игру и
    /// установщик SA-MP. Встроенные значения можно заменить файлом samp.json в папке данных
    /// лаунчера (рядом с launcher.json).
    /// </summary>
    internal sealed class ServerConfig
    {
        public const string FileName = "samp.json";

        /// <summary>
        /// Адрес шлюза сервера. GateClient adds the trailing slash if it is missing.
        /// </summary>
        public string Gate = "https://calraro.example/games/api/samp/";

        /// <summary>
        /// Страница, где взять GTA San Andreas. Null means the server has not named one, and the
        /// view says so.
        /// </summary>
        public string GtaUrl;

        /// <summary>
        /// Game server address. When none is given, Load takes the gate's host: the game and the
        /// gate run on one machine.
        /// </summary>
        public string Ip;
        public int Port = 7777;
        /// <summary>Пароль сервера; null — сервер без пароля.</summary>
        public string Password;

        /// <summary>
        /// Where the official SA-MP installer is downloaded from, with its size and SHA-256 for the
        /// check after download.
        /// </summary>
        public string SampUrl;
        public long SampSize;
        public string SampSha256;

        /// <summary>
        /// Never throws. A missing or unreadable file gives the built-in values; keys absent from
        /// the file keep them too.
        /// </summary>
        public static ServerConfig Load()
        {
            var config = new ServerConfig();
            try
            {
                string path = Path.Combine(HubConfig.DataDirectory, FileName);
                if (File.Exists(path))
                {
                    var json = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                    config.Gate = Json.GetString(json, "gate") ?? config.Gate;
                    config.GtaUrl = Json.GetString(json, "gtaUrl") ?? config.GtaUrl;
                    config.Ip = Json.GetString(json, "ip") ?? config.Ip;
                    config.Port = Json.GetInt(json, "port") ?? config.Port;
                    config.Password = Json.GetString(json, "password") ?? config.Password;
                    config.SampUrl = Json.GetString(json, "sampUrl") ?? config.SampUrl;
                    config.SampSize = Json.GetLong(json, "sampSize") ?? config.SampSize;
                    config.SampSha256 = Json.GetString(json, "sampSha256") ?? config.SampSha256;
                }
            }
            catch (Exception) { }
            if (string.IsNullOrWhiteSpace(config.Ip))
            {
                config.Ip = HostOf(config.Gate);
            }
            return config;
        }

        /// <summary>
        /// Host part of a URL, without the brackets of an IPv6 address; "" when the URL does not
        /// parse.
        /// </summary>
        internal static string HostOf(string url)
        {
            Uri uri;
            return url != null && Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri) ? uri.DnsSafeHost : "";
        }
    }
}
