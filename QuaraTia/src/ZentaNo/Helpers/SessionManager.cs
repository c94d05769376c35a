using ZentaNo.Models;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Пользователь, вошедший в Minecraft-модуль. Живёт только в памяти процесса.
    /// </summary>
    public static class SessionManager
    {
        private static readonly object Sync = new object();
        private static User _currentUser;

        /// <summary>Текущий пользователь; null, пока никто не вошёл.</summary>
        public static User CurrentUser
        {
            get { lock (Sync) { return _currentUser; } }
        }

        /// <summary>Ник текущего пользователя; null, пока никто не вошёл.</summary>
        public static string Username
        {
            get
            {
                User user = CurrentUser;
                return user != null ? user.Username : null;
            }
        }

        public static void SetUser(User user)
        {
            lock (Sync) { _currentUser = user; }
        }

        public static void Clear()
        {
            lock (Sync) { _currentUser = null; }
        }

        /// <summary>
        /// Переносит сохранённые параметры запуска в текущего пользователя, чтобы следующий
        /// запуск шёл уже с ними. Без вошедшего пользователя ничего не делает.
        /// </summary>
        public static void UpdateSettings(UserSettings settings)
        {
            if (settings == null) return;
            lock (Sync)
            {
                if (_currentUser == null) return;
                _currentUser.Width = settings.Width;
                _currentUser.Height = settings.Height;
                _currentUser.Memory = settings.Memory;
            }
        }
    }
}
