using System.Globalization;
using System.Windows.Controls;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Проверка числовых полей ввода.
    /// </summary>
    public static class ValidationHelper
    {
        /// <summary>
        /// Читает целое из поля, ограничивает его рамками min–max и пишет результат обратно в
        /// поле. Пустой или нечисловой текст заменяется на fallback. Например, "5000" при
        /// рамках 800–3840 даёт 3840, а "abc" — fallback.
        /// </summary>
        public static int NormalizeNumericBox(TextBox box, int min, int max, int fallback)
        {
            int value;
            string text = box.Text != null ? box.Text.Trim() : string.Empty;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
                value = fallback;

            if (value < min) value = min;
            if (value > max) value = max;

            box.Text = value.ToString(CultureInfo.InvariantCulture);
            return value;
        }
    }
}
