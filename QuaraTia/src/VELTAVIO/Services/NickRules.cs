using System.Text.RegularExpressions;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Правила ника. Любой ник SA-MP — от 3 до 24 символов: латинские буквы, цифры и знаки
    /// _ . [ ] ( ) $ @ =. На ролевом сервере и в старом режиме ник — Имя_Фамилия: обе части с
    /// заглавной латинской буквы, в каждой от 2 до 12 букв, весь ник не длиннее 24 символов.
    /// </summary>
    internal static class NickRules
    {
        private const int MaxLength = 24;

        // \A and \z anchor the whole string, so a trailing newline fails too.
        private static readonly Regex SafePattern = new Regex(@"\A[A-Za-z0-9_.\[\]()$@=]{3,24}\z");
        private static readonly Regex RolePlayPattern = new Regex(@"\A[A-Z][A-Za-z]{1,11}_[A-Z][A-Za-z]{1,11}\z");

        /// <summary>
        /// Ник, который можно без кавычек передать клиенту SA-MP в командной строке.
        /// </summary>
        public static bool IsSafe(string nick)
        {
            return nick != null && SafePattern.IsMatch(nick);
        }

        /// <summary>Ник в виде Имя_Фамилия.</summary>
        public static bool IsValid(string nick)
        {
            return nick != null && nick.Length <= MaxLength && RolePlayPattern.IsMatch(nick);
        }

        public static bool IsValidFor(bool rolePlay, string nick)
        {
            return rolePlay ? IsValid(nick) : IsSafe(nick);
        }

        /// <summary>
        /// Ник для поля ввода: сохранённый в настройках, иначе ник из настроек SA-MP, если он
        /// подходит, иначе пусто.
        /// </summary>
        public static string Suggest(LauncherSettings settings)
        {
            if (settings != null && !string.IsNullOrWhiteSpace(settings.Nick))
            {
                return settings.Nick.Trim();
            }
            string name = GameLocator.SampPlayerName();
            return name != null && IsValid(name.Trim()) ? name.Trim() : "";
        }
    }
}
