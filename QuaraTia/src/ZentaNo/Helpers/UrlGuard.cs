using System;
using System.Text;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Проверка и сборка адресов: лаунчер обращается только к хостам из белого списка
    /// <see cref="AppConfig.AllowedHosts"/> и только по http/https.
    /// </summary>
    public static class UrlGuard
    {
        /// <summary>
        /// True for an absolute http or https address whose host is in the allow list, compared
        /// case-insensitively. Null, blank and relative addresses are refused.
        /// </summary>
        public static bool IsAllowed(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return false;

            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri)) return false;
            if (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeHttp) return false;

            var hosts = AppConfig.Current.AllowedHosts;
            if (hosts == null) return false;
            foreach (string host in hosts)
            {
                if (string.Equals(host, uri.Host, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Адрес картинки или файла из каталога: относительный путь дописывается к baseUrl,
        /// абсолютный берётся как есть. Null, если адрес пуст или не прошёл проверку.
        /// </summary>
        public static string BuildFromRelative(string baseUrl, string relative)
        {
            if (string.IsNullOrWhiteSpace(relative)) return null;
            relative = relative.Trim();

            Uri absolute;
            if (Uri.TryCreate(relative, UriKind.Absolute, out absolute)
                && (absolute.Scheme == Uri.UriSchemeHttps || absolute.Scheme == Uri.UriSchemeHttp))
            {
                return IsAllowed(relative) ? absolute.AbsoluteUri : null;
            }

            if (string.IsNullOrWhiteSpace(baseUrl)) return null;

            // "/icons/a.png" and "icons/a.png" both land under baseUrl, never at the host root.
            string url = baseUrl.Trim().TrimEnd('/') + "/" + relative.TrimStart('/', '\\');
            return IsAllowed(url) ? url : null;
        }

        /// <summary>
        /// Одна часть пути адреса: без разделителей, управляющих символов и знаков, которые
        /// меняют смысл адреса. "." и ".." дают пустую строку.
        /// </summary>
        public static string SanitizeSegment(string segment)
        {
            if (string.IsNullOrWhiteSpace(segment)) return string.Empty;

            StringBuilder sb = new StringBuilder(segment.Length);
            foreach (char c in segment.Trim())
            {
                if (char.IsControl(c) || c == '/' || c == '\\' || c == '?' || c == '#' || c == '%' || c == ':') continue;
                sb.Append(c);
            }

            string result = sb.ToString().Trim();
            return result.Trim('.').Length == 0 ? string.Empty : result;
        }

        /// <summary>
        /// Собирает baseUrl и части пути через '/', экранируя каждую часть. Null, если какая-то
        /// часть пуста или адрес не прошёл проверку.
        /// </summary>
        public static string BuildUrl(string baseUrl, params string[] segments)
        {
            if (string.IsNullOrWhiteSpace(baseUrl)) return null;

            StringBuilder url = new StringBuilder(baseUrl.Trim().TrimEnd('/'));
            foreach (string segment in segments)
            {
                if (string.IsNullOrEmpty(segment)) return null;
                url.Append('/').Append(Uri.EscapeDataString(segment));
            }

            string result = url.ToString();
            return IsAllowed(result) ? result : null;
        }
    }
}
