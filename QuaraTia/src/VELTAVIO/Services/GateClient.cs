using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Клиент шлюза сервера: вход, учётные записи, сведения о серверах и новостях, создание
    /// персонажа, пропуск на сервер и файлы клиента. Запросы — POST с телом JSON, сессия
    /// передаётся заголовком X-Launcher-Session; ответы ложатся в GateReply, GateInfo,
    /// AuthResult и ManifestEntry.
    /// </summary>
    internal sealed class GateClient
    {
        private const int TimeoutMs = 10000;
        private const string SessionHeader = "X-Launcher-Session";

        private const string NetworkError = "Не удалось связаться с сервером SA:MP. Проверьте интернет и попробуйте ещё раз";
        private const string BadResponse = "Сервер SA:MP вернул некорректный ответ. Попробуйте позже.";
        private const string LoginAgain = "Сессия истекла. Войдите в аккаунт заново.";
        private const string WrongLogin = "Неверный логин или пароль.";

        private static readonly Regex TokenFormat = new Regex(@"\A[0-9a-fA-F]{64}\z");

        public GateClient(string gateUrl)
        {
            // Call paths are appended to the address, so it always ends with a slash.
            BaseUrl = (gateUrl ?? "").Trim().TrimEnd('/') + "/";
        }

        /// <summary>Адрес шлюза с завершающей косой чертой.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>
        /// Вход по логину и паролю (auth.php). Login sends no session header; any 4xx without the
        /// gate's text means a wrong login or password. A success without a 64-hex token or a
        /// login counts as a bad reply.
        /// </summary>
        public Task<AuthResult> LoginAsync(string login, string password)
        {
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "login", (login ?? "").Trim() },
                { "password", password ?? "" }
            });
            return Task.Run(delegate
            {
                GateReply reply = Post("auth.php", null, body);
                if (!reply.Ok)
                {
                    bool refused = !reply.Unreachable && reply.Status >= 400 && reply.Status < 500;
                    string error = ServerList.CleanLine(Json.GetString(reply.Json, "error"), 300);
                    return AuthResult.Fail(error.Length > 0 ? error : refused ? WrongLogin : reply.Error ?? BadResponse);
                }

                string name = ServerList.CleanLine(Json.GetString(reply.Json, "login"), 64);
                string token = Json.GetString(reply.Json, "token");
                if (name.Length == 0 || token == null || !TokenFormat.IsMatch(token))
                {
                    return AuthResult.Fail(BadResponse);
                }
                return AuthResult.Ok(name, token, AccountSet.Parse(reply.Json));
            });
        }

        /// <summary>
        /// Вход по коду, который лаунчер получил при запуске (enter.php): код уходит заголовком
        /// X-Launcher-Session, ответ несёт "login" и "token" (см. Game.EnterAsync).
        /// </summary>
        public Task<GateReply> LauncherAuthAsync(string launcherToken)
        {
            return Task.Run(delegate { return Post("enter.php", launcherToken, null); });
        }

        /// <summary>Логин и учётные записи игрока на серверах (accounts.php, для AccountSet.Parse).</summary>
        public Task<GateReply> GetAccountsAsync(string sessionToken)
        {
            return Task.Run(delegate { return Post("accounts.php", sessionToken, null); });
        }

        /// <summary>Серверы, новости и версия лаунчера (info.php); null — шлюз недоступен.</summary>
        public Task<GateInfo> GetInfoAsync()
        {
            return Task.Run(delegate
            {
                GateReply reply = Post("info.php", null, null);
                if (!reply.Ok)
                {
                    return null;
                }

                var info = new GateInfo
                {
                    Name = ServerList.CleanLine(Json.GetString(reply.Json, "name"), 64),
                    GamePort = Json.GetInt(reply.Json, "gamePort") ?? 0,
                    RequireLauncher = Json.GetBool(reply.Json, "requireLauncher"),
                    LauncherVersion = ServerList.CleanLine(Json.GetString(reply.Json, "launcherVersion"), 32)
                };
                foreach (object item in Json.GetList(reply.Json, "servers"))
                {
                    var entry = item as Dictionary<string, object>;
                    var server = new GameServer
                    {
                        Id = Json.GetInt(entry, "id") ?? 0,
                        Name = ServerList.CleanLine(Json.GetString(entry, "name"), 64),
                        Mode = ServerList.CleanLine(Json.GetString(entry, "mode"), 64),
                        Description = (Json.GetString(entry, "description") ?? "").Trim(),
                        Ip = ServerList.CleanLine(Json.GetString(entry, "ip"), 255),
                        Port = Json.GetInt(entry, "port") ?? 0,
                        Password = NullIfEmpty(Json.GetString(entry, "password")),
                        IconUrl = Link(Json.GetString(entry, "icon")),
                        ImageUrl = Link(Json.GetString(entry, "image"))
                    };
                    // Servers without a positive id or a name are dropped: the id picks the
                    // account and the saved choice.
                    if (entry != null && server.Id > 0 && server.Name.Length > 0)
                    {
                        info.Servers.Add(server);
                    }
                }
                foreach (object item in Json.GetList(reply.Json, "news"))
                {
                    var entry = item as Dictionary<string, object>;
                    string title = ServerList.CleanLine(Json.GetString(entry, "title"), 200);
                    // Entries without a title are dropped.
                    if (title.Length == 0)
                    {
                        continue;
                    }
                    info.News.Add(new NewsEntry
                    {
                        Date = ServerList.CleanLine(Json.GetString(entry, "date"), 32),
                        Title = title,
                        Text = (Json.GetString(entry, "text") ?? "").Trim(),
                        ServerId = Json.GetInt(entry, "server") ?? 0
                    });
                }
                return info;
            });
        }

        /// <summary>
        /// Создание персонажа (character.php); при успехе ответ несёт обновлённые учётные записи.
        /// </summary>
        public Task<GateReply> CreateCharacterAsync(string sessionToken, int serverId, string nick)
        {
            string body = Json.Serialize(new Dictionary<string, object>
            {
                { "serverId", serverId },
                { "nick", (nick ?? "").Trim() }
            });
            return Task.Run(delegate { return Post("character.php", sessionToken, body); });
        }

        /// <summary>
        /// Пропуск на сервер (ticket.php). Nick is null in per-server mode, where the gate picks the
        /// character, and is then left out of the request.
        /// The reply may carry "nick" and a "voice" object (port, key).
        /// </summary>
        public Task<GateReply> RequestTicketAsync(string sessionToken, string nick, int serverId)
        {
            var request = new Dictionary<string, object> { { "serverId", serverId } };
            if (nick != null)
            {
                request["nick"] = nick;
            }
            string body = Json.Serialize(request);
            return Task.Run(delegate { return Post("ticket.php", sessionToken, body); });
        }

        /// <summary>
        /// Манифест файлов клиента (manifest.php): путь, размер и SHA-256 каждого файла. A failed
        /// call throws SyncException with a text for the player; entries without a path are
        /// skipped. Paths are passed on as received: ClientSync keeps them inside the game folder.
        /// </summary>
        public Task<List<ManifestEntry>> GetManifestAsync(CancellationToken cancel)
        {
            return Task.Run(delegate
            {
                GateReply reply = Post("manifest.php", null, null);
                cancel.ThrowIfCancellationRequested();
                if (!reply.Ok)
                {
                    throw new SyncException("Не удалось получить список файлов клиента. " + (reply.Error ?? BadResponse));
                }
                var files = new List<ManifestEntry>();
                foreach (object item in Json.GetList(reply.Json, "files"))
                {
                    var entry = item as Dictionary<string, object>;
                    string path = (Json.GetString(entry, "path") ?? "").Trim();
                    if (path.Length == 0)
                    {
                        continue;
                    }
                    files.Add(new ManifestEntry
                    {
                        Path = path,
                        Size = Json.GetLong(entry, "size") ?? 0,
                        Sha256 = (Json.GetString(entry, "sha256") ?? "").Trim().ToLowerInvariant()
                    });
                }
                return files;
            }, cancel);
        }

        /// <summary>
        /// Скачивает файл манифеста по его пути в target (file.php, тело — сам файл); progress
        /// получает число уже скачанных байт. A failure throws SyncException and a cancel
        /// OperationCanceledException; either way the partial file is removed. The SHA-256 check
        /// is the caller's.
        /// </summary>
        public Task DownloadFileAsync(string path, string target, Action<long> progress, CancellationToken cancel)
        {
            string body = Json.Serialize(new Dictionary<string, object> { { "path", path } });
            return Task.Run(delegate
            {
                try
                {
                    HttpWebRequest request = Request("file.php", null, body);
                    // Abort ends a pending GetResponse or Read at once.
                    using (cancel.Register(request.Abort))
                    using (var response = (HttpWebResponse)request.GetResponse())
                    using (Stream source = response.GetResponseStream())
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(target)));
                        using (FileStream file = File.Create(target))
                        {
                            var buffer = new byte[81920];
                            long done = 0;
                            int read;
                            while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                cancel.ThrowIfCancellationRequested();
                                file.Write(buffer, 0, read);
                                done += read;
                                if (progress != null)
                                {
                                    progress(done);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    try { File.Delete(target); } catch (Exception) { }
                    cancel.ThrowIfCancellationRequested();
                    var web = ex as WebException;
                    var status = web != null ? web.Response as HttpWebResponse : null;
                    throw new SyncException("Не удалось скачать файл " + path + ". " + (status != null
                        ? "Шлюз ответил кодом " + (int)status.StatusCode + "."
                        : web != null ? NetworkError : ex.Message));
                }
            }, cancel);
        }

        /// <summary>
        /// Ник, на который выписан пропуск; null, если шлюз его не сообщил.
        /// </summary>
        public static string NickFrom(GateReply ticket)
        {
            if (ticket == null)
            {
                return null;
            }
            string nick = ServerList.CleanLine(Json.GetString(ticket.Json, "nick"), 64);
            return nick.Length > 0 ? nick : null;
        }

        /// <summary>Байты строкой шестнадцатеричных цифр в нижнем регистре.</summary>
        public static string ToHex(byte[] bytes)
        {
            var hex = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes)
            {
                hex.Append(b.ToString("x2"));
            }
            return hex.ToString();
        }

        /// <summary>
        /// Один вызов шлюза. No HTTP answer at all is Unreachable; otherwise Status and the parsed
        /// body are set, and Ok needs a 200 with "success": true.
        /// </summary>
        private GateReply Post(string endpoint, string sessionToken, string jsonBody)
        {
            try
            {
                HttpWebRequest request = Request(endpoint, sessionToken, jsonBody);
                try
                {
                    using (var response = (HttpWebResponse)request.GetResponse())
                    {
                        return Read((int)response.StatusCode, ReadBody(response));
                    }
                }
                catch (WebException ex) when (ex.Response is HttpWebResponse)
                {
                    // Error statuses throw; their body still carries the gate's text.
                    using (var response = (HttpWebResponse)ex.Response)
                    {
                        return Read((int)response.StatusCode, ReadBody(response));
                    }
                }
            }
            catch (Exception)
            {
                return new GateReply { Unreachable = true, Error = NetworkError };
            }
        }

        /// <summary>
        /// POST на адрес вызова с телом JSON; null token sends no X-Launcher-Session header, null
        /// body sends Content-Length 0.
        /// </summary>
        private HttpWebRequest Request(string endpoint, string sessionToken, string jsonBody)
        {
            var request = (HttpWebRequest)WebRequest.Create(BaseUrl + endpoint);
            request.Method = "POST";
            request.Accept = "application/json";
            request.UserAgent = "CALRARO-Games-SAMP-Launcher/" + AppConfig.Version;
            request.Timeout = TimeoutMs;
            request.ReadWriteTimeout = TimeoutMs;
            if (sessionToken != null)
            {
                request.Headers[SessionHeader] = sessionToken;
            }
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
            return request;
        }

        /// <summary>
        /// Error is the gate's own text when it sent one. Without it a 403 keeps Error null —
        /// Game.EnterAsync treats only an explained 403 as a refusal; others get a general text.
        /// </summary>
        private static GateReply Read(int status, string body)
        {
            var reply = new GateReply { Status = status, Json = Json.ParseObject(body) };
            reply.Ok = status == 200 && Json.GetBool(reply.Json, "success");
            if (!reply.Ok)
            {
                string error = ServerList.CleanLine(Json.GetString(reply.Json, "error"), 300);
                reply.Error = error.Length > 0 ? error : status == 401 ? LoginAgain : status == 403 ? null : BadResponse;
            }
            return reply;
        }

        private static string ReadBody(WebResponse response)
        {
            using (Stream stream = response.GetResponseStream())
            {
                if (stream == null)
                {
                    return "";
                }
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        private static string NullIfEmpty(string text)
        {
            return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
        }

        /// <summary>Ссылка на картинку: только абсолютный http(s), иначе null.</summary>
        private static string Link(string url)
        {
            Uri uri;
            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
            {
                return null;
            }
            return uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps ? uri.AbsoluteUri : null;
        }
    }
}
