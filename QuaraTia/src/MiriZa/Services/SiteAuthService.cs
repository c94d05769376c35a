/*
 * Talks to the site's PHP endpoints over HTTP POST and turns their JSON replies into AuthResult
 * and ApiResult values. Every public method runs its request on a thread-pool task, and every
 * request goes through Post. Post sends the session token in a header and a UTF-8 JSON body when
 * one is given; any exception that carries no HTTP response becomes a not-connected ApiResponse. A
 * reply is Ok only with status 200 and success:true. Otherwise ToFailure sorts it into a rejection
 * or an unavailability, reached through ToAuthFailure for login and session calls. The two 403
 * replies that mean refusal on one server are split off before that shared mapping.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace MiriZa.Services
{
    /// <summary>
    /// Разговор с сайтом. Клиент ничего не считает: ответ сайта принимается как есть.
    ///
    /// Удачным считается только ответ 200 с полем success, равным true. Иначе исход решает HTTP-код:
    /// 401 и 403 (а для входа и прочие 4xx) означают отказ, всё остальное остаётся сбоем.
    /// </summary>
    internal sealed class SiteAuthService : IAuthService
    {
        /// <summary>
        /// Applied both to getting the response and to each stream read or write; a timeout throws
        /// without a response, so Post reports it as not connected.
        /// </summary>
        private const int TimeoutMs = 10000;
        private const string SessionHeader = "X-Launcher-Session";

        private const string NetworkError = "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз";
        private const string BadResponse = "Сайт вернул некорректный ответ. Попробуйте позже.";
        private const string LoginAgain = "Войдите в аккаунт заново.";

        /// <summary>
        /// Exactly 64 hex characters with nothing around them; \z, unlike $, also rejects a
        /// trailing newline.
        /// </summary>
        private static readonly Regex TokenFormat = new Regex(@"\A[0-9a-fA-F]{64}\z");

        private readonly string _apiUrl; // с завершающим /

        public SiteAuthService(string apiUrl)
        {
            // Normalised so endpoint names can be appended directly: a base ending in rust and one
            // ending in rust/ both give rust/auth.php.
            _apiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";
        }

        public Task<AuthResult> LoginAsync(string login, string password)
        {
            return Task.Run(delegate
            {
                // The login is trimmed; the password is sent exactly as given, with null sent as
                // an empty string.
                string body = Json.Serialize(new Dictionary<string, object>
                {
                    { "login", (login ?? "").Trim() },
                    { "password", password ?? "" }
                });

                // No session exists yet, so no session header is sent.
                ApiResponse response = Post("auth.php", null, body);

                if (!response.Ok)
                {
                    // Passing true makes any 4xx a rejection, falling back to the
                    // wrong-credentials message when the site gives no error text.
                    return ToAuthFailure(response, true);
                }

                string token = Json.GetString(response.Json, "sessionToken");
                string username = Json.GetString(response.Json, "username");

                // A success reply without a well-formed token or without a username is reported as
                // unavailable with the bad-response message, not accepted.
                if (token == null || !TokenFormat.IsMatch(token) || string.IsNullOrWhiteSpace(username))
                {
                    return AuthResult.Unavailable(BadResponse, false);
                }

                // No address at login; only SessionCall results carry one.
                return AuthResult.Ok(username.Trim(), token, null);
            });
        }

        public Task<AuthResult> ValidateSessionAsync(Session session)
        {
            return Task.Run(delegate
            {
                // With the flag false, a 403 here goes to ToFailure and becomes a rejection of the
                // whole session.
                return SessionCall("session.php", session, null, false);
            });
        }

        public Task<AuthResult> PrepareJoinAsync(Session session, int serverId, string steamId)
        {
            // The body is serialised on the caller's thread before the task starts; a null steamId
            // is sent as an empty string.
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "serverId", serverId },
                { "steamId", steamId ?? "" }
            });

            return Task.Run(delegate
            {
                // With the flag true, a 403 from play.php becomes AuthResult.Denied for this
                // server instead of a session rejection.
                return SessionCall("play.php", session, body, true);
            });
        }

        public Task LogoutAsync(Session session)
        {
            return Task.Run(delegate
            {
                // Sends nothing without a token and ignores the reply; Post catches its own
                // exceptions, so this task does not fault from the request.
                if (HasToken(session)) Post("logout.php", session.SessionToken, null);
            });
        }

        public Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session)
        {
            return Task.Run(delegate
            {
                // Without a token this fails as Rejected with the sign-in-again message and makes
                // no request; CreateAccountAsync, GetStatusesAsync and PluginsCall do the same.
                if (!HasToken(session))
                {
                    return ApiResult<List<ServerInfo>>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }

                ApiResponse response = Post("servers.php", session.SessionToken, null);

                if (!response.Ok)
                {
                    return ToFailure<List<ServerInfo>>(response, false);
                }

                List<ServerInfo> list = new List<ServerInfo>();

                // Each entry is normalised: strings are trimmed and null becomes empty, and
                // MaxPlayers is clamped at zero, so -5 becomes 0.
                foreach (Dictionary<string, object> item in Json.GetObjects(response.Json, "servers"))
                {
                    ServerInfo server = new ServerInfo();
                    server.Id = Json.GetInt(item, "id") ?? 0;
                    server.Name = (Json.GetString(item, "name") ?? "").Trim();
                    server.Mode = (Json.GetString(item, "mode") ?? "").Trim();
                    server.ModeTitle = (Json.GetString(item, "modeTitle") ?? "").Trim();
                    server.Description = (Json.GetString(item, "description") ?? "").Trim();
                    server.IconUrl = (Json.GetString(item, "icon") ?? "").Trim();
                    server.BackgroundUrl = (Json.GetString(item, "background") ?? "").Trim();
                    server.MaxPlayers = Math.Max(0, Json.GetInt(item, "maxPlayers") ?? 0);
                    server.NickRule = (Json.GetString(item, "nickRule") ?? "").Trim();

                    // account may be missing or not an object; the as-cast then yields null, which
                    // is passed on to the Json getters as is.
                    object rawAccount;
                    item.TryGetValue("account", out rawAccount);
                    Dictionary<string, object> account = rawAccount as Dictionary<string, object>;
                    string accountNick = Json.GetString(account, "nick");
                    // A blank nick becomes null rather than empty, unlike the other string fields,
                    // so callers can test AccountNick against null.
                    server.AccountNick = String.IsNullOrWhiteSpace(accountNick) ? null : accountNick.Trim();
                    server.AccountSteamId = (Json.GetString(account, "steamId") ?? "").Trim();
                    server.CanPlay = Json.GetBool(account, "canPlay", false);
                    server.AccountProblem = (Json.GetString(account, "problem") ?? "").Trim();

                    // Entries without a positive id or without a name are dropped; a missing id
                    // reads as 0 and is skipped.
                    if (server.Id > 0 && server.Name.Length > 0) list.Add(server);
                }

                return ApiResult<List<ServerInfo>>.Ok(list);
            });
        }

        public Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick)
        {
            return Task.Run(delegate
            {
                if (!HasToken(session))
                {
                    return ApiResult<string>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }

                string body = Json.Serialize(new Dictionary<string, object>
                {
                    { "serverId", serverId },
                    { "nick", (nick ?? "").Trim() }
                });

                ApiResponse response = Post("account.php", session.SessionToken, body);

                if (!response.Ok)
                {
                    return ToFailure<string>(response, false);
                }

                object raw;
                response.Json.TryGetValue("account", out raw);
                // The nick is taken from the site's reply, trimmed, not from the nick that was
                // sent.
                string createdNick = Json.GetString(raw as Dictionary<string, object>, "nick");

                if (!string.IsNullOrWhiteSpace(createdNick))
                {
                    return ApiResult<string>.Ok(createdNick.Trim());
                }

                // A success reply that lacks account.nick is reported as unavailable with the
                // bad-response message.
                return ApiResult<string>.Fail(ApiStatus.Unavailable, BadResponse, false);
            });
        }

        public Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session)
        {
            return Task.Run(delegate
            {
                if (!HasToken(session))
                {
                    return ApiResult<Dictionary<int, ServerStatus>>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }

                ApiResponse response = Post("status.php", session.SessionToken, null);

                if (!response.Ok)
                {
                    return ToFailure<Dictionary<int, ServerStatus>>(response, false);
                }

                Dictionary<int, ServerStatus> map = new Dictionary<int, ServerStatus>();

                // Statuses without a positive id are skipped; if an id repeats, the last entry
                // wins because map[id] overwrites.
                foreach (Dictionary<string, object> item in Json.GetObjects(response.Json, "statuses"))
                {
                    int id = Json.GetInt(item, "id") ?? 0;
                    if (id <= 0) continue;

                    ServerStatus status = new ServerStatus();
                    status.Online = Json.GetBool(item, "online", false);
                    status.Players = Math.Max(0, Json.GetInt(item, "players") ?? 0);
                    status.MaxPlayers = Math.Max(0, Json.GetInt(item, "maxPlayers") ?? 0);
                    // Version and Info stay as returned, possibly null and untrimmed, unlike the
                    // string fields of ServerInfo.
                    status.Version = Json.GetString(item, "version");
                    status.Info = Json.GetString(item, "info");
                    map[id] = status;
                }

                return ApiResult<Dictionary<int, ServerStatus>>.Ok(map);
            });
        }

        public Task<ApiResult<PluginList>> GetPluginsAsync(Session session, int serverId)
        {
            // Listing and setting an option both post to plugins.php; only the body differs, with
            // no plugin, option or value keys when listing.
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "serverId", serverId }
            });

            return Task.Run(delegate { return PluginsCall(session, body); });
        }

        public Task<ApiResult<PluginList>> SetPluginOptionAsync(Session session, int serverId, string plugin, string option, bool value)
        {
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "serverId", serverId },
                { "plugin", plugin ?? "" },
                { "option", option ?? "" },
                { "value", value }
            });

            return Task.Run(delegate { return PluginsCall(session, body); });
        }

        /// <summary>
        /// Один вызов plugins.php. Список и включение параметра отдают одну форму, поэтому общий
        /// разбор.
        /// </summary>
        private ApiResult<PluginList> PluginsCall(Session session, string body)
        {
            if (!HasToken(session))
            {
                return ApiResult<PluginList>.Fail(ApiStatus.Rejected, LoginAgain, false);
            }

            ApiResponse response = Post("plugins.php", session.SessionToken, body);

            // Без персонажа сайт отвечает 403 { success:false, error:"Сначала создайте персонажа..." }.
            // Это не отказ от входа, поэтому до общего разбора, который такой отказ даёт всегда.
            if (!response.Ok && response.Connected && response.StatusCode == 403)
            {
                // Uses a local message only when the site's error is missing; the site's text is
                // passed on untrimmed.
                return ApiResult<PluginList>.Fail(ApiStatus.Unavailable,
                    Json.GetString(response.Json, "error") ?? "Сначала создайте персонажа на этом сервере.", false);
            }

            if (!response.Ok)
            {
                return ToFailure<PluginList>(response, false);
            }

            PluginList list = new PluginList();
            // CanEdit is false unless the site sends true.
            list.CanEdit = Json.GetBool(response.Json, "canEdit", false);

            foreach (Dictionary<string, object> item in Json.GetObjects(response.Json, "plugins"))
            {
                PluginInfo plugin = new PluginInfo();
                plugin.Code = (Json.GetString(item, "code") ?? "").Trim();
                plugin.Name = (Json.GetString(item, "name") ?? "").Trim();
                plugin.Description = (Json.GetString(item, "description") ?? "").Trim();
                plugin.Version = (Json.GetString(item, "version") ?? "").Trim();
                plugin.Loaded = Json.GetBool(item, "loaded", false);

                // Plugins and options without a code are dropped; a blank name falls back to the
                // code, so code x with no name shows as x.
                if (plugin.Code.Length == 0) continue;
                if (plugin.Name.Length == 0) plugin.Name = plugin.Code;

                foreach (Dictionary<string, object> raw in Json.GetObjects(item, "options"))
                {
                    PluginOption option = new PluginOption();
                    option.Code = (Json.GetString(raw, "code") ?? "").Trim();
                    option.Name = (Json.GetString(raw, "name") ?? "").Trim();
                    option.Description = (Json.GetString(raw, "description") ?? "").Trim();
                    option.Value = Json.GetBool(raw, "value", false);

                    if (option.Code.Length == 0) continue;
                    if (option.Name.Length == 0) option.Name = option.Code;

                    plugin.Options.Add(option);
                }

                list.Plugins.Add(plugin);
            }

            return ApiResult<PluginList>.Ok(list);
        }

        /// <summary>
        /// Shared by session validation and join preparation. The flag decides whether a 403 means
        /// refusal on one server or falls through to ToFailure as a session rejection.
        /// </summary>
        private AuthResult SessionCall(string endpoint, Session session, string jsonBody, bool forbiddenIsServerRefusal)
        {
            if (!HasToken(session))
            {
                return AuthResult.Rejected(LoginAgain);
            }

            ApiResponse response = Post(endpoint, session.SessionToken, jsonBody);

            // 403 от play.php закрывает доступ на этот сервер, а не отказывает во входе.
            if (!response.Ok && response.Connected && response.StatusCode == 403 && forbiddenIsServerRefusal)
            {
                string refused = Json.GetString(response.Json, "error");
                return AuthResult.Denied(String.IsNullOrWhiteSpace(refused) ? "На этом сервере у вас нет персонажа, которым можно играть." : refused.Trim());
            }

            if (!response.Ok)
            {
                return ToAuthFailure(response, false);
            }

            string username = Json.GetString(response.Json, "username");
            string address = Json.GetString(response.Json, "address");

            // The stored username is kept when the site sends none, and the token passed in is
            // always returned unchanged.
            return AuthResult.Ok(
                String.IsNullOrWhiteSpace(username) ? session.Username : username.Trim(),
                session.SessionToken,
                String.IsNullOrWhiteSpace(address) ? null : address.Trim());
        }

        private static bool HasToken(Session session)
        {
            // Null and empty tokens both count as missing.
            return session != null && !String.IsNullOrEmpty(session.SessionToken);
        }

        /// <summary>
        /// Reduces ToFailure's outcome to AuthResult: Rejected keeps only the message, and anything
        /// else becomes Unavailable carrying the network flag.
        /// </summary>
        private static AuthResult ToAuthFailure(ApiResponse response, bool loginRequest)
        {
            ApiResult<object> failure = ToFailure<object>(response, loginRequest);

            if (failure.Status == ApiStatus.Rejected)
            {
                return AuthResult.Rejected(failure.Error);
            }

            return AuthResult.Unavailable(failure.Error, failure.NetworkFailure);
        }

        /// <summary>Неудачный ответ: нет связи, сайт отказал или вернул не то.</summary>
        private static ApiResult<T> ToFailure<T>(ApiResponse response, bool loginRequest)
        {
            // No HTTP response at all is the only case here flagged as a network failure.
            if (!response.Connected)
            {
                return ApiResult<T>.Fail(ApiStatus.Unavailable, NetworkError, true);
            }

            string siteError = Json.GetString(response.Json, "error");
            bool hasMessage = !String.IsNullOrWhiteSpace(siteError);

            // For example, 401 or 403 is always Rejected, 404 is Rejected only for login, and 500
            // or a 200 reply with success false is Unavailable.
            if (response.StatusCode == 401 || response.StatusCode == 403 ||
                (loginRequest && response.StatusCode >= 400 && response.StatusCode < 500))
            {
                return ApiResult<T>.Fail(ApiStatus.Rejected,
                    hasMessage ? siteError.Trim() : DefaultRejection(response.StatusCode, loginRequest),
                    false);
            }

            return ApiResult<T>.Fail(ApiStatus.Unavailable,
                hasMessage ? siteError.Trim() : BadResponse,
                false);
        }

        /// <summary>
        /// Used only when the site sent no error text: login gets the wrong-credentials text, 403
        /// the blocked-account text, and 401 the session-expired text.
        /// </summary>
        private static string DefaultRejection(int statusCode, bool loginRequest)
        {
            if (loginRequest)
            {
                return "Неверный ник или пароль TALRINIA Игры";
            }

            if (statusCode == 403)
            {
                return "Аккаунт заблокирован или отключён.";
            }

            return "Сессия истекла. Войдите в аккаунт заново.";
        }

        private ApiResponse Post(string endpoint, string sessionToken, string jsonBody)
        {
            try
            {
                // Every endpoint is called with POST, including the read-only ones.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(_apiUrl + endpoint);
                request.Method = "POST";
                request.Accept = "application/json";
                request.UserAgent = "CALRARO-Games-RUST-Launcher/" + AppConfig.Version;
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;

                if (sessionToken != null)
                {
                    request.Headers[SessionHeader] = sessionToken;
                }

                // Content-Type is set only when there is a JSON body; without one, Content-Length
                // is 0 and the request stream is never opened.
                byte[] data = jsonBody != null ? Encoding.UTF8.GetBytes(jsonBody) : new byte[0];

                if (jsonBody != null)
                {
                    request.ContentType = "application/json; charset=utf-8";
                }

                request.ContentLength = data.Length;

                if (data.Length > 0)
                {
                    using (Stream stream = request.GetRequestStream())
                    {
                        stream.Write(data, 0, data.Length);
                    }
                }

                // GetResponse throws WebException for 4xx and 5xx replies; the filtered catch
                // below reads that response like a normal one, so the status code and the site's
                // error JSON still reach ToFailure.
                try
                {
                    using (HttpWebResponse response = (HttpWebResponse)request.GetResponse())
                    {
                        return ApiResponse.From((int)response.StatusCode, ReadBody(response));
                    }
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    using (HttpWebResponse response = (HttpWebResponse)ex.Response)
                    {
                        return ApiResponse.From((int)response.StatusCode, ReadBody(response));
                    }
                }
            }
            catch (Exception)
            {
                // Everything else, including timeouts, failed connections and errors while reading
                // the body, becomes Connected false.
                return new ApiResponse { Connected = false };
            }
        }

        private static string ReadBody(WebResponse response)
        {
            // A null stream yields an empty body, which is parsed like any other text.
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return "";
                }

                // The body is decoded as UTF-8 whatever charset the response declares.
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// The raw outcome of one POST; when Connected is false, StatusCode and Json are left at
        /// their defaults.
        /// </summary>
        private sealed class ApiResponse
        {
            public int StatusCode;
            public Dictionary<string, object> Json;
            public bool Connected;

            public bool Ok
            {
                // Fully qualified because the field named Json hides the Json helper class inside
                // this type.
                get { return Connected && StatusCode == 200 && MiriZa.Services.Json.GetBool(this.Json, "success", false); }
            }

            public static ApiResponse From(int statusCode, string body)
            {
                return new ApiResponse
                {
                    StatusCode = statusCode,
                    Json = MiriZa.Services.Json.ParseObject(body),
                    Connected = true
                };
            }
        }
    }
}
