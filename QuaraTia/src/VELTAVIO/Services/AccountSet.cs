using System.Collections;
using System.Collections.Generic;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Учётные записи игрока на серверах, как их сообщает шлюз. Если шлюз присылает список
    /// "accounts", у каждого сервера свой персонаж (PerServer); если нет — старый режим с одним
    /// ником из настроек лаунчера (Legacy), и For возвращает null.
    /// </summary>
    internal sealed class AccountSet
    {
        private readonly Dictionary<int, ServerAccount> _accounts = new Dictionary<int, ServerAccount>();

        public bool PerServer { get; private set; }

        public bool Legacy
        {
            get { return !PerServer; }
        }

        /// <summary>
        /// Null json gives null. An entry without a numeric "server" is skipped; for a repeated
        /// server the last entry wins.
        /// </summary>
        public static AccountSet Parse(Dictionary<string, object> json)
        {
            if (json == null)
            {
                return null;
            }
            var set = new AccountSet();
            object list;
            // An empty list still means per-server mode: the player has no characters yet.
            set.PerServer = json.TryGetValue("accounts", out list) && list is IList;
            foreach (object item in Json.GetList(json, "accounts"))
            {
                var entry = item as Dictionary<string, object>;
                int? server = Json.GetInt(entry, "server");
                if (server.HasValue)
                {
                    set._accounts[server.Value] = ServerAccount.Parse(entry);
                }
            }
            return set;
        }

        /// <summary>Учётная запись на сервере; null — шлюз о ней ничего не сообщил.</summary>
        public ServerAccount For(int serverId)
        {
            ServerAccount account;
            return _accounts.TryGetValue(serverId, out account) ? account : null;
        }
    }

    /// <summary>
    /// Персонаж игрока на одном сервере. Состояние приходит полем "status": "ok" — можно играть,
    /// "pending" — шлюз ещё ждёт ответа сервера, "none" — персонажа нет, "rejected" — ник не
    /// принят; любое другое значение — играть нельзя (причина в "problem").
    /// </summary>
    internal sealed class ServerAccount
    {
        public bool Pending;
        /// <summary>Ник персонажа; null — персонажа нет.</summary>
        public string Nick;
        public bool NickRejected;
        public bool CanPlay;
        /// <summary>Почему играть нельзя — текст для игрока; null, когда можно.</summary>
        public string Problem;
        /// <summary>Персонажа нет, создать его можно только на сайте.</summary>
        public bool CanCreate;
        /// <summary>Персонажа нет, и лаунчер может создать его на этом сервере сам.</summary>
        public bool CanCreateHere;
        /// <summary>Ролевой сервер: ник в виде Имя_Фамилия.</summary>
        public bool RolePlay;

        internal static ServerAccount Parse(Dictionary<string, object> entry)
        {
            string status = (Json.GetString(entry, "status") ?? "").Trim().ToLowerInvariant();
            string nick = ServerList.CleanLine(Json.GetString(entry, "nick"), 24);
            var account = new ServerAccount
            {
                Nick = nick.Length > 0 ? nick : null,
                RolePlay = Json.GetBool(entry, "rolePlay"),
                Pending = status == "pending",
                NickRejected = status == "rejected"
            };
            account.CanPlay = status == "ok" && account.Nick != null;
            // A missing character can be created here only when the gate allows it; otherwise the
            // player is sent to the site.
            bool noCharacter = status == "none" && account.Nick == null;
            account.CanCreateHere = noCharacter && Json.GetBool(entry, "canCreate");
            account.CanCreate = noCharacter && !account.CanCreateHere;

            string problem = ServerList.CleanLine(Json.GetString(entry, "problem"), 300);
            if (problem.Length > 0)
            {
                account.Problem = problem;
            }
            else if (account.CanPlay || account.Pending || account.CanCreateHere)
            {
                account.Problem = null;
            }
            else if (account.NickRejected)
            {
                account.Problem = "Ник персонажа не принят сервером. Исправьте его в профиле на сайте calraro.ru";
            }
            else if (account.CanCreate)
            {
                account.Problem = "На этом сервере у вас ещё нет персонажа. Создайте его на сайте calraro.ru";
            }
            else
            {
                account.Problem = "Играть на этом сервере сейчас нельзя";
            }
            return account;
        }
    }
}
