namespace ZentaNo.Models
{
    /// <summary>
    /// Сетевой пользователь, полученный при входе.
    /// </summary>
    public class User
    {
        public string Username { get; set; }

        /// <summary>
        /// Профильный UUID с сервера авторизации.
        /// </summary>
        public string Uuid { get; set; }

        /// <summary>
        /// Токен доступа из ответа сервера авторизации. В интерфейс не выводится.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Активирован ли аккаунт на сервере авторизации.
        /// </summary>
        public bool IsActivated { get; set; }

        public int Memory { get; set; }

        /// <summary>Ширина окна Minecraft.</summary>
        public int Width { get; set; }

        /// <summary>Высота окна Minecraft.</summary>
        public int Height { get; set; }

        public static User CreateDefault()
        {
            var settings = UserSettings.Default;
            // Username is empty rather than null, while Uuid and AccessToken stay null.
            return new User { Username = string.Empty, Memory = settings.Memory, Width = settings.Width, Height = settings.Height };
        }

        public UserSettings ToSettings()
        {
            // Copies the values without clamping. SaveSettingsAsync clamps them before sending.
            return new UserSettings { Width = Width, Height = Height, Memory = Memory };
        }
    }
}
