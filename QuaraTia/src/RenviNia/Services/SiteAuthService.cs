/*
 * Talks to the site's JSON API over HTTP POST for sign-in, session checks, join preparation,
 * logout, server lists, nick registration and server statuses. Each public call runs on the thread
 * pool, sends through Post with the session token in a header, and turns the reply into an
 * AuthResult or ApiResult. A reply counts as success only with status 200 and success set to true.
 * Everything else goes through ToFailure, which separates refusals from unavailability, and
 * network failures from bad replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Net;
using System.Threading.Tasks;

namespace RenviNia.Services
{
    // HTTP-клиент аккаунта, сессии, серверов, ников и статуса GTA V.
    internal sealed class SiteAuthService : IAuthService
    {
        private const int TimeoutMs = 10000;
        private const string SessionHeader = "X-Launcher-Session";
        private const string NetworkError = "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз";
        private const string BadResponse = "Сайт вернул некорректный ответ. Попробуйте позже.";
        private const string LoginAgain = "Войдите в аккаунт заново.";

        // Токен входа: 64 шестнадцатеричных символа, без учёта регистра.
        private static readonly Regex TokenFormat = new Regex("\\A[0-9a-fA-F]{64}\\z");

        private readonly string _apiUrl;

        public SiteAuthService(string apiUrl)
        {
            // Ensures a trailing slash so endpoint names can be appended directly: .../gtav plus
            // auth.php gives .../gtav/auth.php.
            _apiUrl = apiUrl.EndsWith("/") ? apiUrl : apiUrl + "/";
        }

        public Task<AuthResult> LoginAsync(string login, string password)
        {
            return Task.Run(() =>
            {
                var body = Json.Serialize(new Dictionary<string, object>
                {
                    { "login", (login ?? "").Trim() },
                    { "password", password ?? "" }
                });
                // Sign-in sends no session header and passes loginRequest as true, so any 4xx
                // reply is read as wrong credentials rather than a broken site.
                var response = Post("auth.php", null, body);
                if (!response.Ok)
                {
                    return ToAuthFailure(response, true);
                }
                var token = Json.GetString(response.Json, "sessionToken");
                var username = Json.GetString(response.Json, "username");
                // A success reply must still carry a nonblank username and a 64-hex token.
                // Otherwise the result is Unavailable with the bad-response text, not a network
                // failure.
                return string.IsNullOrWhiteSpace(username) || token == null || !TokenFormat.IsMatch(token)
                    ? AuthResult.Unavailable(BadResponse, false)
                    : AuthResult.Ok(username.Trim(), token);
            });
        }

        public Task<AuthResult> ValidateSessionAsync(Session session)
        {
            // With no body and forbiddenIsServerRefusal off, a 403 here means the account itself
            // is refused.
            return Task.Run(() => SessionCall("session.php", session, null, false));
        }

        public Task<AuthResult> PrepareJoinAsync(Session session, int serverId)
        {
            // The body is built on the calling thread. With forbiddenIsServerRefusal on, a 403
            // becomes Denied for this server while the session stays valid.
            var body = Json.Serialize(new Dictionary<string, object> { { "serverId", serverId } });
            return Task.Run(() => SessionCall("play.php", session, body, true));
        }

        public Task LogoutAsync(Session session)
        {
            return Task.Run(() =>
            {
                // No request is made without a token, and the reply is ignored, so logout never
                // reports failure.
                if (HasToken(session))
                {
                    Post("logout.php", session.SessionToken, null);
                }
            });
        }

        public Task<ApiResult<List<ServerInfo>>> GetServersAsync(Session session)
        {
            return Task.Run(() =>
            {
                // A missing token is answered locally with Rejected, prompting a new sign-in
                // without touching the network.
                if (!HasToken(session))
                {
                    return ApiResult<List<ServerInfo>>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }
                var response = Post("servers.php", session.SessionToken, null);
                if (!response.Ok)
                {
                    return ToFailure<List<ServerInfo>>(response, false);
                }
                var servers = new List<ServerInfo>();
                foreach (var item in Json.GetObjects(response.Json, "servers"))
                {
                    var info = new ServerInfo
                    {
                        Id = Json.GetInt(item, "id") ?? 0,
                        Name = (Json.GetString(item, "name") ?? "").Trim(),
                        Mode = (Json.GetString(item, "mode") ?? "").Trim(),
                        ModeTitle = (Json.GetString(item, "modeTitle") ?? "").Trim(),
                        Description = (Json.GetString(item, "description") ?? "").Trim(),
                        IconUrl = (Json.GetString(item, "icon") ?? "").Trim(),
                        BackgroundUrl = (Json.GetString(item, "background") ?? "").Trim(),
                        MaxPlayers = Math.Max(0, Json.GetInt(item, "maxPlayers") ?? 0),
                        NickRule = (Json.GetString(item, "nickRule") ?? "").Trim()
                    };
                    // A missing or non-object account entry leaves account null. The getters then
                    // give no nick, canPlay false and an empty problem.
                    object raw;
                    item.TryGetValue("account", out raw);
                    var account = raw as Dictionary<string, object>;
                    var accountNick = Json.GetString(account, "nick");
                    info.AccountNick = string.IsNullOrWhiteSpace(accountNick) ? null : accountNick.Trim();
                    info.CanPlay = Json.GetBool(account, "canPlay", false);
                    info.AccountProblem = (Json.GetString(account, "problem") ?? "").Trim();
                    // Entries without a positive id or a nonempty name are dropped; MaxPlayers has
                    // already been clamped to zero or more.
                    if (info.Id > 0 && info.Name.Length > 0)
                    {
                        servers.Add(info);
                    }
                }
                return ApiResult<List<ServerInfo>>.Ok(servers);
            });
        }

        public Task<ApiResult<string>> CreateAccountAsync(Session session, int serverId, string nick)
        {
            return Task.Run(() =>
            {
                if (!HasToken(session))
                {
                    return ApiResult<string>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }
                var body = Json.Serialize(new Dictionary<string, object>
                {
                    { "serverId", serverId },
                    { "nick", (nick ?? "").Trim() }
                });
                var response = Post("account.php", session.SessionToken, body);
                if (!response.Ok)
                {
                    return ToFailure<string>(response, false);
                }
                // response.Json is non-null here because Ok needs a parsed object. The result is
                // the nick the server reports, trimmed, and a missing one counts as a bad reply.
                object raw;
                response.Json.TryGetValue("account", out raw);
                var accountNick = Json.GetString(raw as Dictionary<string, object>, "nick");
                return string.IsNullOrWhiteSpace(accountNick)
                    ? ApiResult<string>.Fail(ApiStatus.Unavailable, BadResponse, false)
                    : ApiResult<string>.Ok(accountNick.Trim());
            });
        }

        public Task<ApiResult<Dictionary<int, ServerStatus>>> GetStatusesAsync(Session session)
        {
            return Task.Run(() =>
            {
                if (!HasToken(session))
                {
                    return ApiResult<Dictionary<int, ServerStatus>>.Fail(ApiStatus.Rejected, LoginAgain, false);
                }
                var response = Post("status.php", session.SessionToken, null);
                if (!response.Ok)
                {
                    return ToFailure<Dictionary<int, ServerStatus>>(response, false);
                }
                var statuses = new Dictionary<int, ServerStatus>();
                foreach (var item in Json.GetObjects(response.Json, "statuses"))
                {
                    // Ids of zero or below are skipped. Statuses are keyed by id, so a repeated id
                    // overwrites the earlier entry.
                    var id = Json.GetInt(item, "id") ?? 0;
                    if (id <= 0)
                    {
                        continue;
                    }
                    statuses[id] = new ServerStatus
                    {
                        Online = Json.GetBool(item, "online", false),
                        Players = Math.Max(0, Json.GetInt(item, "players") ?? 0),
                        MaxPlayers = Math.Max(0, Json.GetInt(item, "maxPlayers") ?? 0),
                        Version = Json.GetString(item, "version")
                    };
                }
                return ApiResult<Dictionary<int, ServerStatus>>.Ok(statuses);
            });
        }

        // Для play.php ответ 403 означает запрет игры на этом сервере, а не отказ сессии.
        private AuthResult SessionCall(string endpoint, Session session, string jsonBody, bool forbiddenIsServerRefusal)
        {
            if (!HasToken(session))
            {
                return AuthResult.Rejected(LoginAgain);
            }
            var response = Post(endpoint, session.SessionToken, jsonBody);
            // This check must come before the generic failure path, which would map a 403 to a
            // blocked account. It applies only to calls that opted in and only when a reply was
            // received.
            if (!response.Ok && response.Connected && response.StatusCode == 403 && forbiddenIsServerRefusal)
            {
                var message = Json.GetString(response.Json, "error");
                return AuthResult.Denied(string.IsNullOrWhiteSpace(message)
                    ? "На этом сервере у вас нет персонажа, которым можно играть." : message.Trim());
            }
            if (!response.Ok)
            {
                return ToAuthFailure(response, false);
            }
            var username = Json.GetString(response.Json, "username");
            var address = Json.GetString(response.Json, "address");
            // The username falls back to the stored one when the reply omits it. The token is
            // reused unchanged, and a blank address becomes null.
            return AuthResult.Ok(string.IsNullOrWhiteSpace(username) ? session.Username : username.Trim(),
                session.SessionToken, string.IsNullOrWhiteSpace(address) ? null : address.Trim());
        }

        private static bool HasToken(Session session)
        {
            return session != null && !string.IsNullOrEmpty(session.SessionToken);
        }

        private static AuthResult ToAuthFailure(ApiResponse response, bool loginRequest)
        {
            // ToFailure never yields Denied, so only Rejected and Unavailable need mapping.
            var result = ToFailure<object>(response, loginRequest);
            return result.Status == ApiStatus.Rejected
                ? AuthResult.Rejected(result.Error)
                : AuthResult.Unavailable(result.Error, result.NetworkFailure);
        }

        private static ApiResult<T> ToFailure<T>(ApiResponse response, bool loginRequest)
        {
            // Getting no HTTP reply at all is the only case marked as a network failure.
            if (!response.Connected)
            {
                return ApiResult<T>.Fail(ApiStatus.Unavailable, NetworkError, true);
            }
            var error = Json.GetString(response.Json, "error");
            var hasServerMessage = !string.IsNullOrWhiteSpace(error);

            // 401 and 403 always count as refusals, and for sign-in any 4xx does. So a 429 from
            // auth.php becomes Rejected, while the same code from servers.php becomes Unavailable,
            // as do 5xx replies and a 200 without success set to true.
            var refused = response.StatusCode == 401 || response.StatusCode == 403 ||
                (loginRequest && response.StatusCode >= 400 && response.StatusCode < 500);
            if (refused)
            {
                return ApiResult<T>.Fail(ApiStatus.Rejected,
                    hasServerMessage ? error.Trim() : DefaultRejection(response.StatusCode, loginRequest), false);
            }
            // The server's own error text is preferred over the generic bad-response message.
            return ApiResult<T>.Fail(ApiStatus.Unavailable,
                hasServerMessage ? error.Trim() : BadResponse, false);
        }

        /// <summary>
        /// Sign-in refusals get the wrong-credentials text. For other calls only 401 or 403 reach
        /// here: 403 means a blocked account and 401 an expired session.
        /// </summary>
        private static string DefaultRejection(int statusCode, bool loginRequest)
        {
            if (loginRequest)
            {
                return "Неверный ник или пароль TALRINIA Игры";
            }
            return statusCode == 403 ? "Аккаунт заблокирован или отключён." : "Сессия истекла. Войдите в аккаунт заново.";
        }

        private ApiResponse Post(string endpoint, string sessionToken, string jsonBody)
        {
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(_apiUrl + endpoint);
                request.Method = "POST";
                request.Accept = "application/json";
                request.UserAgent = "CALRARO-Games-GTA5-Launcher/" + AppConfig.Version;
                // Timeout covers getting the reply and ReadWriteTimeout covers the body streams;
                // both are 10 seconds.
                request.Timeout = TimeoutMs;
                request.ReadWriteTimeout = TimeoutMs;
                if (sessionToken != null)
                {
                    request.Headers[SessionHeader] = sessionToken;
                }
                // Calls without a body send Content-Length 0 with no content type, and the request
                // stream is never opened.
                byte[] data = jsonBody != null ? new UTF8Encoding(false).GetBytes(jsonBody) : new byte[0];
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
                // GetResponse throws a WebException for non-success status codes. Taking the reply
                // from the exception lets error JSON, such as a 401 with an error field, still be
                // read.
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        return ApiResponse.From((int)response.StatusCode, ReadBody(response));
                    }
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    using (var response = (HttpWebResponse)ex.Response)
                    {
                        return ApiResponse.From((int)response.StatusCode, ReadBody(response));
                    }
                }
            }
            catch (Exception)
            {
                // Anything else, such as DNS errors, timeouts, a WebException without a reply or a
                // failure while reading the body, is reported as not connected.
                return new ApiResponse { Connected = false };
            }
        }

        private static string ReadBody(WebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return "";
                }
                // The body is decoded as UTF-8 regardless of the reply's declared charset.
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private sealed class ApiResponse
        {
            public int StatusCode;
            public Dictionary<string, object> Json;
            public bool Connected;

            public bool Ok
            {
                // The full name is needed because the Json field hides the Json class inside this
                // type. A 200 whose body is not JSON, or lacks success set to true, is not Ok.
                get { return Connected && StatusCode == 200 && RenviNia.Services.Json.GetBool(Json, "success", false); }
            }

            public static ApiResponse From(int statusCode, string body)
            {
                // Connected is true whenever a status code arrived, even if the body failed to
                // parse and Json is null.
                return new ApiResponse { StatusCode = statusCode, Json = RenviNia.Services.Json.ParseObject(body), Connected = true };
            }
        }
    }
}
