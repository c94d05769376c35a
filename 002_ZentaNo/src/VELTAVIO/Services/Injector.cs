using System;
using System.Collections.Generic;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Запуск gta_sa.exe (32-битный процесс) с внедрением библиотек клиента: samp.dll и
    /// дополнений.
    /// </summary>
    internal static class Injector
    {
        /// <summary>
        /// Запускает игру, внедряет библиотеки по порядку и возвращает PID процесса.
        /// Failures meant for the user are thrown as LaunchException.
        /// </summary>
        public static int Launch(string exePath, string arguments, string workingDirectory, IList<string> libraries, int timeoutMs)
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>Сбой запуска игры; Message показывается игроку.</summary>
    internal sealed class LaunchException : Exception
    {
        public LaunchException(string message) : base(message)
        {
        }
    }
}
