/*
 * Appends timestamped INFO, WARN and ERROR lines to a dated file in the logs folder under the user
 * data path. Secret-looking values in messages and exception text are masked first. One lock
 * serializes the writes. Before each write, a file of 2 MiB or more is renamed to a ".1" copy,
 * replacing any older copy.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Журнал лаунчера. Нужен для разбора сбоев у пользователей — без него приходится
    /// угадывать по единственному всплывающему окну.
    ///
    /// Сообщения и исключения проходят через <see cref="Sanitize"/>, который скрывает
    /// значения паролей, токенов и сессий.
    /// </summary>
    public static class Logger
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152 bytes.
        /// </summary>
        private const long MaxFileSizeBytes = 2 * 1024 * 1024;

        private static readonly object Sync = new object();

        /// <summary>
        /// Example: "token: abc123;" becomes "token=***;", because the value ends at whitespace, a
        /// semicolon, comma, ampersand or quote.
        /// </summary>
        private static readonly Regex SecretPattern = new Regex(
            @"(?i)(password|passwd|pwd|accesstoken|token|session|secret)\s*[=:]\s*[^\s;,&""']+",
            RegexOptions.Compiled);

        /// <summary>
        /// The date in the file name is fixed on first use and kept for as long as the process
        /// runs.
        /// </summary>
        private static string _logFile;

        public static string LogDirectory
        {
            get { return Path.Combine(PathHelper.UserDataPath, "logs"); }
        }

        public static string CurrentLogFile
        {
            get
            {
                if (_logFile == null)
                {
                    _logFile = Path.Combine(LogDirectory,
                        "launcher-" + DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + ".log");
                }
                return _logFile;
            }
        }

        public static void Info(string message)
        {
            Write("INFO ", message, null);
        }

        public static void Warn(string message)
        {
            Write("WARN ", message, null);
        }

        public static void Error(string message, Exception ex = null)
        {
            Write("ERROR", message, ex);
        }

        /// <summary>Маскирует значения, похожие на пароли/токены, перед записью в журнал.</summary>
        public static string Sanitize(string text)
        {
            if (string.IsNullOrEmpty(text)) return text;
            return SecretPattern.Replace(text, "$1=***");
        }

        private static void Write(string level, string message, Exception ex)
        {
            string line = DateTime.Now.ToString("HH:mm:ss.fff", CultureInfo.InvariantCulture) +
                          " [" + level + "] " + Sanitize(message ?? string.Empty);
            if (ex != null)
            {
                line += Environment.NewLine + Sanitize(ex.ToString());
            }

            try
            {
                lock (Sync)
                {
                    Directory.CreateDirectory(LogDirectory);
                    // Runs inside the lock, so two threads can't both rename the same file.
                    RollIfNeeded();
                    File.AppendAllText(CurrentLogFile, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // Журнал вспомогательный: сбой записи не должен ронять запуск игры.
            }
        }

        private static void RollIfNeeded()
        {
            FileInfo info = new FileInfo(CurrentLogFile);
            if (!info.Exists || info.Length < MaxFileSizeBytes) return;

            // Only one archive is kept, so roughly 4 MiB of log remains per file name.
            string archived = CurrentLogFile + ".1";
            try
            {
                if (File.Exists(archived)) File.Delete(archived);
                File.Move(CurrentLogFile, archived);
            }
            catch
            {
            }
        }
    }
}
