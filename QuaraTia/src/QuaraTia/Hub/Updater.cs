using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace QuaraTia.Hub
{
    /// <summary>
    /// Url is absolute and on the manifest's scheme and host; Sha256 is 64 lower-case hex digits.
    /// </summary>
    internal sealed class UpdateInfo
    {
        public Version Version;
        public string Url, Sha256, Notes;
    }

    /// <summary>
    /// Self-updating of the one exe: it reads the signed update manifest, compares the version with
    /// its own, verifies the new exe by its SHA-256, then replaces itself (the running exe moves to
    /// *.old, the verified copy takes its place).
    /// </summary>
    internal static class Updater
    {
        /// <summary>
        /// \A and \z, unlike ^ and $, reject a trailing newline.
        /// </summary>
        private static readonly Regex HashFormat = new Regex(@"\A[0-9a-fA-F]{64}\z");
        private const int TimeoutMs = 10000;
        /// <summary>
        /// 64 MiB = 67,108,864 bytes; the download stops once the running total exceeds it.
        /// </summary>
        private const int MaxBytes = 64 * 1024 * 1024;

        private static string CurrentExe
        {
            get { using (var p = Process.GetCurrentProcess()) return p.MainModule.FileName; }
        }

        /// <summary>Removes the *.old exe left behind by the previous update.</summary>
        public static void CleanupOld()
        {
            // Errors are ignored, and a later start tries again.
            try { var old = CurrentExe + ".old"; if (File.Exists(old)) File.Delete(old); }
            catch (Exception) { }
        }

        public const string InstallRecordName = "CALRARO Games Launcher";

        /// <summary>Keeps the version in the uninstall entry current when this exe runs from the installed folder.</summary>
        public static void RefreshInstallRecord()
        {
            try
            {
                using (var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                    @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + InstallRecordName, true))
                {
                    if (key == null) return;
                    // A trailing backslash is dropped so a path with and without one compares
                    // equal, ignoring case.
                    var installed = (key.GetValue("InstallLocation") as string ?? "").TrimEnd('\\');
                    if (!string.Equals(installed, HubPaths.Root, StringComparison.OrdinalIgnoreCase)) return;
                    // Written only when it differs, so starts with an unchanged version leave the
                    // registry alone.
                    if (key.GetValue("DisplayVersion") as string != HubConfig.Version) key.SetValue("DisplayVersion", HubConfig.Version);
                }
            }
            catch (Exception) { }
        }

        private const string PublicKeyXml = "<RSAKeyValue><Modulus>89zlncMp99mwPb6BQ7Yq6ypPKx/gQEJ1SQRPgep0wb8vKDTHUnnz1XGJ5rjPCDfAc9KoSWtqilpydQXO/Ztun8/gbgt4DLERI8airOVgiNCkCw3TS6OL2l1i0bWC2RbPAQlgYTwOuh1H87EtfL8MasBLzH/lwd1xNime5L+4umWgvzZQG0efhkVf4hF0Aw2jxgrPy0dXuHxlVK97SKJbs9h60XhdNx+ELWdMFSMZMaF+NYyAchdEuHbIh98x+srA3KWxI14CtkwO6kjfsxtNMB+BG4canhtke0MbP6Hu75czoC6ZyCVJMPb86vi+zIp49sZ+u8CAcwivFtoaPamhdbJ06aCyeILU46snX+1JICKHm04JAbWEApX1mQV3R/DD+18Vv/pAKOmpVYV2laCtrIvnid3yC9VjgEEd1aC9+tIHC54yxdmJjNTt3yRjwgxWFo2ctc03Av2OMPbCYAQruRDck/lalPgqwSn1jhKiophHUtbmTtJPF3KGZQizXyX1</Modulus><Exponent>AQAB</Exponent></RSAKeyValue>";
        /// <summary>Checks the manifest's RSA signature over the product name, version and hash.</summary>
        internal static bool SignatureValid(string version, string sha256, string signature)
        {
            try
            {
                // The length cap comes before the Base64 decode and the RSA check.
                if (string.IsNullOrWhiteSpace(signature) || signature.Length > 2000) return false;
                // The signed text is "QuaraTia|<version>|<hash in lower case>", so the hash's
                // letter case in the manifest does not matter.
                var data = Encoding.UTF8.GetBytes("QuaraTia|" + version + "|" + sha256.ToLowerInvariant());
                using (var rsa = new RSACryptoServiceProvider())
                using (var sha = new SHA256CryptoServiceProvider())
                {
                    // The imported public key is not kept in a key container.
                    rsa.PersistKeyInCsp = false;
                    rsa.FromXmlString(PublicKeyXml);
                    // Bad Base64 throws and ends as false, like any other failure.
                    return rsa.VerifyData(data, sha, Convert.FromBase64String(signature.Trim()));
                }
            }
            catch (Exception) { return false; }
        }

        public static Task<UpdateInfo> CheckAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    Uri manifestUrl;
                    if (!Uri.TryCreate(HubConfig.UpdateUrl, UriKind.Absolute, out manifestUrl)) return null;
                    var req = (HttpWebRequest)WebRequest.Create(manifestUrl);
                    req.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                    req.Timeout = TimeoutMs; req.ReadWriteTimeout = TimeoutMs;
                    string json;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8))
                        json = sr.ReadToEnd();
                    var m = Json.ParseObject(json);
                    Version ver;
                    if (!Version.TryParse(Json.GetString(m, "version") ?? "", out ver)) return null;
                    // Only a strictly newer version counts. An unparsable HubConfig.Version throws
                    // and ends as null.
                    if (ver <= new Version(HubConfig.Version)) return null; // nothing newer
                    var sha256 = Json.GetString(m, "sha256") ?? "";
                    if (!HashFormat.IsMatch(sha256)) return null;
                    if (manifestUrl.Scheme != Uri.UriSchemeHttps) return null;
                    // ToString(3) throws for a two-part version such as "2.1", so the manifest
                    // needs at least three parts. A fourth part is not in the signed text.
                    if (!SignatureValid(ver.ToString(3), sha256, Json.GetString(m, "signature"))) return null;
                    Uri url;
                    // A relative url resolves against the manifest address.
                    if (!Uri.TryCreate(manifestUrl, Json.GetString(m, "url") ?? "", out url)) return null;
                    if (url.Scheme != manifestUrl.Scheme || !string.Equals(url.Host, manifestUrl.Host, StringComparison.OrdinalIgnoreCase)) return null;
                    // Lower case here matches the "x2" digest text that DownloadAsync compares
                    // with.
                    return new UpdateInfo { Version = ver, Url = url.AbsoluteUri, Sha256 = sha256.ToLowerInvariant(), Notes = (Json.GetString(m, "notes") ?? "").Trim() };
                }
                catch (Exception) { return null; }
            });
        }

        /// <summary>Returns the path to the downloaded and verified exe; null on any error.</summary>
        public static Task<string> DownloadAsync(UpdateInfo info)
        {
            return Task.Run(() =>
            {
                try
                {
                    var dir = Path.Combine(HubConfig.DataDirectory, "update");
                    Directory.CreateDirectory(dir);
                    // Fixed name: File.Create truncates whatever an earlier attempt left there.
                    var path = Path.Combine(dir, "QuaraTia.new.exe");
                    var req = (HttpWebRequest)WebRequest.Create(info.Url);
                    req.UserAgent = "CALRARO-Games-Launcher/" + HubConfig.Version;
                    // Timeout covers getting the response; each read of the body may wait up to 30
                    // s.
                    req.Timeout = TimeoutMs; req.ReadWriteTimeout = 30000;
                    using (var resp = (HttpWebResponse)req.GetResponse())
                    using (var rs = resp.GetResponseStream())
                    using (var fs = File.Create(path))
                    {
                        var buf = new byte[65536]; long total = 0; int n;
                        while ((n = rs.Read(buf, 0, buf.Length)) > 0)
                        {
                            total += n;
                            // Checked before writing, so no more than MaxBytes ever reaches the
                            // file.
                            if (total > MaxBytes) return null; // no normal build is anywhere near this
                            fs.Write(buf, 0, n);
                        }
                    }
                    // Hashed from the file on disk after it is closed, so the check covers exactly
                    // what Install will copy.
                    var sb = new StringBuilder(64);
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    using (var fs = File.OpenRead(path))
                        foreach (var b in sha.ComputeHash(fs)) sb.Append(b.ToString("x2"));
                    // Exact ordinal compare; both sides are lower-case hex.
                    if (sb.ToString() != info.Sha256) { File.Delete(path); return null; }
                    return path;
                }
                catch (Exception) { return null; }
            });
        }

        /// <summary>
        /// Hand the one exe over to the verified copy: the running exe can be renamed but not
        /// overwritten, so it moves to *.old and the new one is copied into our exact path, then
        /// started with --updated. If the copy fails the old exe is moved back.
        /// </summary>
        public static bool Install(string newExe)
        {
            var current = CurrentExe;
            var old = current + ".old";
            try
            {
                // A leftover *.old must go first, since File.Move fails when the target exists.
                if (File.Exists(old)) File.Delete(old);
                File.Move(current, old);
            }
            catch (Exception) { return false; }
            try { File.Copy(newExe, current, true); }
            catch (Exception) { try { File.Move(old, current); } catch (Exception) { } return false; }
            try { File.Delete(newExe); } catch (Exception) { }
            // A failed start still returns true, because the exe on disk is already the new one.
            try { Process.Start(new ProcessStartInfo(current, "--updated") { UseShellExecute = false }); }
            catch (Exception) { }
            return true;
        }
    }
}
