/*
 * Makes sure the Java runtime that owns a given java.exe trusts the embedded GlobalSign Root R46
 * certificate by importing it into that runtime's cacerts store with keytool. Ensure finds keytool
 * and cacerts relative to the executable, then runs keytool -list for the alias. If the alias is
 * absent, it imports a temporary copy from ExtractCertificate, which checks the embedded bytes
 * against a SHA-256 value first. A marker file beside cacerts records that the check is done, so
 * later calls stop before starting any process. All failures are logged and swallowed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using ZentaNo.Helpers;

namespace ZentaNo.Services
{
    /// <summary>
    /// Добавляет корневой сертификат GlobalSign Root R46 в хранилище cacerts используемой Java,
    /// если его там ещё нет.
    /// </summary>
    internal static class JavaTrust
    {
        private const string Alias = "calraro_globalsign_r46";
        private const string MarkerName = "calraro-trust-r46.txt";
        private const string ResourceName = "QuaraTia.Games.Minecraft.Certificates.GlobalSign_Root_R46.cer";
        /// <summary>
        /// Lowercase hex without separators, because ExtractCertificate formats its computed hash
        /// the same way before comparing strings.
        /// </summary>
        private const string CertificateSha256 = "4fa3126d8d3a11d1c4855a4f807cbad6cf919d3a5a88b03bea2c6372d93c40c9";

        public static void Ensure(string javaExe)
        {
            try
            {
                // Goes two directories up from the executable. For example, root\bin\java.exe
                // gives root.
                string runtimeRoot = Path.GetDirectoryName(Path.GetDirectoryName(javaExe));
                string keytool = Path.Combine(runtimeRoot, "bin", "keytool.exe");
                string cacerts = Path.Combine(runtimeRoot, "lib", "security", "cacerts");
                // Fallback for the layout where the store sits under a jre subfolder of the
                // runtime root.
                if (!File.Exists(cacerts))
                    cacerts = Path.Combine(runtimeRoot, "jre", "lib", "security", "cacerts");
                if (!File.Exists(keytool) || !File.Exists(cacerts)) return;

                // The marker lives per runtime, next to the cacerts file that was actually chosen.
                string marker = Path.Combine(Path.GetDirectoryName(cacerts), MarkerName);
                if (File.Exists(marker))
                    return;

                // A non-zero exit is treated as "alias not present". This includes the -1 that Run
                // returns on timeout. changeit is the standard default cacerts password.
                if (Run(keytool, "-list -alias " + Alias + " -keystore \"" + cacerts + "\" -storepass changeit") != 0)
                {
                    // Null means the resource is missing or its hash does not match. Either way
                    // nothing is imported and no marker is written, so the next call tries again.
                    string tempCert = ExtractCertificate();
                    if (tempCert == null)
                        return;
                    try
                    {
                        int import = Run(keytool, "-importcert -noprompt -trustcacerts -alias " + Alias +
                                                  " -file \"" + tempCert + "\" -keystore \"" + cacerts + "\" -storepass changeit");
                        if (import != 0)
                        {
                            Logger.Warn("Не удалось добавить сертификат GlobalSign R46 в Java (" + runtimeRoot + "), код " + import);
                            // Returning here skips the marker write, so a failed import is retried
                            // on the next launch.
                            return;
                        }
                    }
                    finally { try { File.Delete(tempCert); } catch (Exception) { } }
                    Logger.Info("В Java добавлен корневой сертификат GlobalSign R46: " + runtimeRoot);
                }

                // Reached both when the alias already existed and after a successful import.
                File.WriteAllText(marker, "GlobalSign Root R46 added by CALRARO Games launcher" + Environment.NewLine);
            }
            catch (Exception ex)
            {
                // Exceptions from path handling, process start or file writes all end here, so
                // Ensure never throws to its caller.
                Logger.Warn("Не удалось проверить сертификаты Java: " + ex.Message);
            }
        }

        private static string ExtractCertificate()
        {
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(ResourceName))
            {
                if (stream == null) return null;
                // The whole resource is read into memory. A short read leaves trailing zeros,
                // which then fail the hash check.
                byte[] buffer = new byte[stream.Length];
                int offset = 0;
                while (offset < buffer.Length)
                {
                    int read = stream.Read(buffer, offset, buffer.Length - offset);
                    if (read <= 0) break;
                    offset += read;
                }
                using (SHA256 sha = SHA256.Create())
                {
                    string hash = BitConverter.ToString(sha.ComputeHash(buffer)).Replace("-", "").ToLowerInvariant();
                    if (hash != CertificateSha256) return null;
                }
                // A GUID-based name keeps concurrent calls from sharing one temporary file. The
                // caller deletes it in its finally block.
                string path = Path.Combine(Path.GetTempPath(), "calraro-r46-" + Guid.NewGuid().ToString("N") + ".cer");
                File.WriteAllBytes(path, buffer);
                return path;
            }
        }

        private static int Run(string exe, string arguments)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(exe, arguments);
            startInfo.UseShellExecute = false;
            startInfo.CreateNoWindow = true;
            startInfo.RedirectStandardOutput = true;
            startInfo.RedirectStandardError = true;
            startInfo.WorkingDirectory = Path.GetDirectoryName(exe);
            using (Process process = Process.Start(startInfo))
            {
                // Both redirected streams are drained without awaiting, so keytool cannot stall on
                // a full pipe. The text itself is discarded.
                process.StandardOutput.ReadToEndAsync();
                process.StandardError.ReadToEndAsync();
                // Waits at most 30000 ms. On timeout the process is killed and -1 is returned.
                if (!process.WaitForExit(30000))
                {
                    try { process.Kill(); } catch (Exception) { }
                    return -1;
                }
                return process.ExitCode;
            }
        }
    }
}
