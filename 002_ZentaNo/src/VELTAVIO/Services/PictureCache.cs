using System;
using System.Threading.Tasks;
using System.Windows.Media;

namespace VELTAVIO.Services
{
    /// <summary>Картинки серверов по ссылкам шлюза.</summary>
    internal static class PictureCache
    {
        /// <summary>
        /// Картинка, уменьшенная до decodeWidth пикселей по ширине; null — загрузить не удалось.
        /// </summary>
        public static Task<ImageSource> GetAsync(string url, int decodeWidth)
        {
            throw new NotImplementedException();
        }
    }
}
