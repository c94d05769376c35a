using System;
using System.Runtime.InteropServices;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Сведения о компьютере для подсказки, сколько памяти отдать игре.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>Read once, on first access: physical memory does not change while running.</summary>
        private static readonly Lazy<int> LazyTotalMemoryMb = new Lazy<int>(ReadTotalMemoryMb);

        /// <summary>Объём оперативной памяти в МБ; 0, если узнать его не удалось.</summary>
        public static int TotalMemoryMb
        {
            get { return LazyTotalMemoryMb.Value; }
        }

        /// <summary>
        /// Сколько памяти разумно отдать игре: три четверти всей, остальное — системе.
        /// 16384 МБ дают 12288. Если объём неизвестен — значение по умолчанию.
        /// </summary>
        public static int RecommendedMaxMemoryMb
        {
            get
            {
                int total = TotalMemoryMb;
                return total > 0 ? total / 4 * 3 : Models.UserSettings.Default.Memory;
            }
        }

        private static int ReadTotalMemoryMb()
        {
            try
            {
                MemoryStatusEx status = new MemoryStatusEx();
                status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
                if (!GlobalMemoryStatusEx(ref status)) return 0;
                return (int)Math.Min(status.TotalPhys / (1024 * 1024), int.MaxValue);
            }
            catch (Exception ex)
            {
                Logger.Warn("Не удалось определить объём памяти: " + ex.Message);
                return 0;
            }
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MemoryStatusEx
        {
            public uint Length;
            public uint MemoryLoad;
            public ulong TotalPhys;
            public ulong AvailPhys;
            public ulong TotalPageFile;
            public ulong AvailPageFile;
            public ulong TotalVirtual;
            public ulong AvailVirtual;
            public ulong AvailExtendedVirtual;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
    }
}
