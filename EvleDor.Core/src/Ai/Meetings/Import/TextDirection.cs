using EvleDor.Core.Ai.Meetings.Infra;

namespace EvleDor.Core.Ai.Meetings.Import
{
    /// <summary>Bidirectional-text display policy (R-021-1).</summary>
    public static class TextDirection
    {
        /// <summary>The HTML <c>dir</c> attribute for transcript/snippet elements.</summary>
        public const string HtmlDirAttribute = "auto";

        /// <summary>The isolate pair that keeps a time label in left-to-right order
        /// inside right-to-left text.</summary>
        private const char Lri = '\u2066';   // LEFT-TO-RIGHT ISOLATE
        private const char Pdi = '\u2069';   // POP DIRECTIONAL ISOLATE

        public static TextDirectionKind Classify(string text)
        {
            bool rtl = false, ltr = false;
            foreach (var ch in text ?? "")
            {
                // Right-to-left letters are tested first, so a Hebrew letter never sets ltr;
                // digits and punctuation set neither.
                if (HebrewLanguageData.IsRightToLeft(ch)) rtl = true;
                else if (char.IsLetter(ch)) ltr = true;
            }
            if (rtl && ltr) return TextDirectionKind.Mixed;
            if (rtl) return TextDirectionKind.Rtl;
            if (ltr) return TextDirectionKind.Ltr;
            return TextDirectionKind.Neutral;
        }

        /// <summary>The results-line time label as DISPLAY text already isolated
        /// (D-FINDOC-3). Only the time is wrapped, never the prose.</summary>
        public static string TimeLabel(TranscriptSegment s)
        {
            if (!s.HasTime) return null;      // no time, no label
            // Wrapping the time in LRI...PDI keeps a value like "12:05" from being reordered in
            // right-to-left text.
            return Lri + TimeFmt.Mmss(s.StartSec) + Pdi;
        }
    }
}
