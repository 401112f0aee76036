using System;
using System.IO.Compression;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Meetings.Workspace
{
    /// <summary>Branding of the generated document. Logo travels as a
    /// data URI.</summary>
    public sealed class OfficeBrand
    {
        public string Name { get; set; } = "";
        /// <summary>
        /// The logo is carried inline as a data URI, not as a file path.
        /// </summary>
        public string LogoDataUri { get; set; } = "";
        public string AccentHex { get; set; } = "";
    }

    /// <summary>Everything the .docx generator needs — all already-present
    /// structured data.</summary>
    public sealed class SummaryDocumentInput
    {
        public MeetingMeta Meta { get; set; } = new MeetingMeta();
        public MeetingSummary Summary { get; set; } = new MeetingSummary();
        /// <summary>Project NAME, already resolved by the caller (empty when
        /// the meeting has no known project).</summary>
        public string ProjectName { get; set; } = "";
        /// <summary>The transcript, or null when missing.</summary>
        public Transcript? Transcript { get; set; }
        public OfficeBrand Brand { get; set; } = new OfficeBrand();
        /// <summary>
        /// The label is carried as given; the generator decides how it appears.
        /// </summary>
        public string ModelLabel { get; set; } = "";
        /// <summary>Local wall time of the footer line — injected so the
        /// builder stays Clock-free.</summary>
        public DateTime? LocalStart { get; set; }
        /// <summary>Display font family.</summary>
        public string FontFamily { get; set; } = "Heebo";
        /// <summary>false = embed the Latin-subset WOFF2 as the embedded font.</summary>
        public bool Hebrew { get; set; } = true;
        /// <summary>
        /// Either font may be null.
        /// </summary>
        public byte[]? FontWoff2 { get; set; }
        public byte[]? FontWoff2Latin { get; set; }
    }

    public static partial class SummaryDocument
    {
        /// <summary>
        /// One text from the string table in the document's language; a key the table lacks shows
        /// as the key itself, so a missing text stays visible.
        /// </summary>
        internal static string S(string key, bool hebrew)
        {
            return SolrivelStrings.Find(key, !hebrew) ?? key;
        }
    }
}
