using System;
using System.Text.RegularExpressions;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenviNia.Services
{
    // Модели серверов и учётной записи для экранов списка и выбора сервера.
    internal sealed class ServerInfo
    {
        // Латинские ники Имя_Фамилия: каждый фрагмент с заглавной буквы, остальные строчные.
        private static readonly Regex RoleplayNick = new Regex(@"\A[A-Z][a-z]{1,15}_[A-Z][a-z]{1,15}\z");
        // Прочие ники — латиница/цифры/_ . - от 3 до 32 знаков.
        private static readonly Regex PlainNick = new Regex(@"\A[A-Za-z0-9_.\-]{3,32}\z");

        public int Id;
        public string Name = "";
        public string Mode = "";
        public string ModeTitle = "";
        public string Description = "";
        public string IconUrl = "";
        public string BackgroundUrl = "";
        public int MaxPlayers;
        public string NickRule = "";                 // правило ника: клиент проверяет его до запроса
        public string AccountNick;                   // ник привязки на этом сервере, или null
        /// <summary>
        /// Derived from AccountNick. A blank nick means no character is bound on this server.
        /// </summary>
        public bool HasAccount { get { return !string.IsNullOrWhiteSpace(AccountNick); } }
        public bool CanPlay;                         // сервер разрешил вход этому сайт-аккаунту
        public string AccountProblem = "";           // почему сервер не разрешил

        /// <summary>
        /// Mode "rp" in any letter case selects the stricter nick pattern.
        /// </summary>
        public bool Roleplay
        {
            get { return string.Equals(Mode, "rp", StringComparison.OrdinalIgnoreCase); }
        }

        // Ник, который сервер примет: Имя_Фамилия на RP-серверах, иначе простой латинский ник.
        public bool NickAllowed(string nick)
        {
            return (Roleplay ? RoleplayNick : PlainNick).IsMatch(nick ?? "");
        }

        // Короткая метка для плиток без иконки: первые буквы слов ("Retro JG" -> "RJ").
        public string Monogram
        {
            get
            {
                // ModeTitle is preferred and Name is the fallback. Words starting with a
                // non-alphanumeric character add nothing, e.g. "(Beta) Roleplay" gives "R". An
                // empty source gives "".
                var source = string.IsNullOrWhiteSpace(ModeTitle) ? Name : ModeTitle;
                var result = "";
                foreach (string word in source.Split(new[] { ' ', '-', '_' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (char.IsLetterOrDigit(word[0]))
                    {
                        result += char.ToUpperInvariant(word[0]);
                    }
                    // Stops at two letters. The result can be shorter, or empty, when few words
                    // start with a letter or digit.
                    if (result.Length == 2)
                    {
                        break;
                    }
                }
                return result;
            }
        }
    }

    // Результат вызова API с различением ошибок: отказ сервера и проблема связи решают по-разному.
    internal sealed class ApiResult<T>
    {
        public ApiStatus Status;
        public T Data;
        public string Error;
        public bool NetworkFailure;

        public bool Success
        {
            get { return Status == ApiStatus.Ok; }
        }

        public static ApiResult<T> Ok(T data)
        {
            return new ApiResult<T> { Status = ApiStatus.Ok, Data = data };
        }

        /// <summary>
        /// Data stays at its default on failure. Read it only when Success is true.
        /// </summary>
        public static ApiResult<T> Fail(ApiStatus status, string error, bool networkFailure)
        {
            return new ApiResult<T> { Status = status, Error = error, NetworkFailure = networkFailure };
        }
    }

    // Загрузка картинок серверов.
    internal static class RemoteImage
    {
        // Картинку грузим асинхронно и отдельным запросом: зависший адрес не должен задерживать лаунчер.
        public static void Load(string url, Action<ImageSource> onReady)
        {
            // Only absolute http or https URLs load. Blank, relative or other-scheme URLs return
            // without ever calling onReady.
            if (string.IsNullOrWhiteSpace(url))
            {
                return;
            }
            Uri uri;
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out uri))
            {
                return;
            }
            if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
            {
                return;
            }
            try
            {
                var image = new BitmapImage();
                image.BeginInit();
                image.UriSource = uri;
                // OnLoad decodes the whole image at load time, so the bitmap does not depend on
                // the stream afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                image.EndInit();
                // Готовая картинка отдаётся сразу, иначе после окончания загрузки.
                if (!image.IsDownloading)
                {
                    onReady(image);
                    return;
                }
                // Only a completed download calls onReady. A failed one never does.
                image.DownloadCompleted += (s, e) => onReady(image);
            }
            catch (Exception) { }
        }
    }
}
