using System;
using System.Windows;
using EvleDor.Core.Ai.MeetingsShell;
using Solrivel.DesktopSetup;

namespace EvleDor.Ui
{
    /// <summary>
    /// Where the window opens: the shell window's size and place (<see cref="ShellWindowFit"/>),
    /// first on the primary work area, then, once the window has a handle, on the monitor under
    /// the cursor in that monitor's own pixels and scale, as the setup window does
    /// (<see cref="Placement"/>, built into this app from the setup's file).
    /// </summary>
    internal static class DesktopPlacement
    {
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
            Placement.Apply(window, hwnd);
        }
    }
}
