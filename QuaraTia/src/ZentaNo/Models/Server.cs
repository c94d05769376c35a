using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace ZentaNo.Models
{
    /// <summary>
    /// Сервер из каталога. Поля онлайна и иллюстраций меняются после создания,
    /// поэтому класс уведомляет интерфейс об изменениях.
    /// </summary>
    public class Server : INotifyPropertyChanged
    {
        private int _onlinePlayers;
        private bool _isOnlineKnown;
        private bool _isServerUp;
        private ImageSource _icon;
        private ImageSource _background;

        // --- данные каталога ----------------------------------------------------

        public int Id { get; set; }

        /// <summary>Имя сервера в каталоге.</summary>
        public string Name { get; set; }

        /// <summary>Отображаемое имя; если не задано — совпадает с Name.</summary>
        public string DisplayName { get; set; }

        public string Description { get; set; }

        /// <summary>Адрес сервера Minecraft.</summary>
        public string IpAddress { get; set; }

        /// <summary>Порт сервера Minecraft; пусто — стандартный.</summary>
        public string Port { get; set; }

        /// <summary>Версия Minecraft для подписи.</summary>
        public string Version { get; set; }

        public string StarterId { get; set; }

        /// <summary>Готовый CDN-адрес иконки.</summary>
        public string IconUrl { get; set; }

        /// <summary>Готовый CDN-адрес фона.</summary>
        public string BackgroundUrl { get; set; }

        // Произвольные аргументы из каталога.
        public string Arg1 { get; set; }
        public string Arg2 { get; set; }
        public string Arg3 { get; set; }
        public string Arg4 { get; set; }
        public string Arg5 { get; set; }

        /// <summary>Моды есть у серверов со стартером 2 и 3.</summary>
        public bool HasMods
        {
            // Requires an exact ordinal match on "2" or "3". Null, " 2" or "02" all give false.
            get { return string.Equals(StarterId, "2", System.StringComparison.Ordinal) || string.Equals(StarterId, "3", System.StringComparison.Ordinal); }
        }

        /// <summary>Адрес:порт как показываем игроку; при стандартном порте — только адрес.</summary>
        public string FullAddress
        {
            // A null or empty port gives just the address, e.g. address "play" with port "25566"
            // gives "play:25566".
            get { return string.IsNullOrEmpty(Port) ? IpAddress : IpAddress + ":" + Port; }
        }

        /// <summary>Версия Minecraft ("Minecraft 1.7.10"); если версия не задана — просто "Minecraft".</summary>
        public string VersionLabel
        {
            get { return string.IsNullOrWhiteSpace(Version) ? "Minecraft" : "Minecraft " + Version; }
        }

        // --- данные онлайна ----------------------------------------------------

        public int OnlinePlayers
        {
            get { return _onlinePlayers; }
            set
            {
                // The equality guard skips redundant notifications. OnlineLabel has no setter and
                // depends on this value, so it is raised by hand.
                if (_onlinePlayers == value) return;
                _onlinePlayers = value;
                OnPropertyChanged();
                OnPropertyChanged("OnlineLabel");
            }
        }

        /// <summary>Удалось ли запросить состояние сервера вообще.</summary>
        public bool IsOnlineKnown
        {
            get { return _isOnlineKnown; }
            set
            {
                if (_isOnlineKnown == value) return;
                _isOnlineKnown = value;
                OnPropertyChanged();
                // IsServerDown and OnlineLabel derive from this field, so both are raised too. Any
                // new derived property must be added here and in IsServerUp.
                OnPropertyChanged("IsServerDown");
                OnPropertyChanged("OnlineLabel");
            }
        }

        /// <summary>Отвечает ли сам сервер Minecraft; игроков может не быть и при этом true.</summary>
        public bool IsServerUp
        {
            get { return _isServerUp; }
            set
            {
                if (_isServerUp == value) return;
                _isServerUp = value;
                OnPropertyChanged();
                OnPropertyChanged("IsServerDown");
                OnPropertyChanged("OnlineLabel");
            }
        }

        /// <summary>
        /// true, только когда состояние удалось запросить, а сервер не ответил.
        /// Пока состояние не запрашивали, false: не считаем,
        /// что сервер «выключен», не проверив этого.
        /// </summary>
        public bool IsServerDown { get { return _isOnlineKnown && !_isServerUp; } }

        /// <summary>Строка онлайна для отображения.</summary>
        public string OnlineLabel
        {
            get
            {
                // The unknown state is checked first, so a server that was never queried never
                // shows as switched off.
                if (!_isOnlineKnown) return "Онлайн: —";
                if (!_isServerUp) return "Сервер выключен";
                return "Онлайн: " + _onlinePlayers.ToString();
            }
        }

        // --- иллюстрации ------------------------------------------------------

        /// <summary>Иконка сервера.</summary>
        public ImageSource Icon
        {
            get { return _icon; }
            set
            {
                // Compared by reference. The same instance raises nothing, while a new instance
                // always raises, even if it shows the same picture.
                if (ReferenceEquals(_icon, value)) return;
                _icon = value;
                OnPropertyChanged();
            }
        }

        /// <summary>Фон сервера; может обновиться после начальной установки.</summary>
        public ImageSource Background
        {
            get { return _background; }
            set
            {
                if (ReferenceEquals(_background, value)) return;
                _background = value;
                OnPropertyChanged();
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            // The handler is copied so that one removed on another thread after the check cannot
            // cause a null call.
            var handler = PropertyChanged;
            if (handler != null)
                handler(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
