using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuaraTia.Hub;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Картинки серверов по ссылкам шлюза. Загрузка и кэш на диске — те же, что у картинок
    /// концентратора (RemoteArt): без сети остаётся то, что уже скачивалось.
    /// </summary>
    internal static class PictureCache
    {
        /// <summary>
        /// Decoded pictures by width and URL, for this run. No locking: callers are on the UI
        /// thread, which the await resumes on.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> Pictures = new Dictionary<string, ImageSource>();

        /// <summary>
        /// Картинка, уменьшенная до decodeWidth пикселей по ширине; null — загрузить не удалось.
        /// </summary>
        public static async Task<ImageSource> GetAsync(string url, int decodeWidth)
        {
            if (string.IsNullOrWhiteSpace(url))
            {
                return null;
            }
            string key = decodeWidth + " " + url;
            ImageSource picture;
            if (Pictures.TryGetValue(key, out picture))
            {
                return picture;
            }

            // Свежая картинка с сайта; если её не скачать — копия из кэша.
            byte[] bytes = await RemoteArt.DownloadAsync(url);
            if (bytes != null)
            {
                RemoteArt.WriteCache(url, bytes);
            }
            else
            {
                bytes = RemoteArt.ReadCache(url);
            }
            picture = bytes != null ? Decode(bytes, decodeWidth) : null;
            if (picture != null)
            {
                Pictures[key] = picture;
            }
            return picture;
        }

        private static ImageSource Decode(byte[] bytes, int decodeWidth)
        {
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.StreamSource = new MemoryStream(bytes);
                if (decodeWidth > 0)
                {
                    image.DecodePixelWidth = decodeWidth;
                }
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                image.Freeze();
                return image;
            }
            catch (Exception)
            {
                // Undecodable bytes leave the placeholder.
                return null;
            }
        }
    }
}
