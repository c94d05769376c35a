/*
 * Tests the module's download, sync, launch and voice jobs against a local HTTP gate and a UDP
 * peer, with the code under test reaching the gate the way the launcher does. VeltavioFilesGate is
 * one fixture shared by every test in the collection: it points QUARATIA_DATA at a temporary
 * folder, serves whatever the test last put in Manifest, Ticket, Files and Installer, and logs
 * each request so a test can count downloads. Each test first rewrites samp.json through Configure
 * and then calls the code under test, which reads that file through ServerConfig.Load. The
 * constructor of VeltavioFilesTests clears the request log, so counts start at zero for each test.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using QuaraTia.Hub;
using VELTAVIO.Services;
using VELTAVIO.Services.Voice;
using Xunit;

namespace QuaraTia.Tests
{
    /// <summary>
    /// A gate on 127.0.0.1 that also serves the SA-MP installer, reached through samp.json in a
    /// temporary QUARATIA_DATA (the tests of the assembly run one after another).
    /// </summary>
    public sealed class VeltavioFilesGate : IDisposable
    {
        /// <summary>
        /// A fresh folder per fixture under the system temp path, so samp.json and downloaded
        /// installers from an earlier run cannot leak in.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "veltavio-files-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Loopback.FreePort picks the port before the listener starts, so Gate and InstallerUrl
        /// can be built from it.
        /// </summary>
        public readonly int Port = Loopback.FreePort();
        readonly HttpListener _listener = new HttpListener();
        /// <summary>
        /// Read before the constructor overwrites the variable, so Dispose can put the process back
        /// as it was, including an unset (null) value.
        /// </summary>
        readonly string _previousData = Environment.GetEnvironmentVariable("QUARATIA_DATA");

        /// <summary>Manifest path → content served by file.php; the installer at /samp-install.exe.</summary>
        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
        /// <summary>
        /// An empty list until a test sets it; manifest.php wraps it as { success, files }, so
        /// tests set only the file entries.
        /// </summary>
        public object Manifest = new object[0];
        /// <summary>
        /// The whole ticket.php reply, serialised as given, so a test can add nick or voice fields
        /// or make it fail.
        /// </summary>
        public object Ticket = new { success = true };
        /// <summary>
        /// Any bytes will do; the download test derives the expected size and SHA-256 from this
        /// array rather than fixing them.
        /// </summary>
        public byte[] Installer = Encoding.ASCII.GetBytes("MZ sa-mp installer");
        /// <summary>Every request: the endpoint, and for file.php the path asked for.</summary>
        public readonly List<string> Requests = new List<string>();

        public VeltavioFilesGate()
        {
            Directory.CreateDirectory(Data);
            // Set process-wide, which is why the collection turns off parallel runs.
            Environment.SetEnvironmentVariable("QUARATIA_DATA", Data);
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        /// <summary>
        /// The trailing slash matters: the endpoint paths manifest.php, ticket.php and file.php are
        /// matched below as /samp/ plus the name.
        /// </summary>
        public string Gate => "http://127.0.0.1:" + Port + "/samp/";
        public string InstallerUrl => "http://127.0.0.1:" + Port + "/samp-install.exe";

        public void Configure(object samp) => File.WriteAllText(Path.Combine(Data, "samp.json"), Json.Serialize(samp));

        public static string Sha(byte[] data)
        {
            // Hex through GateClient.ToHex, the same helper the client uses, so hashes compare by
            // the client's own rules.
            using (var sha = SHA256.Create()) return GateClient.ToHex(sha.ComputeHash(data));
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                string path = context.Request.Url.AbsolutePath;
                // The body is read before taking the lock; file.php needs it for the path and
                // ticket.php logs it.
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                byte[] data = null;
                // Requests is also read and cleared by the tests, so the log and the reply data
                // are used under the same lock.
                lock (Requests)
                {
                    if (path == "/samp-install.exe")
                    {
                        Requests.Add(path);
                        data = Installer;
                    }
                    else if (path == "/samp/manifest.php")
                    {
                        Requests.Add(path);
                        data = Encoding.UTF8.GetBytes(Json.Serialize(new { success = true, files = Manifest }));
                    }
                    else if (path == "/samp/ticket.php")
                    {
                        Requests.Add(path + " " + body);
                        data = Encoding.UTF8.GetBytes(Json.Serialize(Ticket));
                    }
                    else if (path == "/samp/file.php")
                    {
                        // The file is chosen by the JSON body's path field, not by the URL. A path
                        // that is not in Files, or no path at all (null, looked up as ""), gets a
                        // 404.
                        string file = Json.GetString(Json.ParseObject(body), "path");
                        Requests.Add("file " + file);
                        // TryGetValue leaves data null on a miss, which turns into the 404 below.
                        Files.TryGetValue(file ?? "", out data);
                    }
                }
                // Any endpoint not matched above also ends here with data null, so it gets a 404
                // and is not logged.
                context.Response.StatusCode = data != null ? 200 : 404;
                if (data != null) context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            // The temp folder is deleted after the variable is restored; a failed delete is
            // ignored so Dispose never throws.
            Environment.SetEnvironmentVariable("QUARATIA_DATA", _previousData);
            try { Directory.Delete(Data, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// One collection with parallel runs turned off, because QUARATIA_DATA and samp.json are shared
    /// by the whole process.
    /// </summary>
    [CollectionDefinition("VeltavioFiles", DisableParallelization = true)]
    public sealed class VeltavioFilesCollection : ICollectionFixture<VeltavioFilesGate> { }

    /// <summary>Progress that records every report at once, on the reporting thread.</summary>
    sealed class VeltavioFilesProgress : IProgress<SyncProgress>
    {
        public readonly List<SyncProgress> Reports = new List<SyncProgress>();
        /// <summary>
        /// Locked because ClientSync may report from another thread, while the test reads Reports
        /// only after Run returns.
        /// </summary>
        public void Report(SyncProgress value) { lock (Reports) Reports.Add(value); }
    }

    /// <summary>The module's file, installer, launch and voice jobs, called as ServerView and ShellWindow call them.</summary>
    [Collection("VeltavioFiles")]
    public class VeltavioFilesTests : IDisposable
    {
        readonly VeltavioFilesGate _gate;
        /// <summary>
        /// Eight hex characters from a new Guid give each test its own folder names, so leftovers
        /// from a failed run do not clash.
        /// </summary>
        readonly string _id = Guid.NewGuid().ToString("N").Substring(0, 8);
        readonly List<string> _folders = new List<string>();

        public VeltavioFilesTests(VeltavioFilesGate gate)
        {
            _gate = gate;
            // The fixture outlives each test, so the log is cleared here; otherwise counts such as
            // the one in the download test would include earlier tests' requests.
            lock (gate.Requests) gate.Requests.Clear();
        }

        string Folder(string name)
        {
            // The folder is relative to the working directory and is deleted in Dispose.
            Directory.CreateDirectory(name);
            _folders.Add(name);
            return name;
        }

        public void Dispose()
        {
            foreach (string folder in _folders) try { Directory.Delete(folder, true); } catch (Exception) { }
        }

        [Fact]
        public void LocatorDescribesAGameFolderLaidOutOnDisk()
        {
            // GameLocator writes '/' as '\', so on Mono the folder is a single name in the working
            // directory; the settings value comes quoted and with a trailing slash.
            string game = Folder("veltavio-gta-" + _id);
            // Sixteen zero bytes are enough for GameFound but carry no version data, which is why
            // ExeVersionOk is false below.
            File.WriteAllBytes(Path.Combine(game, GameLocator.GameExe), new byte[16]);

            // The spaces, quotes and trailing slash must all be stripped for GamePath to equal the
            // bare folder name.
            GameLocation location = GameLocator.Locate(new LauncherSettings { GamePath = " \"" + game + "/\" " });
            Assert.True(location.GameFound);
            Assert.Equal(game, location.GamePath);
            // With no supported exe version and no samp.dll, Ready stays false even though the
            // game was found.
            Assert.False(location.ExeVersionOk);
            Assert.Equal(SampState.Missing, location.Samp);
            Assert.False(location.Ready);

            // A samp.dll without version data is there but not a supported client.
            File.WriteAllBytes(Path.Combine(game, GameLocator.SampDll), new byte[16]);
            // The same folder now holds a samp.dll with no version data: the state moves from
            // Missing to Unsupported and SampVersion stays null.
            location = GameLocator.Locate(new LauncherSettings { GamePath = game });
            Assert.Equal(SampState.Unsupported, location.Samp);
            Assert.Null(location.SampVersion);

            // Describe takes a plain path; a folder that does not exist is reported as not found
            // rather than throwing.
            Assert.False(GameLocator.Describe("veltavio-none-" + _id).GameFound);
        }

        [Fact]
        public void EnsureDownloadedKeepsAGoodPackageAndRefusesABadHash()
        {
            // The hash is given in upper case, so the download check must compare hex without
            // regard to case.
            _gate.Configure(new { gate = _gate.Gate, sampUrl = _gate.InstallerUrl, sampSize = _gate.Installer.Length, sampSha256 = VeltavioFilesGate.Sha(_gate.Installer).ToUpperInvariant() });
            SampPackage package = SampInstaller.PackageFor(ServerConfig.Load());
            Assert.Equal(_gate.InstallerUrl, package.Url);

            var seen = new List<long[]>();
            // The callback gets (done, total) pairs, kept here to check the last one.
            string installer = SampInstaller.EnsureDownloaded(package, (done, total) => seen.Add(new[] { done, total }), CancellationToken.None);
            Assert.Equal(_gate.Installer, File.ReadAllBytes(installer));
            Assert.True(SampInstaller.HasDownloaded(package));
            // Worked example: the installer is 18 bytes long, so the last report must be (18, 18).
            Assert.Equal(new long[] { _gate.Installer.Length, _gate.Installer.Length }, seen.Last());

            // A checked installer on disk is not downloaded again.
            int asked = _gate.Requests.Count;
            // Same path back and the request count unchanged: a file already on disk that passes
            // the check is reused without a request.
            Assert.Equal(installer, SampInstaller.EnsureDownloaded(package, null, CancellationToken.None));
            Assert.Equal(asked, _gate.Requests.Count);

            // The server hands out something else: refused, and nothing unchecked is kept.
            File.Delete(installer);
            // A different expected hash and no size; the served bytes are the same as before, so
            // the check must fail.
            _gate.Configure(new { gate = _gate.Gate, sampUrl = _gate.InstallerUrl, sampSha256 = new string('0', 64) });
            SampPackage bad = SampInstaller.PackageFor(ServerConfig.Load());
            var refused = Assert.Throws<InstallException>(() => SampInstaller.EnsureDownloaded(bad, null, CancellationToken.None));
            Assert.Contains("не прошёл проверку", refused.Message);
            // Both the final name and the .part name are checked, so a refused download leaves
            // neither file behind.
            Assert.False(File.Exists(installer));
            Assert.False(File.Exists(installer + ".part"));
            Assert.False(SampInstaller.HasDownloaded(bad));
        }

        [Fact]
        public void SyncDownloadsAChangedFileKeepsAnUnchangedOneAndRefusesAPathOutOfTheFolder()
        {
            string game = Path.GetFullPath(Folder("veltavio-sync-" + _id));
            byte[] same = Encoding.ASCII.GetBytes("same");
            byte[] fresh = Encoding.ASCII.GetBytes("fresh content");
            byte[] added = Encoding.ASCII.GetBytes("added");
            File.WriteAllBytes(Path.Combine(game, "same.txt"), same);
            Directory.CreateDirectory(Path.Combine(game, "data"));
            File.WriteAllBytes(Path.Combine(game, "data", "changed.txt"), Encoding.ASCII.GetBytes("old"));
            _gate.Files["same.txt"] = same;
            _gate.Files["data/changed.txt"] = fresh;
            _gate.Files["models/added.txd"] = added;
            // One unchanged file, one whose content differs on disk, and one missing file in a
            // subfolder that does not exist yet.
            _gate.Manifest = new object[]
            {
                new { path = "same.txt", size = same.Length, sha256 = VeltavioFilesGate.Sha(same) },
                new { path = "data/changed.txt", size = fresh.Length, sha256 = VeltavioFilesGate.Sha(fresh) },
                new { path = "models/added.txd", size = added.Length, sha256 = VeltavioFilesGate.Sha(added) }
            };
            _gate.Configure(new { gate = _gate.Gate });
            var gate = new GateClient(ServerConfig.Load().Gate);
            var progress = new VeltavioFilesProgress();

            ClientSync.Run(gate, game, progress, CancellationToken.None);
            Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(game, "data", "changed.txt")));
            Assert.Equal(added, File.ReadAllBytes(Path.Combine(game, "models", "added.txd")));
            Assert.Equal(same, File.ReadAllBytes(Path.Combine(game, "same.txt")));
            // Only the two differing files are fetched, in manifest order; same.txt is skipped
            // because its size and hash already match.
            Assert.Equal(new[] { "file data/changed.txt", "file models/added.txd" }, _gate.Requests.Where(r => r.StartsWith("file ")));
            SyncProgress last = progress.Reports.Last();
            Assert.True(last.Downloading);
            // Worked example: "fresh content" is 13 bytes and "added" is 5, so done and total are
            // both 18 once the last file is written.
            Assert.Equal(fresh.Length + added.Length, last.DoneBytes);
            Assert.Equal(fresh.Length + added.Length, last.TotalBytes);

            // Up to date now: nothing is downloaded again.
            _gate.Requests.Clear();
            // A null progress must be accepted.
            ClientSync.Run(gate, game, null, CancellationToken.None);
            Assert.DoesNotContain(_gate.Requests, r => r.StartsWith("file "));

            // A path out of the folder is refused before anything is fetched or written.
            _gate.Files["../escaped.txt"] = added;
            // The first entry is deliberately out of date on disk (size 1); if it were fetched,
            // changed.txt would be overwritten with "added".
            _gate.Manifest = new object[]
            {
                new { path = "data/changed.txt", size = 1, sha256 = VeltavioFilesGate.Sha(added) },
                new { path = "../escaped.txt", size = added.Length, sha256 = VeltavioFilesGate.Sha(added) }
            };
            // The message names the offending path, so the user sees which entry was refused.
            var refused = Assert.Throws<SyncException>(() => ClientSync.Run(gate, game, null, CancellationToken.None));
            Assert.Contains("../escaped.txt", refused.Message);
            Assert.False(File.Exists(Path.Combine(Path.GetDirectoryName(game), "escaped.txt")));
            // changed.txt still holds the earlier content, which shows every path is checked
            // before any download starts.
            Assert.Equal(fresh, File.ReadAllBytes(Path.Combine(game, "data", "changed.txt")));
        }

        [Fact]
        public async Task TicketNickArgumentsAndLibrariesHandedToTheInjector()
        {
            _gate.Ticket = new { success = true, nick = " Ivan_Ivanov ", voice = new { port = 7790, key = new string('a', 32) } };
            _gate.Configure(new { gate = _gate.Gate });
            var gate = new GateClient(ServerConfig.Load().Gate);
            // The test reads only the request body's serverId, which the gate receives as 3.
            GateReply ticket = await gate.RequestTicketAsync(new string('0', 64), null, 3);
            Assert.True(ticket.Ok);
            // Only the request body is checked, as logged by the fixture's ticket.php branch.
            Assert.Contains("\"serverId\":3", _gate.Requests.Single(r => r.StartsWith("/samp/ticket.php")));
            // NickFrom trims the nick the gate sent, with its spaces.
            string nick = GateClient.NickFrom(ticket);
            Assert.Equal("Ivan_Ivanov", nick);

            // What GameLauncher.Launch hands to Injector.Launch: these two functions, on the
            // server's connection and the game folder.
            ServerConfig server = new GameServer { Id = 3, Port = 7777, Password = "pw" }.ToConfig(gate.BaseUrl);
            // The argument order the launcher builds: connect flag, nick, host, port, then
            // password. The expected host matches the address in gate.BaseUrl, since the
            // GameServer here sets no Ip.
            Assert.Equal("-c -n Ivan_Ivanov -h 127.0.0.1 -p 7777 -z pw", GameLauncher.BuildArguments(nick, server));
            string game = Path.GetFullPath(Folder("veltavio-play-" + _id));
            // samp.dll is always listed, even though the folder is still empty.
            Assert.Equal(new[] { Path.Combine(game, "samp.dll") }, GameLauncher.LibrariesFor(game));
            File.WriteAllBytes(Path.Combine(game, GameLocator.CefAsi), new byte[1]);
            // cef.asi is appended after samp.dll only once the file exists.
            Assert.Equal(new[] { Path.Combine(game, "samp.dll"), Path.Combine(game, "cef.asi") }, GameLauncher.LibrariesFor(game));

            // Launch refuses, in Russian, before anything is started.
            File.WriteAllBytes(Path.Combine(game, GameLocator.GameExe), new byte[1]);
            var location = new GameLocation { GamePath = game };
            // A default GameLocation has no game path, so the exe check fails first.
            Assert.StartsWith("Не найден gta_sa.exe", Assert.Throws<LaunchException>(() => GameLauncher.Launch(new GameLocation(), nick, server)).Message);
            // A nick with a space that would add its own -h argument is refused, even though the
            // folder now has the exe.
            Assert.StartsWith("Ник не подходит", Assert.Throws<LaunchException>(() => GameLauncher.Launch(location, "Ivan Ivanov -h evil", server)).Message);
            // With a valid nick and an exe present, the missing samp.dll is the next refusal,
            // before any process is started.
            Assert.StartsWith("В папке игры нет samp.dll", Assert.Throws<LaunchException>(() => GameLauncher.Launch(location, nick, server)).Message);
        }

        [Fact]
        public void VoiceLinkReachesReadyWithALocalPeerAndSendsAFrame()
        {
            Link(IPAddress.Loopback);
        }

        [Fact]
        public void VoiceLinkKeepsReceivingFromAnIpv6Gate()
        {
            // Returns early, which counts as a pass, where the OS has no IPv6 support.
            if (!Socket.OSSupportsIPv6) return;
            Link(IPAddress.IPv6Loopback);
        }

        static void Link(IPAddress address)
        {
            string key = "00112233445566778899aabbccddeeff";
            using (var peer = new UdpClient(new IPEndPoint(address, 0)))
            {
                // A five-second timeout, so a link that never sends makes Receive throw instead of
                // hanging the test.
                peer.Client.ReceiveTimeout = 5000;
                int port = ((IPEndPoint)peer.Client.LocalEndPoint).Port;
                var ready = new ManualResetEventSlim();
                var mixed = new ManualResetEventSlim();
                VoiceGain[] mix = null;
                // The link starts sending its hello on its own once created; the peer's first
                // Receive below waits for it.
                using (var link = new VoiceLink(address, port, key))
                {
                    link.StateChanged += state => { if (state == VoiceLinkState.Ready) ready.Set(); };
                    link.MixReceived += gains => { mix = gains; mixed.Set(); };

                    var from = new IPEndPoint(address, 0);
                    byte[] hello = peer.Receive(ref from);
                    // The hello is 20 bytes: a 4-byte header with type byte 1, then 16 bytes that
                    // must equal ParseKey(key).
                    Assert.Equal(20, hello.Length);
                    Assert.Equal(new byte[] { (byte)'B', (byte)'V', 1, 1 }, hello.Take(4));
                    Assert.Equal(VoiceLink.ParseKey(key), hello.Skip(4));

                    // sid 0x04030201, status 0 (Ready), player 7.
                    peer.Send(new byte[] { (byte)'B', (byte)'V', 1, 1, 1, 2, 3, 4, 0, 7, 0 }, 11, from);
                    Assert.True(ready.Wait(5000));
                    Assert.Equal(7, link.PlayerId);

                    // Type byte 3 carries the mix; the test expects one entry for speaker 9 with
                    // left 255 and right 64.
                    peer.Send(new byte[] { (byte)'B', (byte)'V', 1, 3, 1, 9, 0, 255, 64 }, 9, from);
                    Assert.True(mixed.Wait(5000));
                    Assert.Equal(9, mix[0].Speaker);
                    Assert.Equal(255, mix[0].Left);
                    Assert.Equal(64, mix[0].Right);

                    link.SendFrame(new byte[] { 10, 20, 30 });
                    byte[] voice;
                    // Packets of other types, such as repeated hellos, are skipped until one with
                    // type byte 2 arrives.
                    do voice = peer.Receive(ref from); while (voice[3] != 2);
                    // The voice packet repeats the session bytes from the ready reply, then the
                    // two bytes 1 and 0, then the frame as given.
                    Assert.Equal(new byte[] { (byte)'B', (byte)'V', 1, 2, 1, 2, 3, 4, 1, 0, 10, 20, 30 }, voice);
                }
            }
        }
    }

    /// <summary>The rules those jobs rest on.</summary>
    public class VeltavioFilesRuleTests
    {
        [Theory]
        [InlineData("../x.txt")]
        [InlineData("..\\x.txt")]
        [InlineData("data/../../x.txt")]
        [InlineData("/etc/passwd")]
        [InlineData("")]
        [InlineData("data/..")]
        public void ManifestPathsMayNotLeaveTheGameFolder(string path)
        {
            // A relative name made absolute; Resolve does not need the folder to exist.
            string root = Path.GetFullPath("veltavio-root");
            // Each case must throw: parent steps with either slash, an absolute path, an empty
            // path, and "data/..", which resolves to the root itself.
            Assert.Throws<SyncException>(() => ClientSync.Resolve(root, path));
        }

        [Fact]
        public void ManifestPathsTakeEitherSlash()
        {
            string root = Path.GetFullPath("veltavio-root");
            string expected = Path.Combine(root, "models", "a.txd");
            Assert.Equal(expected, ClientSync.Resolve(root, "models/a.txd"));
            Assert.Equal(expected, ClientSync.Resolve(root, "models\\a.txd"));
            // A root with a trailing separator and ./ or x/.. steps inside the path still give the
            // same full path.
            Assert.Equal(expected, ClientSync.Resolve(root + Path.DirectorySeparatorChar, "models/./x/../a.txd"));
        }

        [Theory]
        [InlineData(512L, "512 Б")]
        [InlineData(12L * 1024, "12 КБ")]
        [InlineData(3565158L, "3,4 МБ")]
        [InlineData(1342177280L, "1,25 ГБ")]
        public void SizesReadInRussianUnits(long bytes, string text)
        {
            // Worked example: 3565158 / 1048576 ≈ 3.39999, shown as "3,4", with a comma as decimal
            // separator and at most two decimals, as 1,25 for 1342177280 bytes.
            Assert.Equal(text, ClientSync.FormatSize(bytes));
        }

        [Fact]
        public void AnInstallerWithoutAddressOrSumIsNeitherDownloadedNorTrusted()
        {
            // A blank ServerConfig has no URL or hash, yet still gives the default installer file
            // name.
            var package = SampInstaller.PackageFor(new ServerConfig());
            Assert.Equal("sa-mp-0.3.DL-R1-install.exe", package.FileName);
            Assert.False(SampInstaller.HasDownloaded(package));
            // Without a URL or hash the download is refused, so nothing unchecked can be fetched.
            Assert.Throws<InstallException>(() => SampInstaller.EnsureDownloaded(package, null, CancellationToken.None));
        }

        [Fact]
        public void VoiceStaysOffWhenTurnedOffOrWithoutPort()
        {
            // Both return null before any connection: one has voice turned off in settings, the
            // other has port 0.
            Assert.Null(VoiceClient.TryStart("http://127.0.0.1/samp/", 7790, new string('a', 32), new LauncherSettings { VoiceEnabled = false }, 1));
            Assert.Null(VoiceClient.TryStart("http://127.0.0.1/samp/", 0, new string('a', 32), new LauncherSettings(), 1));
        }
    }
}
