using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace RenviNia.Services
{
    // Запуск GTA V через FiveM сразу с подключением к серверу (host:port).
    internal static class GameLauncher
    {
        // Адрес сервера приходит с сайта — только буквы/цифры/./- и порт, иначе не запускаем.
        private static readonly Regex AddressFormat = new Regex(@"\A[A-Za-z0-9.\-]{3,80}:[0-9]{1,5}\z");

        public static void Launch(string address, string fivemFolder, string gtaFolder)
        {
            if (string.IsNullOrWhiteSpace(address) || !AddressFormat.IsMatch(address))
            {
                throw new InvalidOperationException("Сайт не сообщил адрес сервера. Попробуйте нажать «ИГРАТЬ» ещё раз.");
            }
            if (!GameLocator.IsFivemFolder(fivemFolder))
            {
                throw new FileNotFoundException("Не найден FiveM.exe. Укажите папку FiveM в настройках лаунчера.");
            }
            if (!GameLocator.IsGtaFolder(gtaFolder))
            {
                throw new FileNotFoundException("Не найден GTA5.exe. Укажите папку GTA V в настройках лаунчера.");
            }

            // FiveM берёт папку игры из CitizenFX.ini — записываем туда ту, что нашёл лаунчер.
            // Не вышло записать — FiveM сам спросит папку игры при запуске.
            try
            {
                WriteGtaPath(fivemFolder, gtaFolder);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }

            var startInfo = new ProcessStartInfo(Path.Combine(fivemFolder, GameLocator.FivemExe))
            {
                Arguments = LaunchArguments(address),
                WorkingDirectory = fivemFolder,
                UseShellExecute = false
            };
            Process.Start(startInfo);
        }

        /// <summary>Аргументы FiveM.exe: подключение к серверу host:port.</summary>
        internal static string LaunchArguments(string address)
        {
            // For example, "gta.example.net:30120" gives "+connect gta.example.net:30120".
            return "+connect " + address;
        }

        /// <summary>
        /// Sets IVPath in FiveM.app\CitizenFX.ini, the copy GameLocator reads first. An existing
        /// IVPath line is replaced, other lines are kept, and a missing [Game] section is added.
        /// </summary>
        internal static void WriteGtaPath(string fivemFolder, string gtaFolder)
        {
            string appFolder = Path.Combine(fivemFolder, "FiveM.app");
            string ini = Path.Combine(appFolder, "CitizenFX.ini");
            string text = File.Exists(ini) ? File.ReadAllText(ini, Encoding.UTF8) : "";
            if (string.Equals(GameLocator.GtaPathFromIni(text), gtaFolder, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            var lines = new List<string>(text.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None));
            int at = lines.FindIndex(l => Regex.IsMatch(l, @"^[ \t]*IVPath[ \t]*=", RegexOptions.IgnoreCase));
            if (at >= 0)
            {
                lines[at] = "IVPath=" + gtaFolder;
            }
            else
            {
                int game = lines.FindIndex(l => l.Trim().Equals("[Game]", StringComparison.OrdinalIgnoreCase));
                if (game < 0)
                {
                    lines.Insert(0, "[Game]");
                    game = 0;
                }
                lines.Insert(game + 1, "IVPath=" + gtaFolder);
            }

            Directory.CreateDirectory(appFolder);
            File.WriteAllText(ini, string.Join("\r\n", lines), new UTF8Encoding(false));
        }
    }
}
