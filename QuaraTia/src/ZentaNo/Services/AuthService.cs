/*
 * Checks a login and password, asks the current backend to authenticate them, and stores the
 * returned user in the session only when the account is activated; Logout clears the session
 * again. Input problems, inactive accounts and backend errors come back as a failed AuthResult
 * carrying a user-facing message, while cancellation is passed on to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using ZentaNo.Helpers;
using ZentaNo.Services.Backend;

namespace ZentaNo.Services
{
    /// <summary>
    /// Вход и выход пользователя.
    /// </summary>
    public static class AuthService
    {
        /// <returns>Результат входа; при успехе пользователь запомнен в сессии.</returns>
        public static async Task<AuthResult> LoginAsync(string login, string password, CancellationToken cancellationToken = default)
        {
            // Whitespace-only values count as empty, so the backend is never called for them.
            if (string.IsNullOrWhiteSpace(login) || string.IsNullOrWhiteSpace(password))
                return AuthResult.Fail("Введите ник и пароль аккаунта Тальвер");

            // Trimming comes before the length check, so " ab " is measured and sent as "ab" (2
            // characters).
            login = login.Trim();

            // A 64-character login is accepted and a 65-character one is rejected.
            if (login.Length > 64)
                return AuthResult.Fail("Слишком длинный ник");

            try
            {
                AuthResult result = await BackendFactory.Current
                    .AuthenticateAsync(login, password, cancellationToken)
                    .ConfigureAwait(false);

                if (!result.Success)
                    return result;

                var user = result.User;

                // A backend success becomes a failure for an inactive account, and the session is
                // left untouched.
                if (!user.IsActivated)
                    return AuthResult.Fail("Аккаунт не активирован. Активируйте его в личном кабинете на сайте.");

                SessionManager.SetUser(user);
                Logger.Info("Вход выполнен: " + user.Username);

                return result;
            }
            catch (OperationCanceledException)
            {
                // Rethrown so the caller can tell a cancelled login from a failed one.
                throw;
            }
            catch (BackendUnavailableException ex)
            {
                Logger.Error("Сервер авторизации недоступен", ex);
                return AuthResult.Fail("Сервер не отвечает. Проверьте интернет и попробуйте ещё раз.");
            }
            catch (Exception ex)
            {
                // Any other exception is logged and turned into a generic failure.
                Logger.Error("Ошибка авторизации", ex);
                return AuthResult.Fail("Не удалось выполнить вход. Попробуйте позже.");
            }
        }

        public static void Logout()
        {
            Logger.Info("Выход из аккаунта");
            SessionManager.Clear();
        }
    }
}
