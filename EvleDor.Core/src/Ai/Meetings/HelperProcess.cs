using System;
using System.Diagnostics;
using System.Text;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// How the core starts the recording helper (Solrivel.Recorder.exe, a .NET Framework
    /// program): directly on Windows, under Mono elsewhere. Output is read as UTF-8 without a BOM,
    /// and no window is shown.
    /// </summary>
    internal static class HelperProcess
    {
        public static ProcessStartInfo StartInfo(string exe, string arguments)
        {
            bool windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
            return new ProcessStartInfo(windows ? exe : "mono", windows ? arguments : Quote(exe) + " " + arguments)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = new UTF8Encoding(false),
            };
        }

        /// <summary>Quotes one command-line argument so that it arrives as exactly that argument.</summary>
        public static string Quote(string arg)
        {
            var value = arg ?? "";
            var sb = new StringBuilder("\"");
            var backslashes = 0;
            foreach (var ch in value)
            {
                // Backslashes are held back because their meaning depends on what follows.
                // Example: a\"b becomes "a\\\"b"; C:\dir\ becomes "C:\dir\\" so the closing quote
                // stays a quote.
                if (ch == '\\') { backslashes++; continue; }
                if (ch == '"') { sb.Append('\\', backslashes * 2 + 1); sb.Append('"'); }
                else { sb.Append('\\', backslashes); sb.Append(ch); }
                backslashes = 0;
            }
            sb.Append('\\', backslashes * 2);
            sb.Append('"');
            return sb.ToString();
        }
    }
}
