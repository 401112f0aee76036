namespace EvleDor.Core.Ai.Meetings.Import
{
    public static class ImportStateKeys
    {
        /// <summary>
        /// A new ImportState member needs its own case, or it goes out as "unknown".
        /// </summary>
        public static string Wire(ImportState s) => s switch
        {
            ImportState.Ok => "ok",
            ImportState.EmptyFile => "empty-file",
            ImportState.FileTooLarge => "file-too-large",
            ImportState.UnsupportedFormat => "unsupported-format",
            ImportState.MalformedVtt => "malformed-vtt",
            ImportState.NotAZip => "not-a-zip",
            ImportState.PasswordProtected => "password-protected",
            ImportState.NoText => "no-text",
            ImportState.UnsupportedEncoding => "unsupported-encoding",
            ImportState.DecompressedTooLarge => "decompressed-too-large",
            ImportState.Unreadable => "unreadable",
            ImportState.TooManyLines => "too-many-lines",
            _ => "unknown"
        };

        public static string UiKey(ImportState s) => "meetings.import.state." + Wire(s);
    }

    /// <summary>Limits + policy thresholds (50 MB file / 32 MB decompressed / 100k lines /
    /// 48 hours); each is overridable per call so a unit test can exercise the limit
    /// WITHOUT an enormous fixture.</summary>
    public sealed class ImportOptions
    {
        public long MaxFileBytes { get; set; } = 50000000L;
        /// <summary>
        /// 33554432 bytes is 32 MiB.
        /// </summary>
        public long MaxDecompressedBytes { get; set; } = 33554432L;
        /// <summary>
        /// Caps decoded characters in a .docx body, separate from the byte limit.
        /// </summary>
        public long MaxTextChars { get; set; } = 5000000L;
        public int MaxLines { get; set; } = 100000;
        /// <summary>
        /// 172800 seconds is 48 hours.
        /// </summary>
        public double MaxDurationSec { get; set; } = 172800d;
        public double SpeakerMergeGapSec { get; set; } = 2.5;   // share one cue
        public double ClockRestartBackSec { get; set; } = 60;   // AC-M06-3
        // OOXML part markup cap (AC-WIZ-3); mutable for direct MarkupGuard tests.
        public int MaxMarkupBytes { get; set; } = 262144;
    }

    public sealed class ImportResult
    {
        public ImportState State { get; set; }
        public string StateKey => ImportStateKeys.Wire(State);
        public Transcript Transcript { get; set; }
        public int SkippedCues { get; set; }

        public string Encoding { get; set; } = "";

        public bool ClockRestarted { get; set; }
        /// <summary>
        /// -1 means no restart was found.
        /// </summary>
        public int ClockRestartLineIndex { get; set; } = -1;
    }
}
