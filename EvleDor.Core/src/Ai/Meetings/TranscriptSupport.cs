/*
 * Provides the text and speaker helpers for transcripts. TextTokens splits text into whitespace
 * tokens and reduces each to a lowercase letters-and-digits key, which the stitcher compares at
 * seams. SpeakerTurns folds an ordered segment list into turns per voice. SpeakerNames keeps
 * cleaned custom names per speaker number and resolves a number to a SpeakerLabel whose string key
 * the UI formats.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>Comparison form only; the words the user sees are never changed.</summary>
    public static class TextTokens
    {
        /// <summary>
        /// The lookbehind splits only at whitespace that follows . ! ? or …, so the mark stays with
        /// its own sentence.
        /// </summary>
        private static readonly Regex SentenceBreak =
            new Regex("(?<=[.!?…])\\s+", RegexOptions.Compiled);

        /// <summary>Raw token split on whitespace, empty entries removed.</summary>
        public static string[] Split(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return new string[0];
            // A null separator array splits on any whitespace character.
            return text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        }

        /// <summary>
        /// Drops combining marks, punctuation and symbols, then lowercases invariantly: "Hello!"
        /// becomes "hello", "e" plus a combining acute becomes "e", and "—" becomes "".
        /// </summary>
        public static string Key(string token)
        {
            var sb = new StringBuilder(token.Length);
            foreach (char c in token)
            {
                UnicodeCategory cat = CharUnicodeInfo.GetUnicodeCategory(c);
                if (cat == UnicodeCategory.NonSpacingMark
                    || cat == UnicodeCategory.SpacingCombiningMark
                    || cat == UnicodeCategory.EnclosingMark)
                    continue;
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        public static List<string> Keys(string text)
        {
            // Tokens whose key comes out empty are left out, unlike Split followed by Key.
            return Split(text).Select(Key).Where(k => k.Length > 0).ToList();
        }

        /// <summary>Counts sentences ending in . ! ? or an ellipsis.</summary>
        public static int CountSentences(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
                return 0;
            // Text without end punctuation still counts as one sentence: "Hi. OK" gives 2.
            return SentenceBreak.Split(text.Trim()).Count(p => p.Trim().Length > 0);
        }
    }

    public static class SpeakerTurns
    {
        public const double DefaultMaxGapSec = 2.5;

        /// <summary>Same voice, still talking: one turn. Ordering is the caller's promise.</summary>
        public static List<SpeakerTurn> Merge(IReadOnlyList<TranscriptSegment> segs, double maxGapSec = DefaultMaxGapSec)
        {
            var turns = new List<SpeakerTurn>();
            foreach (TranscriptSegment s in segs)
            {
                if (string.IsNullOrWhiteSpace(s.Text))
                    continue;
                SpeakerTurn last = turns.Count > 0 ? turns[turns.Count - 1] : null;

                // Timed segments join only when close together. One without a clock
                // joins on the voice alone: otherwise it would start a fake turn of
                // its own and read as the wrong person's.
                bool timed = s.HasTime;
                // A segment with a null speaker never joins a turn, so each one starts its own.
                bool sameSpeaker = last != null && s.Speaker.HasValue && last.Speaker == s.Speaker;
                // The gap is measured from the turn's end: with the turn ending at 10.0, a start
                // of 12.4 joins (gap 2.4 ≤ 2.5) and 12.6 does not. Any overlap counts as close.
                bool close = !timed || last == null || s.StartSec - last.EndSec <= maxGapSec;
                if (last != null && sameSpeaker && close)
                {
                    last.Text = last.Text + " " + s.Text.Trim();
                    if (timed)
                        last.EndSec = Math.Max(last.EndSec, s.EndSec);
                }
                else
                {
                    // A new turn copies the segment's times, so an untimed segment opens a turn at
                    // -1.
                    turns.Add(new SpeakerTurn
                    {
                        Speaker = s.Speaker,
                        StartSec = s.StartSec,
                        EndSec = s.EndSec,
                        Text = s.Text.Trim(),
                    });
                }
            }
            return turns;
        }
    }

    /// <summary>The bundled string id the UI still has to format with the number.</summary>
    public sealed class SpeakerLabel
    {
        public const string DefaultLabelKey = "meetings.speaker.default";
        public const string UnknownLabelKey = "meetings.speaker.unknown";

        public int? Number { get; set; }
        public string CustomName { get; set; }
        public string StringKey { get; set; } = "";
    }

    /// <summary>Display names for speaker numbers.</summary>
    public sealed class SpeakerNames
    {
        public const int MaxNameLength = 60;

        public Dictionary<int, string> Names { get; set; } = new Dictionary<int, string>();

        public void Rename(int speaker, string name)
        {
            // A name that cleans to nothing removes the custom name, so the speaker falls back to
            // the default label.
            string clean = Clean(name);
            if (clean.Length == 0)
            {
                Names.Remove(speaker);
                return;
            }
            Names[speaker] = clean;
        }

        /// <summary>
        /// A null speaker gets the unknown key and no number. Any number gets the default key, with
        /// CustomName null when the speaker was never renamed.
        /// </summary>
        public SpeakerLabel Resolve(int? speaker)
        {
            if (!speaker.HasValue)
                return new SpeakerLabel { StringKey = SpeakerLabel.UnknownLabelKey };

            Names.TryGetValue(speaker.Value, out string customName);

            // One wire shape: the default id; the UI formats the number.
            return new SpeakerLabel
            {
                Number = speaker,
                CustomName = customName,
                StringKey = SpeakerLabel.DefaultLabelKey,
            };
        }

        private static string Clean(string s)
        {
            if (string.IsNullOrWhiteSpace(s))
                return "";

            var sb = new StringBuilder();
            foreach (char c in s)
            {
                // Removes control characters and the Unicode bidirectional marks, embeddings,
                // overrides and isolates, so a name cannot reorder the text shown around it.
                if (!char.IsControl(c)
                    && !(c >= '\u200e' && c <= '\u200f')
                    && !(c >= '\u202a' && c <= '\u202e')
                    && !(c >= '\u2066' && c <= '\u2069'))
                    sb.Append(c);
            }
            string t = sb.ToString().Trim();
            // The cap is in UTF-16 chars and is applied after trimming.
            return t.Length <= MaxNameLength ? t : t.Substring(0, MaxNameLength);
        }
    }
}
