/*
 * Places the setup window on the monitor under the mouse cursor. Apply finds that monitor, reads
 * its work area and effective DPI, asks ShellWindowFit.Place for a rectangle and minimum size,
 * then sets the minimum on the WPF window and moves the native window with SetWindowPos. It needs
 * the window's handle, so it can only run once one exists. A failed call or any exception ends it
 * early and leaves the window where it already was.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using EvleDor.Core.Ai.MeetingsShell;

namespace Solrivel.DesktopSetup
{
    internal static class Placement
    {
        /// <summary>
        /// With this flag MonitorFromPoint returns the closest monitor when the cursor lies on
        /// none.
        /// </summary>
        private const uint DefaultToNearest = 2u;
        /// <summary>
        /// Together with NoActivate (4 | 16 = 20), the move keeps the window's z-order and does not
        /// activate it.
        /// </summary>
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

        public static void Apply(Window window, IntPtr hwnd)
        {
            try
            {
                Point32 cursor;
                if (!GetCursorPos(out cursor)) return;
                IntPtr monitor = MonitorFromPoint(cursor, DefaultToNearest);
                // GetMonitorInfo reads the size field to know which layout it is filling, so it is
                // set first; here 4 + 16 + 16 + 4 = 40 bytes.
                var info = new MonitorInfo { Size = Marshal.SizeOf(typeof(MonitorInfo)) };
                if (!GetMonitorInfo(monitor, ref info)) return;

                uint dpiX, dpiY;
                // Type 0 asks for the effective DPI, and 96 DPI is a scale of 1, so 144 DPI gives
                // 1.5. A non-zero result means the call failed and the scale falls back to 1.
                double scale = GetDpiForMonitor(monitor, 0, out dpiX, out dpiY) == 0 ? dpiX / 96d : 1d;
                Rect32 work = info.Work;
                ShellWindowPlace place = ShellWindowFit.Place(work.Left, work.Top, work.Right - work.Left, work.Bottom - work.Top, scale);
                window.MinWidth = place.MinWidth;
                window.MinHeight = place.MinHeight;
                // Applied twice: the first move can change the window's DPI, which resizes it.
                for (int pass = 0; pass < 2; pass++)
                    SetWindowPos(hwnd, IntPtr.Zero, place.X, place.Y, place.Width, place.Height, NoZOrder | NoActivate);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The field order follows the native monitor-information layout that the call fills in
        /// place.
        /// </summary>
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
