namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>How an install ended; every kind but Success has its own text on the error screen.</summary>
    public enum OutcomeKind
    {
        Success,
        /// <summary>Another install was running (Windows Installer's 1618).</summary>
        Busy,
        /// <summary>The package beside the setup is missing or cannot be opened (1619).</summary>
        PackageMissing,
        Failed,
        /// <summary>The WebView2 runtime installer is not beside the setup.</summary>
        RuntimeMissing,
        RuntimeFailed,
    }

    public static class SetupOutcome
    {
        /// <summary>
        /// The payload's Windows Installer exit code, read with whether the app's exe is on disk:
        /// 0, 1641 and 3010 (done; a restart started or needed) count only when the exe is there.
        /// A payload that could not start at all reports -1, which is a failure like any other code.
        /// </summary>
        public static OutcomeKind Map(int exitCode, bool appOnDisk)
        {
            switch (exitCode)
            {
                case 0:
                case 1641:
                case 3010:
                    return appOnDisk ? OutcomeKind.Success : OutcomeKind.Failed;
                case 1618:
                    return OutcomeKind.Busy;
                case 1619:
                    return OutcomeKind.PackageMissing;
                default:
                    return OutcomeKind.Failed;
            }
        }
    }

    public enum RuntimeResult
    {
        Ok,
        /// <summary>No runtime installer beside the setup.</summary>
        InstallerMissing,
        /// <summary>The installer failed, or the runtime was still not found after it ran.</summary>
        Failed,
    }

    /// <summary>The WebView2 runtime the app's pages run in: where it is found and how it is installed.</summary>
    public static class WebView2Runtime
    {
        /// <summary>
        /// Where the runtime records its version ("pv"): under HKLM (32-bit view) for a per-machine
        /// install, under HKCU for a per-user one.
        /// </summary>
        public const string ClientKey = @"SOFTWARE\Microsoft\EdgeUpdate\Clients\{F3017226-FE2A-4295-8BDF-00C3A9A7E4C5}";

        /// <summary>Microsoft's Evergreen bootstrapper, shipped beside the setup; it downloads the runtime.</summary>
        public const string Installer = "MicrosoftEdgeWebview2Setup.exe";

        /// <summary>No UI; installs per user when not elevated.</summary>
        public const string InstallArguments = "/silent /install";

        /// <summary>A recorded version means the runtime is there, unless it is empty or 0.0.0.0.</summary>
        public static bool IsVersion(string pv)
        {
            return !string.IsNullOrEmpty(pv) && pv != "0.0.0.0";
        }

        public static OutcomeKind ToOutcome(RuntimeResult result)
        {
            switch (result)
            {
                case RuntimeResult.Ok: return OutcomeKind.Success;
                case RuntimeResult.InstallerMissing: return OutcomeKind.RuntimeMissing;
                default: return OutcomeKind.RuntimeFailed;
            }
        }
    }
}
