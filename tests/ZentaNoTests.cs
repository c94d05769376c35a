/*
 * Integration tests for the launcher's game module, run against a local HTTP site. A static class
 * writes a config file into a temporary data folder, points the client folder there by reflection,
 * and answers API calls and file downloads from a listener while logging each request. The job
 * tests sign in, restore the session, fetch client files and mods, ping a TCP server and build the
 * launch command line, then check both the results and the requests the site saw. The rule tests
 * cover address guarding, config fallback, archive extraction and launch-flag filtering. Both
 * classes share one xUnit collection, so their changes to QUARATIA_DATA never run in parallel.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using QuaraTia.Hub;
using Xunit;
using ZentaNo;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services;

namespace QuaraTia.Tests
{
    /// <summary>
    /// The Minecraft site on 127.0.0.1, reached through minecraft.json in a temporary QUARATIA_DATA.
    /// AppConfig.Current and the backend are read once per process, so the site lives as long as
    /// the process and every ZentaNo test class points QUARATIA_DATA at it.
    /// </summary>
    static class ZentaNoSite
    {
        public const string Password = "secret";
        public const string SessionToken = "sess-1";
        public const string Uuid = "0123456789abcdef0123456789abcdef";

        /// <summary>
        /// A fresh GUID per process keeps each run's config, client files and downloads apart from
        /// any earlier run.
        /// </summary>
        public static readonly string DataDir = Path.Combine(Path.GetTempPath(), "zentano-" + Guid.NewGuid().ToString("N"));
        public static readonly string ClientDir = Path.Combine(DataDir, "Games", "Minecraft");
        /// <summary>
        /// Assigned in the static constructor because it needs the free port chosen there; every
        /// configured base URL shares this one origin.
        /// </summary>
        public static readonly string BaseUrl;
        /// <summary>"GET /files/client/manifest.json" and so on, in arrival order.</summary>
        public static readonly ConcurrentQueue<string> Requests = new ConcurrentQueue<string>();
        /// <summary>Files the site serves, by path.</summary>
        public static readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
        /// <summary>
        /// Mutable on purpose: a POST to the settings endpoint replaces it, so a later GET returns
        /// what was saved. Its starting values 1024x600 and 4096 are what the first settings load
        /// expects.
        /// </summary>
        public static string SettingsJson = "{\"width\":1024,\"height\":600,\"memory\":4096}";

        static readonly HttpListener Listener = new HttpListener();

        /// <summary>
        /// Runs once, before the first member is touched. Each test constructor calls Use, so the
        /// config file exists and the listener is up before any test reads AppConfig.
        /// </summary>
        static ZentaNoSite()
        {
            BaseUrl = "http://127.0.0.1:" + Loopback.FreePort() + "/";

            Directory.CreateDirectory(DataDir);
            // Every base URL maps to a path prefix on the same listener. For example, filesBaseUrl
            // plus "client/manifest.json" arrives as "/files/client/manifest.json", the key the
            // tests put in Files. allowedHosts lists only the loopback address, so UrlGuard
            // accepts this site.
            File.WriteAllText(Path.Combine(DataDir, AppConfig.FileName), new JObject
            {
                ["apiBaseUrl"] = BaseUrl + "api",
                ["cdnBaseUrl"] = BaseUrl + "cdn/",
                ["modsBaseUrl"] = BaseUrl + "mirror/",
                ["filesBaseUrl"] = BaseUrl + "files/",
                ["updateBaseUrl"] = BaseUrl + "updates/",
                ["websiteUrl"] = BaseUrl,
                ["allowedHosts"] = new JArray("127.0.0.1")
            }.ToString());

            // The client folder sits beside the launcher; a test run puts it in the temporary folder.
            typeof(PathHelper).GetField("_clientPath", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, ClientDir);

            // HttpListener only accepts prefixes that end in a slash, and BaseUrl ends in one.
            Listener.Prefixes.Add(BaseUrl);
            Listener.Start();
            // Not awaited: the loop runs on the pool for the rest of the process.
            Task.Run(Serve);
        }

        /// <summary>
        /// Called from every test constructor, because the config test points the variable at
        /// another folder for the length of one test.
        /// </summary>
        public static void Use()
        {
            Environment.SetEnvironmentVariable("QUARATIA_DATA", DataDir);
        }

        /// <summary>
        /// Lowercase hex without dashes, 64 characters, the same form the manifest carries. A test
        /// passes the uppercase form to check that case does not matter.
        /// </summary>
        public static string Sha256(byte[] data)
        {
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }

        /// <summary>
        /// Handles one request at a time. Each request is logged before it is routed, so paths that
        /// get a 404 still show up in Requests.
        /// </summary>
        static async Task Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                // GetContextAsync throws once the listener is stopped, and that ends the loop.
                try { context = await Listener.GetContextAsync(); }
                catch (Exception) { return; }
                var request = context.Request;
                string path = request.Url.AbsolutePath;
                Requests.Enqueue(request.HttpMethod + " " + path);
                // Read in full for every method; a GET yields an empty string.
                string body = new StreamReader(request.InputStream, Encoding.UTF8).ReadToEnd();

                int status = 200;
                byte[] reply;
                // Only the activation endpoint looks at this header.
                string session = request.Headers["X-Launcher-Session"];
                switch (path)
                {
                    case "/api/auth.php":
                        // The login test sends a padded name yet expects "tok-" plus the bare
                        // name, so the name must arrive here already trimmed.
                        var login = JObject.Parse(body);
                        string user = (string)login["username"];
                        if ((string)login["password"] != Password)
                        {
                            // A 401 whose error text is what the wrong-password case searches for.
                            status = 401;
                            reply = Json(new JObject { ["success"] = false, ["error"] = "Неверный пароль" });
                            break;
                        }
                        // A right password always succeeds here, but only one account name is
                        // marked activated. The login test expects the other account to be
                        // rejected with an activation message. The 1280, 720 and 3072 values
                        // reappear on the restored user.
                        reply = Json(new JObject
                        {
                            ["success"] = true, ["username"] = user, ["uuid"] = Uuid, ["accessToken"] = "tok-" + user,
                            ["sessionToken"] = SessionToken, ["activated"] = user == "steve",
                            ["width"] = 1280, ["height"] = 720, ["memory"] = 3072
                        });
                        break;
                    case "/api/activation.php":
                        // Succeeds only when the header carries SessionToken, so a passing
                        // activation check shows that the restored session sent it.
                        reply = Json(new JObject { ["success"] = session == SessionToken });
                        break;
                    case "/api/mods.php":
                        // Only the "tech" server has mods; any other name gets an empty list.
                        reply = Json(new JObject { ["mods"] = request.QueryString["server"] == "tech" ? new JArray("alpha", "beta") : new JArray() });
                        break;
                    case "/api/settings.php":
                        // A POST stores the body verbatim. The clamped values the reload sees
                        // therefore show that clamping happened before the upload.
                        if (request.HttpMethod == "POST") SettingsJson = body;
                        reply = Encoding.UTF8.GetBytes(request.HttpMethod == "POST" ? "{\"success\":true}" : SettingsJson);
                        break;
                    default:
                        byte[] file;
                        // Exact path lookup. Mirror paths are never added, so the mirror always
                        // answers 404.
                        if (Files.TryGetValue(path, out file)) reply = file;
                        else { status = 404; reply = new byte[0]; }
                        break;
                }

                context.Response.StatusCode = status;
                // The length is set before the body is written, and Close sends the response.
                context.Response.ContentLength64 = reply.Length;
                context.Response.OutputStream.Write(reply, 0, reply.Length);
                context.Response.Close();
            }
        }

        static byte[] Json(JObject value)
        {
            return Encoding.UTF8.GetBytes(value.ToString());
        }
    }

    /// <summary>The Minecraft jobs as ZentaNo.Game and its views call them.</summary>
    [Collection("QUARATIA_DATA")]
    public class ZentaNoJobTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this runs before each one.
        /// </summary>
        public ZentaNoJobTests()
        {
            ZentaNoSite.Use();
        }

        // The hub signs in through Game.LoginAsync; ShellWindow restores the session.
        [Theory]
        [InlineData("steve", ZentaNoSite.Password, "Ok", "")]
        [InlineData("alex", ZentaNoSite.Password, "Rejected", "не активирован")]
        [InlineData("steve", "wrong", "Rejected", "Неверный пароль")]
        public async Task LoginAcceptsOnlyActivatedAccountsWithTheRightPassword(string login, string password, string status, string error)
        {
            // The spaces around the name check that the login trims it.
            GameLoginResult result = await new ZentaNo.Game().LoginAsync(" " + login + " ", password);

            // The status is compared by its enum name.
            Assert.Equal(status, result.Status.ToString());
            if (error != "")
            {
                Assert.Contains(error, result.Error);
                return;
            }
            Assert.Equal(ZentaNoSite.SessionToken, result.Session.Token);
            // After restore, the user is read back from SessionManager to check what the session
            // carried.
            GameSetup.RestoreSession(result.Session);
            User user = SessionManager.CurrentUser;
            Assert.Equal(new object[] { "steve", ZentaNoSite.Uuid, "tok-steve", 1280, 720, 3072 },
                         new object[] { user.Username, user.Uuid, user.AccessToken, user.Width, user.Height, user.Memory });
        }

        // ShellWindow.EnterAsync prepares the client before the server list opens.
        [Fact]
        public async Task PreparingDownloadsMissingClientFilesOnce()
        {
            byte[] java = Encoding.ASCII.GetBytes("java runtime");
            byte[] jar = Encoding.ASCII.GetBytes("minecraft client");
            ZentaNoSite.Files["/files/client/runtime/java-8/bin/java.exe"] = java;
            ZentaNoSite.Files["/files/client/versions/1.7.10.jar"] = jar;
            // The third entry climbs out of the client folder. From DataDir/Games/Minecraft,
            // "../outside.txt" resolves to DataDir/Games/outside.txt, and a later assertion checks
            // that no file appears there.
            ZentaNoSite.Files["/files/client/manifest.json"] = Encoding.UTF8.GetBytes(new JObject
            {
                ["files"] = new JArray(
                    new JObject { ["path"] = "runtime/java-8/bin/java.exe", ["size"] = java.Length, ["sha256"] = ZentaNoSite.Sha256(java) },
                    new JObject { ["path"] = "versions/1.7.10.jar", ["size"] = jar.Length, ["sha256"] = ZentaNoSite.Sha256(jar) },
                    new JObject { ["path"] = "../outside.txt", ["size"] = 1, ["sha256"] = ZentaNoSite.Sha256(jar) })
            }.ToString());
            var reports = new List<BootstrapProgress>();

            // SyncProgress makes every report land in the list before the await returns, so the
            // last fraction can be checked.
            BootstrapResult first = await ClientBootstrapService.EnsureClientFilesAsync(new SyncProgress<BootstrapProgress>(reports.Add), CancellationToken.None);
            // The request count is saved so that only the second pass's requests are compared.
            int requests = ZentaNoSite.Requests.Count;
            // A null progress must be accepted.
            BootstrapResult second = await ClientBootstrapService.EnsureClientFilesAsync(null, CancellationToken.None);

            Assert.True(first.Success, first.Error);
            Assert.True(second.Success, second.Error);
            Assert.Equal(java, File.ReadAllBytes(PathHelper.GetJavaPathForVersion("1.7.10")));
            Assert.Equal(jar, File.ReadAllBytes(Path.Combine(PathHelper.ClientPath, "versions", "1.7.10.jar")));
            Assert.False(File.Exists(Path.Combine(ZentaNoSite.DataDir, "Games", "outside.txt")));
            // The last report must show the whole job finished.
            Assert.Equal(1.0, reports.Last().Fraction);
            // The second pass only fetches the list: every file is already in place.
            Assert.Equal(new[] { "GET /files/client/manifest.json" }, ZentaNoSite.Requests.Skip(requests).ToArray());
        }

        // The server list shows live player counts through MinecraftPing.
        [Fact]
        public async Task PingReadsPlayerCountsAndReportsDownServers()
        {
            // Port 0 lets the system pick a free port, which is read back next.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // A one-shot fake server. It reads up to 256 bytes in one call, replies with a single
            // status packet, then waits.
            Task server = Task.Run(async () =>
            {
                using (TcpClient client = await listener.AcceptTcpClientAsync())
                {
                    NetworkStream stream = client.GetStream();
                    stream.Read(new byte[256], 0, 256); // handshake and status request
                    byte[] json = Encoding.UTF8.GetBytes("{\"players\":{\"online\":3,\"max\":20}}");
                    // The packet is id 0 followed by a one-byte JSON length. One byte is a valid
                    // varint only below 128, and the JSON here is 33 bytes. With the id and length
                    // that makes 35, so the frame is prefixed with 35 and sent as 36 bytes.
                    var packet = new List<byte> { 0x00, (byte)json.Length };
                    packet.AddRange(json);
                    packet.Insert(0, (byte)packet.Count);
                    stream.Write(packet.ToArray(), 0, packet.Count);
                    // Read returns when the client closes, so the server does not drop the
                    // connection before the reply is read.
                    stream.Read(new byte[16], 0, 16); // wait for the client to close
                }
            });

            MinecraftPing.Status up = await MinecraftPing.QueryAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), CancellationToken.None);
            // The fake server is awaited before stopping the listener, so its port is closed for
            // the second query.
            await server;
            listener.Stop();
            MinecraftPing.Status down = await MinecraftPing.QueryAsync("127.0.0.1", port, TimeSpan.FromSeconds(5), CancellationToken.None);

            Assert.Equal(new object[] { true, 3, 20 }, new object[] { up.IsUp, up.Online, up.Max });
            // Down is compared by reference, so QueryAsync must return that shared instance.
            Assert.Same(MinecraftPing.Status.Down, down);
        }

        // ServerView.PlayButton_Click up to the command line GameLaunchService.Launch starts.
        [Fact]
        public async Task PlayChecksActivationFetchesServersDatAndModsAndBuildsTheJavaCommandLine()
        {
            // Signs in and restores the session first, because the activation check and the launch
            // values come from SessionManager.CurrentUser.
            GameSetup.RestoreSession((await new ZentaNo.Game().LoginAsync("steve", ZentaNoSite.Password)).Session);
            User user = SessionManager.CurrentUser;
            ZentaNoSite.Files["/files/tech/servers.dat"] = new byte[] { 10, 0 };
            ZentaNoSite.Files["/files/tech/mods/alpha.jar"] = new byte[] { 1 };
            ZentaNoSite.Files["/files/tech/mods/beta.jar"] = new byte[] { 2 };
            Directory.CreateDirectory(PathHelper.ModsPath);
            // A leftover mod from another server. A later assertion expects only alpha.jar and
            // beta.jar, so the download step has to remove it.
            File.WriteAllText(Path.Combine(PathHelper.ModsPath, "old.jar"), "other server");

            Assert.True(await GameLaunchService.IsUserActivatedAsync(user.Username, CancellationToken.None));
            await GameLaunchService.DownloadServersDatAsync("tech", CancellationToken.None);
            List<string> mods = await ModService.GetModsAsync("tech", CancellationToken.None);
            List<string> failed = await ModService.DownloadModsAsync("tech", mods, null, CancellationToken.None);
            // Traced against the expected line, "client\\" is stripped from the natives path and
            // the jar, and "--gameDir client" becomes PathHelper.ClientPath. -Xmx3072M comes from
            // the user's memory; -Xms1024M, which comes from neither argument, is included as
            // well. The null argument adds nothing, and the user values follow the game directory.
            string line = LaunchArguments.Build(
                "-Djava.library.path=client\\natives", "-cp client\\minecraft.jar net.minecraft.client.main.Main",
                "--gameDir client", null, "--server 127.0.0.1",
                user.Username, user.Uuid, user.AccessToken, user.Memory, user.Width, user.Height);

            // Hashes the certificate embedded in the game module and compares it with the pinned
            // digest.
            using (Stream certificate = typeof(GameLaunchService).Assembly.GetManifestResourceStream("QuaraTia.Games.Minecraft.Certificates.GlobalSign_Root_R46.cer"))
            using (var bytes = new MemoryStream())
            {
                certificate.CopyTo(bytes);
                // The pin JavaTrust checks before adding the certificate to Java.
                Assert.Equal("4fa3126d8d3a11d1c4855a4f807cbad6cf919d3a5a88b03bea2c6372d93c40c9", ZentaNoSite.Sha256(bytes.ToArray()));
            }
            Assert.Equal(new byte[] { 10, 0 }, File.ReadAllBytes(Path.Combine(PathHelper.ClientPath, "servers.dat")));
            Assert.Equal(new[] { "alpha", "beta" }, mods);
            Assert.Empty(failed);
            Assert.Equal(new[] { "alpha.jar", "beta.jar" }, Directory.GetFiles(PathHelper.ModsPath).Select(Path.GetFileName).OrderBy(n => n));
            // Only the files site serves the mods (the mirror answers 404), whichever address is tried first.
            Assert.Equal(new[] { 1, 2 }, new[] { "alpha.jar", "beta.jar" }.Select(n => (int)File.ReadAllBytes(Path.Combine(PathHelper.ModsPath, n)).Single()));
            Assert.Equal("-Djava.library.path=natives -Xmx3072M -Xms1024M -cp minecraft.jar net.minecraft.client.main.Main"
                + " --username steve --gameDir " + PathHelper.ClientPath + " --uuid " + ZentaNoSite.Uuid
                + " --accessToken tok-steve --width 1280 --height 720 --server 127.0.0.1", line);
        }

        // SettingsView loads the settings and saves them back, clamped.
        [Fact]
        public async Task SettingsLoadAndSaveClamped()
        {
            // Load, save, reload. The saved memory of 40000 comes back as 16384, while 1600 and
            // 900 pass unchanged.
            UserSettings loaded = await UserSettingsService.LoadAsync("steve", CancellationToken.None);
            bool saved = await UserSettingsService.SaveAsync("steve", new UserSettings { Width = 1600, Height = 900, Memory = 40000 }, CancellationToken.None);
            UserSettings reloaded = await UserSettingsService.LoadAsync("steve", CancellationToken.None);

            Assert.Equal(new[] { 1024, 600, 4096 }, new[] { loaded.Width, loaded.Height, loaded.Memory });
            Assert.True(saved);
            Assert.Equal(new[] { 1600, 900, 16384 }, new[] { reloaded.Width, reloaded.Height, reloaded.Memory });
        }

        /// <summary>Progress&lt;T&gt; posts to the pool; this one reports in place.</summary>
        sealed class SyncProgress<T> : IProgress<T>
        {
            /// <summary>
            /// The lock keeps reports from several threads from calling List.Add at the same time.
            /// </summary>
            readonly Action<T> _report;
            readonly object _sync = new object();
            public SyncProgress(Action<T> report) { _report = report; }
            public void Report(T value) { lock (_sync) _report(value); }
        }
    }

    /// <summary>The rules the jobs rest on: allowed addresses, archives, launch flags.</summary>
    [Collection("QUARATIA_DATA")]
    public class ZentaNoRuleTests
    {
        public ZentaNoRuleTests()
        {
            ZentaNoSite.Use();
        }

        /// <summary>
        /// Shows that the scheme check ignores case, the port does not matter, ftp is refused, and
        /// only the configured host passes. Relative and empty strings fail too.
        /// </summary>
        [Theory]
        [InlineData("http://127.0.0.1:1/any", true)]
        [InlineData("HTTP://127.0.0.1/any", true)]
        [InlineData("ftp://127.0.0.1/any", false)]
        [InlineData("https://calraro.example/games/", false)]
        [InlineData("files/client", false)]
        [InlineData("", false)]
        public void UrlGuardAllowsOnlyHttpToConfiguredHosts(string url, bool allowed)
        {
            Assert.Equal(allowed, UrlGuard.IsAllowed(url));
        }

        [Fact]
        public void UrlGuardBuildsAddressesUnderTheBase()
        {
            // The CDN base ends in a slash, so the leading slash of "/icons/a.png" is dropped
            // rather than doubled. An absolute address to another host gives null.
            string cdn = AppConfig.Current.CdnBaseUrl;
            Assert.Equal(cdn + "icons/a.png", UrlGuard.BuildFromRelative(cdn, "/icons/a.png"));
            Assert.Null(UrlGuard.BuildFromRelative(cdn, "https://evil.example/a.png"));
            // The space in the segment is escaped to %20, and a base outside the allowed hosts
            // gives null.
            Assert.Equal(cdn + "my%20server/servers.dat", UrlGuard.BuildUrl(cdn, "my server", "servers.dat"));
            Assert.Null(UrlGuard.BuildUrl("https://evil.example/", "a"));
            // ".." is removed entirely, and slashes are removed from "/etc/passwd", leaving
            // "etcpasswd".
            Assert.Equal("", UrlGuard.SanitizeSegment(".."));
            Assert.Equal("etcpasswd", UrlGuard.SanitizeSegment("/etc/passwd"));
        }

        [Theory]
        [InlineData("")]
        [InlineData("{ broken")]
        public void AppConfigKeepsDefaultsWithoutAReadableMinecraftJson(string content)
        {
            string folder = Path.Combine(Path.GetTempPath(), "zentano-cfg-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The empty case writes no file at all; the other case writes JSON that cannot be
            // parsed.
            if (content != "") File.WriteAllText(Path.Combine(folder, AppConfig.FileName), content);
            Environment.SetEnvironmentVariable("QUARATIA_DATA", folder);
            try
            {
                // AppConfig.Current is cached once per process, so the private Load is called by
                // reflection to read this folder.
                var config = (AppConfig)typeof(AppConfig).GetMethod("Load", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                Assert.Equal(AppConfig.CreateDefault().ApiBaseUrl, config.ApiBaseUrl);
                Assert.True(config.CheckUpdates);
            }
            finally
            {
                // Points the variable back at the site before the folder is deleted, so later
                // tests in the collection see the site config.
                ZentaNoSite.Use();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void SafeArchiveExtractsInsideAndRefusesEntriesLeavingTheFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "zentano-zip-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                string good = Zip(folder, "good.zip", "lib/a.txt");
                // Extracted into target, "../escaped.txt" would land in folder itself, which the
                // later check confirms stays empty.
                string bad = Zip(folder, "bad.zip", "../escaped.txt");
                string target = Path.Combine(folder, "out");

                SafeArchive.Extract(good, target);
                // The bad archive must throw rather than skip the entry.
                Assert.Throws<InvalidDataException>(() => SafeArchive.Extract(bad, target));

                Assert.True(File.Exists(Path.Combine(target, "lib", "a.txt")));
                Assert.False(File.Exists(Path.Combine(folder, "escaped.txt")));
                // An uppercase digest still matches, and another file's digest does not.
                Assert.True(SafeArchive.VerifySha256(good, ZentaNoSite.Sha256(File.ReadAllBytes(good)).ToUpperInvariant()));
                Assert.False(SafeArchive.VerifySha256(bad, ZentaNoSite.Sha256(File.ReadAllBytes(good))));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("-javaagent:evil.jar")]
        [InlineData("-AgentLib:jdwp=transport=dt_socket")]
        [InlineData("-agentpath:/x.so")]
        [InlineData("-Xbootclasspath/a:evil.jar")]
        [InlineData("-XX:OnError=calc.exe")]
        [InlineData("-XX:OnOutOfMemoryError=calc.exe")]
        [InlineData("@args.txt")]
        [InlineData("client/-javaagent:evil.jar")]
        [InlineData("-Dline=a\nb")]
        public void LaunchArgumentsDropForbiddenJvmFlags(string flag)
        {
            // Each flag is quoted after "-Dok=1". The line must go straight on to the memory flag,
            // which shows the flag was dropped whole.
            string line = LaunchArguments.Build("-Dok=1 \"" + flag + "\"", null, null, null, null,
                                                "steve", ZentaNoSite.Uuid, "tok", 2048, 925, 530);

            Assert.StartsWith("-Dok=1 -Xmx2048M ", line);
            // The first six characters, compared without regard to case, catch what is left of a
            // flag. For example, "-AgentLib" gives "-Agent", which would match "-agent" in any
            // spelling.
            Assert.DoesNotContain(flag.Substring(0, 6), line, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Writes an archive with one entry under the given name, even one with "../", holding the
        /// text "data".
        /// </summary>
        static string Zip(string folder, string name, string entry)
        {
            string path = Path.Combine(folder, name);
            using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry(entry).Open()))
                writer.Write("data");
            return path;
        }
    }
}
