/*
 * Result and settings types for glossary term correction: suggestions for words that look like a
 * heard version of a glossary term, rejections with the reason a candidate was refused, and
 * per-token changes. Setters on the suggestion and rejection types are internal, so outside code
 * reads them but cannot set them. Every caution and rejection reason maps to a fixed lowercase
 * code string.
 */
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Meetings.Workspace;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>One word that looks like a heard version of a glossary term.</summary>
    public sealed class TermSuggestion
    {
        /// <summary>
        /// AddConflict records ids of other suggestions, and ConflictsWith lists them.
        /// </summary>
        public int Id { get; internal set; }
        public int SegmentIndex { get; internal set; }
        public int TokenIndex { get; internal set; }
        /// <summary>
        /// CharStart and CharLength form the half-open range Overlaps compares: 3–7 and 6–9 in one
        /// segment overlap, while 3–7 and 7–9 do not.
        /// </summary>
        public int CharStart { get; internal set; }        // UTF‑16, in the segment's stored text
        public int CharLength { get; internal set; }
        public string Original { get; internal set; } = "";
        public string Proposed { get; internal set; } = "";
        public string Term { get; internal set; } = "";    // The glossary spelling
        public SuggestionState State { get; internal set; }
        /// <summary>
        /// Read through CautionReasons, Caution and CautionCodes; AddCaution appends to it.
        /// </summary>
        private CautionReason[] _cautions = new CautionReason[0];
        /// <summary>
        /// Reading returns a read-only wrapper over a copy, and setting stores a copy, so the
        /// caller and the suggestion never share the array.
        /// </summary>
        public IReadOnlyList<CautionReason> CautionReasons { get => System.Array.AsReadOnly((CautionReason[])_cautions.Clone()); internal set => _cautions = value.ToArray(); }
        /// <summary>
        /// True as soon as any reason has been recorded.
        /// </summary>
        public bool Caution => _cautions.Length > 0;
        public IReadOnlyList<string> CautionCodes => System.Array.AsReadOnly(_cautions.Select(CautionCode).ToArray());
        private string[] _alternatives = new string[0];
        public IReadOnlyList<string> Alternatives { get => System.Array.AsReadOnly((string[])_alternatives.Clone()); internal set => _alternatives = value.ToArray(); }
        private int[] _conflicts = new int[0];
        /// <summary>
        /// ConflictsWith has no setter; only AddConflict fills it.
        /// </summary>
        public IReadOnlyList<int> ConflictsWith => System.Array.AsReadOnly((int[])_conflicts.Clone());

        /// <summary>
        /// Each reason or conflict id is recorded once, in the order first added.
        /// </summary>
        internal void AddCaution(CautionReason r) { if (!_cautions.Contains(r)) _cautions = _cautions.Concat(new[] { r }).ToArray(); }
        internal void AddConflict(int id) { if (!_conflicts.Contains(id)) _conflicts = _conflicts.Concat(new[] { id }).ToArray(); }

        // Two suggestions overlap when their character ranges in the same segment intersect
        internal bool Overlaps(TermSuggestion o) => ReferenceEquals(o, this) ? false
            : SegmentIndex == o.SegmentIndex && CharStart < o.CharStart + o.CharLength && o.CharStart < CharStart + CharLength;

        /// <summary>
        /// The default arm returns negating_prefix, so any reason without its own arm gets that
        /// code.
        /// </summary>
        public static string CautionCode(CautionReason r) => r switch
        {
            CautionReason.CommonWord => "common_word",
            CautionReason.ShortTerm => "short_term",
            CautionReason.MultiTokenRun => "multi_token_run",
            CautionReason.MultiWordTerm => "multi_word_term",
            CautionReason.PrefixDropped => "prefix_dropped",
            CautionReason.AmbiguousTerm => "ambiguous_term",
            CautionReason.OverlappingSuggestion => "overlapping_suggestion",
            CautionReason.TermIsCommonWord => "term_is_common_word",
            _ => "negating_prefix",
        };
    }

    public sealed class TermRejection
    {
        public int SegmentIndex { get; internal set; }
        public string Original { get; internal set; } = "";
        public string Proposed { get; internal set; } = "";
        public TermRejectReason Reason { get; internal set; }
        /// <summary>
        /// Reasons without their own arm map to not_similar.
        /// </summary>
        public string Code => Code_(Reason);
        internal static string Code_(TermRejectReason r) => r switch
        {
            TermRejectReason.PureInsertion => "pure_insertion",
            TermRejectReason.PureDeletion => "pure_deletion",
            TermRejectReason.NotGlossaryTerm => "not_glossary_term",
            TermRejectReason.ProtectedWord => "protected_word",
            TermRejectReason.ContainsDigit => "contains_digit",
            TermRejectReason.RunTooLong => "run_too_long",
            TermRejectReason.PrefixChanged => "prefix_changed",
            TermRejectReason.RunSwallowsWord => "run_swallows_word",
            TermRejectReason.LineTooLong => "line_too_long",
            TermRejectReason.OneLetterWordDropped => "one_letter_word_dropped",
            _ => "not_similar",
        };
    }

    public sealed class TokenChange
    {
        public int Id { get; set; }
        public int SegmentIndex { get; set; }
        public int TokenIndex { get; set; }
        public string Original { get; set; } = "";
        public string Corrected { get; set; } = "";
        public TokenChangeKind Kind { get; set; }
        internal int Run { get; set; }
        /// <summary>
        /// Stays -1 until a position in the corrected segment is assigned.
        /// </summary>
        internal int NewIndex { get; set; } = -1;              // Position in the corrected segment
    }
    public sealed class TermCorrectionOptions
    {
        /// <summary>
        /// All defaults are set inline, so a new instance is usable as is.
        /// </summary>
        public double MaxTokenDelta { get; set; } = 0.03;
        public int MaxCharsPerBatch { get; set; } = 6000;
        /// <summary>
        /// A step that changed more than this share of a line's words is a rewrite, not a
        /// spelling fix, and does not reach the line.
        /// </summary>
        public double MaxLineTokenDeltaShare { get; set; } = 0.25;
        /// <summary>The per-line ceiling never applies below this many edits, so short lines are unaffected.</summary>
        public int MinLineTokenDelta { get; set; } = 2;
    }
}
