/*
 * Describes a model the wizard works with, either a cloud model or a local file, and derives a
 * name to show for it. Kind is normalized so that only "cloud", trimmed and in any case, counts as
 * cloud, and every other value becomes "file".
 */
using System;

namespace EvleDor.Core.Ai.Wizard
{
    public sealed class ModelIdentity
    {
        public const string KindCloud = "cloud";   public const string KindFile = "file";

        public string Id { get; set; } = "";     public string Kind { get; set; } = KindFile;
        public string Path { get; set; } = "";   public string Title { get; set; } = "";
        public bool LinkRequested { get; set; }

        public bool IsCloud { get { return Kind == KindCloud; } }
        public bool IsKnown { get { return Id.Trim().Length > 0; } }

        public static string NormalizeKind(string kind)
        {
            // Cloud the only token that means otherwise; anything else is a candidate file.
            return string.Equals((kind ?? "").Trim(), KindCloud, StringComparison.OrdinalIgnoreCase) ? KindCloud : KindFile;
        }
        /// <summary>
        /// Falls back from a non-blank Title, to the file-name part of Path (file kinds only), and
        /// then to Id; if GetFileName throws, the name falls through to Id.
        /// </summary>
        public string DisplayName
        {
            get { string t = (Title ?? "").Trim(); if (t.Length > 0) return t;
                if (!IsCloud && (Path ?? "").Trim().Length > 0) { try { return System.IO.Path.GetFileName(Path); } catch (Exception) { } } return Id; }
        }
    }
}
