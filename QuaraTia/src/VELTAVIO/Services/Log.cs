using ZentaNo.Helpers;

namespace VELTAVIO.Services
{
    /// <summary>
    /// Журнал модуля SA:MP. Записи уходят в общий журнал лаунчера (ZentaNo.Helpers.Logger),
    /// который скрывает пароли и токены и не бросает исключений при сбое записи.
    /// </summary>
    internal static class Log
    {
        public static void Write(string message)
        {
            Logger.Info(message);
        }
    }
}
