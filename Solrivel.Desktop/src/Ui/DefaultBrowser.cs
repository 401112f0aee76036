using System;
using Microsoft.Win32;
using EvleDor.Core.Ai.Wizard;

namespace EvleDor.Ui
{
    /// <summary>
    /// Whether an https link has a browser to open in: the person's choice for https (its
    /// UserChoice association, else the https class), the program its open command runs, judged
    /// by <see cref="RevitChip.BrowserUsable"/>.
    /// </summary>
    internal static class DefaultBrowser
    {
        private const string UserChoice =
            @"Software\Microsoft\Windows\Shell\Associations\UrlAssociations\https\UserChoice";

        public static bool IsAvailable()
        {
            try
            {
                string progId;
                using (RegistryKey choice = Registry.CurrentUser.OpenSubKey(UserChoice))
                    progId = choice?.GetValue("ProgId") as string;
                if (string.IsNullOrEmpty(progId)) progId = "https";
                string command;
                using (RegistryKey open = Registry.ClassesRoot.OpenSubKey(progId + @"\shell\open\command"))
                    command = open?.GetValue("") as string;
                return RevitChip.BrowserUsable(Executable(command));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>The program an open command runs: its quoted first part, else up to ".exe", else up to the first space.</summary>
        private static string Executable(string command)
        {
            string c = (command ?? "").Trim();
            if (c.StartsWith("\"", StringComparison.Ordinal))
            {
                int close = c.IndexOf('"', 1);
                return close < 0 ? c.Substring(1) : c.Substring(1, close - 1);
            }
            int exe = c.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
            if (exe >= 0) return c.Substring(0, exe + 4);
            int space = c.IndexOf(' ');
            return space < 0 ? c : c.Substring(0, space);
        }
    }
}
