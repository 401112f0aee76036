using System;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>The project file facts for the assistant's chat: Workshared flag, last save, version and central model path.</summary>
    public sealed class RvtFileInfo
    {
        public bool? Worksharing { get; set; }
        public DateTime? LastSaveUtc { get; set; }
        /// <summary>Version, build and central path as read from the file. Empty strings when not read.</summary>
        public string RevitVersion { get; set; } = "";
        public string Build { get; set; } = "";
        public string CentralPath { get; set; } = "";

        /// <summary>Last path segment of a worksharing central model like UNC or a cloud id, for display. Empty when the field is unset.</summary>
        public string CentralName
        {
            get
            {
                // Trailing slashes are removed first so a path ending in a separator still gives
                // its last part. For example, "\\srv\proj\central.rvt\" becomes "central.rvt".
                var t = (CentralPath ?? "").Trim().TrimEnd('\\', '/');
                if (t.Length == 0) return "";
                // Both separator kinds are checked so that UNC paths and '/' style ids both work.
                int i = Math.Max(t.LastIndexOf('\\'), t.LastIndexOf('/'));
                return i < 0 ? t : t.Substring(i + 1);
            }
        }
    }
}
