namespace ZentaNo.Models
{
    /// <summary>
    /// Итог подготовки клиента: либо всё на месте, либо причина, которую видит игрок.
    /// </summary>
    public class BootstrapResult
    {
        public bool Success { get; private set; }

        /// <summary>Текст для игрока; null при успехе.</summary>
        public string Error { get; private set; }

        public static BootstrapResult Ok()
        {
            return new BootstrapResult { Success = true };
        }

        public static BootstrapResult Fail(string error)
        {
            return new BootstrapResult { Success = false, Error = error };
        }
    }
}
