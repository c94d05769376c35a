/*
 * Tests the launcher's gate client against a local HTTP fixture: entering with a hub token,
 * signing in, reading server info and news, per-server accounts and character creation, plus the
 * game's UDP status query and saved settings. VeltavioGateFixture answers each endpoint under
 * /samp/ with whatever status and JSON body the test last set through Reply, and records the last
 * request per endpoint (session header and parsed body) in Seen, so tests can check what the
 * client sent. Each test's constructor rewrites samp.json to point at the fixture, since one test
 * moves the gate to a dead port. The rule tests at the end need no gate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using QuaraTia.Hub;
using VELTAVIO.Services;
using Xunit;

namespace QuaraTia.Tests
{
    /// <summary>
    /// A gate on 127.0.0.1, reached through samp.json in a temporary QUARATIA_DATA. The variable is
    /// process-wide, so these tests share one collection that runs alone.
    /// </summary>
    public sealed class VeltavioGateFixture : IDisposable
    {
        public readonly string Data = Path.Combine(Path.GetTempPath(), "veltavio-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Chosen before the listener starts, so Gate can be built from it.
        /// </summary>
        public readonly int Port = Loopback.FreePort();
        readonly HttpListener _listener = new HttpListener();
        readonly string _previousData = Environment.GetEnvironmentVariable("QUARATIA_DATA");
        /// <summary>
        /// Endpoint name → (HTTP status, body object). A later Reply for the same endpoint replaces
        /// the earlier one.
        /// </summary>
        readonly Dictionary<string, KeyValuePair<int, object>> _replies = new Dictionary<string, KeyValuePair<int, object>>();

        /// <summary>Last request per endpoint: session header and parsed body.</summary>
        public readonly Dictionary<string, KeyValuePair<string, Dictionary<string, object>>> Seen =
            new Dictionary<string, KeyValuePair<string, Dictionary<string, object>>>();

        public VeltavioGateFixture()
        {
            Directory.CreateDirectory(Data);
            Environment.SetEnvironmentVariable("QUARATIA_DATA", Data);
            _listener.Prefixes.Add("http://127.0.0.1:" + Port + "/");
            _listener.Start();
            Task.Run(Serve);
        }

        public void Configure(object samp) => File.WriteAllText(Path.Combine(Data, "samp.json"), Json.Serialize(samp));

        public string Gate => "http://127.0.0.1:" + Port + "/samp/";

        /// <summary>
        /// Locked because Serve reads the replies on a listener thread while the test sets them.
        /// </summary>
        public void Reply(string endpoint, int status, object body)
        {
            lock (_replies) _replies[endpoint] = new KeyValuePair<int, object>(status, body);
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                // The key is the path after /samp/, e.g. "enter.php", matching the names used with
                // Reply and Seen.
                string endpoint = context.Request.Url.AbsolutePath.Substring("/samp/".Length);
                string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                KeyValuePair<int, object> reply;
                lock (_replies)
                {
                    // Only the latest request per endpoint is kept. Key holds the
                    // X-Launcher-Session header, null when not sent; Value holds the parsed JSON
                    // body.
                    Seen[endpoint] = new KeyValuePair<string, Dictionary<string, object>>(
                        context.Request.Headers["X-Launcher-Session"], Json.ParseObject(body));
                    // An endpoint with no reply set gets 404 with an empty JSON object.
                    if (!_replies.TryGetValue(endpoint, out reply)) reply = new KeyValuePair<int, object>(404, new { });
                }
                byte[] data = Encoding.UTF8.GetBytes(Json.Serialize(reply.Value));
                // The status is sent as set, so a test can give a 403 that still carries a JSON
                // error body.
                context.Response.StatusCode = reply.Key;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(data, 0, data.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
            Environment.SetEnvironmentVariable("QUARATIA_DATA", _previousData);
            try { Directory.Delete(Data, true); } catch (Exception) { }
        }
    }

    /// <summary>
    /// The collection runs with parallel tests turned off because the fixture changes QUARATIA_DATA
    /// for the whole process.
    /// </summary>
    [CollectionDefinition("VeltavioGate", DisableParallelization = true)]
    public sealed class VeltavioGateCollection : ICollectionFixture<VeltavioGateFixture> { }

    [Collection("VeltavioGate")]
    public class VeltavioGateTests
    {
        /// <summary>
        /// 64 hex characters; used both as the session the gate hands out and as the session the
        /// client sends back.
        /// </summary>
        const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        readonly VeltavioGateFixture _gate;

        public VeltavioGateTests(VeltavioGateFixture gate)
        {
            _gate = gate;
            // Rewritten before every test because the first test leaves samp.json pointing at a
            // port where nothing listens.
            gate.Configure(new { gate = gate.Gate, ip = "127.0.0.1", port = 7777 });
        }

        [Fact]
        public async Task EntersWithLauncherTokenSignsInRefusesAndReportsAnUnreachableGate()
        {
            var game = new VELTAVIO.Game();
            _gate.Reply("enter.php", 200, new { success = true, login = "Player", token = Token });
            GameLoginResult entered = await game.EnterAsync("hub-token");
            Assert.Equal(GameLoginStatus.Ok, entered.Status);
            Assert.Equal(Token, entered.Session.Token);
            // EnterAsync sends the hub token as the X-Launcher-Session header, not in the body.
            Assert.Equal("hub-token", _gate.Seen["enter.php"].Key);

            _gate.Reply("auth.php", 200, new { success = true, login = "Player", token = Token });
            GameLoginResult signed = await game.LoginAsync("Player", "secret");
            Assert.Equal("Player", signed.Session.Username);
            // Sign-in sends the password in the JSON body.
            Assert.Equal("secret", _gate.Seen["auth.php"].Value["password"]);

            // A 403 whose body still has an error: the status becomes Rejected and the server's
            // text becomes Error.
            _gate.Reply("enter.php", 403, new { success = false, error = "Аккаунт заблокирован" });
            GameLoginResult refused = await game.EnterAsync("hub-token");
            Assert.Equal(GameLoginStatus.Rejected, refused.Status);
            Assert.Equal("Аккаунт заблокирован", refused.Error);

            // A fresh free port with nothing listening; the connection fails, which must map to
            // Unavailable rather than throw.
            _gate.Configure(new { gate = "http://127.0.0.1:" + Loopback.FreePort() + "/samp/" });
            GameLoginResult offline = await game.EnterAsync("hub-token");
            Assert.Equal(GameLoginStatus.Unavailable, offline.Status);
            Assert.StartsWith("Не удалось связаться", offline.Error);
        }

        [Fact]
        public async Task GateInfoResolvesToServersAndTheGamePortAnswersTheQuery()
        {
            // Three servers: one complete, one with no address, and one with id 0. Two news items,
            // one without a title.
            _gate.Reply("info.php", 200, new
            {
                success = true, name = "Calraro", gamePort = 7780, launcherVersion = "2.0.0",
                servers = new object[]
                {
                    new { id = 1, name = "Role Play", mode = "RP", ip = "10.0.0.5", port = 7777, icon = "ftp://x/icon.png" },
                    new { id = 2, name = "Drift" },
                    new { id = 0, name = "No id" }
                },
                news = new object[] { new { title = "Открытие", text = "Ждём всех", date = "2026-01-01", server = 2 }, new { text = "no title" } }
            });
            GateInfo info = await new GateClient(ServerConfig.Load().Gate).GetInfoAsync();
            List<GameServer> servers = ServerList.Resolve(info, ServerConfig.Load());
            Assert.Equal(new[] { "10.0.0.5:7777", "127.0.0.1:7780" }, servers.ConvertAll(s => s.Ip + ":" + s.Port));
            // Title joins name and mode with a middle dot.
            Assert.Equal("Role Play · RP", servers[0].Title);
            // An ftp icon URL is not kept.
            Assert.Null(servers[0].IconUrl);
            // The untitled news item is dropped, and the remaining item's server id 2 is looked up
            // to that server's name.
            Assert.Equal("Drift", ServerList.NameOf(servers, Assert.Single(info.News).ServerId));

            using (var responder = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                int port = ((IPEndPoint)responder.Client.LocalEndPoint).Port;
                // Answers exactly one query on a loopback UDP socket and hands back what it
                // received, so the request layout can be checked after the call.
                var answer = Task.Run(async () =>
                {
                    UdpReceiveResult query = await responder.ReceiveAsync();
                    var reply = new MemoryStream();
                    var writer = new BinaryWriter(reply);
                    // The reply echoes the query header, then a zero byte, the player count 12 and
                    // maximum 100 as 16-bit values, then three strings.
                    writer.Write(query.Buffer);
                    writer.Write((byte)0);
                    writer.Write((ushort)12);
                    writer.Write((ushort)100);
                    foreach (string text in new[] { "Calraro", "Roleplay 1.2", "Russian" })
                    {
                        // BinaryWriter.Write(int) writes a 4-byte little-endian length before each
                        // ASCII string.
                        writer.Write(text.Length);
                        writer.Write(Encoding.ASCII.GetBytes(text));
                    }
                    await responder.SendAsync(reply.ToArray(), (int)reply.Length, query.RemoteEndPoint);
                    return query.Buffer;
                });
                ServerStatus status = await ServerStatusService.QueryAsync("127.0.0.1", port);
                byte[] header = await answer;
                Assert.Equal("SAMP", Encoding.ASCII.GetString(header, 0, 4));
                // The query carries the four address bytes, the port low byte first, then the
                // opcode 'i'; for example, port 7777 (0x1E61) would be sent as 0x61, 0x1E.
                Assert.Equal(new byte[] { 127, 0, 0, 1, (byte)port, (byte)(port >> 8), (byte)'i' }, new ArraySegment<byte>(header, 4, 7));
                // GameMode is the second of the three strings; the first and third are not
                // checked.
                Assert.Equal((12, 100, "Roleplay 1.2"), (status.Players, status.MaxPlayers, status.GameMode));
                Assert.InRange(status.PingMs, 0, 2000);
            }
            // With nothing listening on the port, the query gives null instead of throwing.
            Assert.Null(await ServerStatusService.QueryAsync("127.0.0.1", Loopback.FreePort()));
        }

        [Fact]
        public async Task AccountsAreParsedPerServerAndACharacterIsCreated()
        {
            var gate = new GateClient(ServerConfig.Load().Gate);
            _gate.Reply("accounts.php", 200, new
            {
                success = true, login = "Player",
                accounts = new object[]
                {
                    new { server = 1, status = "ok", nick = "Ivan_Ivanov", rolePlay = true },
                    new { server = 2, status = "none", canCreate = true, rolePlay = true },
                    new { server = 3, status = "pending" }
                }
            });
            GateReply reply = await gate.GetAccountsAsync(Token);
            Assert.Equal(Token, _gate.Seen["accounts.php"].Key);
            // PerServer is true because the reply lists accounts per server.
            AccountSet accounts = AccountSet.Parse(reply.Json);
            Assert.True(accounts.PerServer);
            Assert.True(accounts.For(1).CanPlay);
            Assert.Equal("Ivan_Ivanov", accounts.For(1).Nick);
            // status "none" with canCreate gives CanCreateHere, for this server only; CanCreate
            // stays false.
            Assert.True(accounts.For(2).CanCreateHere && accounts.For(2).RolePlay && !accounts.For(2).CanCreate);
            Assert.True(accounts.For(3).Pending);
            // A server missing from the list gives null, not an empty account.
            Assert.Null(accounts.For(4));

            _gate.Reply("character.php", 200, new
            {
                success = true,
                accounts = new object[] { new { server = 2, status = "ok", nick = "Petr_Petrov", rolePlay = true } }
            });
            // The nick is passed with spaces; the next asserts show it reaches the gate trimmed
            // and with serverId 2 as a number.
            GateReply created = await gate.CreateCharacterAsync(Token, 2, " Petr_Petrov ");
            Assert.Equal(2, _gate.Seen["character.php"].Value["serverId"]);
            Assert.Equal("Petr_Petrov", _gate.Seen["character.php"].Value["nick"]);
            Assert.True(AccountSet.Parse(created.Json).For(2).CanPlay);
        }

        [Fact]
        public void SettingsSurviveARoundTrip()
        {
            var saved = new LauncherSettings { GamePath = @"C:\Games\GTA San Andreas", ServerId = 2, Nick = "Ivan_Ivanov", MinimizeOnLaunch = false, VoiceEnabled = false };
            // Saved under QUARATIA_DATA, which the fixture points at its temp folder, so the
            // user's real settings are untouched.
            Assert.True(SettingsStore.Save(saved));
            LauncherSettings loaded = SettingsStore.Load();
            Assert.Equal((saved.GamePath, saved.ServerId, saved.Nick, saved.MinimizeOnLaunch, saved.VoiceEnabled),
                (loaded.GamePath, loaded.ServerId, loaded.Nick, loaded.MinimizeOnLaunch, loaded.VoiceEnabled));
        }
    }

    public class VeltavioGateRuleTests
    {
        [Theory]
        [InlineData("Ivan_Ivanov", true, true)]
        [InlineData("ivan_ivanov", false, true)]
        [InlineData("Ivan_I", false, true)]
        [InlineData("[DM]Killer.99", false, true)]
        [InlineData("Ab", false, false)]
        [InlineData("Ivan Ivanov", false, false)]
        [InlineData("Ivan_Ivanov\n", false, false)]
        [InlineData("Abcdefghijkl_Abcdefghijkl", false, false)]
        public void NickRulesForRolePlayAndPlainServers(string nick, bool rolePlay, bool plain)
        {
            // Role-play servers need the capitalised Name_Surname form with long enough parts.
            // Plain servers accept brackets and dots but still refuse too short, too long, spaces
            // and control characters. The 25-character case is refused by both.
            Assert.Equal(rolePlay, NickRules.IsValidFor(true, nick));
            Assert.Equal(plain, NickRules.IsValidFor(false, nick));
        }

        [Fact]
        public void ResolveWithoutAGateReplyGivesTheConfiguredServer()
        {
            var config = new ServerConfig { Ip = "127.0.0.1", Port = 7777, Password = "pw" };
            // With no gate reply, one server is built from the config, under a default name, with
            // its ip, port and password.
            GameServer server = Assert.Single(ServerList.Resolve(null, config));
            Assert.Equal(("GTA SA:MP", "127.0.0.1", 7777, "pw"), (server.Name, server.Ip, server.Port, server.Password));

            // A gate reply with no server list gives one server under the gate's name and
            // gamePort.
            List<GameServer> empty = ServerList.Resolve(new GateInfo { Name = "Calraro", GamePort = 7780 }, config);
            Assert.Equal(("Calraro", 7780), (empty[0].Name, empty[0].Port));
            // An id that is not in the list falls back to the first server, the same instance.
            Assert.Same(empty[0], ServerList.Pick(empty, 5));
        }
    }
}
