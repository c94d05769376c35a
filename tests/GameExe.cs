using System.Diagnostics;
using System.IO;
using System.Threading;

namespace QuaraTia.Tests
{
    /// <summary>
    /// A game exe for Process.Start under Mono: a shell script that writes its arguments and its working
    /// folder beside itself, so a test sees what a launch started.
    /// </summary>
    internal static class GameExe
    {
        public static void Lay(string path)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, "#!/bin/sh\nprintf '%s\\n' \"$*\" \"$PWD\" > \"$0.part\" && mv \"$0.part\" \"$0.started\"\n");
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
        }

        /// <summary>The arguments and the working folder of the started exe, waiting up to 10 s for it.</summary>
        public static string[] Started(string path)
        {
            string record = path + ".started";
            for (int i = 0; i < 100 && !File.Exists(record); i++) Thread.Sleep(100);
            return File.ReadAllLines(record);
        }
    }
}
