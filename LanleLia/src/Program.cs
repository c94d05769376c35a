using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.IO;
using System.Diagnostics;

namespace LanleLia;

internal static class Program
{
    /// <summary>Parameter, mit dem das Deinstallieren gestartet wird.</summary>
    public const string UninstallArg = "--uninstall";

    /// <summary>Zusatzparameter für die Kopie im Temp-Ordner.</summary>
    private const string UninstallTempArg = "--uninstall-temp";

    /// <summary>
    /// LOAD_LIBRARY_SEARCH_SYSTEM32 and LOAD_LIBRARY_SEARCH_USER_DIRS, used by HardenDllSearch.
    /// </summary>
    private const uint SearchSystem32 = 0x00000800;
    private const uint SearchUserDirs = 0x00000400;

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool SetDllDirectory(string? path);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetDefaultDllDirectories(uint flags);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr AddDllDirectory(string directory);

    [STAThread]
    private static int Main(string[] args)
    {
        // This must run first, before WPF loads its native DLLs.
        HardenDllSearch();
        // A plain --uninstall starts a temp copy and exits. If that copy cannot be made, the
        // uninstall runs from here instead.
        if (Array.IndexOf(args, UninstallArg) >= 0
            && Array.IndexOf(args, UninstallTempArg) < 0)
        {
            if (RestartFromTemp())
            {
                return 0;
            }
        }
        return Run(Array.IndexOf(args, UninstallArg) >= 0
            || Array.IndexOf(args, UninstallTempArg) >= 0);
    }

    /// <summary>
    /// Keeping WPF types out of Main means their assemblies are not loaded when Main is compiled,
    /// before the DLL search is restricted.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Run(bool uninstall)
    {
        Application app = new Application { ShutdownMode = ShutdownMode.OnMainWindowClose };
        app.DispatcherUnhandledException += (s, e) =>
        {
            // The error is shown and marked handled, so the window stays open instead of the
            // process ending.
            e.Handled = true;
            MessageBox.Show("Непредвиденная ошибка: " + e.Exception.Message,
                "TALRINIA Игры", MessageBoxButton.OK, MessageBoxImage.Error);
        };
        return app.Run(new SetupWindow(uninstall));
    }

    /// <summary>
    /// Uninstall.exe kann sich im Installationsordner nicht selbst löschen:
    /// startet eine Kopie aus dem Temp-Ordner.
    /// </summary>
    private static bool RestartFromTemp()
    {
        try
        {
            string running = Process.GetCurrentProcess().MainModule!.FileName;
            // The GUID name makes each copy unique. The prefix is what DeleteSelfLater checks
            // before deleting.
            string temp = Path.Combine(Path.GetTempPath(),
                "calraro-uninstall-" + Guid.NewGuid().ToString("N") + ".exe");
            File.Copy(running, temp, false);
            // The extra argument tells Main in the copy not to restart again.
            // The copy starts in the temp folder, so the install folder is not kept in use.
            Process.Start(new ProcessStartInfo(temp, UninstallArg + " " + UninstallTempArg)
            {
                UseShellExecute = false,
                WorkingDirectory = Path.GetTempPath()
            });
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Löscht die Kopie im Temp-Ordner über cmd.exe, kurz nachdem dieses Programm beendet ist;
    /// nur wenn sie im Temp-Ordner liegt und ihr Name keine Sonderzeichen enthält.
    /// </summary>
    public static void DeleteSelfLater()
    {
        try
        {
            string running = Process.GetCurrentProcess().MainModule!.FileName;
            string temp = Path.GetFullPath(Path.GetTempPath()).TrimEnd('\\');
            string file = Path.GetFileName(running);
            if (!string.Equals(Path.GetDirectoryName(running), temp,
                    StringComparison.OrdinalIgnoreCase))
            {
                return;
            }
            // Quotes, &, % and ^ would change the meaning of the cmd.exe command line built below.
            if (!file.StartsWith("calraro-uninstall-", StringComparison.Ordinal)
                || file.IndexOfAny(new[] { '"', '&', '%', '^' }) >= 0)
            {
                return;
            }
            // ping -n 3 waits about 2 s, long enough for this process to exit and release its exe
            // before del runs.
            Process.Start(new ProcessStartInfo(
                Path.Combine(Environment.SystemDirectory, "cmd.exe"),
                "/c ping 127.0.0.1 -n 3 >nul & del /f /q \"" + running + "\"")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Environment.SystemDirectory
            });
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Schützt vor fremden DLLs: gesucht wird nur in System32, in ausdrücklich
    /// hinzugefügten Ordnern, also dem Ordner der Laufzeitumgebung und seinem WPF-Ordner.
    /// </summary>
    private static void HardenDllSearch()
    {
        try
        {
            // An empty string removes the current directory from the DLL search order.
            SetDllDirectory("");
            // If the call fails, only the SetDllDirectory change applies and no folders are added.
            if (!SetDefaultDllDirectories(SearchSystem32 | SearchUserDirs))
            {
                return;
            }
            string framework = System.Runtime.InteropServices.RuntimeEnvironment.GetRuntimeDirectory();
            // With LOAD_LIBRARY_SEARCH_USER_DIRS, only folders added here are searched, so the
            // runtime folder and its WPF subfolder must be listed.
            AddDllDirectory(framework.TrimEnd('\\'));
            AddDllDirectory(Path.Combine(framework, "WPF"));
        }
        catch (Exception)
        {
        }
    }
}
