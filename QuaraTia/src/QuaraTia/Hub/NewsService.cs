/*
 * Builds the combined news list for the hub. The hub API is asked first; only if its feed reports
 * failure are the per-game servers queried one after another on a worker thread. Each per-game
 * answer is parsed through the Json helpers into HubNews items tagged with the game's code and
 * title. The merged list is sorted newest first. A null result means no source could be read at
 * all.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace QuaraTia.Hub
{
    internal static class NewsService
    {
        /// <summary>
        /// Used for both the response timeout and the read timeout of each per-game request.
        /// </summary>
        private const int TimeoutMs = 8000;

        public static async Task<List<HubNews>> LoadAsync(HubApi api, string hubToken, IList<GameDescriptor> games)
        {
            // An empty token is sent as null rather than as an empty string.
            var feed = await api.NewsAsync(string.IsNullOrEmpty(hubToken) ? null : hubToken);
            if (feed.Ok) return feed.News;

            // The fallback runs on the thread pool because Fetch uses blocking HttpWebRequest
            // calls.
            return await Task.Run<List<HubNews>>(delegate
            {
                var all = new List<HubNews>();
                bool fetched = false;
                foreach (var game in games)
                {
                    var url = GameNewsUrl(game.Code);
                    if (url == null) continue;
                    var part = Fetch(url, game);
                    if (part != null) { fetched = true; all.AddRange(part); }
                }
                // Null means every request failed or no game had a URL; an empty list means at
                // least one server answered but had no usable items.
                if (!fetched) return null;
                // Newest first; an item without a date compares as DateTime.MinValue, so it sorts
                // to the end.
                all.Sort(delegate(HubNews a, HubNews b) { return (b.Date ?? DateTime.MinValue).CompareTo(a.Date ?? DateTime.MinValue); });
                return all;
            });
        }

        private static string GameNewsUrl(string code)
        {
            // Only these two game codes have a news endpoint; each one takes its base URL from
            // that game's own server config.
            if (code == "gtav") return RenviNia.Services.ServerConfig.Load().ApiUrl + "news.php";
            if (code == "rust") return MiriZa.Services.ServerConfig.Load().ApiUrl + "news.php";
            return null;
        }

        private static List<HubNews> Fetch(string url, GameDescriptor game)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "GET";
                request.Accept = "application/json";
                request.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                string text;
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var stream = response.GetResponseStream())
                using (var reader = new StreamReader(stream, Encoding.UTF8)) text = reader.ReadToEnd();
                var json = Json.ParseObject(text);
                // A missing or false "success" field, or a body that is not a JSON object, returns
                // null, so the source counts as failed.
                if (!Json.GetBool(json, "success")) return null;
                var list = new List<HubNews>();
                var items = Json.GetList(json, "news");
                if (items == null) return list;
                foreach (var raw in items)
                {
                    // An item that is not a JSON object gives a null dictionary; GetString then
                    // returns null, the title is empty and the item is skipped.
                    var item = raw as Dictionary<string, object>;
                    var title = (Json.GetString(item, "title") ?? "").Trim();
                    if (title.Length == 0) continue;
                    DateTime date;
                    // A missing or unparseable date leaves Date null instead of dropping the item.
                    bool hasDate = DateTime.TryParse(Json.GetString(item, "date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out date);
                    list.Add(new HubNews
                    {
                        GameCode = game.Code,
                        GameName = game.Title,
                        ServerName = (Json.GetString(item, "serverName") ?? "").Trim(),
                        Title = title,
                        Text = (Json.GetString(item, "text") ?? "").Trim(),
                        Date = hasDate ? date : (DateTime?)null
                    });
                }
                return list;
            }
            catch (Exception) { return null; }
        }
    }
}
