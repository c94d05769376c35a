using System;

namespace ZentaNo.Models
{
    /// <summary>
    /// Сведения об обновлении лаунчера: версия, откуда её брать и что изменилось.
    /// </summary>
    public class UpdateInfo
    {
        public Version Version { get; set; }
        public string DownloadUrl { get; set; }
        public string Changelog { get; set; }
        public bool IsMandatory { get; set; }

        /// <summary>Ожидаемая SHA-256 загружаемого файла (hex).</summary>
        public string Sha256 { get; set; }

        /// <summary>Версия строкой, например "1.2.0"; если версии нет — "?".</summary>
        public string VersionString
        {
            // Version.ToString prints only the components that were set, e.g. new Version(1, 2)
            // gives "1.2".
            get { return Version != null ? Version.ToString() : "?"; }
        }
    }
}
