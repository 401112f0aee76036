using System;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>The setup's screens, in the order an install walks them; Error ends a failed one.</summary>
    public enum Screen
    {
        Welcome,
        Progress,
        Done,
        Error,
    }

    /// <summary>What the setup window knows, and the view draws from.</summary>
    public sealed class SetupState
    {
        /// <summary>The version being installed, shown on the welcome screen.</summary>
        public string Version { get; set; } = "";

        public bool RevitOpen { get; set; }

        /// <summary>Whether the install adds a desktop shortcut.</summary>
        public bool Desktop { get; set; }

        /// <summary>The app was running when Install was clicked.</summary>
        public bool AppOpen { get; set; }

        /// <summary>The WebView2 runtime had to be installed first, which adds a step.</summary>
        public bool RuntimeNeeded { get; set; }

        public bool PreparingRuntime { get; set; }

        /// <summary>Opening the installed app from the done screen failed.</summary>
        public bool OpenFailed { get; set; }

        /// <summary>From 0 to 1.</summary>
        public double Progress { get; set; }

        public Screen Screen { get; set; }

        public OutcomeKind Outcome { get; set; }

        /// <summary>The install log shown on the error screen; empty when there is none.</summary>
        public string LogPath { get; set; } = "";
    }

    /// <summary>What the view's buttons do; the window supplies each.</summary>
    public sealed class SetupActions
    {
        public Action Install { get; set; }

        public Action ToggleDesktop { get; set; }

        public Action OpenApp { get; set; }

        public Action Close { get; set; }
    }
}
