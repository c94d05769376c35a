/*
 * Holds the launch window size and memory and keeps them within fixed bounds. IsValid checks the
 * bounds, Clamped forces values into them, and ValidationMessage describes them to the user.
 */
using System;

namespace ZentaNo.Models
{
    /// <summary>
    /// Пользовательские параметры запуска, хранимые на сервере.
    /// </summary>
    public class UserSettings
    {
        public const int MinWidth = 800;
        public const int MaxWidth = 3840;
        public const int MinHeight = 480;
        public const int MaxHeight = 2160;
        public const int MinMemory = 1024;
        public const int MaxMemory = 16384;

        public int Width { get; set; }
        public int Height { get; set; }
        public int Memory { get; set; }

        /// <summary>Параметры по умолчанию.</summary>
        public static UserSettings Default
        {
            // Each read returns a new object, so callers may change it freely.
            get { return new UserSettings { Width = 925, Height = 530, Memory = 2048 }; }
        }

        /// <summary>Все значения укладываются в допустимые границы.</summary>
        public bool IsValid()
        {
            // Bounds are inclusive: 800×480 with 1024 MB passes, and a width of 799 fails.
            return Width >= MinWidth && Width <= MaxWidth
                && Height >= MinHeight && Height <= MaxHeight
                && Memory >= MinMemory && Memory <= MaxMemory;
        }

        public static string ValidationMessage
        {
            get
            {
                // Builds two lines from the same constants that IsValid checks, with
                // Environment.NewLine between resolution and memory.
                return string.Format(
                    "Разрешение: от {0}×{1} до {2}×{3}{4}Память: от {5} до {6} МБ",
                    MinWidth, MinHeight, MaxWidth, MaxHeight, Environment.NewLine, MinMemory, MaxMemory);
            }
        }

        public UserSettings Clone()
        {
            return new UserSettings { Width = Width, Height = Height, Memory = Memory };
        }

        /// <summary>
        /// Returns a new object with each value pulled into its range, and the original is
        /// unchanged; 5000×300 with 512 MB becomes 3840×480 with 1024 MB.
        /// </summary>
        public UserSettings Clamped()
        {
            return new UserSettings
            {
                Width = Clamp(Width, MinWidth, MaxWidth),
                Height = Clamp(Height, MinHeight, MaxHeight),
                Memory = Clamp(Memory, MinMemory, MaxMemory)
            };
        }

        private static int Clamp(int value, int min, int max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }
    }
}
