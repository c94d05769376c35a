/*
 * Describes the SA:MP game to the hub with fixed title texts, two ways of obtaining a GameSession,
 * and a factory that builds the ShellWindow module from that session. LoginAsync exchanges a login
 * and password at the gate. EnterAsync exchanges a launcher token, and because EntersByItself is
 * true the hub can use it to sign in without prompting the user. Both paths load ServerConfig
 * afresh and build their own GateClient, and the session they return is later handed to
 * CreateModule.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using QuaraTia.Hub;
using VELTAVIO.Services;

namespace VELTAVIO
{
    /// <summary>Описание игры SAMP — маленький класс без кода отрисовки.</summary>
    internal sealed class Game : GameDescriptor
    {
        /// <summary>
        /// Reusing ShellWindow.GameCode keeps the session's code identical to the code ShellWindow
        /// passes to GameSessionRejected when the session expires.
        /// </summary>
        public override string Code { get { return ShellWindow.GameCode; } }
        public override string Title { get { return "GTA SA:MP"; } }
        public override string Tagline { get { return "San Andreas Multiplayer"; } }

        public override string Description
        {
            get
            {
                return "Классический San Andreas по сети: ролевой сервер, перестрелки и дрифт. " +
                    "Клиент SA-MP и файлы сервера лаунчер ставит сам, есть голосовой чат.";
            }
        }

        public override async Task<GameLoginResult> LoginAsync(string login, string password)
        {
            GateClient gate = new GateClient(ServerConfig.Load().Gate);
            AuthResult auth = await gate.LoginAsync(login, password);
            if (!auth.Success)
            {
                return GameLoginResult.Unavailable(auth.Error);
            }
            return GameLoginResult.Ok(new GameSession
            {
                Code = Code,
                Username = auth.Username,
                Token = auth.SessionToken
            });
        }

        /// <summary>
        /// Сессия SA-MP получается другим путём: лаунчер при запуске передаёт токен,
        /// и вход в ту же учётную запись выполняется сам.
        /// </summary>
        public override bool EntersByItself { get { return true; } }

        public override async Task<GameLoginResult> EnterAsync(string launcherToken)
        {
            GateClient gate = new GateClient(ServerConfig.Load().Gate);
            GateReply reply = await gate.LauncherAuthAsync(launcherToken);
            if (reply.Ok)
            {
                string login = Json.GetString(reply.Json, "login");
                string token = Json.GetString(reply.Json, "token");
                // The token must be exactly 64 hex characters, anchored with \A and \z so nothing
                // may follow it. A blank login or any other token shape turns an otherwise
                // successful reply into Unavailable with no message.
                if (!string.IsNullOrWhiteSpace(login)
                    && token != null && new Regex("\\A[0-9a-fA-F]{64}\\z").IsMatch(token))
                {
                    // The login goes through ServerList.CleanLine with a limit of 64, which is the
                    // same treatment ShellWindow later gives the login read from the accounts
                    // reply.
                    return GameLoginResult.Ok(new GameSession
                    {
                        Code = Code,
                        Username = ServerList.CleanLine(login, 64),
                        Token = token
                    });
                }
                return GameLoginResult.Unavailable(null);
            }

            // 403 — код лаунчера не подошёл: повторять вход нет смысла.
            if (reply.Status == 403 && !string.IsNullOrWhiteSpace(reply.Error))
            {
                return GameLoginResult.Rejected(reply.Error);
            }
            // Apart from the 403 case above, error text reaches the user only when the gate was
            // unreachable. Any other failure, including a 403 with a blank error, yields
            // Unavailable(null).
            return GameLoginResult.Unavailable(reply.Unreachable ? reply.Error : null);
        }

        public override IGameModule CreateModule(IHubHost hub, GameSession session)
        {
            return new ShellWindow(hub, session);
        }
    }
}
