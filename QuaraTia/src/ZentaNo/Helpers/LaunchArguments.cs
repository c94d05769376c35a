using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Сборка командной строки запуска.
    ///
    /// Порядок аргументов фиксирован здесь. Никнейм, uuid и токен проверяются и подставляются
    /// целыми аргументами вместе с именем своего ключа, так что пробелы внутри значения никогда
    /// не разрывают ключ. Аргументы с сервера проверяются: опасные ключи JVM и управляющие
    /// символы отбрасываются.
    /// </summary>
    public static class LaunchArguments
    {
        // Допустимые наборы символов для никнейма, uuid и токена.
        private static readonly Regex UsernamePattern = new Regex(@"^[A-Za-z0-9_.\-]{1,20}$", RegexOptions.Compiled);
        /// <summary>
        /// Username allows 1–20 characters, uuid 16–48 hex digits or dashes, and token 1–256
        /// characters.
        /// </summary>
        private static readonly Regex UuidPattern = new Regex(@"^[A-Fa-f0-9\-]{16,48}$", RegexOptions.Compiled);
        private static readonly Regex TokenPattern = new Regex(@"^[A-Za-z0-9_\-\.:]{1,256}$", RegexOptions.Compiled);
        /// <summary>
        /// The match must start the token or follow '=' or ';', so "myclient/x" is untouched.
        /// "a.jar;client\lib.jar" becomes "a.jar;lib.jar", and "-Ddir=client" becomes "-Ddir=.".
        /// </summary>
        private static readonly Regex ClientPathPrefix = new Regex(@"(?<=^|[=;])client(?:[\\/]+|(?=$|;))", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>Префиксы, запрещённые в аргументах запуска с сервера.</summary>
        private static readonly string[] ForbiddenPrefixes = new string[]
        {
            "-javaagent", "-agentlib", "-agentpath", "-Xbootclasspath", "-XX:OnError",
            "-XX:OnOutOfMemoryError", "-XX:+UnlockDiagnosticVMOptions", "-XX:AbortVMOnException",
            "@"
        };

        public static bool IsValidUsername(string username)
        {
            return !string.IsNullOrWhiteSpace(username) && UsernamePattern.IsMatch(username.Trim());
        }

        public static bool IsValidUuid(string uuid)
        {
            return !string.IsNullOrWhiteSpace(uuid) && UuidPattern.IsMatch(uuid.Trim());
        }

        /// <summary>
        /// Полная командная строка запуска.
        /// </summary>
        public static string Build(string arg1, string arg2, string arg3, string arg4, string arg5,
                                   string username, string uuid, string accessToken,
                                   int memoryMb, int width, int height)
        {
            // Inputs are validated after trimming. The trimmed value is what gets added.
            if (!IsValidUsername(username))
                throw new InvalidOperationException("Недопустимое имя пользователя. Разрешены латинские буквы, цифры и подчёркивание (2–16 символов).");
            if (!IsValidUuid(uuid))
                throw new InvalidOperationException("Сервер вернул некорректный UUID аккаунта.");

            string token = SanitizeToken(accessToken);
            if (token == null)
                throw new InvalidOperationException("Сервер вернул некорректный токен доступа.");

            // Out-of-range values are clamped: 256 MB becomes 512 and 65536 becomes 32768.
            memoryMb = Clamp(memoryMb, 512, 32768);
            width    = Clamp(width, 640, 7680);
            height   = Clamp(height, 480, 4320);

            List<string> parts = new List<string>();

            AppendServerArgs(parts, arg1);
            parts.Add("-Xmx" + memoryMb.ToString(CultureInfo.InvariantCulture) + "M");

            // Начальный объём кучи, если сервер его не задал: не больше 1024 МБ.
            if (!HasOption(parts, "-Xms"))
            {
                // Only arg1 can supply -Xms here. 4096 MB gives -Xms1024M and 768 MB gives
                // -Xms768M.
                parts.Add("-Xms" + Math.Min(memoryMb, 1024).ToString(CultureInfo.InvariantCulture) + "M");
            }

            AppendServerArgs(parts, arg2);
            // Key and value are separate parts, so Quote wraps only the value and a space in it
            // cannot split the key.
            parts.Add("--username");
            parts.Add(username.Trim());

            AppendServerArgs(parts, arg3);
            parts.Add("--uuid");
            parts.Add(uuid.Trim());
            parts.Add("--accessToken");
            parts.Add(token);

            AppendServerArgs(parts, arg4);
            parts.Add("--width");
            parts.Add(width.ToString(CultureInfo.InvariantCulture));
            parts.Add("--height");
            parts.Add(height.ToString(CultureInfo.InvariantCulture));

            AppendServerArgs(parts, arg5);

            StringBuilder sb = new StringBuilder();
            foreach (string part in parts)
            {
                if (sb.Length > 0) sb.Append(' ');
                // Every part is quoted on its own, so the joined line splits back into exactly
                // these parts.
                sb.Append(Quote(part));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Разбирает аргументы с сервера, отбрасывает запрещённые и пересобирает пути
        /// к каталогу "client" под фактический каталог клиента.
        /// </summary>
        private static void AppendServerArgs(List<string> target, string raw)
        {
            foreach (string token in Tokenize(raw))
            {
                // Prefixes match case-insensitively, so "-JavaAgent:x" is rejected. A leading "@"
                // rejects JVM argument files.
                string rebased = RebaseToClientDirectory(token);
                // The rebased token is checked too, so "client/-javaagent:x" cannot become
                // "-javaagent:x" after the check.
                if (IsForbidden(token) || IsForbidden(rebased))
                {
                    Logger.Warn("Аргумент запуска отклонён как небезопасный: " + token);
                    continue;
                }
                target.Add(rebased);
            }
        }

        /// <summary>
        /// В переносимой сборке игра кладётся не в подпапку "client", а рядом с лаунчером,
        /// поэтому пути аргументов, ссылающиеся на "client", пересобираются под этот каталог.
        /// Относительные пути вроде natives\*.dll не затрагиваются.
        /// </summary>
        public static string RebaseToClientDirectory(string token)
        {
            // The bare token "client" becomes the absolute client path. A match followed by
            // separators is removed. A bare "client" at the end of the token or before ';' becomes
            // ".".
            if (string.IsNullOrEmpty(token)) return token;
            if (string.Equals(token, "client", StringComparison.OrdinalIgnoreCase))
            {
                return PathHelper.ClientPath;
            }

            // Явные ссылки на каталог "client" (classpath, природные библиотеки,
            // пользовательские каталоги) пересобираются под фактический корень клиента.
            return ClientPathPrefix.Replace(
                token,
                match => match.Value.Length > "client".Length ? string.Empty : ".");
        }

        private static bool HasOption(List<string> parts, string prefix)
        {
            foreach (string part in parts)
            {
                if (part.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        private static bool IsForbidden(string token)
        {
            foreach (string prefix in ForbiddenPrefixes)
            {
                if (token.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) return true;
            }
            foreach (char c in token)
            {
                // Any control character, such as a newline or NUL, rejects the whole token.
                if (char.IsControl(c)) return true;
            }
            return false;
        }

        /// <summary>
        /// Разбор аргументов по пробелам; двойные кавычки группируют, сами в результат не попадают.
        /// </summary>
        public static IEnumerable<string> Tokenize(string raw)
        {
            // An unterminated quote runs to the end of the input. A quoted empty string yields no
            // token. For example, -Dx="a b" c gives "-Dx=a b" and "c".
            List<string> result = new List<string>();
            if (string.IsNullOrWhiteSpace(raw)) return result;

            StringBuilder current = new StringBuilder();
            bool inQuotes = false;

            foreach (char c in raw)
            {
                if (c == '"')
                {
                    inQuotes = !inQuotes;
                    continue;
                }

                if (!inQuotes && char.IsWhiteSpace(c))
                {
                    if (current.Length > 0)
                    {
                        result.Add(current.ToString());
                        current.Clear();
                    }
                    continue;
                }

                current.Append(c);
            }

            if (current.Length > 0) result.Add(current.ToString());
            return result;
        }

        /// <summary>
        /// Заключает аргумент в кавычки по правилам CommandLineToArgvW, чтобы запускаемый
        /// процесс получил его без изменений.
        /// </summary>
        public static string Quote(string argument)
        {
            // Arguments without space, tab or quote pass unchanged. A quote becomes \", and
            // trailing backslashes are doubled: C:\My Dir\ becomes "C:\My Dir\\".
            if (argument == null) return "\"\"";

            bool needsQuotes = argument.Length == 0 || argument.IndexOfAny(new char[] { ' ', '\t', '"' }) >= 0;
            if (!needsQuotes) return argument;

            StringBuilder sb = new StringBuilder(argument.Length + 8);
            sb.Append('"');

            int pendingBackslashes = 0;
            foreach (char c in argument)
            {
                if (c == '\\')
                {
                    pendingBackslashes++;
                    continue;
                }

                if (c == '"')
                {
                    // Backslashes before a quote are doubled, plus one more to escape the quote
                    // itself.
                    sb.Append('\\', pendingBackslashes * 2 + 1);
                    sb.Append('"');
                    pendingBackslashes = 0;
                    continue;
                }

                // Backslashes not followed by a quote are literal and are copied as they are.
                sb.Append('\\', pendingBackslashes);
                pendingBackslashes = 0;
                sb.Append(c);
            }

            // Trailing backslashes are doubled so the closing quote is not escaped.
            sb.Append('\\', pendingBackslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }

        private static string SanitizeToken(string token)
        {
            // Returns null for blank input or any character outside TokenPattern. Build treats
            // null as a bad token.
            if (string.IsNullOrWhiteSpace(token)) return null;
            token = token.Trim();
            if (!TokenPattern.IsMatch(token)) return null;
            return token;
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
