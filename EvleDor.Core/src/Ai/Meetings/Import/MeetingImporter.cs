using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Meetings.Import
{
    // Reads a WebVTT / DOCX / TXT the user already has — a caption file or a
    // transcript exported by some other tool — into a `Transcript`, so it then
    // runs through the SAME summarize / action-items / minutes pipeline.
    //
    // This is the only place the app reads files the user did not create, so
    // (SRS 4.2, 5.2, 8.8) the parser treats them as untrusted input:
    //   - every size, count and duration has a hard cap, because a DOCX is a
    //     zip bomb until proven otherwise;
    //   - it never opens a path, a URL or an embedded object, and the DOCX body
    //     it expands exists only in memory, only until it has been turned into
    //     text — it is not extracted to disk first;
    //   - a permission error or a timestamp that runs backwards is not a crash,
    //     it is a named, recoverable state (SRS 5.17).
    //
    public static class MeetingImporter
    {
        // ---- format detection ----------------------------------------

        // Timestamps: 00:01:02.500 / 0:01:02 / 01:02.500 (WebVTT).
        private static readonly Regex VttTime = new Regex(
            @"^(?:(\d+):)?(\d{1,2}):(\d{2})[.,](\d{1,3})$", RegexOptions.Compiled);
        // A timecode the way people write it in a pasted transcript.
        private static readonly Regex LineTime = new Regex(
            @"^[\[(]?(?:(\d{1,2}):)?(\d{1,2}):(\d{2})(?:[.,]\d{1,3})?[\])]?\s*[-\u2013]?\s*", RegexOptions.Compiled);
        // `Name: text`. The name is deliberately small: one short phrase, no
        // sentence punctuation, and the line must not be a timecode.
        //
        // The separator: a colon followed by whitespace, or a colon glued
        // directly to a letter. A digit right after the colon never matches,
        // so a clock such as `10:30` or `08:00:01.000` is not split here.
        private static readonly Regex NamePrefix = new Regex(
            @"^([^\s:：][^:：]{0,38}?)\s*[:：](?<sp>\s+(?=\S)|(?=\p{L}))(.+)$",
            RegexOptions.Compiled | RegexOptions.Singleline);
        // WebVTT cue markup: <b> <i> <v Name> <lang> <c.class> and the inline
        // timestamps some captioners emit. Stripped, the voice name is kept as
        // the speaker.
        private static readonly Regex Tag = new Regex(
            @"</?(?:c|i|b|u|ruby|rt)(?:\.[^\s>]*)*>|</?(?:v|lang)(?:\.[^\s>]*)*(?:\s[^>]*)?>|<(?:\d+:)?\d{1,2}:\d{2}[.,]\d{1,3}>",
            RegexOptions.Compiled);
        // Numeric character references. A caption may carry its text as
        // `&#1488;`-style references; they are decoded once, at the import
        // boundary, so the rest of the pipeline sees ordinary text exactly as
        // if it had been in the file. Malformed or out-of-range references are
        // left as the file wrote them — see DecodeEntities.
        private static readonly Regex NumericEntity =
            new Regex(@"&#(?:[xX]([0-9a-fA-F]{1,6})|(\d{1,7}));", RegexOptions.Compiled);

        // WebVTT blocks that are not cues.
        private static readonly Regex BlockKeyword =
            new Regex(@"^(?:NOTE|STYLE|REGION)(?:\s|$)", RegexOptions.Compiled);
        /// <summary>
        /// Only the first voice tag in a cue's body is captured; its name becomes the cue's speaker
        /// and the tag itself is stripped by Tag.
        /// </summary>
        private static readonly Regex VoiceTag =
            new Regex(@"<v(?:\.[^\s>]*)?\s+([^>]+)>", RegexOptions.Compiled);

        /// <summary>
        /// Only '\n' splits lines here; a trailing '\r' from CRLF text becomes a control character
        /// that Clean turns into whitespace and trims.
        /// </summary>
        private static readonly char[] NL = { '\n' };

        public static ImportResult ImportFile(string path, ImportOptions options = null)
        {
            // A null options argument means the defaults, so callers never have to build one.
            options = options ?? new ImportOptions();
            try
            {
                // A missing or blank path is reported as Unreadable, the same state as an I/O
                // failure.
                if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
                    return Named(ImportState.Unreadable);
                // Path.GetExtension keeps the leading dot, so ".VTT" compares equal to ".vtt"
                // after lowering.
                string ext = Path.GetExtension(path).ToLowerInvariant();
                if (!IsSupported(ext))
                    return Named(ImportState.UnsupportedFormat);
                // The length is checked before any read, so an oversized file is refused without
                // allocating its contents.
                long len = new FileInfo(path).Length;
                if (len == 0) return Named(ImportState.EmptyFile);
                // Before reading a byte into memory: the cap is the defence
                // against a file sized to exhaust it (SRS 8.8).
                if (len > options.MaxFileBytes) return Named(ImportState.FileTooLarge);
                // ImportBytes repeats the size and empty checks; that is harmless and keeps it
                // correct when called directly.
                return ImportBytes(File.ReadAllBytes(path), ext, options);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException
                                   || e is ArgumentException || e is NotSupportedException
                                   || e is OutOfMemoryException)
            {
                // OutOfMemoryException is included so that a file that fits the cap but still
                // exhausts memory ends as Unreadable, not a crash.
                return Named(ImportState.Unreadable);
            }
        }

        /// <summary>Import from memory. <paramref name="extension"/> is ".vtt",
        /// ".docx" or ".txt" and decides the parser regardless of the bytes.</summary>
        public static ImportResult ImportBytes(byte[] bytes, string extension,
            ImportOptions options = null)
        {
            options = options ?? new ImportOptions();
            // A null extension becomes empty and then fails IsSupported as UnsupportedFormat.
            string ext = (extension ?? "").ToLowerInvariant();
            // Accepts "vtt" as well as ".vtt"; an empty extension gets no dot and stays
            // unsupported.
            if (ext.Length > 0 && ext[0] != '.') ext = "." + ext;
            try
            {
                if (!IsSupported(ext))
                    return Named(ImportState.UnsupportedFormat);
                // Checked after the format test, so a null body with a bad extension reports
                // UnsupportedFormat, not EmptyFile.
                if (bytes == null || bytes.Length == 0)
                    return Named(ImportState.EmptyFile);
                if (bytes.Length > options.MaxFileBytes)
                    return Named(ImportState.FileTooLarge);

                // DOCX skips text decoding entirely; its own reader handles encoding and line
                // limits.
                if (ext == ".docx") return ImportDocx(bytes, options);

                string text;
                string encoding;
                if (!TextDecoder.TryDecode(bytes, out text, out encoding))
                    return Named(ImportState.UnsupportedEncoding);
                // A file of only whitespace decodes fine but is still reported as EmptyFile.
                if (text.Trim().Length == 0)
                    return Named(ImportState.EmptyFile);
                // Caption formats carry markup and blank separators, so they get a
                // generous but explicit limit on their own; otherwise a megabyte
                // of one-word cues could slip past MaxLines.
                if (CountLineBreaks(text) > (ext == ".vtt"
                        ? options.MaxLines * 8L : options.MaxLines))
                    return Named(ImportState.TooManyLines);

                // The same MaxLines bound is enforced again on cue count in ParseVtt and on line
                // count in ParseLines.
                ImportResult r = ext == ".vtt"
                    ? ParseVtt(text, options)
                    : ParseLines(text.Split(NL), "txt", options);
                // Set only on results from text files; a failed parse still records which encoding
                // was detected.
                r.Encoding = encoding;
                return r;
            }
            catch (Exception)
            {
                // Any parser exception becomes Unreadable, so malformed input never escapes as an
                // exception.
                return Named(ImportState.Unreadable);
            }
        }

        /// <summary>Counted without splitting, so the line limit is checked
        /// before any per-line work is done.</summary>
        private static int CountLineBreaks(string text)
        {
            // Only '\n' is counted, so a file using bare '\r' line ends counts as zero breaks
            // here.
            int n = 0;
            foreach (char c in text) if (c == '\n') n++;
            return n;
        }

        /// <summary>The file's extension alone chooses the parser; only these
        /// three formats are supported.</summary>
        private static bool IsSupported(string ext)
        {
            return ext == ".vtt" || ext == ".docx" || ext == ".txt";
        }

        /// <summary>
        /// A named state carries no transcript; only Build produces a result with State Ok.
        /// </summary>
        private static ImportResult Named(ImportState s)
        {
            return new ImportResult { State = s };
        }

        // ---- DOCX ----------------------------------------------------

        private static ImportResult ImportDocx(byte[] b, ImportOptions options)
        {
            // An OLE compound file rather than a zip: the container Word uses
            // for a password-protected document.
            if (b.Length >= 8 && b[0] == 0xD0 && b[1] == 0xCF && b[2] == 0x11 &&
                b[3] == 0xE0 && b[4] == 0xA1 && b[5] == 0xB1 && b[6] == 0x1A && b[7] == 0xE1)
                return Named(ImportState.PasswordProtected);
            // Anything not starting with the two zip signature bytes is refused before it reaches
            // the archive reader.
            if (b.Length < 4 || b[0] != 0x50 || b[1] != 0x4B)
                return Named(ImportState.NotAZip);
            // Extract is given the options so its own caps on expanded size and line count apply
            // during decompression.
            DocxText.Result r = DocxText.Extract(b, options);
            switch (r.Outcome)
            {
                // Each DocxText outcome maps to exactly one ImportState; an unrecognised outcome
                // falls to Unreadable.
                case DocxText.Outcome.TooLarge:
                    return Named(ImportState.DecompressedTooLarge);
                case DocxText.Outcome.TooManyLines:
                    return Named(ImportState.TooManyLines);
                case DocxText.Outcome.NotAZip:
                    return Named(ImportState.NotAZip);
                case DocxText.Outcome.UnsupportedEncoding:
                    return Named(ImportState.UnsupportedEncoding);
                case DocxText.Outcome.Ok:
                    break;
                default:
                    return Named(ImportState.Unreadable);
            }
            // A document whose paragraphs are all blank is NoText rather than EmptyFile, since the
            // file itself had bytes.
            if (r.Lines.All(l => string.IsNullOrWhiteSpace(l)))
                return Named(ImportState.NoText);
            return ParseLines(r.Lines, "docx", options);
        }

        // ---- WebVTT ---------------------------------------------------

        // A cue's start AND end, kept together until they have been ordered by
        // start. Voice is the WebVTT `<v Name>` tag, when there is one.
        private sealed class Cue
        {
            /// <summary>
            /// Both in seconds from the start of the media, as parsed by TryVttTime.
            /// </summary>
            public double Start;
            public double End;
            public string Voice;
            public string Text = "";
        }

        private static ImportResult ParseVtt(string text, ImportOptions options)
        {
            // The BOM is stripped and every line ending folded to '\n' before the header test and
            // block split.
            text = text.TrimStart('\uFEFF').Replace("\r\n", "\n").Replace('\r', '\n');
            // The header check is ordinal and case-sensitive: "webvtt" is MalformedVtt.
            if (!text.StartsWith("WEBVTT", StringComparison.Ordinal))
                return Named(ImportState.MalformedVtt);

            // Cues that fail timing or have no text are counted in skipped rather than failing the
            // whole file.
            var cues = new List<Cue>();
            int skipped = 0;
            // Blocks are separated by blank lines; a cue block is one that holds a
            // timing line. NOTE / STYLE / REGION blocks are dropped outright —
            // they can contain anything, and none of it is spoken words.
            foreach (string block in System.Text.RegularExpressions.Regex.Split(text, @"\n[ \t]*\n+"))
            {
                // Blank rows inside a block are dropped, so rows[0] is always the first non-empty
                // line.
                List<string> rows = block.Split('\n').Select(l => l.TrimEnd())
                    .Where(l => l.Length > 0).ToList();
                if (rows.Count == 0) continue;
                // The header block can carry extra lines; it is skipped as a whole.
                if (rows[0].StartsWith("WEBVTT", StringComparison.Ordinal)) continue;
                if (BlockKeyword.IsMatch(rows[0])) continue;
                // The first row containing "-->" is the timing line; any rows before it (a cue
                // identifier) are ignored.
                int timing = rows.FindIndex(l => l.Contains("-->"));
                if (timing < 0) continue;

                // More than one arrow on the line makes arrow.Length other than 2, and the cue is
                // skipped.
                string[] arrow = rows[timing].Split(new[] { "-->" }, StringSplitOptions.None);
                double start, end;
                // Settings after the end time, such as "align:start", are cut off at the first
                // space or tab before parsing.
                if (arrow.Length != 2
                    || !TryVttTime(arrow[0].Trim(), out start)
                    || !TryVttTime(arrow[1].Trim().Split(new[] { ' ', '\t' },
                        StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "", out end)
                    || end < start || end > options.MaxDurationSec)
                { skipped++; continue; }

                // Multi-line cue text is joined with single spaces into one segment.
                var body = string.Join(" ", rows.Skip(timing + 1));
                Match voice = VoiceTag.Match(body);
                // Tags are removed before entities are decoded, so an encoded "&lt;b&gt;" survives
                // as literal text instead of being stripped as markup.
                string plain = Clean(DecodeEntities(Tag.Replace(body, "")));
                // A cue whose text is only markup counts as skipped.
                if (plain.Length == 0) { skipped++; continue; }
                // Checked before adding, so at most MaxLines cues are kept; one more fails the
                // whole import.
                if (cues.Count >= options.MaxLines)
                    return Named(ImportState.TooManyLines);
                cues.Add(new Cue { Start = start, End = end, Text = plain,
                    Voice = voice.Success ? Clean(voice.Groups[1].Value) : null });
            }
            // A header with no usable cue is MalformedVtt, not NoText.
            if (cues.Count == 0) return Named(ImportState.MalformedVtt);
            // WebVTT does NOT guarantee cue order — a caption muxer can emit a
            // later cue first. Stable sort by start (SRS 8.8).
            cues = cues.OrderBy(c => c.Start).ToList();
            // Voice names are passed as Name, so Build does not look for a "Name:" prefix on those
            // lines.
            ImportResult r = Build(cues.Select(c => new RawLine
                { Start = c.Start, End = c.End, Text = c.Text, Name = c.Voice }).ToList(),
                "vtt", timed: true, options: options);
            // Set after Build so it is reported even though Build creates the result.
            r.SkippedCues = skipped;
            return r;
        }

        private static bool TryVttTime(string s, out double sec)
        {
            sec = 0;
            Match m = VttTime.Match(s);
            if (!m.Success) return false;
            // Hours are optional; "01:02.500" parses as 62.5 seconds.
            double h = m.Groups[1].Success ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
            double mi = double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
            double se = double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
            // The fraction is right-padded to milliseconds: ".5" becomes 500 ms, ".05" becomes 50
            // ms.
            string frac = m.Groups[4].Value.PadRight(3, '0');
            // Example: "01:02:03.5" gives 3600 + 120 + 3 + 0.5 = 3723.5 seconds.
            sec = h * 3600 + mi * 60 + se + double.Parse(frac, CultureInfo.InvariantCulture) / 1000.0;
            return true;
        }

        // ---- plain text (transcripts / DOCX) ---------------------------

        // Replaces `&lrm;`, `&rlm;`, `&nbsp;`, decimal and hex numeric
        // references, then `&lt;`, `&gt;`, `&quot;` and `&amp;`. A numeric
        // reference that is zero, beyond U+10FFFF or a UTF-16 surrogate is
        // left as written, so no unpaired surrogate can enter the text.
        private static string DecodeEntities(string s)
        {
            // Directional marks are dropped and a non-breaking space becomes an ordinary space
            // before numeric references are read.
            string t = s.Replace("&lrm;", "").Replace("&rlm;", "").Replace("&nbsp;", " ");
            return NumericEntity.Replace(t, m =>
            {
                int code;
                try
                {
                    // The regex caps digits at 6 hex or 7 decimal, so the parse cannot overflow an
                    // int; the catch is a fallback only.
                    code = m.Groups[1].Success
                        ? Convert.ToInt32(m.Groups[1].Value, 16)
                        : int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                }
                catch (Exception) { return m.Value; }
                // Surrogate code points are refused here because ConvertFromUtf32 would throw on
                // them.
                if (code <= 0 || code > 0x10FFFF || (code >= 0xD800 && code <= 0xDFFF))
                    return m.Value;
                // &amp; is replaced last, so "&amp;lt;" yields the literal text "&lt;", not "<".
                return char.ConvertFromUtf32(code);
            }).Replace("&lt;", "<").Replace("&gt;", ">")
              .Replace("&quot;", "\"").Replace("&amp;", "&");
        }

        // One parser used by both TXT and DOCX: a timestamp at the start of a
        // line (pasted from a transcript tool) or a name before the colon. It finds
        // out from the input whether time exists, rather than trusting a guess
        // made from the file extension.
        private static ImportResult ParseLines(IList<string> input, string format, ImportOptions options)
        {
            // Every line is cleaned and blank lines are dropped before counting, so MaxLines
            // applies to non-empty lines.
            List<string> lines = input.Select(l => Clean(l)).Where(l => l.Length > 0).ToList();
            if (lines.Count == 0) return Named(ImportState.NoText);
            if (lines.Count > options.MaxLines)
                return Named(ImportState.TooManyLines);

            // A line that is only a timecode does not count; the match must leave some text after
            // it.
            int withStamp = lines.Count(l => LineTime.IsMatch(l)
                && LineTime.Match(l).Length < l.Length);
            // The file is treated as timed only when at least half its lines start with a
            // timecode; e.g. 3 of 7 lines is untimed.
            bool timed = withStamp > 0 && !(withStamp * 2 < lines.Count);

            var raws = new List<RawLine>();
            // Text seen before the first timed line is held and prefixed to that line, so it is
            // not lost.
            string orphanStamp = "";
            foreach (string line in lines)
            {
                if (timed)
                {
                    Match m = LineTime.Match(line);
                    if (m.Success && m.Length < line.Length)
                    {
                        // Fractions of a second are matched but not used; line times are whole
                        // seconds.
                        double sec = (m.Groups[1].Success
                                        ? double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0) * 3600
                                   + double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) * 60
                                   + double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                        string text = line.Substring(m.Length).Trim();
                        if (orphanStamp.Length > 0)
                        {
                            text = orphanStamp + " " + text;
                            orphanStamp = "";
                        }
                        raws.Add(new RawLine { Start = sec, Text = text });
                    }
                    else if (raws.Count > 0)
                        // A continuation of the previous line.
                        raws[raws.Count - 1].Text += " " + line;
                    else
                        orphanStamp = orphanStamp.Length > 0 ? orphanStamp + " " + line : line;
                }
                else
                    raws.Add(new RawLine { Text = line });
            }

            int restartAt = -1;
            if (timed)
            {
                // Find a clock reset BEFORE sorting (SRS 8.8): a pasted
                // transcript that starts again at 00:00 must not be silently
                // rewritten into one long timeline.
                double seen = double.NegativeInfinity;
                // A line counts as a restart only if it falls more than ClockRestartBackSec below
                // the latest time seen; small backward steps are tolerated.
                for (int i = 0; i < raws.Count; i++)
                {
                    if (raws[i].Start < seen - options.ClockRestartBackSec)
                    { restartAt = i; break; }
                    seen = Math.Max(seen, raws[i].Start);
                }
                // When the clock restarted, the original order is kept, because sorting would
                // interleave the two timelines.
                if (restartAt < 0)
                    raws = raws.OrderBy(r => r.Start).ToList();

                // A line ends where the next later line starts, or else after an
                // estimate from its word count.
                double[] nextStart = new double[raws.Count];
                // Walked backwards so equal start times inherit the next strictly later start from
                // the line after them.
                for (int i = raws.Count - 1; i >= 0; i--)
                {
                    // The last line has no successor; -1 marks that its end must be estimated.
                    if (i == raws.Count - 1) { nextStart[i] = -1; continue; }
                    if (raws[i + 1].Start > raws[i].Start) nextStart[i] = raws[i + 1].Start;
                    else nextStart[i] = raws[i].Start == raws[i + 1].Start
                        ? nextStart[i + 1] : -1;
                }
                for (int i = 0; i < raws.Count; i++)
                {
                    double e = nextStart[i];
                    int words = TextTokens.Split(raws[i].Text).Length;
                    // Estimated at 0.4 seconds per word with a 2-second floor: a 10-word line with
                    // no later start lasts 4 seconds.
                    raws[i].End = e > raws[i].Start ? e : raws[i].Start + Math.Max(2, words * 0.4);
                }
            }

            // Untimed lines keep Start and End at -1; Build writes -1 for both when timed is
            // false.
            ImportResult r = Build(raws, format, timed, options);
            // The index refers to the position in the timed line list, after orphan and
            // continuation lines were merged.
            if (restartAt >= 0) { r.ClockRestarted = true; r.ClockRestartLineIndex = restartAt; }
            return r;
        }

        // ---- assembly, shared with nothing outside this file ------------

        private sealed class RawLine
        {
            public string Name;
            public double Start = -1, End = -1;
            public string Text = "";
        }

        /// <summary>The only place a <see cref="Transcript"/> is created for
        /// imported content. Normalizes speakers and merges turns.</summary>
        private static ImportResult Build(List<RawLine> raws, string format, bool timed,
            ImportOptions options)
        {
            // A `Name:` prefix is taken as a speaker only when at least two
            // distinct names occur and this one occurs at least twice.
            var counts = new Dictionary<string, int>();
            // Names are counted only for lines without a voice or other supplied name.
            foreach (RawLine r in raws)
                if (r.Name == null)
                {
                    var k0 = PrefixName(r.Text);
                    if (k0 != null) counts[k0] = counts.TryGetValue(k0, out int c) ? c + 1 : 1;
                }
            // Speaker detection is all or nothing for the file: with one distinct name, no prefix
            // is split off.
            bool speakers = counts.Count >= 2;

            var t = new Transcript
            {
                State = TranscriptState.Ok,
                IsImported = true,
                ImportFormat = format,
                EngineKind = EngineKind.Local,
                IsDraft = false,
                WerClass = "unmeasured",
                HasTimestamps = timed
            };
            // Ordinal keys: names differing only in case become separate speakers.
            var ids = new Dictionary<string, int>(StringComparer.Ordinal);

            foreach (RawLine raw in raws)
            {
                string text = raw.Text;
                string name = raw.Name;
                if (name == null)
                {
                    string prefixed = PrefixName(text);
                    // A name seen once is left in the text, even when other names qualify as
                    // speakers.
                    if (speakers && prefixed != null && counts[prefixed] >= 2)
                    {
                        name = prefixed;
                        // Group 2 is the text after the separator; the named group sp is excluded
                        // from the numbered groups.
                        text = NamePrefix.Match(text).Groups[2].Value.Trim();
                    }
                }
                // A line whose text is empty after the name is removed is dropped rather than
                // added as an empty segment.
                if (text.Length == 0) continue;

                int? spk = null;
                if (!string.IsNullOrWhiteSpace(name))
                {
                    string key = name.Trim();
                    int id;
                    if (!ids.TryGetValue(key, out id))
                    {
                        // Speaker ids start at 1 and follow first appearance in the (possibly
                        // sorted) order.
                        id = ids.Count + 1;
                        ids[key] = id;
                        t.SourceSpeakers.Rename(id, key);
                    }
                    spk = id;
                }
                t.Segments.Add(new TranscriptSegment
                {
                    StartSec = timed ? raw.Start : -1,
                    EndSec = timed ? Math.Max(raw.End, raw.Start) : -1,
                    Text = text,
                    Speaker = spk
                });
            }

            // Every line may have been dropped, so an empty result is NoText rather than an empty
            // transcript.
            if (t.Segments.Count == 0) return Named(ImportState.NoText);
            // Duration is the latest end, not the last segment's end, since a restarted clock
            // leaves lines unsorted.
            t.DurationSec = timed ? t.Segments.Max(s => s.EndSec) : 0;
            t.Turns = SpeakerTurns.Merge(t.Segments, options.SpeakerMergeGapSec);
            return new ImportResult { State = ImportState.Ok, Transcript = t };
        }

        // A plausible speaker name before the colon, or null: no sentence
        // punctuation, at most four words, not only digits.
        private static string PrefixName(string text)
        {
            Match m = NamePrefix.Match(text);
            if (!m.Success) return null;
            string name = m.Groups[1].Value.Trim();
            // Sentence punctuation or a slash means the prefix is prose or a path, not a name.
            if (name.Length == 0 || name.IndexOfAny(new[] { '.', '!', '?', ',', ';', '/', '\\' }) >= 0)
                return null;
            if (name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length > 4)
                return null;
            // A purely numeric prefix such as "12" is never a speaker.
            if (name.All(c => char.IsDigit(c) || c == ' ')) return null;
            // When the colon is glued to the next word, a name holding a digit
            // is refused, so a clock never turns into a speaker label.
            if (m.Groups["sp"].Length == 0)
            {
                // Example: "Room2:note" is refused, while "Room2: note" with a space is accepted.
                if (name.Any(c => char.IsDigit(c))) return null;
            }
            // A metadata label is not a person.
            foreach (string word in name.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
                if (HebrewLanguageData.LabelWords.Contains(
                    word.Trim(new[] { '-', '_', '(', ')' }).ToLowerInvariant()))
                    return null;
            return name;
        }

        private static string Clean(string s)
        {
            // Runs of whitespace and control characters collapse to one space; leading and
            // trailing gaps are trimmed.
            var sb = new StringBuilder(s.Length);
            bool gap = false;
            foreach (char c in s)
            {
                // BOMs and directional embedding / isolate controls carry no words
                // and would otherwise appear as garbage inside speaker names.
                if (c == '\uFEFF'
                    || (c >= '\u202A' && c <= '\u202E') || (c >= '\u2066' && c <= '\u2069'))
                    continue;
                // Control characters, including tabs and carriage returns, are treated as word
                // gaps rather than kept.
                if (char.IsWhiteSpace(c) || char.IsControl(c))
                { if (!gap && sb.Length > 0) sb.Append(' '); gap = true; continue; }
                sb.Append(c);
                gap = false;
            }
            return sb.ToString().Trim();
        }
    }
}
