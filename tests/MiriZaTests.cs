using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using MiriZa.Services;
using Microsoft.Win32;
using Xunit;

namespace QuaraTia.Tests
{
    /// <summary>
    /// The Rust module's jobs, through the classes its views call. A listener on 127.0.0.1 stands for
    /// the site; SiteAuthService takes its address as AppConfig.CreateAuthService gives it. Mono's
    /// ApplicationData follows XDG_CONFIG_HOME, so the module's data folder is a temporary one.
    /// </summary>
    public class MiriZaTests : IDisposable
    {
        /// <summary>
        /// A 64-character token; SignInReplyMapsToResult shows that a short token such as "abc" is
        /// taken as a bad reply, so sign-in fixtures use this one.
        /// </summary>
        internal const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        /// <summary>
        /// The message several cases expect for a reply the service cannot use.
        /// </summary>
        internal const string BadResponse = "Сайт вернул некорректный ответ. Попробуйте позже.";

        /// <summary>
        /// Every file and folder a test creates lives under this root, and Dispose removes it in
        /// one step.
        /// </summary>
        readonly string _root = Path.Combine(Path.GetTempPath(), "miriza-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Kept so Dispose can restore the variable the constructor overrides.
        /// </summary>
        readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

        public MiriZaTests()
        {
            // Set before any test body runs, so every AppConfig.DataDirectory lookup in the test
            // lands under _root.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder("config"));
        }

        /// <summary>
        /// An expression-bodied property, so each use builds a new Session and no test can change
        /// another's.
        /// </summary>
        internal static Session Signed => new Session { Username = "Rustam", SessionToken = Token };

        string Folder(params string[] parts)
        {
            // Prepends _root to the parts and creates the folder if it is missing; for example,
            // Folder("Steam", "steamapps") returns _root/Steam/steamapps.
            string path = Path.Combine(new[] { _root }.Concat(parts).ToArray());
            Directory.CreateDirectory(path);
            return path;
        }

        public void Dispose()
        {
            // Restored before the delete, so a failing delete still leaves the environment as it
            // was.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            if (Directory.Exists(_root)) Directory.Delete(_root, true);
        }

        [Fact]
        public async Task SignInCheckStoredSessionAndLogOut()
        {
            using (var site = new MiriZaSite(
                ("auth.php", 200, "{\"success\":true,\"sessionToken\":\"" + Token + "\",\"username\":\" Rustam \"}"),
                ("session.php", 200, "{\"success\":true,\"username\":\"Rustam2\"}"),
                ("logout.php", 200, "{\"success\":true}")))
            {
                // rust.json in the module's data folder points it at the site, as on a player's machine.
                Directory.CreateDirectory(AppConfig.DataDirectory);
                File.WriteAllText(Path.Combine(AppConfig.DataDirectory, AppConfig.ServerConfigFileName), "{\"apiUrl\":\"" + site.Url + "\"}");
                var game = new MiriZa.Game();

                // The login is sent with spaces trimmed but its case kept, as the check on
                // site.Sent(0) below shows, while the session's username is the site's reply
                // trimmed.
                var login = await game.LoginAsync(" rustam ", "secret");
                Assert.Equal(Hub.GameLoginStatus.Ok, login.Status);
                Assert.Equal(("rust", "Rustam", Token), (login.Session.Code, login.Session.Username, login.Session.Token));

                // ShellWindow checks the stored session the hub hands it.
                AuthResult check = await AppConfig.CreateAuthService().ValidateSessionAsync(
                    new Session { Username = login.Session.Username, SessionToken = login.Session.Token });
                // The check takes the username from session.php's reply (Rustam2), not from the
                // session it was given, and keeps the same token.
                Assert.Equal(("Rustam2", Token), (check.Username, check.SessionToken));

                // Logout is not awaited: its request is waited for here, up to 10 s.
                game.Logout(login.Session);
                // Requests is appended from the listener's thread, so the count is read under the
                // same lock Serve uses.
                Assert.True(SpinWait.SpinUntil(() => { lock (site.Requests) return site.Requests.Count == 3; }, 10000));

                Assert.Equal(new[] { "auth.php", "session.php", "logout.php" }, site.Requests.Select(r => r.Endpoint));
                // auth.php is sent without the X-Launcher-Session header; every later call carries
                // the token.
                Assert.Null(site.Requests[0].Token);
                Assert.Equal("rustam", Json.GetString(site.Sent(0), "login"));
                Assert.Equal("secret", Json.GetString(site.Sent(0), "password"));
                Assert.All(site.Requests.Skip(1), r => Assert.Equal(Token, r.Token));
            }
        }

        [Fact]
        public async Task ServerListAndStatuses()
        {
            using (var site = new MiriZaSite(
                ("servers.php", 200, "{\"success\":true,\"servers\":["
                    + "{\"id\":3,\"name\":\" Main \",\"modeTitle\":\"Vanilla x2\",\"maxPlayers\":-5,\"nickRule\":\" A-z \","
                    + "\"account\":{\"nick\":\" Rusty \",\"steamId\":\"76561197960278073\",\"canPlay\":true}},"
                    + "{\"id\":0,\"name\":\"dropped\"},{\"id\":4,\"name\":\"Empty\",\"account\":{\"nick\":\"  \"}}]}"),
                ("status.php", 200, "{\"success\":true,\"statuses\":["
                    + "{\"id\":3,\"online\":true,\"players\":12,\"maxPlayers\":100,\"version\":\"2590\"},{\"id\":-1,\"online\":true}]}")))
            {
                var auth = new SiteAuthService(site.Url);

                List<ServerInfo> servers = (await auth.GetServersAsync(Signed)).Data;
                // Entries with id 0 are dropped; the remaining servers keep the site's order.
                Assert.Equal(new[] { 3, 4 }, servers.Select(s => s.Id));
                ServerInfo main = servers[0];
                // The name and nick rule are trimmed, the monogram comes from "Vanilla x2" as VX,
                // and a negative maxPlayers of -5 becomes 0.
                Assert.Equal(("Main", "VX", 0, "A-z"), (main.Name, main.Monogram, main.MaxPlayers, main.NickRule));
                Assert.Equal(("Rusty", "76561197960278073", true), (main.AccountNick, main.AccountSteamId, main.CanPlay));
                // A nick of only spaces counts as no account.
                Assert.False(servers[1].HasAccount);

                Dictionary<int, ServerStatus> statuses = (await auth.GetStatusesAsync(Signed)).Data;
                // The status with id -1 is dropped, leaving only server 3.
                Assert.Equal(new[] { 3 }, statuses.Keys);
                Assert.Equal((true, 12, 100, "2590"), (statuses[3].Online, statuses[3].Players, statuses[3].MaxPlayers, statuses[3].Version));
                Assert.All(site.Requests, r => Assert.Equal(Token, r.Token));
            }
        }

        [Fact]
        public async Task CharacterAndPluginOptions()
        {
            // Shared start of both plugins.php replies; each reply completes it with the option's
            // value and closing brackets.
            const string plugins = "{\"success\":true,\"canEdit\":true,\"plugins\":[{\"code\":\"kits\",\"loaded\":true,"
                + "\"options\":[{\"code\":\"autokit\",\"name\":\"Набор при входе\",\"value\":";
            using (var site = new MiriZaSite(
                ("account.php", 200, "{\"success\":true,\"account\":{\"nick\":\"Rusty\"}}"),
                ("plugins.php", 200, plugins + "false},{\"name\":\"no code\"}]},{\"name\":\"no code\"}]}"),
                ("plugins.php", 200, plugins + "true}]}]}")))
            {
                var auth = new SiteAuthService(site.Url);

                // The nick is sent trimmed and the method returns the nick from the site's reply.
                Assert.Equal("Rusty", (await auth.CreateAccountAsync(Signed, 3, " Rusty ")).Data);
                Assert.Equal((3, "Rusty"), (Json.GetInt(site.Sent(0), "serverId"), Json.GetString(site.Sent(0), "nick")));

                PluginList list = (await auth.GetPluginsAsync(Signed, 3)).Data;
                Assert.True(list.CanEdit);
                PluginInfo kits = Assert.Single(list.Plugins);
                // With no name in the reply, the plugin's name falls back to its code.
                Assert.Equal(("kits", "kits", true), (kits.Code, kits.Name, kits.Loaded));
                PluginOption option = Assert.Single(kits.Options);
                Assert.Equal(("autokit", "Набор при входе", false), (option.Code, option.Name, option.Value));

                // Setting the option returns the list from the second plugins.php reply, in which
                // autokit is true.
                PluginList updated = (await auth.SetPluginOptionAsync(Signed, 3, "kits", "autokit", true)).Data;
                Assert.True(updated.Plugins[0].Options[0].Value);
                // Index 2 is the third request: account.php, then plugins.php twice.
                Dictionary<string, object> sent = site.Sent(2);
                Assert.Equal((3, "kits", "autokit", true), (Json.GetInt(sent, "serverId"), Json.GetString(sent, "plugin"),
                    Json.GetString(sent, "option"), Json.GetBool(sent, "value")));
            }
        }

        [Fact]
        public void FindSteamAndRustThenStartSteamOrInstall()
        {
            string steam = Folder("Steam");
            // Rust is laid under steamapps/common in a folder whose name matches the manifest's
            // installdir, not the default game folder name.
            string rust = Folder("Steam", "steamapps", "common", "RustStaging");
            File.WriteAllText(Path.Combine(steam, GameLocator.SteamExe), "");
            File.WriteAllText(Path.Combine(rust, GameLocator.RustExe), "");
            File.WriteAllText(Path.Combine(steam, "steamapps", "appmanifest_252490.acf"),
                "\"AppState\"\n{\n\t\"appid\"\t\t\"252490\"\n\t\"installdir\"\t\t\"RustStaging\"\n}\n");
            // Three entries: a lower-case path, an upper-case PATH with a trailing backslash, and
            // the same library written with forward slashes.
            string vdf = "\"libraryfolders\"\n{\n\t\"0\"\n\t{\n\t\t\"path\"\t\t\"C:\\\\Program Files (x86)\\\\Steam\"\n\t}\n"
                + "\t\"1\"\n\t{\n\t\t\"PATH\"\t\t\"D:\\\\SteamLibrary\\\\\"\n\t}\n\t\"2\"\n\t{\n\t\t\"path\"\t\t\"D:/SteamLibrary\"\n\t}\n}\n";

            // The key is matched regardless of case, trailing separators are dropped and '/'
            // becomes '\', so the last two entries collapse into one.
            Assert.Equal(new[] { @"C:\Program Files (x86)\Steam", @"D:\SteamLibrary" }, GameLocator.LibrariesFromVdf(vdf));
            Assert.True(GameLocator.IsSteamFolder(steam));
            // With no chosen path, FindRust reads the app manifest in the Steam folder and follows
            // its installdir.
            Assert.Equal(rust, GameLocator.FindRust(null, steam));

            // Steam writes its pid and the signed-in account number under ActiveProcess (Mono emulates the registry).
            const string active = @"Software\Valve\Steam\ActiveProcess";
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(active))
            {
                // The pid of this test process is a live process, which is what lets Locate report
                // Steam as running.
                key.SetValue("pid", Process.GetCurrentProcess().Id);
                key.SetValue("ActiveUser", 12345);
            }
            try
            {
                GameLocation location = GameLocator.Locate(null);
                // ActiveUser 12345 comes back as 76561197960278073, which is 76561197960265728 +
                // 12345.
                Assert.Equal((true, "76561197960278073"), (location.SteamRunning, location.SteamId));
            }
            finally
            {
                // Deleted in finally so a failed assertion cannot leave a fake running Steam for
                // later tests.
                Registry.CurrentUser.DeleteSubKeyTree(active, false);
            }

            // An existing folder with no steam.exe in it makes StartSteam throw rather than start
            // anything.
            var missing = Assert.Throws<FileNotFoundException>(() => GameLauncher.StartSteam(Folder("Empty")));
            Assert.StartsWith("Не найден steam.exe", missing.Message);
        }

        [Fact]
        public async Task PlayGetsAddressAndLaunchesSteamOnIt()
        {
            AuthResult join, denied;
            using (var site = new MiriZaSite(
                ("play.php", 200, "{\"success\":true,\"address\":\" play.example.net:28015 \"}"),
                ("play.php", 403, "{\"success\":false,\"error\":\" Персонаж заблокирован \"}")))
            {
                var auth = new SiteAuthService(site.Url);
                join = await auth.PrepareJoinAsync(Signed, 3, "76561197960278073");
                // A null Steam id is sent as an empty string, not left out, as the check on
                // site.Sent(1) shows.
                denied = await auth.PrepareJoinAsync(Signed, 3, null);
                Assert.Equal((3, "76561197960278073"), (Json.GetInt(site.Sent(0), "serverId"), Json.GetString(site.Sent(0), "steamId")));
                Assert.Equal("", Json.GetString(site.Sent(1), "steamId"));
            }
            // A 403 from play.php gives Denied, and the site's error is trimmed.
            Assert.Equal((ApiStatus.Denied, "Персонаж заблокирован"), (denied.Status, denied.Error));

            string steamFolder = Folder("Steam"), steam = Path.Combine(steamFolder, GameLocator.SteamExe);
            // GameExe.Lay is handed the steam.exe path inside the Steam folder; Started(steam)
            // below is where the test reads back what launching it recorded.
            GameExe.Lay(steam);
            GameLauncher.Launch(join.Address, steamFolder);

            // The trimmed address follows the app id in the arguments, and the Steam folder is
            // expected second.
            Assert.Equal(new[] { "-applaunch 252490 +connect play.example.net:28015", steamFolder }, GameExe.Started(steam));
        }

        [Fact]
        public void SettingsRoundTripAndDefaults()
        {
            Assert.StartsWith(_root, AppConfig.DataDirectory);
            // With no settings file, Load returns empty paths and MinimizeOnLaunch true.
            LauncherSettings missing = SettingsStore.Load();
            Assert.Equal(("", "", true), (missing.SteamPath, missing.RustPath, missing.MinimizeOnLaunch));

            Assert.True(SettingsStore.Save(new LauncherSettings { SteamPath = @"C:\Steam", RustPath = null, MinimizeOnLaunch = false }));
            LauncherSettings saved = SettingsStore.Load();
            // A null RustPath is saved and read back as an empty string.
            Assert.Equal((@"C:\Steam", "", false), (saved.SteamPath, saved.RustPath, saved.MinimizeOnLaunch));

            File.WriteAllText(Path.Combine(AppConfig.DataDirectory, "settings.json"), "{\"steamPath\":");
            // A settings file cut off mid-value loads as the same defaults as a missing one.
            LauncherSettings broken = SettingsStore.Load();
            Assert.Equal(("", "", true), (broken.SteamPath, broken.RustPath, broken.MinimizeOnLaunch));

            // A broken rust.json leaves the built-in API address.
            File.WriteAllText(Path.Combine(AppConfig.DataDirectory, AppConfig.ServerConfigFileName), "{\"apiUrl\":");
            // Comparing against a new ServerConfig gives the built-in address without spelling it
            // out.
            Assert.Equal(new ServerConfig().ApiUrl, ServerConfig.Load().ApiUrl);
        }
    }

    /// <summary>The rules the jobs rest on: how the site's replies map to a status, the nick, the address.</summary>
    public class MiriZaRuleTests
    {
        [Theory]
        [InlineData(401, "{\"success\":false,\"error\":\" Сессия закрыта \"}", "Rejected", "Сессия закрыта")]
        [InlineData(401, "", "Rejected", "Сессия истекла. Войдите в аккаунт заново.")]
        [InlineData(403, "", "Rejected", "Аккаунт заблокирован или отключён.")]
        [InlineData(404, "{\"error\":\"Нет такой страницы\"}", "Unavailable", "Нет такой страницы")]
        [InlineData(500, "<html>", "Unavailable", MiriZaTests.BadResponse)]
        [InlineData(200, "{\"success\":false}", "Unavailable", MiriZaTests.BadResponse)]
        [InlineData(0, null, "Unavailable", "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз")]
        public async Task SiteReplyStatusMapsToResult(int code, string body, string status, string error)
        {
            using (var site = new MiriZaSite(("servers.php", code, body)))
            {
                // Code 0: nothing listens at the address.
                var auth = new SiteAuthService(code == 0 ? "http://127.0.0.1:" + Loopback.FreePort() + "/" : site.Url);
                var result = await auth.GetServersAsync(MiriZaTests.Signed);
                // Status is compared by name, so the InlineData rows can give it as a string.
                Assert.Equal((status, error, code == 0), (result.Status.ToString(), result.Error, result.NetworkFailure));
            }
        }

        [Theory]
        [InlineData(404, "", "Rejected", "Неверный ник или пароль TALRINIA Игры")]
        [InlineData(429, "{\"error\":\"Слишком много попыток\"}", "Rejected", "Слишком много попыток")]
        [InlineData(500, "", "Unavailable", MiriZaTests.BadResponse)]
        [InlineData(200, "{\"success\":true,\"sessionToken\":\"abc\",\"username\":\"Rustam\"}", "Unavailable", MiriZaTests.BadResponse)]
        [InlineData(200, "{\"success\":true,\"sessionToken\":\"" + MiriZaTests.Token + "\",\"username\":\" \"}", "Unavailable", MiriZaTests.BadResponse)]
        public async Task SignInReplyMapsToResult(int code, string body, string status, string error)
        {
            using (var site = new MiriZaSite(("auth.php", code, body)))
            {
                AuthResult result = await new SiteAuthService(site.Url).LoginAsync("rustam", "secret");
                Assert.Equal((status, error), (result.Status.ToString(), result.Error));
            }
        }

        [Theory]
        [InlineData("session.php", "", "Rejected", "Аккаунт заблокирован или отключён.")]
        [InlineData("play.php", "", "Denied", "На этом сервере у вас нет персонажа, которым можно играть.")]
        [InlineData("plugins.php", "{\"success\":false,\"error\":\"Сначала создайте персонажа\"}", "Unavailable", "Сначала создайте персонажа")]
        public async Task ForbiddenMeansWhatTheCallIsFor(string endpoint, string body, string status, string error)
        {
            using (var site = new MiriZaSite((endpoint, 403, body)))
            {
                var auth = new SiteAuthService(site.Url);
                (ApiStatus Status, string Error) reply;
                // plugins.php returns an ApiResult rather than an AuthResult, so both kinds are
                // brought to one (Status, Error) pair before the shared assertion.
                if (endpoint == "plugins.php")
                {
                    var plugins = await auth.GetPluginsAsync(MiriZaTests.Signed, 3);
                    reply = (plugins.Status, plugins.Error);
                }
                else
                {
                    AuthResult result = endpoint == "play.php"
                        ? await auth.PrepareJoinAsync(MiriZaTests.Signed, 3, "1")
                        : await auth.ValidateSessionAsync(MiriZaTests.Signed);
                    reply = (result.Status, result.Error);
                }
                Assert.Equal((status, error), (reply.Status.ToString(), reply.Error));
            }
        }

        [Theory]
        [InlineData(" Rust_Man ", "Ok", "Rust_Man")]
        [InlineData("  ", "Unavailable", null)]
        [InlineData(null, "Unavailable", null)]
        public async Task CreatedNickIsTheOneTheSiteReturns(string nick, string status, string created)
        {
            string account = nick == null ? "{}" : "{\"nick\":\"" + nick + "\"}";
            using (var site = new MiriZaSite(("account.php", 200, "{\"success\":true,\"account\":" + account + "}")))
            {
                // The nick is sent trimmed of tabs and spaces, but the result's Data is only what
                // the site returns: a blank or missing nick gives Unavailable and null.
                var result = await new SiteAuthService(site.Url).CreateAccountAsync(MiriZaTests.Signed, 3, "\tRust_Man ");
                Assert.Equal((status, created), (result.Status.ToString(), result.Data));
                Assert.Equal("Rust_Man", Json.GetString(site.Sent(0), "nick"));
            }
        }

        [Theory]
        [InlineData("play.example.net:28015", true)]
        [InlineData("127.0.0.1:28015", true)]
        [InlineData("ab:28015", false)]
        [InlineData("play.example.net:123456", false)]
        [InlineData("play.example.net", false)]
        [InlineData("play_example.net:28015", false)]
        [InlineData("play.example.net:28015 +exec evil", false)]
        [InlineData(" ", false)]
        [InlineData(null, false)]
        public void AddressFormatDecidesLaunch(string address, bool accepted)
        {
            // No Steam folder: an accepted address gets as far as looking for steam.exe.
            Exception refused = Record.Exception(() => GameLauncher.Launch(address, null));
            // Which exception comes back tells where Launch stopped: InvalidOperationException at
            // the address check, FileNotFoundException at the later search for steam.exe.
            Assert.IsType(accepted ? typeof(FileNotFoundException) : typeof(InvalidOperationException), refused);
        }
    }

    /// <summary>
    /// The site on 127.0.0.1 (a free port): each endpoint answers with its queued replies in turn (the
    /// last one repeats) and keeps what it was sent.
    /// </summary>
    sealed class MiriZaSite : IDisposable
    {
        /// <summary>
        /// One recorded call: the last URL segment, the X-Launcher-Session header (null when
        /// absent) and the raw body.
        /// </summary>
        internal sealed class Request
        {
            public string Endpoint, Token, Body;
        }

        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// One queue per endpoint; ContainsKey in the constructor keeps a second reply for the same
        /// endpoint in the same queue.
        /// </summary>
        readonly Dictionary<string, Queue<(int Code, string Body)>> _replies = new Dictionary<string, Queue<(int, string)>>();
        /// <summary>
        /// Appended on the listener's thread; readers must lock it, as Serve does.
        /// </summary>
        public readonly List<Request> Requests = new List<Request>();
        /// <summary>
        /// The base address has no trailing slash; the constructor adds one for the listener
        /// prefix.
        /// </summary>
        public readonly string Url = "http://127.0.0.1:" + Loopback.FreePort() + "/games/api/rust";

        public MiriZaSite(params (string Endpoint, int Code, string Body)[] replies)
        {
            foreach (var reply in replies)
            {
                if (!_replies.ContainsKey(reply.Endpoint)) _replies[reply.Endpoint] = new Queue<(int, string)>();
                _replies[reply.Endpoint].Enqueue((reply.Code, reply.Body));
            }
            _listener.Prefixes.Add(Url + "/");
            _listener.Start();
            // Started without awaiting; the loop ends when Dispose closes the listener and
            // GetContextAsync throws.
            _ = Serve();
        }

        /// <summary>
        /// Parses the body of the index-th recorded request, counted across all endpoints in
        /// arrival order.
        /// </summary>
        public Dictionary<string, object> Sent(int index) => Json.ParseObject(Requests[index].Body);

        async Task Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }

                var request = new Request { Endpoint = context.Request.Url.Segments.Last(), Token = context.Request.Headers["X-Launcher-Session"] };
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) request.Body = reader.ReadToEnd();
                lock (Requests) Requests.Add(request);

                Queue<(int Code, string Body)> queue;
                (int Code, string Body) reply = _replies.TryGetValue(request.Endpoint, out queue) ? (queue.Count > 1 ? queue.Dequeue() : queue.Peek()) : (404, "");
                // A null body, as in the code-0 rule case, is sent as an empty response.
                byte[] data = Encoding.UTF8.GetBytes(reply.Body ?? "");
                context.Response.StatusCode = reply.Code;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.ContentLength64 = data.Length;
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
