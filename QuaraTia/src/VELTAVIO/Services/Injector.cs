using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Запуск gta_sa.exe (32-битный процесс) с внедрением библиотек клиента: samp.dll и
    /// дополнений.
    /// </summary>
    internal static class Injector
    {
        private const uint CreateSuspended = 0x00000004;
        private const uint MemCommit = 0x1000;
        private const uint MemReserve = 0x2000;
        private const uint MemRelease = 0x8000;
        private const uint PageReadWrite = 0x04;
        private const uint WaitObject0 = 0;

        /// <summary>
        /// Запускает игру, внедряет библиотеки по порядку и возвращает PID процесса.
        /// Failures meant for the user are thrown as LaunchException.
        /// </summary>
        public static int Launch(string exePath, string arguments, string workingDirectory, IList<string> libraries, int timeoutMs)
        {
            // The address of LoadLibraryW is taken from this process and used in the game. That is
            // valid only when both are 32-bit: kernel32 sits at one address in every 32-bit process
            // of a boot. QuaraTia.csproj sets Prefer32Bit, so the launcher runs as 32-bit too, even on 64-bit Windows.
            IntPtr loadLibrary = GetProcAddress(GetModuleHandle("kernel32.dll"), "LoadLibraryW");
            if (loadLibrary == IntPtr.Zero)
            {
                throw new LaunchException("Не удалось подготовить запуск игры: " + new Win32Exception().Message);
            }

            var startup = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)) };
            ProcessInformation info;
            // The game starts suspended, so the libraries are loaded before its first instruction.
            var commandLine = new StringBuilder("\"" + exePath + "\" " + arguments);
            if (!CreateProcess(exePath, commandLine, IntPtr.Zero, IntPtr.Zero, false, CreateSuspended,
                IntPtr.Zero, workingDirectory, ref startup, out info))
            {
                throw new LaunchException("Не удалось запустить gta_sa.exe: " + new Win32Exception().Message);
            }

            bool resumed = false;
            try
            {
                foreach (string library in libraries)
                {
                    Load(info.hProcess, loadLibrary, library, timeoutMs);
                }
                if (ResumeThread(info.hThread) == uint.MaxValue)
                {
                    throw new LaunchException("Не удалось запустить игру: " + new Win32Exception().Message);
                }
                resumed = true;
                return info.dwProcessId;
            }
            finally
            {
                // A game that did not get all its libraries is not left hanging suspended.
                if (!resumed)
                {
                    TerminateProcess(info.hProcess, 1);
                }
                CloseHandle(info.hThread);
                CloseHandle(info.hProcess);
            }
        }

        /// <summary>
        /// Загружает библиотеку в процесс игры: путь пишется в его память, и LoadLibraryW
        /// выполняется удалённым потоком.
        /// </summary>
        private static void Load(IntPtr process, IntPtr loadLibrary, string library, int timeoutMs)
        {
            string name = Path.GetFileName(library);
            byte[] path = Encoding.Unicode.GetBytes(library + "\0");
            IntPtr memory = VirtualAllocEx(process, IntPtr.Zero, (UIntPtr)path.Length, MemCommit | MemReserve, PageReadWrite);
            if (memory == IntPtr.Zero)
            {
                throw new LaunchException("Не удалось подключить " + name + " к игре: " + new Win32Exception().Message);
            }
            try
            {
                UIntPtr written;
                if (!WriteProcessMemory(process, memory, path, (UIntPtr)path.Length, out written))
                {
                    throw new LaunchException("Не удалось подключить " + name + " к игре: " + new Win32Exception().Message);
                }
                uint threadId;
                IntPtr thread = CreateRemoteThread(process, IntPtr.Zero, UIntPtr.Zero, loadLibrary, memory, 0, out threadId);
                if (thread == IntPtr.Zero)
                {
                    throw new LaunchException("Не удалось подключить " + name + " к игре: " + new Win32Exception().Message);
                }
                try
                {
                    if (WaitForSingleObject(thread, (uint)timeoutMs) != WaitObject0)
                    {
                        throw new LaunchException("Игра не загрузила " + name + " за " + timeoutMs / 1000 + " с.");
                    }
                    // The thread's exit code is the module handle LoadLibraryW returned; 0 means
                    // it failed (missing dependency, damaged file, antivirus).
                    uint module;
                    if (!GetExitCodeThread(thread, out module) || module == 0)
                    {
                        throw new LaunchException("Игра не смогла загрузить " + name + ". Переустановите клиент SA-MP или проверьте, не блокирует ли его антивирус.");
                    }
                }
                finally
                {
                    CloseHandle(thread);
                }
            }
            finally
            {
                VirtualFreeEx(process, memory, UIntPtr.Zero, MemRelease);
            }
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string lpReserved;
            public string lpDesktop;
            public string lpTitle;
            public int dwX;
            public int dwY;
            public int dwXSize;
            public int dwYSize;
            public int dwXCountChars;
            public int dwYCountChars;
            public int dwFillAttribute;
            public int dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public int dwProcessId;
            public int dwThreadId;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool CreateProcess(string lpApplicationName, StringBuilder lpCommandLine,
            IntPtr lpProcessAttributes, IntPtr lpThreadAttributes, bool bInheritHandles, uint dwCreationFlags,
            IntPtr lpEnvironment, string lpCurrentDirectory, ref StartupInfo lpStartupInfo,
            out ProcessInformation lpProcessInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr VirtualAllocEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint flAllocationType, uint flProtect);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool VirtualFreeEx(IntPtr hProcess, IntPtr lpAddress, UIntPtr dwSize, uint dwFreeType);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool WriteProcessMemory(IntPtr hProcess, IntPtr lpBaseAddress, byte[] lpBuffer, UIntPtr nSize, out UIntPtr lpNumberOfBytesWritten);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateRemoteThread(IntPtr hProcess, IntPtr lpThreadAttributes, UIntPtr dwStackSize,
            IntPtr lpStartAddress, IntPtr lpParameter, uint dwCreationFlags, out uint lpThreadId);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr hHandle, uint dwMilliseconds);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetExitCodeThread(IntPtr hThread, out uint lpExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint ResumeThread(IntPtr hThread);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool TerminateProcess(IntPtr hProcess, uint uExitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr GetModuleHandle(string lpModuleName);

        [DllImport("kernel32.dll", CharSet = CharSet.Ansi, SetLastError = true, BestFitMapping = false)]
        private static extern IntPtr GetProcAddress(IntPtr hModule, string lpProcName);
    }

    /// <summary>Сбой запуска игры; Message показывается игроку.</summary>
    internal sealed class LaunchException : Exception
    {
        public LaunchException(string message) : base(message)
        {
        }
    }
}
