using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using Microsoft.Win32;

namespace LanleLia;

/// <summary>
/// Carries a message meant for the user. Install rethrows it unchanged, while other exceptions get
/// wrapped into a new one.
/// </summary>
internal sealed class SetupException : Exception
{
    public SetupException(string message) : base(message) { }
}

/// <summary>
/// Wie eine Installation ausgeführt wird.
/// </summary>
internal sealed class InstallOptions
{
    /// <summary>Der Ordner, in den installiert wird.</summary>
    public string Folder;

    /// <summary>Ob Verknüpfungen auf dem Desktop und im Startmenü angelegt werden.</summary>
    public bool DesktopShortcut, StartMenuShortcut;
}

/// <summary>
/// Die ganze Arbeit des Installierens und Deinstallierens steht hier.
/// </summary>
internal static partial class Installer
{
    /// <summary>Der Programmname, wie er in Windows steht.</summary>
    public const string ProductName = "TALRINIA Игры";

    /// <summary>Der Name vom Startprogramm, das ausgeführt wird.</summary>
    public const string LauncherExe = "QuaraTia.exe";

    /// <summary>Der Name der Kopie dieses Programms im Installationsordner, die deinstalliert.</summary>
    public const string UninstallExe = "Uninstall.exe";

    /// <summary>Der Unterordner für die Spiele.</summary>
    public const string GamesFolder = "Games";

    /// <summary>Der Registry-Schlüssel für den Eintrag in „Programme und Features“.</summary>
    private const string RecordKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\CALRARO Games Launcher";

    /// <summary>Der Name der Verknüpfung auf dem Desktop und im Startmenü.</summary>
    private const string ShortcutName = ProductName + ".lnk";

    /// <summary>Die Version von diesem Programm selbst, für die Ausgabe.</summary>
    public static string Version =>
        Assembly.GetExecutingAssembly().GetName().Version!.ToString(3);

    // Ordner wählen.

    /// <summary>Der Ordner, der im Fenster vorgeschlagen wird.</summary>
    public static string DefaultFolder
    {
        // Order of preference: the folder of an existing installation, then the default folder if
        // its drive has at least 40 GB free, then the fixed drive with the most free space.
        get
        {
            string? installed = InstalledFolder();
            if (installed != null)
            {
                // A reinstall goes to the same place, so existing games are kept.
                return installed;
            }

            string localData = Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData);
            string defaultFolder = Path.Combine(localData, "Programs", "CALRARO Games");

            // Sind auf dem Laufwerk des Standardordners weniger als 40 GB frei, wird das
            // fest eingebaute Laufwerk mit dem meisten freien Platz gesucht.
            long bestFree = FreeBytes(defaultFolder);
            // 42949672960 bytes is 40 * 1024^3, that is 40 GB. If FreeBytes fails it returns -1,
            // which always falls through to the drive search.
            if (bestFree >= 42949672960L)
            {
                return defaultFolder;
            }

            // bestFree now holds the free space of the current best choice. Each later drive
            // must beat it, so the loop ends on the drive with the most free space.
            string best = defaultFolder;
            try
            {
                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType != DriveType.Fixed || !d.IsReady
                        || d.AvailableFreeSpace <= bestFree)
                    {
                        continue;
                    }
                    string candidate = Path.Combine(d.RootDirectory.FullName, "CALRARO Games");
                    // A drive only counts if CheckFolder would accept the folder on it. A root
                    // folder already filled with other files is skipped.
                    if (CheckFolder(candidate, out _) != null)
                    {
                        bestFree = d.AvailableFreeSpace;
                        best = candidate;
                    }
                }
            }
            catch (Exception)
            {
                // Bei Fehlern bleibt es bei der bisherigen Wahl.
            }
            return best;
        }
    }

    /// <summary>
    /// Der Ordner aus dem Registry-Eintrag der letzten Installation,
    /// wenn dort noch unser Programm liegt; sonst null.
    /// </summary>
    public static string? InstalledFolder()
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.OpenSubKey(RecordKey);
            string? folder = key?.GetValue("InstallLocation") as string;
            // A missing key, a missing value and a value that is not a string all lead to null.
            if (string.IsNullOrWhiteSpace(folder))
            {
                return null;
            }
            folder = Path.GetFullPath(folder.Trim()).TrimEnd('\\');
            // The record is ignored once the program files are gone from that folder, so a stale
            // entry does not decide the default.
            return IsOurFolder(folder) ? folder : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// true, wenn im Ordner der Launcher oder das Deinstallationsprogramm liegt.
    /// </summary>
    public static bool IsOurFolder(string folder)
    {
        try
        {
            return File.Exists(Path.Combine(folder, LauncherExe))
                || File.Exists(Path.Combine(folder, UninstallExe));
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Macht aus der Eingabe einen vollen Pfad und prüft, ob dorthin installiert werden kann.
    /// Als Antwort der Verzeichnispfad oder null und dann in error die Erklärung.
    /// </summary>
    public static string? CheckFolder(string input, out string? error)
    {
        error = null;
        string folder;
        try
        {
            // Pasted paths often come quoted, e.g. "D:\Games" with quotes. Spaces inside and
            // outside the quotes are removed.
            input = (input ?? "").Trim().Trim('"').Trim();
            if (input.Length == 0) throw new ArgumentException();
            // Variables such as %LOCALAPPDATA% are expanded before the path is made absolute.
            // Trimming the trailing backslash turns a drive root "D:\" into "D:".
            folder = Path.GetFullPath(Environment.ExpandEnvironmentVariables(input))
                .TrimEnd('\\');
        }
        catch (Exception)
        {
            error = "Укажите папку для установки, например D:\\CALRARO Games.";
            return null;
        }

        // This rejects UNC paths, anything without a drive letter, and drive roots. "D:" has
        // length 2, and "D:\a" is the shortest path accepted.
        if (folder.StartsWith(@"\\", StringComparison.Ordinal) || folder.Length < 4 || folder[1] != ':')
        {
            error = "Выберите папку на диске этого компьютера (не сетевую и не корень диска).";
            return null;
        }
        // The limit leaves room for the files and game folders placed beneath it.
        if (folder.Length > 180)
        {
            error = "Слишком длинный путь. Выберите папку ближе к корню диска.";
            return null;
        }

        // Nur ein bereites Laufwerk, kein Netzlaufwerk und kein optisches Laufwerk.
        string drive = folder.Substring(0, 3);
        try
        {
            DriveInfo info = new DriveInfo(drive);
            if (!info.IsReady || info.DriveType == DriveType.Network
                || info.DriveType == DriveType.CDRom)
            {
                error = "На этот диск установить нельзя. Выберите другой.";
                return null;
            }
        }
        catch (Exception)
        {
            error = "Такого диска нет. Выберите другую папку.";
            return null;
        }

        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows)
            .TrimEnd('\\');
        if (IsSameOrInside(folder, windows))
        {
            error = "В папку Windows устанавливать нельзя.";
            return null;
        }

        // Nicht unter Program Files: ohne Administratorrechte könnte der Launcher dort sich und die Spiele nicht aktualisieren.
        foreach (Environment.SpecialFolder pf in new[]
        {
            Environment.SpecialFolder.ProgramFiles,
            Environment.SpecialFolder.ProgramFilesX86
        })
        {
            string pfPath = Environment.GetFolderPath(pf).TrimEnd('\\');
            // GetFolderPath returns an empty string when the folder is unknown. Without the length
            // check, "\\" would be compared as a parent.
            if (pfPath.Length > 0 && IsSameOrInside(folder, pfPath))
            {
                error = "В Program Files лаунчер не сможет обновлять себя "
                    + "и игры без прав администратора. Выберите обычную папку, например D:\\CALRARO Games.";
                return null;
            }
        }

        // Keinen Ordner mit fremden Dateien nehmen.
        try
        {
            // An existing folder is accepted if it is empty or already holds our files, which is
            // how reinstalling works.
            if (Directory.Exists(folder) && !IsOurFolder(folder)
                && Directory.GetFileSystemEntries(folder).Length > 0)
            {
                error = "В этой папке уже лежат другие файлы. Выберите пустую или новую папку.";
                return null;
            }
            // A path naming an existing file is turned away here, since it is not a directory.
            if (File.Exists(folder))
            {
                error = "Это файл, а не папка.";
                return null;
            }
        }
        catch (Exception)
        {
            error = "Нет доступа к этой папке. Выберите другую.";
            return null;
        }

        return folder;
    }

    /// <summary>true, wenn folder gleich parent ist oder darin liegt.</summary>
    private static bool IsSameOrInside(string folder, string parent)
    {
        // Appending "\\" stops "C:\WindowsApps" from counting as inside "C:\Windows".
        return folder.Equals(parent, StringComparison.OrdinalIgnoreCase)
            || folder.StartsWith(parent + "\\", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Der freie Platz auf dem Laufwerk des Ordners oder -1 bei einem Fehler.</summary>
    public static long FreeBytes(string folder)
    {
        try
        {
            return new DriveInfo(Path.GetPathRoot(folder)!).AvailableFreeSpace;
        }
        catch (Exception)
        {
            return -1;
        }
    }

    // Installieren.

    /// <summary>
    /// Installiert den Launcher, kopiert dieses Programm als Uninstall.exe, legt Verknüpfungen an
    /// und schreibt den Registry-Eintrag. Meldet jeden Schritt über stage.
    /// Wirft SetupException, wenn etwas nicht gelingt.
    /// </summary>
    public static void Install(InstallOptions options, Action<string> stage)
    {
        string folder = options.Folder;
        string target = Path.Combine(folder, LauncherExe);
        // The launcher is written to a side file first. An existing launcher is only replaced once
        // the new copy is complete and verified.
        string scratch = target + ".setup";

        stage("Готовим папку…");
        try
        {
            Directory.CreateDirectory(folder);
            Directory.CreateDirectory(Path.Combine(folder, GamesFolder));
        }
        catch (Exception)
        {
            throw new SetupException("Не удалось создать папку " + folder + ". Выберите другую.");
        }

        stage("Закрываем открытый лаунчер…");
        // A running launcher would keep its exe locked, and Replace could not delete it.
        CloseLauncher(folder);

        stage("Копируем лаунчер…");
        try
        {
            string digest;
            using (Stream payload = Assembly.GetExecutingAssembly()
                       .GetManifestResourceStream("payload.exe")
                   ?? throw new SetupException("Установщик повреждён: внутри нет лаунчера. Скачайте его заново с launcher.example."))
            using (FileStream raw = new FileStream(scratch, FileMode.Create, FileAccess.Write,
                       FileShare.None))
            using (SHA256 hash = SHA256.Create())
            {
                byte[] buffer = new byte[64 * 1024];
                int read;
                while ((read = payload.Read(buffer, 0, buffer.Length)) > 0)
                {
                    // The hash is taken from the bytes as they are read from the resource. The
                    // check below compares it with what actually landed on disk.
                    hash.TransformBlock(buffer, 0, read, null, 0);
                    raw.Write(buffer, 0, read);
                }
                hash.TransformFinalBlock(buffer, 0, 0);
                digest = Hex(hash.Hash);
                // Flush(true) pushes the data to disk before the file is read back for the check.
                raw.Flush(true);
            }
            // Reading the file back detects a write that went wrong. Hex gives lowercase text on
            // both sides, so an ordinal string compare is enough.
            if (HashOf(scratch) != digest)
            {
                throw new SetupException("Файл лаунчера записался с ошибкой. Запустите установку ещё раз.");
            }
            Replace(scratch, target);
        }
        catch (SetupException)
        {
            TryDelete(scratch);
            throw;
        }
        catch (Exception ex)
        {
            TryDelete(scratch);
            throw new SetupException("Не удалось записать лаунчер в " + folder + ": " + ex.Message);
        }

        try
        {
            string running = Process.GetCurrentProcess().MainModule!.FileName;
            string uninstall = Path.Combine(folder, UninstallExe);
            // When run as the installed Uninstall.exe, the file would be copied onto itself. A
            // failed copy is ignored, and the launcher stays installed.
            if (!running.Equals(uninstall, StringComparison.OrdinalIgnoreCase))
            {
                File.Copy(running, uninstall, true);
            }
        }
        catch (Exception)
        {
        }

        stage("Создаём ярлыки…");
        string description = "Лаунчер TALRINIA Игры";
        if (options.StartMenuShortcut)
        {
            TryShortcut(StartMenuShortcut, target, folder, description);
        }
        else
        {
            // Unticking the option also removes a Start menu shortcut left by an earlier install.
            TryDelete(StartMenuShortcut);
        }
        if (options.DesktopShortcut)
        {
            TryShortcut(DesktopShortcut, target, folder, description);
        }

        stage("Записываем сведения об установке…");
        // The record is written last, after the launcher exists, because its size is read from the
        // exe.
        WriteRecord(folder, target);
    }

    /// <summary>
    /// Ersetzt target durch source; bei Fehlern bis zu zehn weitere Versuche im Abstand von 300 ms.
    /// </summary>
    private static void Replace(string source, string target)
    {
        // attempt runs from 0 to 10, giving 11 tries in total with up to 10 pauses of 300 ms,
        // about 3 s. The last exception is passed on.
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                if (File.Exists(target))
                {
                    // File.Move does not overwrite in this framework, so the old file is deleted
                    // first.
                    File.Delete(target);
                }
                File.Move(source, target);
                TryDelete(target + ".old");
                return;
            }
            catch (Exception)
            {
                if (attempt >= 10)
                {
                    throw;
                }
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>Schließt den Launcher aus diesem Ordner, notfalls mit Gewalt.</summary>
    public static void CloseLauncher(string folder)
    {
        string running = Path.Combine(folder, LauncherExe);
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe)))
        {
            try
            {
                // Only a launcher started from this folder is closed. Launchers from other folders
                // keep running. If MainModule is not readable, the exception skips that process.
                if (!running.Equals(process.MainModule!.FileName,
                        StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                process.CloseMainWindow();
                // The launcher gets 4 s to close its window on its own before it is killed, then 4
                // s more to exit.
                if (!process.WaitForExit(4000))
                {
                    process.Kill();
                    process.WaitForExit(4000);
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
    }

    /// <summary>true, wenn der Launcher aus diesem Ordner läuft.</summary>
    public static bool LauncherRunning(string folder)
    {
        string running = Path.Combine(folder, LauncherExe);
        bool found = false;
        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(LauncherExe)))
        {
            try
            {
                if (running.Equals(process.MainModule!.FileName, StringComparison.OrdinalIgnoreCase))
                {
                    found = true;
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                process.Dispose();
            }
        }
        return found;
    }

    /// <summary>Startet den Launcher; als Administrator über explorer.exe.</summary>
    public static void StartLauncher(string folder)
    {
        string target = Path.Combine(folder, LauncherExe);
        try
        {
            bool elevated;
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                elevated = new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
            }

            // When elevated, the start goes through explorer.exe so the launcher is not started
            // directly by this elevated process.
            if (elevated)
            {
                Process.Start(new ProcessStartInfo(
                    Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),
                        "explorer.exe"),
                    "\"" + target + "\"")
                { UseShellExecute = false });
            }
            else
            {
                Process.Start(new ProcessStartInfo(target)
                {
                    UseShellExecute = false,
                    WorkingDirectory = folder
                });
            }
        }
        catch (Exception)
        {
        }
    }

    // Deinstallieren.

    /// <summary>
    /// Entfernt den Launcher, auf Wunsch die Spiele und die Einstellungen,
    /// dazu die Verknüpfungen und den Registry-Eintrag.
    /// </summary>
    public static void Uninstall(string folder, bool removeGames,
        bool removeData, Action<string> stage)
    {
        stage("Закрываем лаунчер…");
        CloseLauncher(folder);

        stage("Удаляем лаунчер…");
        string target = Path.Combine(folder, LauncherExe);
        // This makes up to 10 tries with 300 ms pauses while the file is still locked, about 3 s
        // in total.
        for (int i = 0; i < 10 && File.Exists(target); i++)
        {
            TryDelete(target);
            if (File.Exists(target))
            {
                Thread.Sleep(300);
            }
        }
        if (File.Exists(target))
        {
            // The uninstall stops here before games, settings or the record are touched, so a
            // failed run can be repeated.
            throw new SetupException("Не удалось удалить лаунчер: он ещё запущен. Закройте его и повторите.");
        }
        TryDelete(target + ".old");
        TryDelete(target + ".setup");
        // This only works because the uninstall normally runs from a copy in the temp folder (see
        // RestartFromTemp).
        TryDelete(Path.Combine(folder, UninstallExe));

        if (removeGames)
        {
            stage("Удаляем файлы игр…");
            DeleteTree(Path.Combine(folder, GamesFolder));
        }
        else
        {
            // Without removeGames, only empty folders are removed. Games is handled before the
            // install folder, because the install folder can only be empty once Games is gone.
            TryDeleteEmpty(Path.Combine(folder, GamesFolder));
        }
        TryDeleteEmpty(folder);

        if (removeData)
        {
            stage("Удаляем настройки…");
            DeleteTree(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.ApplicationData), "CALRARO Games"));
            DeleteTree(Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "CALRARO Launcher"));
        }

        stage("Убираем ярлыки…");
        TryDelete(StartMenuShortcut);
        TryDelete(DesktopShortcut);
        try
        {
            // false means a missing key raises no error.
            Registry.CurrentUser.DeleteSubKeyTree(RecordKey, false);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Löscht einen Ordner samt Inhalt, ohne Papierkorb; Fehler werden übergangen.</summary>
    private static void DeleteTree(string folder)
    {
        try
        {
            DirectoryInfo dir = new DirectoryInfo(folder);
            if (!dir.Exists)
            {
                return;
            }
            // A junction or symbolic link is removed as a link. Its target and that target's files
            // stay untouched.
            if ((dir.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                // Bei einer Ordnerverknüpfung nur die Verknüpfung selbst entfernen, nicht ihren Inhalt.
                dir.Delete(false);
                return;
            }

            foreach (FileInfo file in dir.GetFiles())
            {
                try
                {
                    // This clears read-only and similar attributes, which would otherwise make
                    // Delete fail.
                    file.Attributes = FileAttributes.Normal;
                    file.Delete();
                }
                catch (Exception)
                {
                }
            }
            foreach (DirectoryInfo sub in dir.GetDirectories())
            {
                DeleteTree(sub.FullName);
            }
            // Non-recursive delete fails if anything inside could not be removed, and that error
            // is swallowed.
            dir.Delete(false);
        }
        catch (Exception)
        {
        }
    }

    // Registry und Verknüpfungen.

    /// <summary>Schreibt den Eintrag für „Programme und Features“.</summary>
    private static void WriteRecord(string folder, string exe)
    {
        try
        {
            using RegistryKey? key = Registry.CurrentUser.CreateSubKey(RecordKey);
            if (key == null) return;
            key.SetValue("DisplayName", ProductName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", "ООО «TALRINIA»");
            key.SetValue("DisplayIcon", exe);
            key.SetValue("InstallLocation", folder);
            key.SetValue("UninstallString", "\"" + Path.Combine(folder, UninstallExe) + "\" " + Program.UninstallArg);
            key.SetValue("URLInfoAbout", "https://launcher.example/games/");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            // The size is in KB, e.g. a 5,242,880-byte launcher gives 5120.
            key.SetValue("EstimatedSize", (int)(new FileInfo(exe).Length / 1024), RegistryValueKind.DWord);
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// The shortcut sits directly in the user's Start menu Programs folder.
    /// </summary>
    private static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);

    private static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    /// <summary>
    /// Legt eine Verknüpfung an; Fehler werden übergangen.
    /// </summary>
    private static void TryShortcut(string file, string target, string workingFolder, string description)
    {
        try
        {
            // The target folder may not exist yet, e.g. on a new profile.
            Directory.CreateDirectory(Path.GetDirectoryName(file)!);
            IShellLinkW link = (IShellLinkW)new ShellLink();
            link.SetPath(target);
            link.SetWorkingDirectory(workingFolder);
            link.SetDescription(description);
            // Index 0 is the first icon in the launcher exe.
            link.SetIconLocation(target, 0);
            ((System.Runtime.InteropServices.ComTypes.IPersistFile)link).Save(file, false);
            Marshal.FinalReleaseComObject(link);
        }
        catch (Exception)
        {
        }
    }

    private static string HashOf(string file)
    {
        using (FileStream stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (SHA256 hash = SHA256.Create())
        {
            return Hex(hash.ComputeHash(stream));
        }
    }

    private static string Hex(IEnumerable<byte> bytes)
    {
        StringBuilder text = new StringBuilder();
        foreach (byte b in bytes)
        {
            text.Append(b.ToString("x2"));
        }
        return text.ToString();
    }

    /// <summary>
    /// Missing files and locked files are both ignored. Callers check File.Exists themselves where
    /// the result matters.
    /// </summary>
    private static void TryDelete(string file)
    {
        try
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>Löscht einen Ordner, wenn er leer ist.</summary>
    private static void TryDeleteEmpty(string folder)
    {
        try
        {
            if (Directory.Exists(folder) && Directory.GetFileSystemEntries(folder).Length == 0)
            {
                Directory.Delete(folder, false);
            }
        }
        catch (Exception)
        {
        }
    }

    // COM-Schnittstelle für Verknüpfungen.

    /// <summary>Die COM-Klasse CLSID_ShellLink, die IShellLinkW liefert.</summary>
    [ComImport]
    [Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink
    {
    }

    [ComImport]
    [Guid("000214F9-0000-0000-C000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        /// <summary>
        /// The method order must follow the COM vtable of IShellLinkW exactly. Reordering or
        /// removing members breaks the calls.
        /// </summary>
        void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder file,
            int max, IntPtr data, int flags);
        void GetIDList(out IntPtr list);
        void SetIDList(IntPtr list);
        void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder name,
            int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder folder,
            int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string folder);
        void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder arguments,
            int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string arguments);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int show);
        void SetShowCmd(int show);
        void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder path,
            int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(IntPtr window, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
