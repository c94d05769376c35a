using System.Collections.Generic;

namespace VELTAVIO.Services
{
    /// <summary>Результат входа в аккаунт на шлюзе.</summary>
    internal sealed class AuthResult
    {
        /// <summary>
        /// Private setters: instances come only from Ok and Fail.
        /// </summary>
        public bool Success { get; private set; }
        public string Username { get; private set; }
        public string SessionToken { get; private set; }
        public string Error { get; private set; }
        public AccountSet Accounts { get; private set; }

        /// <summary>
        /// Error stays null on success. On failure, Username, SessionToken and Accounts stay null.
        /// </summary>
        public static AuthResult Ok(string username, string sessionToken, AccountSet accounts)
        {
            return new AuthResult { Success = true, Username = username, SessionToken = sessionToken, Accounts = accounts };
        }

        public static AuthResult Fail(string error)
        {
            return new AuthResult { Success = false, Error = error };
        }
    }

    /// <summary>
    /// Ответ шлюза одного вызова: ok — шлюз ответил и тело разобрано; unreachable — шлюз не ответил,
    /// и это «нет связи», а не отказ; при отказе есть код HTTP и разобранное тело.
    /// </summary>
    internal sealed class GateReply
    {
        public bool Ok;
        /// <summary>
        /// Check Unreachable before Status: it means no answer at all, not a refusal.
        /// </summary>
        public bool Unreachable;
        /// <summary>Код HTTP ответа.</summary>
        public int Status;
        public string Error;
        public Dictionary<string, object> Json;

        /// <summary>Сессия истекла (код 401), нужно войти заново.</summary>
        public bool SessionExpired { get { return Status == 401; } }
    }

    /// <summary>
    /// Запись новостей. ServerId — сервер записи, 0 — общая запись.
    /// </summary>
    internal sealed class NewsEntry
    {
        /// <summary>
        /// Kept as received text, not parsed.
        /// </summary>
        public string Date;
        public string Title;
        public string Text;
        public int ServerId;
    }

    /// <summary>Сведения, публикуемые шлюзом: серверы, новости и версия лаунчера.</summary>
    internal sealed class GateInfo
    {
        public string Name;
        public int GamePort;
        public bool RequireLauncher;
        public string LauncherVersion;
        /// <summary>
        /// Lists start empty, not null.
        /// </summary>
        public List<NewsEntry> News = new List<NewsEntry>();
        public List<GameServer> Servers = new List<GameServer>();
    }

    /// <summary>Строка манифеста файлов: путь, размер и SHA-256.</summary>
    internal sealed class ManifestEntry
    {
        public string Path;
        public long Size;
        public string Sha256;
    }
}
