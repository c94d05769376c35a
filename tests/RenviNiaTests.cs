using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaraTia.Hub;
using RenviNia.Services;
using Xunit;

namespace QuaraTia.Tests
{
    /// <summary>
    /// The GTA V module's site on 127.0.0.1, reached through ServerConfig (API and FiveM download
    /// address). The module's settings are static, so the RenviNia classes share one collection
    /// and run one after another. Its data folder (AppData on Windows) is moved to a temporary
    /// folder through XDG_CONFIG_HOME, which Mono reads for ApplicationData.
    /// </summary>
    public sealed class RenviNiaSite : IDisposable
    {
        public sealed class Request
        {
            /// <summary>
            /// The file name of the URL path, the X-Launcher-Session header and the raw request
            /// body.
            /// </summary>
            public string Endpoint, Session, Body;
        }

        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// One reply per endpoint; Reply overwrites it, so an endpoint answers the same way every
        /// time until the next Reset.
        /// </summary>
        readonly ConcurrentDictionary<string, Tuple<int, byte[]>> _replies = new ConcurrentDictionary<string, Tuple<int, byte[]>>();
        /// <summary>
        /// Concurrent because Serve enqueues on the listener's thread while tests read.
        /// </summary>
        readonly ConcurrentQueue<Request> _requests = new ConcurrentQueue<Request>();
        readonly string _configHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        public readonly string Url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
        /// <summary>
        /// Set as XDG_CONFIG_HOME for as long as the fixture lives, so SettingsStore writes under
        /// this folder.
        /// </summary>
        public readonly string DataFolder = Path.Combine(Path.GetTempPath(), "renvinia-data-" + Guid.NewGuid().ToString("N"));

        public RenviNiaSite()
        {
            _listener.Prefixes.Add(Url);
            _listener.Start();
            // Run on the thread pool; the loop stops once Dispose closes the listener.
            Task.Run(Serve);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", DataFolder);
        }

        public void Dispose()
        {
            _listener.Close();
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _configHome);
            if (Directory.Exists(DataFolder)) Directory.Delete(DataFolder, true);
        }

        /// <summary>Forgets the replies and requests of the previous test and points the module here.</summary>
        public void Reset()
        {
            _replies.Clear();
            while (_requests.TryDequeue(out _)) { }
            // Runs before every test, so a test that points ApiUrl elsewhere, as
            // FailedLoginIsRejectedOnlyWhenTheSiteRefuses does, cannot affect the next one.
            ServerConfig.Load().ApiUrl = Url + "gtav";
            ServerConfig.Load().FivemUrl = Url + "client/FiveM.exe";
        }

        public void Reply(string endpoint, int status, string json) => Reply(endpoint, status, Encoding.UTF8.GetBytes(json));
        /// <summary>
        /// Raw bytes let the FiveM download test serve a binary file.
        /// </summary>
        public void Reply(string endpoint, int status, byte[] body) => _replies[endpoint] = Tuple.Create(status, body);

        /// <summary>The last request to an endpoint, waiting up to 5 s for one sent in the background.</summary>
        public Request Last(string endpoint)
        {
            // Fifty tries 100 ms apart gives the 5 s limit; LastOrDefault returns the newest
            // matching request.
            for (int i = 0; i < 50; i++)
            {
                Request last = _requests.LastOrDefault(r => r.Endpoint == endpoint);
                if (last != null) return last;
                Thread.Sleep(100);
            }
            throw new TimeoutException(endpoint + " was not requested");
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                string endpoint = Path.GetFileName(context.Request.Url.AbsolutePath);
                _requests.Enqueue(new Request { Endpoint = endpoint, Session = context.Request.Headers["X-Launcher-Session"], Body = body });
                Tuple<int, byte[]> reply;
                // An endpoint with no reply set gets 404 with an empty body.
                if (!_replies.TryGetValue(endpoint, out reply)) reply = Tuple.Create(404, new byte[0]);
                context.Response.StatusCode = reply.Item1;
                context.Response.ContentLength64 = reply.Item2.Length;
                context.Response.OutputStream.Write(reply.Item2, 0, reply.Item2.Length);
                context.Response.Close();
            }
        }
    }

    [CollectionDefinition("RenviNia")]
    public class RenviNiaCollection : ICollectionFixture<RenviNiaSite> { }

    /// <summary>Sign-in, servers, characters and joining, as Game, ShellWindow and the views call the site.</summary>
    [Collection("RenviNia")]
    public class RenviNiaSiteTests
    {
        const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        static readonly Session Session = new Session { Username = "Ivan", SessionToken = Token };
        readonly RenviNiaSite _site;

        public RenviNiaSiteTests(RenviNiaSite site)
        {
            _site = site;
            // xUnit builds a new instance per test, so this Reset runs before each test in the
            // class.
            _site.Reset();
        }

        [Fact]
        public async Task GoodLoginIsCheckedAgainAndLoggedOut()
        {
            _site.Reply("auth.php", 200, "{\"success\":true,\"username\":\" Ivan \",\"sessionToken\":\"" + Token + "\"}");
            _site.Reply("session.php", 200, "{\"success\":true,\"username\":\"Ivan_Petrov\"}");
            _site.Reply("logout.php", 200, "{\"success\":true}");
            var game = new RenviNia.Game();

            GameLoginResult login = await game.LoginAsync(" ivan ", "secret");
            Assert.Equal(GameLoginStatus.Ok, login.Status);
            Assert.Equal(new[] { "gtav", "Ivan", Token }, new[] { login.Session.Code, login.Session.Username, login.Session.Token });
            // The login goes out trimmed, in lower case as typed, in an exact JSON body.
            Assert.Equal("{\"login\":\"ivan\",\"password\":\"secret\"}", _site.Last("auth.php").Body);

            // ShellWindow.ValidateStoredSessionAsync with the stored session.
            AuthResult check = await AppConfig.CreateAuthService().ValidateSessionAsync(
                new Session { Username = login.Session.Username, SessionToken = login.Session.Token });
            Assert.True(check.Success);
            // The check takes the username from session.php's reply, not from the stored session.
            Assert.Equal("Ivan_Petrov", check.Username);
            Assert.Equal(Token, _site.Last("session.php").Session);

            game.Logout(login.Session);
            // Logout is sent without awaiting; Last waits for its request.
            Assert.Equal(Token, _site.Last("logout.php").Session);
        }

        [Theory]
        [InlineData(true, "Неверный пароль")]
        [InlineData(false, "Не удалось связаться с сайтом. Проверьте интернет и попробуйте ещё раз")]
        public async Task FailedLoginIsRejectedOnlyWhenTheSiteRefuses(bool siteAnswers, string error)
        {
            _site.Reply("auth.php", 401, "{\"success\":false,\"error\":\"Неверный пароль\"}");
            // The 401 reply is still set, but nothing listens on this new port, so the sign-in
            // fails to connect.
            if (!siteAnswers) ServerConfig.Load().ApiUrl = "http://127.0.0.1:" + Loopback.FreePort() + "/gtav/";

            GameLoginResult login = await new RenviNia.Game().LoginAsync("ivan", "wrong");

            // Only an answered refusal gives Rejected with the site's error; a failure to connect
            // gives Unavailable with the connection message.
            Assert.Equal(siteAnswers ? GameLoginStatus.Rejected : GameLoginStatus.Unavailable, login.Status);
            Assert.Equal(error, login.Error);
        }

        [Fact]
        public async Task ServersAndStatusesKeepOnlyValidEntries()
        {
            _site.Reply("servers.php", 200, "{\"success\":true,\"servers\":["
                + "{\"id\":3,\"name\":\" Los Santos \",\"mode\":\"rp\",\"maxPlayers\":200,\"account\":{\"nick\":\"Ivan_Petrov\",\"canPlay\":true}},"
                + "{\"id\":4,\"name\":\"Vinewood\"},{\"id\":0,\"name\":\"No id\"},{\"id\":5,\"name\":\" \"}]}");
            _site.Reply("status.php", 200, "{\"success\":true,\"statuses\":["
                + "{\"id\":3,\"online\":true,\"players\":37,\"maxPlayers\":-1,\"version\":\"b3095\"},{\"id\":0,\"online\":true}]}");
            IAuthService auth = AppConfig.CreateAuthService();

            List<ServerInfo> servers = (await auth.GetServersAsync(Session)).Data;
            // Id 0 and the blank name of id 5 are dropped, names are trimmed, and server 4 without
            // an account has an empty nick and CanPlay false.
            Assert.Equal(new[] { "3 Los Santos Ivan_Petrov True", "4 Vinewood  False" },
                servers.Select(s => s.Id + " " + s.Name + " " + s.AccountNick + " " + s.CanPlay));

            Dictionary<int, ServerStatus> statuses = (await auth.GetStatusesAsync(Session)).Data;
            ServerStatus status = Assert.Single(statuses.Values);
            // The status with id 0 is dropped, and maxPlayers of -1 becomes 0.
            Assert.Equal(new object[] { true, 37, 0, "b3095" }, new object[] { status.Online, status.Players, status.MaxPlayers, status.Version });
            Assert.Equal(Token, _site.Last("status.php").Session);
        }

        [Fact]
        public async Task CharacterIsCreatedWithTheTrimmedNick()
        {
            _site.Reply("account.php", 200, "{\"success\":true,\"account\":{\"nick\":\"Ivan_Petrov\"}}");

            ApiResult<string> created = await AppConfig.CreateAuthService().CreateAccountAsync(Session, 3, " Ivan_Petrov ");

            Assert.True(created.Success);
            Assert.Equal("Ivan_Petrov", created.Data);
            // The nick goes out trimmed, and the body is exactly serverId then nick.
            Assert.Equal("{\"serverId\":3,\"nick\":\"Ivan_Petrov\"}", _site.Last("account.php").Body);
        }

        [Theory]
        [InlineData("rp", "Ivan_Petrov", true)]
        [InlineData("RP", "ivan_petrov", false)]
        [InlineData("rp", "IVan_Petrov", false)]
        [InlineData("rp", "ivan.petrov", false)]
        [InlineData("dm", "ivan.petrov-2", true)]
        [InlineData("dm", "iv", false)]
        [InlineData("dm", "Иван", false)]
        [InlineData("", "", false)]
        public void NickRulesFollowTheServerMode(string mode, string nick, bool allowed)
        {
            // Under rp a capitalised First_Last passes, while an extra capital, an all-lower-case
            // nick or a dot fails; under dm lower-case letters with a dot, dash and digit pass,
            // while two letters or Cyrillic fail; an empty mode and nick fail.
            Assert.Equal(allowed, new ServerInfo { Mode = mode }.NickAllowed(nick));
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task Forbidden403DeniesPlayButRejectsTheSession(bool play)
        {
            _site.Reply(play ? "play.php" : "session.php", 403, "{\"success\":false,\"error\":\"Нет персонажа\"}");
            IAuthService auth = AppConfig.CreateAuthService();

            AuthResult result = play ? await auth.PrepareJoinAsync(Session, 3) : await auth.ValidateSessionAsync(Session);

            // The same 403 and error mean Denied for play.php but Rejected for session.php, and
            // the site's error is kept in both cases.
            Assert.Equal(play ? ApiStatus.Denied : ApiStatus.Rejected, result.Status);
            Assert.Equal("Нет персонажа", result.Error);
        }
    }

    /// <summary>Game folders, the FiveM download, the launch and the settings, as the views use them.</summary>
    [Collection("RenviNia")]
    public class RenviNiaGameTests : IDisposable
    {
        readonly RenviNiaSite _site;
        readonly string _id = Guid.NewGuid().ToString("N");
        /// <summary>
        /// The GUID here is separate from _id, which names the two folders placed in the working
        /// directory.
        /// </summary>
        readonly string _temp = Path.Combine(Path.GetTempPath(), "renvinia-" + Guid.NewGuid().ToString("N"));

        public RenviNiaGameTests(RenviNiaSite site)
        {
            _site = site;
            _site.Reset();
            Directory.CreateDirectory(_temp);
        }

        public void Dispose()
        {
            // Removes the temp folder, the two working-directory folders, and the folder above
            // GameLocator.FivemBesideLauncher.
            foreach (string folder in new[] { _temp, "renvinia-gta-" + _id, "renvinia-fivem-" + _id, Path.GetDirectoryName(GameLocator.FivemBesideLauncher) })
            {
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
            }
        }

        static string Lay(string folder, string exe)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, exe), "exe");
            return folder;
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void LocateFindsGtaInTheChosenFolderOrThroughFivemsIni(bool chosen)
        {
            // GameLocator writes '/' as '\', so on Mono the folders are single names in the working directory.
            string gta = Lay("renvinia-gta-" + _id, "GTA5.exe");
            string fivem = Lay("renvinia-fivem-" + _id, GameLocator.FivemExe);
            // Without a chosen folder, the GTA path is written into FiveM's ini so Locate has to
            // find it there.
            if (!chosen) GameLauncher.WriteGtaPath(fivem, gta);

            // The chosen path has spaces and quotes around it, which Locate strips before
            // comparing.
            GameLocation location = GameLocator.Locate(new LauncherSettings { GtaPath = chosen ? " \"" + gta + "\" " : "", FivemPath = fivem });

            Assert.True(location.Ready);
            Assert.Equal(new[] { gta, fivem }, new[] { location.GtaPath, location.FivemPath });
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void FivemIsDownloadedBesideTheLauncherOrFails(bool served)
        {
            // 300000 bytes from a fixed seed, so a served download can be compared byte for byte.
            var exe = new byte[300000];
            new Random(6).NextBytes(exe);
            if (served) _site.Reply("FiveM.exe", 200, exe);
            // Removed first so the download really runs instead of finding an earlier file.
            if (Directory.Exists(GameLocator.FivemBesideLauncher)) Directory.Delete(GameLocator.FivemBesideLauncher, true);
            var finished = new ManualResetEventSlim();
            Action changed = () =>
            {
                // Only the two final states end the wait; progress changes fire the event too.
                if (FivemInstaller.State == InstallState.Done || FivemInstaller.State == InstallState.Failed) finished.Set();
            };

            FivemInstaller.Changed += changed;
            try
            {
                FivemInstaller.EnsureInBackground();
                Assert.True(finished.Wait(30000));
            }
            finally { FivemInstaller.Changed -= changed; }

            Assert.Equal(served ? InstallState.Done : InstallState.Failed, FivemInstaller.State);
            // When nothing is served the listener answers 404, which ends in Failed with Percent 0
            // and the shown error.
            Assert.Equal(served ? 100 : 0, FivemInstaller.Percent);
            Assert.Equal(served ? null : "Проверьте интернет и попробуйте ещё раз.", FivemInstaller.Error);
            string target = Path.Combine(GameLocator.FivemBesideLauncher, GameLocator.FivemExe);
            Assert.Equal(served, File.Exists(target));
            if (served) Assert.Equal(exe, File.ReadAllBytes(target));
        }

        [Fact]
        public async Task PlayConnectsFivemToTheSiteAddressWithTheGameFolderInItsIni()
        {
            _site.Reply("play.php", 200, "{\"success\":true,\"address\":\" gta.example.net:30120 \"}");
            string fivemFolder = Path.Combine(_temp, "FiveM"), gtaFolder = Lay(Path.Combine(_temp, "GTA V"), "GTA5.exe");
            string fivem = Path.Combine(fivemFolder, GameLocator.FivemExe), ini = Path.Combine(fivemFolder, "FiveM.app", "CitizenFX.ini");
            GameExe.Lay(fivem);
            Directory.CreateDirectory(Path.GetDirectoryName(ini));
            // An existing ini with an old IVPath between two other lines, using CRLF line ends.
            File.WriteAllText(ini, "[Game]\r\nIVPath=C:\\Old\r\nUpdateChannel=production");

            AuthResult join = await AppConfig.CreateAuthService().PrepareJoinAsync(new Session { Username = "Ivan", SessionToken = "t" }, 3);
            GameLauncher.Launch(join.Address, fivemFolder, gtaFolder);

            // Unlike the Rust module, the join request carries only the server id.
            Assert.Equal("{\"serverId\":3}", _site.Last("play.php").Body);
            Assert.Equal(new[] { "+connect gta.example.net:30120", fivemFolder }, GameExe.Started(fivem));
            // Only the IVPath value changes, to the GTA folder; the other lines and the CRLF line
            // ends stay.
            Assert.Equal("[Game]\r\nIVPath=" + gtaFolder + "\r\nUpdateChannel=production", File.ReadAllText(ini));
        }

        [Theory]
        [InlineData("gta.example.net", true, true, "адрес сервера")]
        [InlineData("gta.example.net:30120", false, true, "FiveM.exe")]
        [InlineData("gta.example.net:30120", true, false, "GTA5.exe")]
        public void LaunchRefusesABadAddressOrAMissingExe(string address, bool fivem, bool gta, string refusal)
        {
            string fivemFolder = Path.Combine(_temp, "FiveM"), gtaFolder = Path.Combine(_temp, "GTA V");
            // Each InlineData row leaves out exactly one thing: the port, FiveM.exe or GTA5.exe.
            if (fivem) Lay(fivemFolder, GameLocator.FivemExe);
            if (gta) Lay(gtaFolder, "GTA5.exe");

            Exception refused = Record.Exception(() => GameLauncher.Launch(address, fivemFolder, gtaFolder));

            Assert.Contains(refusal, refused.Message);
            // No FiveM.app folder appears, so every refusal comes before the ini is written.
            Assert.False(Directory.Exists(Path.Combine(fivemFolder, "FiveM.app")));
        }

        [Fact]
        public void SettingsRoundTripInTheModulesDataFolder()
        {
            var saved = new LauncherSettings { GtaPath = @"D:\Games\GTA V", FivemPath = @"D:\FiveM", MinimizeOnLaunch = false };

            Assert.True(SettingsStore.Save(saved));
            LauncherSettings loaded = SettingsStore.Load();

            // The settings land under the fixture's DataFolder, through the XDG_CONFIG_HOME it
            // set.
            Assert.StartsWith(_site.DataFolder, AppConfig.DataDirectory);
            Assert.Equal(new object[] { saved.GtaPath, saved.FivemPath, false }, new object[] { loaded.GtaPath, loaded.FivemPath, loaded.MinimizeOnLaunch });
        }
    }
}
