namespace ZentaNo.Models
{
    /// <summary>
    /// Ход подготовки клиента для окна прогресса.
    /// </summary>
    public class BootstrapProgress
    {
        public string Message { get; private set; }

        /// <summary>Доля выполненного, от 0 до 1.</summary>
        public double Fraction { get; private set; }

        public BootstrapProgress(string message, double fraction)
        {
            Message = message;
            Fraction = fraction;
        }
    }
}
