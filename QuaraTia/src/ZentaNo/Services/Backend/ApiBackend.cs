/*
 * Talks to a JSON REST API over HTTP for login, the server catalogue, mods, launch settings and
 * activation. Each public method builds a relative path, calls GetAsync or PostAsync, and maps the
 * reply DTO onto model types, filling in defaults where the server sends zero or nothing. All
 * traffic goes through SendAsync. It checks the URL and adds the session header once
 * AuthenticateAsync or RestoreSession has stored a token. It turns network failures, server errors
 * and unreadable replies into BackendUnavailableException.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using ZentaNo.Helpers;
using ZentaNo.Models;

namespace ZentaNo.Services.Backend
{
    // Работа с данными через REST‑прокладку на сервере.
    public class ApiBackend : IBackend, IDisposable
    {
        /// <summary>
        /// Every relative path is appended to this prefix with no separator added, so the prefix
        /// must end where the path should begin.
        /// </summary>
        private readonly string _baseUrl;
        /// <summary>
        /// Shared by all requests of this instance; when null or empty, requests go out without the
        /// session header.
        /// </summary>
        private string _sessionToken;

        /// <summary>Срабатывает, когда сервер отклонил предъявленный сессионный токен (401/403).</summary>
        public static event Action SessionRejected;

        public string SessionToken { get { return _sessionToken; } }

        /// <summary>Подставляет сетевой токен уже вошедшего пользователя.</summary>
        public void RestoreSession(string sessionToken)
        {
            // This only stores the token, and it is not checked until the next request, where a
            // rejected token raises SessionRejected.
            _sessionToken = sessionToken;
        }

        public ApiBackend(string baseUrl)
        {
            _baseUrl = baseUrl;
        }

        /// <summary>
        /// Text for the log line that BackendFactory writes when it creates the instance.
        /// </summary>
        public string Mode { get { return "API (" + _baseUrl + ")"; } }

        // --- auth.php: вход в сетевую сессию по логину и паролю ---------------

        public async Task<AuthResult> AuthenticateAsync(string login, string password, CancellationToken cancellationToken)
        {
            // allowErrorBody is true, so a 401 or 403 carrying a JSON body comes back as a failed
            // response instead of raising SessionRejected; a wrong password therefore becomes
            // AuthResult.Fail.
            var response = await PostAsync<AuthResponse>(
                "auth.php",
                new { username = login, password = password },
                cancellationToken,
                true).ConfigureAwait(false);

            if (response == null) throw new BackendUnavailableException("Сервер авторизации не ответил");

            // A failure with no error text gets the generic wrong-credentials message.
            if (!response.Success)
                return AuthResult.Fail(string.IsNullOrWhiteSpace(response.Error)
                    ? "Неверный ник или пароль"
                    : response.Error);

            // sessionToken из ответа храним только в памяти процесса.
            _sessionToken = response.SessionToken;

            // Sizes and memory of zero or less take the defaults, so a width of 0 becomes 925;
            // positive values are kept as sent, without clamping.
            var defaults = UserSettings.Default;
            return AuthResult.Ok(new User
            {
                Username = response.Username,
                Uuid = response.Uuid,
                AccessToken = response.AccessToken,
                IsActivated = response.Activated,
                Width = response.Width > 0 ? response.Width : defaults.Width,
                Height = response.Height > 0 ? response.Height : defaults.Height,
                Memory = response.Memory > 0 ? response.Memory : defaults.Memory
            });
        }

        // --- servers.php -------------------------------------------------------

        public async Task<List<Server>> GetServersAsync(CancellationToken cancellationToken)
        {
            var response = await GetAsync<ServersResponse>("servers.php", cancellationToken).ConfigureAwait(false);
            var servers = new List<Server>();
            // A reply without a servers array yields an empty list.
            if (response == null || response.Servers == null) return servers;

            foreach (var s in response.Servers)
            {
                // An empty or whitespace display name falls back to Name, and the icon and
                // background are relative paths resolved against the configured CDN base.
                servers.Add(new Server
                {
                    Id = s.Id,
                    Name = s.Name,
                    DisplayName = string.IsNullOrWhiteSpace(s.DisplayName) ? s.Name : s.DisplayName,
                    Description = s.Description,
                    IpAddress = s.Ip,
                    Port = s.Port,
                    Version = s.Version,
                    StarterId = s.StarterId,
                    IconUrl = UrlGuard.BuildFromRelative(AppConfig.Current.CdnBaseUrl, s.Icon),
                    BackgroundUrl = UrlGuard.BuildFromRelative(AppConfig.Current.CdnBaseUrl, s.Background),
                    Arg1 = s.Arg1,
                    Arg2 = s.Arg2,
                    Arg3 = s.Arg3,
                    Arg4 = s.Arg4,
                    Arg5 = s.Arg5
                });
            }

            return servers;
        }

        // --- mods.php ----------------------------------------------------------

        public async Task<List<string>> GetServerModsAsync(string serverName, CancellationToken cancellationToken)
        {
            // The server name is URL-escaped, and null becomes an empty query value.
            var response = await GetAsync<ModsResponse>(
                "mods.php?server=" + Uri.EscapeDataString(serverName ?? string.Empty),
                cancellationToken).ConfigureAwait(false);

            // A missing mods list gives an empty list rather than null.
            return response != null && response.Mods != null ? response.Mods : new List<string>();
        }

        // --- settings.php -----------------------------------------------------

        public async Task<UserSettings> GetSettingsAsync(string username, CancellationToken cancellationToken)
        {
            var response = await GetAsync<SettingsResponse>("settings.php", cancellationToken).ConfigureAwait(false);
            if (response == null) return UserSettings.Default;

            var defaults = UserSettings.Default;
            // Non-positive values take the defaults and the result is then clamped; width 0,
            // height 5000 and memory 512 become 925, 2160 and 1024.
            return new UserSettings
            {
                Width = response.Width > 0 ? response.Width : defaults.Width,
                Height = response.Height > 0 ? response.Height : defaults.Height,
                Memory = response.Memory > 0 ? response.Memory : defaults.Memory
            }.Clamped();
        }

        public async Task<bool> SaveSettingsAsync(string username, UserSettings settings, CancellationToken cancellationToken)
        {
            // Values are clamped before sending, so this method only sends in-range numbers; the
            // result is false when the reply's success field is false.
            var clean = settings.Clamped();
            var response = await PostAsync<SimpleResponse>(
                "settings.php",
                new { width = clean.Width, height = clean.Height, memory = clean.Memory },
                cancellationToken).ConfigureAwait(false);

            return response != null && response.Success;
        }

        // --- activation.php ---------------------------------------------------

        public async Task<bool> IsActivatedAsync(string username, CancellationToken cancellationToken)
        {
            // Like login, this accepts an error body, so a 401 or 403 with JSON answers false
            // instead of raising SessionRejected.
            var response = await GetAsync<SimpleResponse>(
                "activation.php", cancellationToken, true).ConfigureAwait(false);
            return response != null && response.Success;
        }

        // --- низкоуровневые запросы -------------------------------------------

        private async Task<T> GetAsync<T>(string relativePath, CancellationToken cancellationToken,
                                          bool allowErrorBody = false) where T : class
        {
            return await SendAsync<T>(HttpMethod.Get, relativePath, null, allowErrorBody, cancellationToken).ConfigureAwait(false);
        }

        private async Task<T> PostAsync<T>(string relativePath, object payload,
                                           CancellationToken cancellationToken,
                                           bool allowErrorBody = false) where T : class
        {
            return await SendAsync<T>(HttpMethod.Post, relativePath, payload, allowErrorBody, cancellationToken).ConfigureAwait(false);
        }

        private async Task<T> SendAsync<T>(HttpMethod method, string relativePath, object payload,
                                           bool allowErrorBody, CancellationToken cancellationToken) where T : class
        {
            // The URL is checked before any request is made, and a refused URL throws
            // BackendUnavailableException.
            var url = _baseUrl + relativePath;
            if (!UrlGuard.IsAllowed(url))
                throw new BackendUnavailableException("Адрес API не прошёл проверку: " + relativePath);

            try
            {
                using (var request = new HttpRequestMessage(method, url))
                {
                    if (payload != null)
                    {
                        // The anonymous payload is sent as UTF-8 JSON; GET calls pass no payload
                        // and send no body.
                        var json = JsonConvert.SerializeObject(payload);
                        request.Content = new StringContent(json, Encoding.UTF8, "application/json");
                    }

                    // Сетевая сессия: при наличии токена запрос идёт с заголовком X-Launcher-Session.
                    if (!string.IsNullOrEmpty(_sessionToken))
                        request.Headers.TryAddWithoutValidation("X-Launcher-Session", _sessionToken);

                    // The shared client from Helpers.Http sends the request, and the using blocks
                    // dispose only the request and the response.
                    using (var response = await Helpers.Http.Client.SendAsync(request, cancellationToken).ConfigureAwait(false))
                    {
                        // The body is read before the status check so that error replies can still
                        // be parsed below.
                        var body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                        int code = (int)response.StatusCode;
                        if (!response.IsSuccessStatusCode)
                        {
                            Logger.Warn("API вернул " + code + " для " + relativePath);
                            // Any 5xx code is treated as an outage without looking at the body.
                            if (code >= 500) throw new BackendUnavailableException("API вернул ошибку " + code);

                            // Сервер отклонил сессию (токен подменён или отозван).
                            if (code == 401 || code == 403)
                            {
                                // The event is raised only if a token was actually sent, so a 401
                                // before login throws without signalling a lost session.
                                if (!allowErrorBody)
                                {
                                    // Copying the event to a local keeps the null check and the
                                    // call on the same delegate list.
                                    var rejected = SessionRejected;
                                    if (rejected != null && !string.IsNullOrEmpty(_sessionToken))
                                        rejected();
                                    throw new BackendUnavailableException("Сессия на сервере не действует");
                                }
                            }

                            // Некоторые конечные точки сообщают о неверных данных
                            // своим полем success/error даже с ненулевым HTTP-кодом — их
                            // тело разбираем, чтобы не спутать с недоступностью сервера.
                            var parsed = TryDeserialize<T>(body);
                            // A parsed body is returned even though the HTTP code signalled
                            // failure, and the caller reads its success and error fields.
                            if (parsed != null) return parsed;

                            throw new BackendUnavailableException("API вернул ошибку " + code);
                        }

                        // A 2xx reply whose body is empty or is not valid JSON for T counts as an
                        // unexpected answer.
                        var typed = TryDeserialize<T>(body);
                        if (typed == null) throw new BackendUnavailableException("API прислал неожиданный ответ");
                        return typed;
                    }
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // HttpClient reports a timeout as TaskCanceledException too. With the caller's
                // token not cancelled, it falls to the last catch as an outage.
                throw;
            }
            catch (BackendUnavailableException)
            {
                // Errors that are already specific pass through unchanged instead of being wrapped
                // again.
                throw;
            }
            catch (Exception e)
            {
                // Anything else, such as a connection or name-resolution failure, becomes a
                // generic outage with the original kept as the inner exception.
                Logger.Warn("Ошибка запроса к API " + relativePath + ": " + e.Message);
                throw new BackendUnavailableException("Не удалось связаться с сервером", e);
            }
        }

        private static T TryDeserialize<T>(string body) where T : class
        {
            try
            {
                // Only JsonException is caught and logged; the result is null for malformed JSON
                // and also for an empty or literal null body.
                return JsonConvert.DeserializeObject<T>(body);
            }
            catch (JsonException e)
            {
                Logger.Error("Некорректный ответ API", e);
                return null;
            }
        }

        public void Dispose()
        {
            // Disposing only forgets the session token and leaves the shared HTTP client alone.
            _sessionToken = null;
        }

        // --- DTO контрактов API ------------------------------------------------

        private class SimpleResponse
        {
            /// <summary>
            /// AuthResponse derives from this type, so it shares these Success and Error fields.
            /// </summary>
            [JsonProperty("success")] public bool Success { get; set; }
            [JsonProperty("error")]   public string Error { get; set; }
        }

        private class AuthResponse : SimpleResponse
        {
            [JsonProperty("username")]     public string Username { get; set; }
            [JsonProperty("uuid")]         public string Uuid { get; set; }
            [JsonProperty("accessToken")]  public string AccessToken { get; set; }
            [JsonProperty("sessionToken")] public string SessionToken { get; set; }
            [JsonProperty("activated")]    public bool Activated { get; set; }
            /// <summary>
            /// Missing numbers deserialize as 0, which AuthenticateAsync treats as a signal to use
            /// the default.
            /// </summary>
            [JsonProperty("width")]        public int Width { get; set; }
            [JsonProperty("height")]       public int Height { get; set; }
            [JsonProperty("memory")]       public int Memory { get; set; }
        }

        private class ServersResponse
        {
            [JsonProperty("servers")] public List<ServerDto> Servers { get; set; }
        }

        private class ServerDto
        {
            [JsonProperty("id")]          public int Id { get; set; }
            [JsonProperty("name")]        public string Name { get; set; }
            [JsonProperty("displayName")] public string DisplayName { get; set; }
            [JsonProperty("description")] public string Description { get; set; }
            [JsonProperty("ip")]          public string Ip { get; set; }
            [JsonProperty("port")]        public string Port { get; set; }
            [JsonProperty("version")]     public string Version { get; set; }
            /// <summary>
            /// Kept as text, because Server.HasMods compares it with "2" and "3".
            /// </summary>
            [JsonProperty("starterId")]   public string StarterId { get; set; }
            [JsonProperty("icon")]        public string Icon { get; set; }
            [JsonProperty("background")]  public string Background { get; set; }
            [JsonProperty("arg1")]        public string Arg1 { get; set; }
            [JsonProperty("arg2")]        public string Arg2 { get; set; }
            [JsonProperty("arg3")]        public string Arg3 { get; set; }
            [JsonProperty("arg4")]        public string Arg4 { get; set; }
            [JsonProperty("arg5")]        public string Arg5 { get; set; }
        }

        private class ModsResponse
        {
            [JsonProperty("mods")] public List<string> Mods { get; set; }
        }

        private class SettingsResponse
        {
            /// <summary>
            /// Missing fields read as 0, and GetSettingsAsync replaces them with defaults.
            /// </summary>
            [JsonProperty("width")]  public int Width { get; set; }
            [JsonProperty("height")] public int Height { get; set; }
            [JsonProperty("memory")] public int Memory { get; set; }
        }
    }
}
