using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace MiriZa.Services
{
    /// <summary>
    /// Картинка с адреса в карточке сервера. Пустой или неверный адрес, сеть и битая картинка
    /// одинаково ничего не показывают, так запись на сайте не может положить карточки лаунчера.
    /// </summary>
    internal static class RemoteImage
    {
        /// <summary>
        /// onReady may never be called: a blank or relative URL, a non-HTTP(S) scheme or an
        /// exception during setup all return silently.
        /// </summary>
        public static void Load(string url, Action<ImageSource> onReady)
        {
            Uri source;

            if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out source))
            {
                return;
            }

            if (source.Scheme != Uri.UriSchemeHttp && source.Scheme != Uri.UriSchemeHttps)
            {
                return;
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.UriSource = source;
                // OnLoad decodes the whole image into memory at load time, so nothing is read
                // later when the image is drawn.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.EndInit();

                // An image that finished inside EndInit raises no DownloadCompleted, so it is
                // handed over right away.
                if (!bitmap.IsDownloading)
                {
                    onReady(bitmap);
                    return;
                }

                bitmap.DownloadCompleted += delegate(object s, EventArgs e) { onReady(bitmap); };
            }
            catch (Exception)
            {
            }
        }
    }
}
