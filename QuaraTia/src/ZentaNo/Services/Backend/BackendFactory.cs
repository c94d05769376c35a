using ZentaNo.Helpers;

namespace ZentaNo.Services.Backend
{
    /// <summary>
    /// Единственная точка выбора источника данных: прокладка через API‑сервер.
    /// Фабрика отдаёт один экземпляр на процесс.
    /// </summary>
    public static class BackendFactory
    {
        private static IBackend _instance;
        private static readonly object Sync = new object();

        /// <summary>Текущий реально используемый источник данных.</summary>
        public static IBackend Current
        {
            get
            {
                // Double-checked lock. The outer check avoids locking on every read, and the inner
                // check stops two threads from both creating an instance.
                if (_instance == null)
                {
                    lock (Sync)
                    {
                        if (_instance == null)
                        {
                            // The API address is read only at creation, so a changed address takes
                            // effect only after Shutdown.
                            _instance = new ApiBackend(AppConfig.Current.ApiBaseUrl);
                            Logger.Info("Режим доступа к данным: " + _instance.Mode);
                        }
                    }
                }
                return _instance;
            }
        }

        /// <summary>Освобождает текущий источник. Следующее обращение к
        /// <see cref="Current"/> заново создаст источник с актуальным адресом
        /// из конфигурации.</summary>
        public static void Shutdown()
        {
            lock (Sync)
            {
                if (_instance != null)
                {
                    // Callers that kept the old instance still hold it, now without a session
                    // token.
                    _instance.Dispose();
                    _instance = null;
                }
            }
        }
    }

    /// <summary>Сервер данных недоступен или прислал неожиданный ответ.</summary>
    public class BackendUnavailableException : System.Exception
    {
        public BackendUnavailableException(string message) : base(message) { }
        public BackendUnavailableException(string message, System.Exception inner) : base(message, inner) { }
    }

    /// <summary>Результат попытки входа: либо готовый пользователь, либо причина отказа.</summary>
    public class AuthResult
    {
        public bool Success { get; private set; }
        public Models.User User { get; private set; }
        public string ErrorMessage { get; private set; }

        public static AuthResult Ok(Models.User user)
        {
            // Ok leaves ErrorMessage null and Fail leaves User null, so check Success first.
            return new AuthResult { Success = true, User = user };
        }

        public static AuthResult Fail(string message)
        {
            return new AuthResult { Success = false, ErrorMessage = message };
        }
    }
}
