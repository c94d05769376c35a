using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Общий экземпляр HttpClient. Создавать клиент на каждый запрос - известная ошибка:
    /// получаются исчерпание сокетов и потеря разбора DNS. Один экземпляр на процесс — верный вариант.
    /// </summary>
    public static class Http
    {
        /// <summary>
        /// Created on first use and shared by all callers.
        /// </summary>
        private static readonly Lazy<HttpClient> Instance =
            new Lazy<HttpClient>(Create);

        // Загрузка файлов идёт через отдельный клиент с таймаутом в 30 минут: иначе большой Java
        // не успевает скачаться за 20 секунд общего клиента.
        private static readonly Lazy<HttpClient> DownloadInstance =
            new Lazy<HttpClient>(CreateDownload);

        public static HttpClient Client
        {
            get { return Instance.Value; }
        }

        public static HttpClient DownloadClient
        {
            get { return DownloadInstance.Value; }
        }

        /// <summary>
        /// Включает TLS 1.2 и, где среда его поддерживает, TLS 1.3.
        /// </summary>
        public static void ConfigureSecurityProtocol()
        {
            try
            {
                SecurityProtocolType protocols = SecurityProtocolType.Tls12;

                // Tls13 есть не во всех сборках .NET Framework, поэтому обращаемся к нему
                // через приведение, а не константой — иначе код не соберётся на старом таргетинге.
                try
                {
                    // Assigning an unknown protocol value throws NotSupportedException, and the
                    // code then falls back to TLS 1.2 alone.
                    ServicePointManager.SecurityProtocol = protocols | (SecurityProtocolType)12288; // Tls13
                }
                catch (NotSupportedException)
                {
                    ServicePointManager.SecurityProtocol = protocols;
                }

                // This raises the per-host connection limit above the .NET Framework default of 2.
                ServicePointManager.DefaultConnectionLimit = 16;
                // Requests with a body go out without waiting for an interim 100 Continue reply.
                ServicePointManager.Expect100Continue = false;
            }
            catch (Exception ex)
            {
                // On failure the launcher continues with the runtime's defaults.
                Logger.Error("Не удалось настроить TLS", ex);
            }
        }

        private static HttpClient Create()
        {
            // The 20-second timeout covers the whole request, including reading a buffered body.
            HttpClient client = new HttpClient(CreateHandler())
            {
                Timeout = TimeSpan.FromSeconds(20)
            };
            ApplyDefaults(client);
            return client;
        }

        private static HttpClient CreateDownload()
        {
            HttpClient client = new HttpClient(CreateHandler())
            {
                Timeout = TimeSpan.FromMinutes(30)
            };
            ApplyDefaults(client);
            return client;
        }

        /// <summary>
        /// Each client gets its own handler. Redirects are followed at most 5 times, and cookies
        /// are never stored or sent.
        /// </summary>
        private static HttpClientHandler CreateHandler()
        {
            HttpClientHandler handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,

                // Куки нам не нужны, а авто-распаковка снижает трафик на JSON.
                UseCookies = false
            };

            if (handler.SupportsAutomaticDecompression)
            {
                handler.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return handler;
        }

        private static void ApplyDefaults(HttpClient client)
        {
            client.DefaultRequestHeaders.UserAgent.ParseAdd("CALRARO-Launcher/" + AppInfo.Version);
            client.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("*/*"));
            client.DefaultRequestHeaders.ConnectionClose = false;
        }
    }
}
