/*
 * Checks a located game folder and a nick, builds the SA-MP client command line, and starts
 * gta_sa.exe through Injector with samp.dll and, if present, cef.asi loaded into it.
 * BuildArguments and LibrariesFor only compute values. Launch runs its checks first, then calls
 * both and logs the command line with the server address and password masked.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Запуск игры: gta_sa.exe с клиентом SA-MP. Сборка командной строки и список
    /// библиотек — отдельные функции, независимые от настоящего запуска игры.
    /// </summary>
    internal static class GameLauncher
    {
        /// <summary>Строка аргументов клиента SA-MP.</summary>
        internal static string BuildArguments(string nick, ServerConfig server)
        {
            string arguments = "-c -n " + nick + " -h " + server.Ip + " -p " + server.Port;
            if (!string.IsNullOrEmpty(server.Password))
            {
                arguments += " -z " + server.Password;
            }
            return arguments;
        }

        /// <summary>
        /// Библиотеки для внедрения: samp.dll и, если он есть в папке игры, cef.asi.
        /// </summary>
        internal static List<string> LibrariesFor(string gameFolder)
        {
            var libraries = new List<string>();
            // samp.dll is always listed first and is not checked here; Launch confirms it exists
            // before calling this.
            libraries.Add(Path.Combine(gameFolder, GameLocator.SampDll));
            string cefAsi = Path.Combine(gameFolder, GameLocator.CefAsi);
            if (File.Exists(cefAsi))
            {
                libraries.Add(cefAsi);
            }
            return libraries;
        }

        /// <summary>Запуск; возвращает PID процесса игры.</summary>
        public static int Launch(GameLocation location, string nick, ServerConfig server)
        {
            // The checks run in this order, and each failure throws LaunchException with a message
            // for the user. Nothing is logged or started unless all three pass.
            if (location == null || !location.GameFound || !File.Exists(location.ExePath))
            {
                throw new LaunchException("Не найден gta_sa.exe. Укажите папку с игрой в настройках.");
            }
            if (!NickRules.IsSafe(nick))
            {
                throw new LaunchException("Ник не подходит для запуска игры: в нём должны быть только латинские буквы, цифры и знаки _ . [ ] ( ) $ @ =, от 3 до 24 символов.");
            }
            if (!File.Exists(Path.Combine(location.GamePath, GameLocator.SampDll)))
            {
                throw new LaunchException("В папке игры нет samp.dll. " + GameLocator.SampInstallHelp);
            }
            string args = BuildArguments(nick, server);
            var libraries = LibrariesFor(location.GamePath);
            Log.Write("Запуск игры: " + location.ExePath + " " + HidePassword(args, server)
                + "; библиотеки: " + string.Join(", ", libraries));
            int pid = Injector.Launch(location.ExePath, args, location.GamePath, libraries, 15000);
            Log.Write("Игра запущена, процесс " + pid + ".");
            return pid;
        }

        private static string HidePassword(string arguments, ServerConfig server)
        {
            // For the example above the logged text is "-c -n Player_1 -h *** -p 7777 -z ***". The
            // trailing space in the -h pattern always matches, because " -p " follows the address.
            arguments = arguments.Replace(" -h " + server.Ip + " ", " -h *** ");
            if (!string.IsNullOrEmpty(server.Password))
            {
                arguments = arguments.Replace(" -z " + server.Password, " -z ***");
            }
            return arguments;
        }
    }
}
