/*
 * Hooks a borderless WPF window's message loop to handle WM_GETMINMAXINFO, the message in which
 * Windows asks for the window's size limits. The maximized position and size are set to the work
 * area of the monitor nearest the window. Apply only subscribes to SourceInitialized, because the
 * window handle needed for the hook exists from that point. The structs below mirror the native
 * layouts passed through lParam.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace ZentaNo.Helpers
{
    /// <summary>
    /// Ограничивает развёрнутое окно рабочей областью текущего монитора, а не всем экраном.
    /// Без этого на окне с WindowStyle="None" верхняя панель с кнопками уезжает за край экрана.
    /// </summary>
    public static class MaximizeFix
    {
        private const int WM_GETMINMAXINFO = 0x0024;
        private const int MONITOR_DEFAULTTONEAREST = 2;

        public static void Apply(Window window)
        {
            if (window == null) return;

            window.SourceInitialized += delegate
            {
                try
                {
                    HwndSource source = HwndSource.FromHwnd(new WindowInteropHelper(window).Handle);
                    if (source != null) source.AddHook(WindowProc);
                }
                catch (System.Exception ex)
                {
                    Logger.Warn("Не удалось подключить обработчик разворачивания: " + ex.Message);
                }
            };
        }

        private static System.IntPtr WindowProc(System.IntPtr hwnd, int msg, System.IntPtr wParam, System.IntPtr lParam, ref bool handled)
        {
            if (msg == WM_GETMINMAXINFO)
            {
                try
                {
                    AdjustMaximizedBounds(hwnd, lParam);
                    // Setting handled to true makes WPF skip default processing, so the adjusted
                    // structure written back is what Windows uses.
                    handled = true;
                }
                catch (System.Exception ex)
                {
                    Logger.Warn("Ошибка расчёта размеров окна: " + ex.Message);
                }
            }
            // Zero is the result Windows expects once WM_GETMINMAXINFO has been handled.
            return System.IntPtr.Zero;
        }

        private static void AdjustMaximizedBounds(System.IntPtr hwnd, System.IntPtr lParam)
        {
            MINMAXINFO info = (MINMAXINFO)Marshal.PtrToStructure(lParam, typeof(MINMAXINFO));

            System.IntPtr monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
            if (monitor == System.IntPtr.Zero) return;

            MONITORINFO monitorInfo = new MONITORINFO();
            // GetMonitorInfo reads cbSize to identify the structure it was given, so cbSize must
            // be set before the call.
            monitorInfo.cbSize = Marshal.SizeOf(typeof(MONITORINFO));
            if (!GetMonitorInfo(monitor, ref monitorInfo)) return;

            RECT work = monitorInfo.rcWork;
            RECT monitorBounds = monitorInfo.rcMonitor;

            // ptMaxPosition is relative to the monitor's top-left corner. Example: a
            // (0,0)-(1920,1080) monitor with a 40 px taskbar on the left has the work area
            // (40,0)-(1920,1080), giving position (40, 0) and size 1880x1080.
            info.ptMaxPosition.X = work.Left - monitorBounds.Left;
            info.ptMaxPosition.Y = work.Top - monitorBounds.Top;
            info.ptMaxSize.X = work.Right - work.Left;
            info.ptMaxSize.Y = work.Bottom - work.Top;

            // Writes the changed structure back into the buffer Windows passed in.
            Marshal.StructureToPtr(info, lParam, true);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT
        {
            public int X;
            public int Y;
        }

        /// <summary>
        /// The field order must match the native MINMAXINFO exactly, because the struct is
        /// marshalled directly from and back to lParam.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct MINMAXINFO
        {
            public POINT ptReserved;
            public POINT ptMaxSize;
            public POINT ptMaxPosition;
            public POINT ptMinTrackSize;
            public POINT ptMaxTrackSize;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct MONITORINFO
        {
            public int cbSize;
            public RECT rcMonitor;
            public RECT rcWork;
            public int dwFlags;
        }

        [DllImport("user32.dll")]
        private static extern System.IntPtr MonitorFromWindow(System.IntPtr hwnd, int flags);

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern bool GetMonitorInfo(System.IntPtr hMonitor, ref MONITORINFO lpmi);
    }
}
