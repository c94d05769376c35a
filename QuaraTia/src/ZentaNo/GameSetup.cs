/*
 * Runs one-time environment setup and rebuilds the current user from a saved GameSession.
 * RestoreSession calls Prepare itself. It fills SessionManager's user from the session's extra
 * values, falling back to UserSettings defaults. It then passes the session token to the API
 * backend when that backend is active.
 */
using System;
using System.Globalization;
using QuaraTia.Hub;
using ZentaNo.Helpers;
using ZentaNo.Models;
using ZentaNo.Services.Backend;

namespace ZentaNo
{
    /// <summary>
    /// Одноразовая подготовка среды для Minecraft-модуля и восстановление
    /// сохранённой сессии.
    /// </summary>
    static class GameSetup
    {
        static bool _prepared;

        /// <summary>Вызывается перед входом и при создании ShellWindow.</summary>
        public static void Prepare()
        {
            // The flag turns later calls into no-ops, so both login and module creation can call
            // this freely.
            if (_prepared) return;
            _prepared = true;
            Http.ConfigureSecurityProtocol();
        }

        /// <summary>Восстанавливает сохранённую сессию живого Minecraft API в ApiBackend.</summary>
        public static void RestoreSession(GameSession session)
        {
            Prepare();
            var defaults = UserSettings.Default;

            // IsActivated is set to true because LoginAsync only issues sessions for activated
            // accounts.
            SessionManager.SetUser(new User
            {
                Username = session.Username,
                Uuid = session.Get("uuid"),
                AccessToken = session.Get("accessToken"),
                IsActivated = true,
                Width = ReadInt(session.Get("width"), defaults.Width),
                Height = ReadInt(session.Get("height"), defaults.Height),
                Memory = ReadInt(session.Get("memory"), defaults.Memory)
            });

            var api = BackendFactory.Current as ApiBackend;
            if (api != null)
                api.RestoreSession(session.Token);
        }

        static int ReadInt(string text, int fallback)
        {
            int value;
            // Missing, non-numeric, zero or negative text yields the fallback. "2048" gives 2048,
            // while "0" or "abc" gives the default.
            return int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value) && value > 0 ? value : fallback;
        }
    }
}
