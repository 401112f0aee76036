using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>The installed app's names and places.</summary>
    public static class InstalledApp
    {
        public const string ProcessName = "Solrivel.Desktop";

        public const string BridgeFile = "solrivel-mcp.exe";

        public static string ExePath(string folder)
        {
            return Path.Combine(folder, ProcessName + ".exe");
        }

        /// <summary>Where the Revit panel looks for the bridge (the core's McpHost.BridgePath), per user.</summary>
        public static string BridgePath()
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Garvavel", "bin", BridgeFile);
        }
    }

    /// <summary>
    /// This computer as the setup sees it: running programs, the WebView2 runtime, and the payload
    /// (a Windows Installer package beside the setup, installed per user).
    /// </summary>
    public static class Machine
    {
        public const string Package = "Solrivel.Desktop.msi";

        /// <summary>The package records the install folder here (value InstallLocation).</summary>
        private const string AppKey = @"Software\Garvavel\SOLRIVEL";

        public static string LogPath
        {
            get { return Path.Combine(Path.GetTempPath(), "Solrivel-Setup.log"); }
        }

        public static bool RevitRunning()
        {
            return Running("Revit");
        }

        public static bool AppRunning()
        {
            return Running(InstalledApp.ProcessName);
        }

        public static bool RuntimePresent()
        {
            using (RegistryKey machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                if (WebView2Runtime.IsVersion(Read(machine, WebView2Runtime.ClientKey, "pv"))) return true;
            }
            return WebView2Runtime.IsVersion(Read(Registry.CurrentUser, WebView2Runtime.ClientKey, "pv"));
        }

        public static RuntimeResult InstallRuntime()
        {
            string installer = Beside(WebView2Runtime.Installer);
            if (!File.Exists(installer)) return RuntimeResult.InstallerMissing;
            // The installer's own success is checked against the registry it should have written.
            return Run(installer, WebView2Runtime.InstallArguments) == 0 && RuntimePresent() ? RuntimeResult.Ok : RuntimeResult.Failed;
        }

        /// <summary>Null when the app was never installed for this user.</summary>
        public static string PreviousInstallLocation()
        {
            string folder = Read(Registry.CurrentUser, AppKey, "InstallLocation");
            return string.IsNullOrEmpty(folder) ? null : folder;
        }

        /// <summary>An update stays where the app is; a fresh install goes under the user's Programs folder.</summary>
        public static string InstallFolder()
        {
            return PreviousInstallLocation()
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", SetupInfo.Brand);
        }

        /// <summary>Runs the package without UI and returns msiexec's exit code (-1 when it could not start).</summary>
        public static int RunPayload(bool desktopShortcut)
        {
            // A log left by an earlier run would otherwise be shown for this one.
            try
            {
                File.Delete(LogPath);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            string arguments = "/i \"" + Beside(Package) + "\" /qn /norestart"
                // A trailing backslash before the closing quote would escape it.
                + " INSTALLFOLDER=\"" + InstallFolder().TrimEnd('\\') + "\""
                + " DESKTOPSHORTCUT=" + (desktopShortcut ? "1" : "0")
                + " /l*v \"" + LogPath + "\"";
            return Run("msiexec.exe", arguments);
        }

        /// <summary>
        /// Puts the bridge the package installed where the Revit panel looks for it. A fresh install
        /// enables it; an update refreshes a bridge that is in place and leaves off one the user
        /// removed. A bridge in use keeps its old copy.
        /// </summary>
        public static void EnableBridge(bool fresh)
        {
            string source = Path.Combine(InstallFolder(), InstalledApp.BridgeFile);
            string target = InstalledApp.BridgePath();
            if (!File.Exists(source) || !fresh && !File.Exists(target)) return;
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(source, target, true);
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        public static bool OpenApp()
        {
            string exe = InstalledApp.ExePath(InstallFolder());
            try
            {
                using (Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(exe) }))
                {
                }
                return true;
            }
            catch (Win32Exception)
            {
                return false;
            }
        }

        private static string Beside(string file)
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file);
        }

        private static bool Running(string name)
        {
            Process[] found = Process.GetProcessesByName(name);
            foreach (Process p in found) p.Dispose();
            return found.Length > 0;
        }

        private static string Read(RegistryKey root, string path, string name)
        {
            using (RegistryKey key = root.OpenSubKey(path))
            {
                return key?.GetValue(name) as string;
            }
        }

        private static int Run(string file, string arguments)
        {
            try
            {
                using (Process p = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true }))
                {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Win32Exception)
            {
                return -1;
            }
        }
    }
}
