using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using QuaraTia.Hub;
using Xunit;

namespace System.Runtime.CompilerServices
{
    /// <summary>Known to the C# compiler by name; .NET Framework 4.8 does not ship it.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    sealed class ModuleInitializerAttribute : Attribute { }
}

namespace QuaraTia.Tests
{
    /// <summary>
    /// The site on 127.0.0.1 and a data folder whose launcher.json points the hub at it. HubConfig
    /// reads that file once, at its first use anywhere in the test run, so the site is made when
    /// this assembly loads, before any test can touch HubConfig.
    /// </summary>
    public sealed class HubSite
    {
        public const string Token = "0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef";
        public static HubSite Shared;

        [System.Runtime.CompilerServices.ModuleInitializer]
        internal static void Start() { Shared = new HubSite(); }

        readonly HttpListener _listener = new HttpListener();
        public readonly string Url;
        public readonly string Data = Path.Combine(Path.GetTempPath(), "quaratia-" + Guid.NewGuid().ToString("N"));
        /// <summary>Path → status and body; any other path answers 404.</summary>
        public readonly Dictionary<string, Tuple<int, byte[]>> Routes = new Dictionary<string, Tuple<int, byte[]>>();
        public string LastSession, LastBody;

        HubSite()
        {
            Url = "http://127.0.0.1:" + Loopback.FreePort() + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            Task.Run(Serve);

            Directory.CreateDirectory(Data);
            File.WriteAllText(Path.Combine(Data, HubConfig.ConfigFileName), J(
                "{'siteUrl':'" + Url + "site/','apiUrl':'" + Url + "api/','discordUrl':'ftp://nowhere','helpUrl':'" + Url + "help'," +
                "'updateUrl':'" + Url + "version.json'}"));
            Environment.SetEnvironmentVariable("QUARATIA_DATA", Data);
            // Other test classes move QUARATIA_DATA later; HubConfig reads the file here, once.
            System.Runtime.CompilerServices.RuntimeHelpers.RunClassConstructor(typeof(HubConfig).TypeHandle);
            AppDomain.CurrentDomain.ProcessExit += delegate { _listener.Close(); Directory.Delete(Data, true); };
        }

        public static string J(string text) { return text.Replace('\'', '"'); }

        public void Answer(string path, int status, string body)
        {
            Routes[path] = Tuple.Create(status, Encoding.UTF8.GetBytes(J(body)));
        }

        async Task Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = await _listener.GetContextAsync(); }
                catch (Exception) { return; }
                using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8)) LastBody = reader.ReadToEnd();
                LastSession = context.Request.Headers["X-Launcher-Session"];
                Tuple<int, byte[]> answer;
                if (!Routes.TryGetValue(context.Request.Url.AbsolutePath, out answer)) answer = Tuple.Create(404, new byte[0]);
                context.Response.StatusCode = answer.Item1;
                context.Response.OutputStream.Write(answer.Item2, 0, answer.Item2.Length);
                context.Response.Close();
            }
        }
    }

    /// <summary>
    /// The hub's site jobs, called as MainWindow and NewsPage call them; one collection, since they
    /// share the site's routes.
    /// </summary>
    [Collection("Hub")]
    public class HubSiteTests
    {
        readonly HubSite _site = HubSite.Shared;
        readonly HubApi _api = new HubApi(HubConfig.ApiUrl);

        [Fact]
        public void SettingsFileGivesAddresses()
        {
            Assert.Equal(_site.Url + "site", HubConfig.SiteUrl);
            Assert.Equal(_site.Url + "api/", HubConfig.ApiUrl);
            Assert.Equal(_site.Url + "help", HubConfig.HelpUrl);
            Assert.Equal(_site.Url + "version.json", HubConfig.UpdateUrl);
            // Не http(s) - остаётся адрес по умолчанию.
            Assert.Equal("https://discord.gg/INVITE_CODE", HubConfig.DiscordUrl);
        }

        [Fact]
        public async Task LoginGivesSession()
        {
            _site.Answer("/api/auth.php", 200, "{'success':true,'username':' Player ','sessionToken':'" + HubSite.Token + "'}");
            HubReply reply = await _api.LoginAsync(" Player ", "secret");
            Assert.Equal(HubStatus.Ok, reply.Status);
            Assert.Equal("Player", reply.Username);
            Assert.Equal(HubSite.Token, reply.SessionToken);
            Assert.Contains("\"login\":\"Player\"", _site.LastBody);
        }

        [Fact]
        public async Task LoginRefusedIsRejected()
        {
            _site.Answer("/api/auth.php", 400, "{'success':false,'error':' Неверный пароль '}");
            HubReply reply = await _api.LoginAsync("Player", "wrong");
            Assert.Equal(HubStatus.Rejected, reply.Status);
            Assert.Equal("Неверный пароль", reply.Error);
        }

        [Fact]
        public async Task LoginWithoutEndpointIsMissing()
        {
            _site.Routes.Remove("/api/auth.php");
            Assert.Equal(HubStatus.Missing, (await _api.LoginAsync("Player", "secret")).Status);
        }

        [Theory]
        [InlineData("0123")]
        [InlineData("g123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef")]
        [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef0")]
        [InlineData("0123456789abcdef0123456789abcdef0123456789abcdef0123456789abcdef\\n")]
        public async Task LoginWithMalformedTokenIsUnavailable(string token)
        {
            _site.Answer("/api/auth.php", 200, "{'success':true,'username':'Player','sessionToken':'" + token + "'}");
            Assert.Equal(HubStatus.Unavailable, (await _api.LoginAsync("Player", "secret")).Status);
        }

        [Fact]
        public async Task SessionGivesGamesAndLanguage()
        {
            _site.Answer("/api/session.php", 200,
                "{'success':true,'username':'Player','lang':' EN ','games':[{'code':'rust','name':'Rust','sort':2},{'code':'samp','name':'SA-MP'}]}");
            HubReply reply = await _api.SessionAsync(HubSite.Token);
            Assert.Equal(HubStatus.Ok, reply.Status);
            Assert.Equal("en", reply.Lang);
            Assert.Equal(new[] { "rust", "samp" }, reply.Games.Select(g => g.Code));
            Assert.Equal(2, reply.Games[0].Sort);
            Assert.Equal(HubSite.Token, _site.LastSession);
        }

        [Theory]
        [InlineData("RUST", "rust")]
        [InlineData(" gta_v ", "gta_v")]
        [InlineData("bad code", null)]
        [InlineData("", null)]
        [InlineData("a23456789012345678901234567890123", null)]
        public async Task GameCodeIsLowercasedOrDropped(string code, string? kept)
        {
            _site.Answer("/api/session.php", 200, "{'success':true,'username':'Player','games':[{'code':'" + code + "'}]}");
            HubReply reply = await _api.SessionAsync(HubSite.Token);
            Assert.Equal(kept == null ? new string[0] : new[] { kept }, reply.Games.Select(g => g.Code));
        }

        [Theory]
        [InlineData(401, "{'success':false}", "Rejected")]
        [InlineData(403, "{'success':false,'error':'Сессия закрыта'}", "Rejected")]
        [InlineData(400, "{'success':false}", "Unavailable")]
        [InlineData(400, "<html>", "Missing")]
        [InlineData(502, "<html>", "Unavailable")]
        [InlineData(200, "{'success':false}", "Unavailable")]
        public async Task SessionReplyStatusMapsToHubStatus(int status, string body, string expected)
        {
            _site.Answer("/api/session.php", status, body);
            Assert.Equal(expected, (await _api.SessionAsync(HubSite.Token)).Status.ToString());
        }

        [Fact]
        public async Task EnterGivesGameSession()
        {
            _site.Answer("/api/enter.php", 200,
                "{'success':true,'username':'Player','sessionToken':'" + HubSite.Token + "','uuid':'u-1','memory':2048}");
            GameLoginResult result = await _api.EnterAsync(HubSite.Token, "minecraft");
            Assert.Equal(GameLoginStatus.Ok, result.Status);
            Assert.Equal("minecraft", result.Session.Code);
            Assert.Equal(HubSite.Token, result.Session.Token);
            Assert.Equal("u-1", result.Session.Get("uuid"));
            Assert.Equal("2048", result.Session.Get("memory"));
            Assert.Equal("{\"game\":\"minecraft\"}", _site.LastBody);
        }

        [Theory]
        [InlineData(404, "", "Unavailable", false)]
        [InlineData(403, "{'success':false,'error':'Нет доступа'}", "Rejected", true)]
        [InlineData(503, "<html>", "Unavailable", true)]
        public async Task EnterReplyStatusMapsToResult(int status, string body, string expected, bool stillSupported)
        {
            _site.Answer("/api/enter.php", status, body);
            var api = new HubApi(HubConfig.ApiUrl);
            Assert.Equal(expected, (await api.EnterAsync(HubSite.Token, "rust")).Status.ToString());
            Assert.Equal(stillSupported, api.EnterSupported);
        }

        [Fact]
        public async Task NewsComesFromHubFeed()
        {
            _site.Answer("/api/news.php", 200, "{'success':true,'news':[{'title':' Вайп ','text':'Сервер очищен','game':'rust'," +
                "'gameName':'Rust','date':'2026-03-01'},{'title':' '}]}");
            List<HubNews> news = await NewsService.LoadAsync(_api, HubSite.Token, new List<GameDescriptor>());
            HubNews item = Assert.Single(news);
            Assert.Equal("Вайп", item.Title);
            Assert.Equal("rust", item.GameCode);
            Assert.Equal(new DateTime(2026, 3, 1), item.Date);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public async Task DownloadKeepsOnlyFileWithMatchingHash(bool matches)
        {
            byte[] exe = Encoding.ASCII.GetBytes("MZ new launcher");
            _site.Routes["/files/QuaraTia.exe"] = Tuple.Create(200, exe);
            string hash;
            using (var sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(matches ? exe : new byte[1]).Select(b => b.ToString("x2")));

            string path = await Updater.DownloadAsync(new UpdateInfo { Url = _site.Url + "files/QuaraTia.exe", Sha256 = hash });

            string expected = Path.Combine(HubConfig.DataDirectory, "update", "QuaraTia.new.exe");
            Assert.Equal(matches ? expected : null, path);
            Assert.Equal(matches, File.Exists(expected));
        }
    }

    public class HubUpdateSignatureTests
    {
        [Theory]
        [InlineData("")]
        [InlineData("not base64!")]
        [InlineData("AAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAA")]
        public void WrongSignatureIsRefused(string signature)
        {
            Assert.False(Updater.SignatureValid("1.2.0", new string('a', 64), signature));
        }
    }

    /// <summary>The shipped launcher.tsv, read from the resource the way UiLang.Init reads it.</summary>
    public class HubLanguageTests
    {
        static readonly UiDict Dict = Load();

        static UiDict Load()
        {
            var dict = new UiDict();
            using (var stream = typeof(UiDict).Assembly.GetManifestResourceStream("launcher.tsv"))
                dict.Load(new StreamReader(stream, Encoding.UTF8));
            return dict;
        }

        [Theory]
        [InlineData("Главная", UiLang.En, "Home")]
        [InlineData("Настройки", UiLang.Zh, "设置")]
        [InlineData("Новости", UiLang.Ar, "الأخبار")]
        [InlineData("Страница 2 из 3  ·  новостей: 7", UiLang.En, "Page 2 of 3  ·  news: 7")]
        [InlineData("Все игры  ·  Minecraft", UiLang.En, "All games  ·  Minecraft")]
        [InlineData("ВЫЖИВАНИЕ · МОДЫ", UiLang.En, "SURVIVAL · MODS")]
        [InlineData("Неизвестная строка", UiLang.En, "Неизвестная строка")]
        public void TranslatesHubTextsAndLeavesUnknownAsIs(string russian, int lang, string shown)
        {
            // UiLang.T: нет перевода - русский текст как есть.
            Assert.Equal(shown, Dict.Translate(russian, lang) ?? russian);
        }
    }
}
