/*
 * Brings a Revit process's main window to the foreground through user32 calls, restoring it first
 * when it is minimized.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace EvleDor.Core.Ai.Wizard
{
    // Trae al frente la ventana principal de un proceso de Revit, restaurandola
    // si esta minimizada.
    internal static class RevitWindow
    {
        /// <summary>
        /// Win32 SW_RESTORE command for ShowWindow.
        /// </summary>
        private const int SwRestore = 9;

        [DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool IsIconic(IntPtr hWnd);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int cmd);

        public static bool Front(int pid)
        {
            if (pid <= 0)
            {
                return false;
            }

            try
            {
                using (Process p = Process.GetProcessById(pid))
                {
                    // Only a process named Revit is accepted, so a pid now used by another program
                    // is left alone.
                    if (!string.Equals(p.ProcessName, "Revit", StringComparison.OrdinalIgnoreCase))
                    {
                        return false;
                    }

                    IntPtr hwnd = p.MainWindowHandle;
                    // A process with no main window handle gives false.
                    if (hwnd == IntPtr.Zero)
                    {
                        return false;
                    }

                    if (IsIconic(hwnd))
                    {
                        ShowWindow(hwnd, SwRestore);
                    }

                    // Returns whether Windows accepted the foreground change, which it may refuse.
                    return SetForegroundWindow(hwnd);
                }
            }
            catch (Exception)
            {
                // A pid with no running process makes GetProcessById throw, and that ends here as
                // false.
                return false;
            }
        }
    }
}
