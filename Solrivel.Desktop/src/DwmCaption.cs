/*
 * Colors a window's OS-drawn title strip and border from a WindowChrome, on Windows 11 only. Apply
 * rejects a zero handle or null chrome, checks the OS through RtlGetVersion, then sets dark mode,
 * caption, border and text colors one attribute at a time. Failures are logged, not thrown: a
 * failed attribute is reported once per process, and an exception from the calls is logged and
 * swallowed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EvleDor.Core.Ai.Wizard;
using EvleDor.Core.Infra;

namespace Solrivel.Desktop
{
    /// <summary>
    /// Own title strip, OS-side (Windows 11 only). Called once per window, after
    /// source init. On Windows 10 every call is a silent no-op.
    /// </summary>
    internal static class DwmCaption
    {
        private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        private const int DWMWA_BORDER_COLOR = 34;
        private const int DWMWA_CAPTION_COLOR = 35;
        private const int DWMWA_TEXT_COLOR = 36;
        /// <summary>
        /// Windows 11 still reports major version 10, so only the build number separates it from
        /// Windows 10.
        /// </summary>
        private const int Windows11Build = 22000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct OsVersionInfo
        {
            public int Size;
            public int Major;
            public int Minor;
            public int Build;
            public int Platform;

            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
            public string CsdVersion;
        }

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(
            IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("ntdll.dll")]
        private static extern int RtlGetVersion(ref OsVersionInfo info);

        /// <summary>
        /// Attribute ids whose failure has already been logged; it is shared by every window and
        /// thread, so Set reads and writes it under a lock.
        /// </summary>
        private static readonly HashSet<int> Logged = new HashSet<int>();

        public static void Apply(IntPtr hwnd, WindowChrome chrome)
        {
            if (hwnd == IntPtr.Zero || chrome == null) return;
            if (!IsWindows11()) return;
            try
            {
                Set(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, chrome.Dark ? 1 : 0);
                Set(hwnd, DWMWA_CAPTION_COLOR, chrome.GroundColorRef);
                // The border takes the same ground color as the caption, so the frame and the
                // strip match.
                Set(hwnd, DWMWA_BORDER_COLOR, chrome.GroundColorRef);
                Set(hwnd, DWMWA_TEXT_COLOR, chrome.TextColorRef);
            }
            catch (Exception ex)
            {
                VsLog.Exception("DwmCaption.Apply", ex);
            }
        }

        /// <summary>
        /// A rejected call logs its HRESULT once per attribute and the strip
        /// stays the OS default.
        /// </summary>
        private static void Set(IntPtr hwnd, int attribute, int value)
        {
            int hr = DwmSetWindowAttribute(hwnd, attribute, ref value, sizeof(int));
            if (hr == 0) return;
            bool first;
            // Add returns false for an id already in the set, so two windows both failing on
            // attribute 35 produce a single log line.
            lock (Logged) { first = Logged.Add(attribute); }
            if (first)
            {
                VsLog.Write("DwmCaption: DwmSetWindowAttribute(" + attribute
                    + ") failed, HRESULT 0x" + hr.ToString("X8"));
            }
        }

        /// <summary>
        /// RtlGetVersion, not Environment.OSVersion: a manifest without the
        /// OS-version compatibility elements lies about the OS.
        /// </summary>
        private static bool IsWindows11()
        {
            try
            {
                // Size is set to the marshaled size, 276 bytes (five ints plus 128 UTF-16 chars),
                // before the call.
                OsVersionInfo info = new OsVersionInfo
                {
                    Size = Marshal.SizeOf(typeof(OsVersionInfo))
                };
                // A nonzero status counts as not Windows 11, so Apply leaves the strip as the OS
                // default.
                if (RtlGetVersion(ref info) != 0) return false;
                return info.Major >= 10 && info.Build >= Windows11Build;
            }
            catch
            {
                return false;
            }
        }
    }
}
