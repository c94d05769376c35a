using System;
using System.Collections.Generic;
using System.Text;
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
        public GateClient(string gateUrl)
        {
            // Call paths are appended to the address, so it always ends with a slash.
            BaseUrl = (gateUrl ?? "").Trim().TrimEnd('/') + "/";
        }

        /// <summary>Адрес шлюза с завершающей косой чертой.</summary>
        public string BaseUrl { get; private set; }

        /// <summary>Вход по логину и паролю.</summary>
        public Task<AuthResult> LoginAsync(string login, string password)
        {
            throw new NotImplementedException();
        }

        /// <summary>Вход по коду, который лаунчер получил при запуске.</summary>
        public Task<GateReply> LauncherAuthAsync(string launcherToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>Логин и учётные записи игрока на серверах (для AccountSet.Parse).</summary>
        public Task<GateReply> GetAccountsAsync(string sessionToken)
        {
            throw new NotImplementedException();
        }

        /// <summary>Серверы, новости и версия лаунчера; null — шлюз недоступен.</summary>
        public Task<GateInfo> GetInfoAsync()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Создание персонажа; при успехе ответ несёт обновлённые учётные записи.
        /// </summary>
        public Task<GateReply> CreateCharacterAsync(string sessionToken, int serverId, string nick)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Пропуск на сервер. Nick is null in per-server mode, where the gate picks the character.
        /// The reply may carry "nick" and a "voice" object (port, key).
        /// </summary>
        public Task<GateReply> RequestTicketAsync(string sessionToken, string nick, int serverId)
        {
            throw new NotImplementedException();
        }

        /// <summary>Манифест файлов клиента: путь, размер и SHA-256 каждого файла.</summary>
        public Task<List<ManifestEntry>> GetManifestAsync(CancellationToken cancel)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Скачивает файл манифеста по его пути в target; progress получает число уже скачанных
        /// байт.
        /// </summary>
        public Task DownloadFileAsync(string path, string target, Action<long> progress, CancellationToken cancel)
        {
            throw new NotImplementedException();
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
    }
}
