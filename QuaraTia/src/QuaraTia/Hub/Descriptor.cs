/*
 * Describes the launcher's games and talks to the hub web API. GameDescriptor is the per-game
 * contract, GameCatalog builds the four known descriptors, and GameArt picks each game's pictures
 * by asking RemoteArt first and falling back to images packed into the application. HubApi posts
 * JSON to hub endpoints and wraps every HTTP outcome in a Response. ToReply maps that Response to
 * a HubReply status (Ok, Rejected, Missing, Unavailable), and EnterAsync maps it to a
 * GameLoginResult that carries a GameSession. AvatarLoader and all HubApi calls except Logout
 * block on HTTP inside Task.Run, so callers await them without stalling the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Media.Effects;

namespace QuaraTia.Hub
{
    /// <summary>
    /// Per-game login state. Extra holds loose string values; HubApi.EnterAsync fills it with uuid,
    /// accessToken, width, height and memory when present, and HubSessionStore saves and restores
    /// it.
    /// </summary>
    internal sealed class GameSession
    {
        public string Code;
        public string Username;
        public string Token;

        /// <summary>
        /// Returns null both when the key is absent and when Extra itself has been set to null.
        /// </summary>
        public string Get(string key)
        {
            string value;
            return (Extra != null && Extra.TryGetValue(key, out value)) ? value : null;
        }

        public Dictionary<string, string> Extra = new Dictionary<string, string>();
    }

    /// <summary>
    /// The factories set only the fields each Status needs, so Session is null unless Status is Ok,
    /// and Error may be null on either failure.
    /// </summary>
    internal sealed class GameLoginResult
    {
        public GameLoginStatus Status;
        public string Error;
        public GameSession Session;

        public static GameLoginResult Ok(GameSession session) { return new GameLoginResult { Status = GameLoginStatus.Ok, Session = session }; }
        public static GameLoginResult Rejected(string error) { return new GameLoginResult { Status = GameLoginStatus.Rejected, Error = error }; }
        public static GameLoginResult Unavailable(string error) { return new GameLoginResult { Status = GameLoginStatus.Unavailable, Error = error }; }
    }

    internal abstract class GameDescriptor
    {
        public abstract string Code { get; }
        public abstract string Title { get; }
        public abstract string Tagline { get; }
        public abstract string Description { get; }

        /// <summary>
        /// GameArt looks under Images/&lt;ImageFolder&gt;/, so by default the folder name is the
        /// game's Code.
        /// </summary>
        public virtual string ImageFolder { get { return Code; } }
        public virtual string BackgroundFile { get { return "Background.png"; } }

        public virtual string SiteUrl { get { return null; } }
        public virtual string ShopUrl { get { return null; } }

        public abstract Task<GameLoginResult> LoginAsync(string login, string password);

        public virtual bool EntersByItself { get { return false; } }

        /// <summary>
        /// By default this returns Unavailable with a null error, the same result HubApi.EnterAsync
        /// gives when the hub has no entry endpoint.
        /// </summary>
        public virtual Task<GameLoginResult> EnterAsync(string launcherToken) { return Task.FromResult(GameLoginResult.Unavailable(null)); }

        public abstract IGameModule CreateModule(IHubHost hub, GameSession session);

        public virtual void Logout(GameSession session) { }
    }

    /// <summary>
    /// Each failure (bad URL, a scheme other than http or https, network error, oversized body,
    /// undecodable image) yields null instead of throwing.
    /// </summary>
    internal static class AvatarLoader
    {
        private const int TimeoutMs = 8000;
        /// <summary>
        /// 4 MiB is 4,194,304 bytes. The size is checked after each 16 KiB chunk, so at most one
        /// chunk past the cap is buffered before the load gives up.
        /// </summary>
        private const int MaxBytes = 4 * 1024 * 1024;

        public static Task<ImageSource> LoadAsync(string url)
        {
            return Task.Run(delegate
            {
                try
                {
                    Uri uri;
                    if (!Uri.TryCreate(url, UriKind.Absolute, out uri)) { return null; }
                    if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { return null; }

                    HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
                    request.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                    request.Timeout = TimeoutMs;
                    request.ReadWriteTimeout = TimeoutMs;

                    MemoryStream bytes = new MemoryStream();
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[16384];
                        int read;
                        while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            bytes.Write(buffer, 0, read);
                            if (bytes.Length > MaxBytes) { return null; }
                        }
                    }

                    // Rewinds so the decoder starts at byte 0. OnLoad makes EndInit decode the
                    // whole stream at once, and Freeze lets the bitmap built on a pool thread be
                    // used on the UI thread.
                    bytes.Position = 0;
                    BitmapImage image = new BitmapImage();
                    image.BeginInit();
                    image.StreamSource = bytes;
                    // Decodes at 128 px wide and scales the height to keep the aspect ratio, so a
                    // large upload stays small in memory.
                    image.DecodePixelWidth = 128;
                    image.CacheOption = BitmapCacheOption.OnLoad;
                    image.EndInit();
                    image.Freeze();
                    return (ImageSource)image;
                }
                catch (Exception) { return null; }
            });
        }
    }

    internal static class GameArt
    {
        /// <summary>
        /// Keyed by resource path. A failed load is stored as null, so a missing image is not
        /// looked up again.
        /// </summary>
        private static readonly Dictionary<string, BitmapSource> Cache
            = new Dictionary<string, BitmapSource>();

        public const string HubKey = "hub";

        public static BitmapSource HubBackground() { return Load("hub_bg.jpg"); }

        public static BitmapSource Card(GameDescriptor game)
        {
            // Remote art wins. The bundled <ImageFolder>/Card.jpg is used only when RemoteArt
            // returns null.
            return RemoteArt.Card(game.Code) ?? Load(game.ImageFolder + "/Card.jpg");
        }

        public static BitmapSource Blur(GameDescriptor game)
        {
            return RemoteArt.Blur(game.Code) ?? Load(game.ImageFolder + "/Blur.jpg");
        }

        public static BitmapSource Background(GameDescriptor game)
        {
            // Unlike Card and Blur, the background never asks RemoteArt and always comes from the
            // packed resources.
            return Load(game.ImageFolder + "/" + game.BackgroundFile);
        }

        public static BitmapSource Gray(BitmapSource source)
        {
            if (source == null) { return null; }
            // Converts to 8-bit grayscale, which has no alpha channel, and freezes the result so
            // it can be shared across threads.
            FormatConvertedBitmap converted = new FormatConvertedBitmap(source, PixelFormats.Gray8, null, 0);
            converted.Freeze();
            return converted;
        }

        private static BitmapSource Load(string path)
        {
            BitmapSource cached;
            if (Cache.TryGetValue(path, out cached)) { return cached; }

            BitmapSource result = null;
            try
            {
                BitmapImage image = new BitmapImage();
                image.BeginInit();
                // The pack URI points at a resource compiled into the application under Images/.
                // An exception, whether the resource is absent or cannot be decoded, leaves result
                // null, and that null is cached below.
                image.UriSource = new Uri("pack://application:,,,/Images/" + path, UriKind.Absolute);
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                result = image;
            }
            catch (Exception) { }
            Cache[path] = result;
            return result;
        }
    }

    internal static class GameCatalog
    {
        public static List<GameDescriptor> All()
        {
            // Builds new descriptor instances on every call, always in this fixed order.
            return new List<GameDescriptor>
            {
                new ZentaNo.Game(),
                new RenviNia.Game(),
                new VELTAVIO.Game(),
                new MiriZa.Game()
            };
        }

    }

    /// <summary>
    /// One game entry from a hub reply. Code has already passed CodeFormat, Sort is 0 when the
    /// server sent none, and both URLs have passed ImageLink.
    /// </summary>
    internal sealed class HubGame
    {
        public string Code;
        public string Name;
        public int Sort;

        public string CardUrl;
        public string BackgroundUrl;
    }

    /// <summary>
    /// NewsAsync trims every string field and uses an empty string when a field is absent. Date is
    /// null when the date is missing or cannot be parsed.
    /// </summary>
    internal sealed class HubNews
    {
        public string GameCode;
        public string GameName;

        public string ServerName;

        public string Title;
        public string Text;

        public DateTime? Date;
    }

    internal sealed class HubReply
    {
        public HubStatus Status;
        public string Error;
        public string Username;
        public string SessionToken;
        public string AvatarUrl;
        public string Lang;

        /// <summary>
        /// Stays null when the reply had no "games" key and becomes an empty list when the key was
        /// present but held no valid entries, so the two cases can be told apart.
        /// </summary>
        public List<HubGame> Games;

        public bool Ok { get { return Status == HubStatus.Ok; } }

        /// <summary>
        /// Only NewsAsync adds to this list. Other replies leave it empty.
        /// </summary>
        public List<HubNews> News = new List<HubNews>();
    }

    internal sealed class HubApi
    {
        /// <summary>
        /// Ten seconds applies both to getting a response and to each stream read or write.
        /// </summary>
        private const int TimeoutMs = 10000;
        private const string SessionHeader = "X-Launcher-Session";
        /// <summary>
        /// A token must be exactly 64 hex characters. The \A and \z anchors match the whole string,
        /// so even a trailing newline fails, which $ would allow.
        /// </summary>
        private static readonly Regex TokenFormat = new Regex(@"\A[0-9a-fA-F]{64}\z");
        /// <summary>
        /// A code is 1 to 32 lowercase letters, digits or underscores. ToReply lowercases before
        /// testing, so "Zenta_1" becomes "zenta_1" and passes.
        /// </summary>
        private static readonly Regex CodeFormat = new Regex(@"\A[a-z0-9_]{1,32}\z");

        private const string NetworkError = "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз";
        private const string BadResponse = "Сайт вернул некорректный ответ. Попробуйте позже.";

        private readonly string _apiUrl;
        /// <summary>
        /// Set to false once enter.php looks absent. Nothing in this class sets it back to true.
        /// </summary>
        public bool EnterSupported = true;

        /// <summary>
        /// Adds a trailing slash so endpoint names join as a path segment. Without it, ".../hub" +
        /// "auth.php" would become ".../hubauth.php".
        /// </summary>
        public HubApi(string apiUrl) { _apiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/"; }

        public Task<HubReply> LoginAsync(string login, string password)
        {
            return Task.Run(delegate
            {
                // The login is trimmed but the password is sent exactly as typed.
                string body = Json.Serialize(new Dictionary<string, object>
                {
                    { "login", (login ?? "").Trim() },
                    { "password", password ?? "" }
                });

                Response response = Post("auth.php", null, body);
                HubReply reply = ToReply(response, true);
                if (!reply.Ok) { return reply; }

                reply.SessionToken = Json.GetString(response.Json, "sessionToken");
                // Even when the server reports success, a token that is not 64 hex characters or a
                // blank username turns the reply into Unavailable with BadResponse.
                if (reply.SessionToken == null || !TokenFormat.IsMatch(reply.SessionToken) || string.IsNullOrWhiteSpace(reply.Username))
                {
                    return new HubReply { Status = HubStatus.Unavailable, Error = BadResponse };
                }
                return reply;
            });
        }

        public Task<HubReply> SessionAsync(string sessionToken)
        {
            return Task.Run(delegate
            {
                // An empty token is rejected right away, with no network call.
                if (string.IsNullOrEmpty(sessionToken))
                {
                    return new HubReply { Status = HubStatus.Rejected, Error = "Войдите в аккаунт заново." };
                }
                HubReply reply = ToReply(Post("session.php", sessionToken, null), false);
                // ToReply never reads a token, so the caller's token is copied back onto the reply
                // whatever its status.
                reply.SessionToken = sessionToken;
                return reply;
            });
        }

        public Task<HubReply> NewsAsync(string sessionToken)
        {
            return Task.Run(delegate
            {
                Response response = Post("news.php", sessionToken, null);
                HubReply reply = ToReply(response, false);
                if (!reply.Ok) { return reply; }

                foreach (Dictionary<string, object> entry in Objects(response.Json, "news"))
                {
                    string title = (Json.GetString(entry, "title") ?? "").Trim();
                    // Entries with a blank title are skipped. The rest keep the server's order.
                    if (title.Length == 0) { continue; }

                    DateTime date;
                    // Parsed with the invariant culture. A missing or unparsable value leaves Date
                    // null and does not skip the entry.
                    bool dated = DateTime.TryParse(Json.GetString(entry, "date"), CultureInfo.InvariantCulture,
                                                   DateTimeStyles.None, out date);

                    reply.News.Add(new HubNews
                    {
                        GameCode = (Json.GetString(entry, "game") ?? "").Trim(),
                        GameName = (Json.GetString(entry, "gameName") ?? "").Trim(),
                        ServerName = (Json.GetString(entry, "serverName") ?? "").Trim(),
                        Title = title,
                        Text = (Json.GetString(entry, "text") ?? "").Trim(),
                        Date = dated ? (DateTime?)date : null
                    });
                }
                return reply;
            });
        }

        public Task<GameLoginResult> EnterAsync(string sessionToken, string gameCode)
        {
            return Task.Run(delegate
            {
                string body = Json.Serialize(new Dictionary<string, object> { { "game", gameCode } });
                Response response = Post("enter.php", sessionToken, body);

                if (!response.Connected)
                {
                    return GameLoginResult.Unavailable(NetworkError);
                }
                // A 404, or any non-JSON reply below 500, is taken to mean the hub has no game
                // entry. EnterSupported goes false and the error is null, so no message is shown.
                if (response.StatusCode == 404 || (response.Json == null && response.StatusCode < 500))
                {
                    EnterSupported = false;
                    return GameLoginResult.Unavailable(null);
                }

                string error = Json.GetString(response.Json, "error");
                // Only a 403 that carries an error text becomes Rejected. A 5xx shows its error
                // text if it has one; anything else, such as a 400 with a JSON error, is
                // Unavailable with a null error.
                if (!response.Ok)
                {
                    if (response.StatusCode == 403 && !string.IsNullOrWhiteSpace(error))
                    {
                        return GameLoginResult.Rejected(error.Trim());
                    }
                    return GameLoginResult.Unavailable(
                        response.StatusCode >= 500 && !string.IsNullOrWhiteSpace(error) ? error.Trim() : null);
                }

                string token = Json.GetString(response.Json, "sessionToken");
                string username = Json.GetString(response.Json, "username");
                if (token == null || !TokenFormat.IsMatch(token) || string.IsNullOrWhiteSpace(username))
                {
                    return GameLoginResult.Unavailable(null);
                }

                GameSession session = new GameSession { Code = gameCode, Username = username.Trim(), Token = token };

                // Values are copied only when present. Integers are stored as invariant strings,
                // so a memory of 4096 becomes "4096".
                foreach (string name in new string[] { "uuid", "accessToken" })
                {
                    string value = Json.GetString(response.Json, name);
                    if (value != null) { session.Extra[name] = value; }
                }
                foreach (string name in new string[] { "width", "height", "memory" })
                {
                    int? value = Json.GetInt(response.Json, name);
                    if (value != null) { session.Extra[name] = value.Value.ToString(CultureInfo.InvariantCulture); }
                }
                return GameLoginResult.Ok(session);
            });
        }

        public void Logout(string sessionToken)
        {
            if (string.IsNullOrEmpty(sessionToken)) { return; }
            // The request is fire-and-forget: nothing awaits it and its result is dropped. Post
            // turns exceptions into a disconnected Response.
            Task.Run(delegate { return Post("logout.php", sessionToken, null); });
        }

        /// <summary>
        /// The checks run in a fixed order: no connection gives Unavailable, 404 gives Missing,
        /// then a failed reply is sorted below, and only a reply that is connected, 200 and
        /// success=true reaches the parsing at the end.
        /// </summary>
        private static HubReply ToReply(Response response, bool loginRequest)
        {
            if (!response.Connected)
            {
                return new HubReply { Status = HubStatus.Unavailable, Error = NetworkError };
            }
            if (response.StatusCode == 404)
            {
                return new HubReply { Status = HubStatus.Missing, Error = NetworkError };
            }

            string error = Json.GetString(response.Json, "error");
            bool hasError = !string.IsNullOrWhiteSpace(error);
            if (!response.Ok)
            {
                // 401 and 403 are always Rejected. For a login, any 4xx with a JSON body is also
                // Rejected, so a 422 with JSON but no error text gets the default bad-credentials
                // message, while the same reply to a session request falls through to Unavailable
                // with BadResponse.
                bool rejected = response.StatusCode == 401 || response.StatusCode == 403
                                || (loginRequest && response.Json != null
                                    && response.StatusCode >= 400 && response.StatusCode < 500);
                if (rejected)
                {
                    return new HubReply
                    {
                        Status = HubStatus.Rejected,
                        Error = hasError ? error.Trim() :
                                loginRequest ? "Неверный ник или пароль БРЕНКС Игры" :
                                               "Сессия истекла. Войдите в аккаунт заново."
                    };
                }
                // A non-JSON reply below 500 looks like a missing endpoint rather than a server
                // fault.
                if (response.Json == null && response.StatusCode < 500)
                {
                    return new HubReply { Status = HubStatus.Missing, Error = NetworkError };
                }
                return new HubReply { Status = HubStatus.Unavailable, Error = hasError ? error.Trim() : BadResponse };
            }

            HubReply reply = new HubReply { Status = HubStatus.Ok };

            string username = Json.GetString(response.Json, "username");
            reply.Username = string.IsNullOrWhiteSpace(username) ? null : username.Trim();

            reply.AvatarUrl = ImageLink(Json.GetString(response.Json, "avatar"));

            // The language is trimmed and lowercased, so " RU" becomes "ru". A blank value becomes
            // null.
            string lang = (Json.GetString(response.Json, "lang") ?? "").Trim().ToLowerInvariant();
            reply.Lang = lang.Length == 0 ? null : lang;

            // The list is created only when the key exists, which keeps the null and empty cases
            // apart.
            if (response.Json.ContainsKey("games"))
            {
                reply.Games = new List<HubGame>();
                foreach (Dictionary<string, object> entry in Objects(response.Json, "games"))
                {
                    string code = (Json.GetString(entry, "code") ?? "").Trim().ToLowerInvariant();
                    if (!CodeFormat.IsMatch(code)) { continue; }

                    reply.Games.Add(new HubGame
                    {
                        Code = code,
                        Name = (Json.GetString(entry, "name") ?? "").Trim(),
                        Sort = Json.GetInt(entry, "sort") ?? 0,
                        CardUrl = ImageLink(Json.GetString(entry, "card")),
                        BackgroundUrl = ImageLink(Json.GetString(entry, "background"))
                    });
                }
            }
            return reply;
        }

        private static string ImageLink(string value)
        {
            // Blank values and values over 500 characters are dropped, as are non-absolute URLs
            // and schemes other than http and https.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 500) { return null; }
            Uri uri;
            if (!Uri.TryCreate(value.Trim(), UriKind.Absolute, out uri)) { return null; }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) { return null; }

            Uri site;
            if (uri.Scheme == Uri.UriSchemeHttp && Uri.TryCreate(HubConfig.ApiUrl, UriKind.Absolute, out site)
                && site.Scheme == Uri.UriSchemeHttps
                && string.Equals(site.Host, uri.Host, StringComparison.OrdinalIgnoreCase))
            {
                return new UriBuilder(uri) { Scheme = Uri.UriSchemeHttps, Port = -1 }.Uri.AbsoluteUri;
            }
            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Yields lazily, skips list items that are not JSON objects, and yields nothing when the
        /// key is absent.
        /// </summary>
        private static IEnumerable<Dictionary<string, object>> Objects(Dictionary<string, object> json, string key)
        {
            List<object> list = Json.GetList(json, key);
            if (list == null) { yield break; }
            foreach (object item in list)
            {
                Dictionary<string, object> entry = item as Dictionary<string, object>;
                if (entry != null) { yield return entry; }
            }
        }

        private Response Post(string endpoint, string sessionToken, string jsonBody)
        {
            try
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_apiUrl + endpoint);
                request.Method = "POST";
                request.Accept = "application/json";
                request.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                // The session token goes in a header, not in the body.
                if (sessionToken != null) { request.Headers[SessionHeader] = sessionToken; }

                // With no body, ContentLength is 0 and the request stream is never opened. A JSON
                // body is sent as UTF-8 with a matching Content-Type.
                byte[] body = jsonBody != null ? Encoding.UTF8.GetBytes(jsonBody) : new byte[0];
                if (jsonBody != null) { request.ContentType = "application/json; charset=utf-8"; }
                request.ContentLength = body.Length;
                if (body.Length > 0)
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(body, 0, body.Length);
                    }
                }

                // HttpWebRequest throws a WebException for error statuses. The filtered catch
                // turns those back into normal Responses so callers can read the status and the
                // JSON error. Any other exception, such as DNS failure or a timeout, ends in the
                // outer catch as Connected = false.
                try
                {
                    using (HttpWebResponse received = (HttpWebResponse)request.GetResponse())
                    {
                        return Response.From((int)received.StatusCode, ReadBody(received));
                    }
                }
                catch (WebException exception) when (exception.Response is HttpWebResponse)
                {
                    using (HttpWebResponse received = (HttpWebResponse)exception.Response)
                    {
                        return Response.From((int)received.StatusCode, ReadBody(received));
                    }
                }
            }
            catch (Exception) { return new Response { Connected = false }; }
        }

        private static string ReadBody(WebResponse response)
        {
            // A response with no stream gives an empty body, which Response.From then passes to
            // the JSON parser.
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null) { return ""; }
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private sealed class Response
        {
            public int StatusCode;
            public Dictionary<string, object> Json;
            public bool Connected;

            /// <summary>
            /// Success needs all three: a connection, status 200 and a JSON "success" flag that is
            /// true. A 200 without that flag still counts as a failure in ToReply.
            /// </summary>
            public bool Ok { get { return Connected && StatusCode == 200 && QuaraTia.Hub.Json.GetBool(this.Json, "success", false); } }

            public static Response From(int statusCode, string body)
            {
                return new Response { StatusCode = statusCode, Json = QuaraTia.Hub.Json.ParseObject(body), Connected = true };
            }
        }
    }
}
