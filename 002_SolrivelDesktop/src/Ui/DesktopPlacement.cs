using System;
using System.Runtime.InteropServices;
using System.Windows;
using EvleDor.Core.Ai.MeetingsShell;

namespace EvleDor.Ui
{
    /// <summary>
    /// Where the window opens: the shell window's size and place (<see cref="ShellWindowFit"/>),
    /// first on the primary work area, then, once the window has a handle, on the monitor under
    /// the cursor in that monitor's own pixels and scale.
    /// </summary>
    internal static class DesktopPlacement
    {
        /// <summary>
        /// Win32 values: MONITOR_DEFAULTTONEAREST, SWP_NOZORDER and SWP_NOACTIVATE.
        /// </summary>
        private const uint DefaultToNearest = 2u;
        private const uint NoZOrder = 4u;
        private const uint NoActivate = 16u;

        [DllImport("user32.dll", EntryPoint = "GetCursorPos")]
        private static extern bool GetCursorPos(out Point32 point);

        [DllImport("user32.dll", EntryPoint = "MonitorFromPoint")]
        private static extern IntPtr MonitorFromPoint(Point32 point, uint flags);

        [DllImport("user32.dll", EntryPoint = "GetMonitorInfo", CharSet = CharSet.Unicode)]
        private static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfo info);

        [DllImport("shcore.dll", EntryPoint = "GetDpiForMonitor")]
        private static extern int GetDpiForMonitor(IntPtr monitor, int type, out uint x, out uint y);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        private static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int width, int height, uint flags);

        /// <summary>
        /// Before the window has a handle: the fit on the primary work area, in device-independent
        /// units (scale 1).
        /// </summary>
        public static void First(Window window)
        {
            Rect work = SystemParameters.WorkArea;
            ShellWindowPlace place = ShellWindowFit.Place(
                (int)work.Left, (int)work.Top, (int)work.Width, (int)work.Height, 1d);
            window.WindowStartupLocation = WindowStartupLocation.Manual;
            window.Left = place.X;
            window.Top = place.Y;
            window.Width = place.Width;
            window.Height = place.Height;
            window.MinWidth = place.MinWidth;
            window.MinHeight = place.MinHeight;
        }

        public static void Apply(Window window, IntPtr hwnd)
        {
            // Any failure, including a missing shcore.dll, keeps the placement First set.
            try
            {
                Point32 cursor;
                if (!GetCursorPos(out cursor)) return;
                IntPtr monitor = MonitorFromPoint(cursor, DefaultToNearest);
                // GetMonitorInfo requires the struct's size field to be filled in first.
                var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (!GetMonitorInfo(monitor, ref info)) return;

                uint dpiX, dpiY;
                // Type 0 is the effective DPI and 0 is S_OK; any failure falls back to scale 1.
                double scale = GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0 ? dpiX / 96d : 1d;
                Rect32 work = info.Work;
                ShellWindowPlace place = ShellWindowFit.Place(
                    work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top, scale);
                window.MinWidth = place.MinWidth;
                window.MinHeight = place.MinHeight;
                // Applied twice: the first move can change the window's DPI, which resizes it.
                for (int pass = 0; pass < 2; pass++)
                    SetWindowPos(hwnd, IntPtr.Zero, place.X, place.Y, place.Width, place.Height, NoZOrder | NoActivate);
            }
            catch (Exception)
            {
            }
        }

        private struct MonitorInfo
        {
            public int Size;
            public Rect32 Monitor;
            public Rect32 Work;
            public uint Flags;
        }

        private struct Point32
        {
            public int X;
            public int Y;
        }

        private struct Rect32
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
