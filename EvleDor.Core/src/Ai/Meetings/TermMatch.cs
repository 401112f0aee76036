namespace EvleDor.Core.Ai.Meetings;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

/// <summary>
/// Decides which glossary term a misheard transcript word stands for.
/// </summary>
/// <remarks>
/// The comparison is <b>orthographic</b>, not phonetic: a word and a term are
/// compared by their letters, with a weighted edit distance.
/// </remarks>
internal static class TermMatch
{
    // ----- sets ----------------------------------------------------------------

    /// <summary>
    /// Word sets a correction never touches: polarity, numbers, stop-words, units,
    /// calendar.
    /// </summary>
    private static readonly HashSet<string> Polarity = Fold(HebrewLanguageData.PolarityWordList);
    private static readonly HashSet<string> Numbers = Fold(HebrewLanguageData.NumberWordList);
    private static readonly HashSet<string> Stopwords = Fold(HebrewLanguageData.StopwordList);
    private static readonly HashSet<string> Units = Fold(HebrewLanguageData.UnitWordList);
    private static readonly HashSet<string> Calendar = Fold(HebrewLanguageData.CalendarWordList);

    /// <summary>Words too common for a glossary term to resemble — caution, not a block.</summary>
    private static readonly HashSet<string> CommonWords = Fold(HebrewLanguageData.CommonWordList);

    /// <summary>The negating prefixes, as one array so <c>StartsWith</c> can walk it.</summary>
    private static readonly string[] NegatingPrefixes =
        Fold(HebrewLanguageData.NegatingPrefixList).ToArray();

    /// <summary>The hyphenated-negation prefixes.</summary>
    private static readonly string[] NegatingHyphenPrefixes =
        Fold(HebrewLanguageData.NegatingHyphenPrefixList).ToArray();

    /// <summary>One-letter prefixes as a set, so the loop tests them by index.</summary>
    private static readonly HashSet<char> Prefixes =
        new HashSet<char>(HebrewLanguageData.OneLetterPrefixes);

    /// <summary>Letter pairs that sound alike, stored in both orders.</summary>
    private static readonly HashSet<string> PhoneticPairs = BuildPairs();

    /// <summary>Characters that join words in a token / hyphens of a hyphenated negation.</summary>
    private static readonly char[] WordJoiners = HebrewLanguageData.WordJoinerChars;
    private static readonly char[] Hyphens = HebrewLanguageData.HyphenChars;

    /// <summary>
    /// The ceiling for matching a glossary term against a misheard word,
    /// as a fraction of the longer string.
    /// </summary>
    internal const double MaxNormalisedDistance = 0.3;
    internal const double ShortWordMaxDistance = 0.5;

    /// <summary>A word shorter than this letter-count is allowed <see cref="ShortWordMaxDistance"/>.</summary>
    internal const int ShortWordLetters = 5;

    /// <summary>A term shorter than this gets a short-term caution.</summary>
    internal const int CautionMinTermLetters = 7;

    /// <summary>A line with more tokens than this is not corrected.</summary>
    internal const int MaxTokensPerLine = 1000;

    /// <summary>A term longer than this is ignored.</summary>
    internal const int MaxTermLetters = 80;

    /// <summary>
    /// Entries that normalise to nothing are dropped so no set holds the empty key.
    /// </summary>
    private static HashSet<string> Fold(IEnumerable<string> words) =>
        new HashSet<string>(words.Select(Norm).Where(k => k.Length > 0));

    /// <summary>
    /// The phonetic neighbour pairs, each stored in both letter orders; entries
    /// that are not exactly two letters are skipped.
    /// </summary>
    private static HashSet<string> BuildPairs()
    {
        var pairs = new HashSet<string>();
        foreach (var pair in HebrewLanguageData.PhoneticNeighbourPairs)
        {
            // Only two-letter entries are stored, so SubCost can look a pair up by a two-character
            // string in either order.
            if (pair.Length != 2) continue;
            pairs.Add(pair);
            pairs.Add(new string(new[] { pair[1], pair[0] }));
        }

        return pairs;
    }

    // ----- normalising ---------------------------------------------------------

    /// <summary>
    /// The comparison spelling of a token: <see cref="TextTokens.Key"/>'s cut of
    /// edge punctuation, plus final letters folded to their ordinary letter.
    /// </summary>
    internal static string Norm(string token)
    {
        // A null token is treated as empty and yields an empty key.
        var key = TextTokens.Key(token ?? "");
        var folded = new StringBuilder(key.Length);
        foreach (var c in key) folded.Append(HebrewLanguageData.FoldFinal(c));

        return folded.ToString();
    }

    // ----- protection ----------------------------------------------------------

    /// <summary>
    /// True when <paramref name="key"/>, or the same key with one or two leading
    /// prefix letters removed, is in any of <paramref name="sets"/>.
    /// </summary>
    private static bool InSet(string key, params HashSet<string>[] sets)
    {
        // Up to two leading letters are tried, and only while every stripped letter is a known
        // one-letter prefix; the first non-prefix letter ends the search.
        for (var strip = 0; strip <= 2; strip++)
        {
            // A strip that would leave nothing is never tested, so a bare prefix letter is not
            // looked up as an empty word.
            if (key.Length - strip < 1) break;
            var prefixOk = true;
            for (var i = 0; i < strip; i++)
                if (!Prefixes.Contains(key[i])) { prefixOk = false; break; }

            if (!prefixOk) break;

            var rest = key.Substring(strip);
            foreach (var set in sets)
                if (set.Contains(rest)) return true;
        }

        return false;
    }

    /// <summary>
    /// Tokens a change is never made across: empty tokens, tokens with digits,
    /// and polarity, number, stop-word, unit or calendar words, prefixed or not.
    /// </summary>
    internal static bool IsProtectedToken(string token)
    {
        if (string.IsNullOrEmpty(token)) return true;
        if (TermCorrector.HasDigit(token)) return true;

        var key = Norm(token);
        if (key.Length == 0) return true;

        // The whole key is checked first; the joined pieces below catch a protected word hidden
        // inside a compound such as a hyphenated token.
        if (InSet(key, Polarity, Numbers, Stopwords, Units, Calendar)) return true;

        // A punctuation-joined piece of a compound token is protected on its own.
        foreach (var piece in token.Split(WordJoiners))
        {
            var k = Norm(piece);
            if (k.Length > 0 && InSet(k, Polarity, Numbers, Stopwords, Units, Calendar))
                return true;
        }

        return false;
    }

    /// <summary>A glossary word that is itself polarity or number-semantic cannot
    /// be a correction target either.</summary>
    private static bool IsMeaningToken(string token)
    {
        // The whole token is also checked alongside its pieces, so a term is excluded whether the
        // meaning word stands alone or inside a compound.
        foreach (var piece in (token ?? "").Split(WordJoiners).Concat(new[] { token ?? "" }))
        {
            var k = Norm(piece);
            if (k.Length > 0 && InSet(k, Polarity, Numbers)) return true;
        }

        return false;
    }

    // ----- glossary picking ----------------------------------------------------

    /// <summary>
    /// Present glossary entries, normalised and longest first. <c>ignored</c> counts
    /// the non-empty entries that can never be corrected.
    /// </summary>
    internal static List<TermInfo> PrepareGlossary(IReadOnlyList<string> glossary, out int ignored)
    {
        ignored = 0;
        var terms = new List<TermInfo>();
        var seen = new HashSet<string>();
        foreach (var raw in glossary ?? new string[0])
        {
            var text = (raw ?? "").Trim();
            if (text.Length == 0) continue;
            var tokens = TextTokens.Split(text);
            var keys = tokens.Select(Norm).Where(k => k.Length > 0).ToArray();
            var joined = string.Concat(keys);
            // A term needs at least three letters once joined, so two-letter entries are counted
            // as ignored.
            var appliable =
                keys.Length > 0 &&
                joined.Length >= 3 &&
                joined.Length <= MaxTermLetters &&
                !TermCorrector.HasDigit(text) &&
                // glossary guard — a polarity/number word may be named, never replaced
                !tokens.Any(IsMeaningToken) &&
                // a term made only of protected words is never a correction target
                !(tokens.Length == 1
                    ? IsProtectedToken(tokens[0])
                    : tokens.All(IsProtectedToken));

            if (!appliable) { ignored++; continue; }
            // Duplicates are compared by their joined keys, so entries differing only in spacing,
            // edge punctuation or final letters collapse into the first one seen; they are not
            // counted as ignored.
            if (!seen.Add(joined)) continue;      // silent dedup
            terms.Add(new TermInfo { Text = string.Join(" ", tokens), Keys = keys, Joined = joined });
        }

        // Most words first, then by text in ordinal order.
        return terms.OrderByDescending(t => t.Keys.Length).ThenBy(t => t.Text, StringComparer.Ordinal).ToList();
    }

    // ----- distance ------------------------------------------------------------

    /// <summary>The substitution cost between two letters: 0 when equal, 0.5 for
    /// phonetic neighbours, 1 otherwise.</summary>
    private static double SubCost(char x, char y) =>
        x == y ? 0.0 : (PhoneticPairs.Contains(new string(new[] { x, y })) ? 0.5 : 1.0);

    /// <summary>
    /// Gap cost of one letter.
    /// </summary>
    /// <remarks>
    /// Only the four matres lectionis (א ה ו י) are cheap to drop or add;
    /// every other letter costs the full unit.
    /// </remarks>
    private static double GapCost(char c) =>
        "אהוי".IndexOf(c) >= 0 ? 0.5 : 1.0;

    /// <summary>
    /// Levenshtein with substitution 0 for identical, 0.5 for phonetically
    /// neighbouring pairs, 1 otherwise. Gap cost is <see cref="GapCost"/>'s on
    /// either side: 0.5 for a mater lectionis, 1 for every other letter.
    /// </summary>
    internal static double Distance(string a, string b)
    {
        var d = new double[a.Length + 1, b.Length + 1];
        // The first row and column charge each letter its own gap cost, so a leading mater
        // lectionis costs 0.5, not 1.
        for (var i = 1; i <= a.Length; i++) d[i, 0] = d[i - 1, 0] + GapCost(a[i - 1]);
        for (var j = 1; j <= b.Length; j++) d[0, j] = d[0, j - 1] + GapCost(b[j - 1]);

        for (var i = 1; i <= a.Length; i++)
            for (var j = 1; j <= b.Length; j++)
                d[i, j] = Math.Min(
                    Math.Min(d[i - 1, j] + GapCost(a[i - 1]), d[i, j - 1] + GapCost(b[j - 1])),
                    d[i - 1, j - 1] + SubCost(a[i - 1], b[j - 1]));

        return d[a.Length, b.Length];
    }

    /// <summary>Whether a transcript word and a glossary term are similar enough.</summary>
    /// <remarks>
    /// The ceiling is <c>0.3 × max(len)</c>, with a short-word rule
    /// (fewer than 5 letters → 0.5).
    /// </remarks>
    internal static bool IsSimilar(string heard, string term)
    {
        var allow = Math.Max(heard.Length, term.Length);
        // Two empty strings are never similar, so an empty key can never match a term.
        if (allow == 0) return false;
        // For example, a 10-letter pair may differ by 3.0, but a 4-letter pair only by 0.5: one
        // vowel-letter gap or one phonetic swap.
        var permitted = allow < ShortWordLetters ? ShortWordMaxDistance : MaxNormalisedDistance * allow;
        // Each unit of length difference costs at least 0.5 (the cheapest gap), so a difference of
        // 4 on a 10-letter pair (4 × 0.5 = 2 > 3) passes, while 8 fails without running the table.
        if (Math.Abs(heard.Length - term.Length) * 0.5 > permitted + 1e-9) return false;
        // The 1e-9 slack keeps sums of 0.5 steps that land exactly on the ceiling from failing
        // through floating-point rounding.
        return Distance(heard, term) <= permitted + 1e-9;
    }

    // ----- span alignment ------------------------------------------------------

    private static double AlignBest(string[] xs, string w, double[,] memo, int i, int pos)
    {
        var n = xs.Length;
        var wn = w.Length;
        // A split is valid only when the words have consumed every letter of the term exactly;
        // leftover letters make the path infinite.
        if (i == n) return pos == wn ? 0.0 : double.PositiveInfinity;
        if (!double.IsNaN(memo[i, pos])) return memo[i, pos];

        var best = double.PositiveInfinity;
        // last counts the words still to place after this one; each needs at least one letter, so
        // the loop bound reserves them.
        var last = n - i - 1;
        // The final word has no choice of length: it must take every remaining letter, so the loop
        // starts at that length and runs once.
        var minLen = last == 0 ? wn - pos : 1;
        for (var len = minLen; len >= 1 && pos + len + last <= wn; len++)
        {
            var piece = w.Substring(pos, len);
            if (!IsSimilar(xs[i], piece))
            {
                // The last word takes the rest of the term; there is no other length to try.
                if (last == 0) break;
                continue;
            }

            // Only pieces that pass IsSimilar are recursed into, so the total is a sum of per-word
            // distances that each sit under their own ceiling.
            var rest = AlignBest(xs, w, memo, i + 1, pos + len);
            if (!double.IsInfinity(rest)) best = Math.Min(best, Distance(xs[i], piece) + rest);
        }

        memo[i, pos] = best;
        return best;
    }

    /// <summary>
    /// Smallest total distance splitting one concatenated word into
    /// <c>xs.Length</c> consecutive non-empty pieces, each individually similar
    /// to its word; <c>∞</c> when no such split exists.
    /// </summary>
    /// <remarks>
    /// <c>memo</c> is filled with <c>NaN</c> as the not-yet-computed sentinel.
    /// </remarks>
    internal static double Align(string[] xs, string w)
    {
        // The memo is sized one past both lengths; the extra row is never read because AlignBest
        // returns before the lookup when i equals xs.Length.
        if (xs.Length == 0 || w.Length == 0 || xs.Length > w.Length) return double.PositiveInfinity;
        var memo = new double[xs.Length + 1, w.Length + 1];
        for (var i = 0; i <= xs.Length; i++)
            for (var j = 0; j <= w.Length; j++) memo[i, j] = double.NaN;

        return AlignBest(xs, w, memo, 0, 0);
    }

    /// <summary>
    /// The induced prefix a span needs to fit <c>w</c>: 0, or 1 or 2 leading
    /// prefix letters dropped from its <i>first</i> word; -1 when none fits.
    /// The cheapest alignment wins, ties going to the shorter drop.
    /// </summary>
    internal static int BestPrefix(string[] xs, string w)
    {
        var best = -1;
        var bestCost = double.PositiveInfinity;
        for (var strip = 0; strip <= 2; strip++)
        {
            // Each stripped letter must be a known prefix, checked one at a time as strip grows;
            // stopping at the first failure keeps a two-letter drop from skipping a non-prefix
            // first letter.
            if (strip > 0 && (xs[0].Length - strip < 1 || !Prefixes.Contains(xs[0][strip - 1]))) break;
            var trial = (string[])xs.Clone();
            trial[0] = xs[0].Substring(strip);
            var cost = Align(trial, w);
            // The strict comparison with slack keeps the earlier, shorter drop on a tie.
            if (!double.IsInfinity(cost) && cost < bestCost - 1e-9) { bestCost = cost; best = strip; }
        }

        return best;
    }

    /// <summary>
    /// The heard words joined into one word, with 0, 1 or 2 leading prefix
    /// letters dropped, compared with the term as a whole.
    /// </summary>
    private static bool ConcatenatedSimilar(string[] xs, string w)
    {
        for (var strip = 0; strip <= 2; strip++)
        {
            if (strip > 0 && (xs[0].Length - strip < 1 || !Prefixes.Contains(xs[0][strip - 1]))) break;
            var joined = xs[0].Substring(strip) + string.Concat(xs.Skip(1));
            if (IsSimilar(joined, w)) return true;
        }

        return false;
    }

    // ----- negation ------------------------------------------------------------

    /// <summary>
    /// Whether a negating prefix is present on one side and absent from the other:
    /// <c>שאסור</c>, <c>נאסר</c>, <c>חסר-אחריות</c>. A negation a change would
    /// add or remove is flagged with a caution.
    /// </summary>
    /// <param name="xs">The span as the transcript wrote it (keys, in order).</param>
    /// <param name="ownPrefixLetters">Prefix letters this span already removed as
    /// an induced prefix.</param>
    /// <param name="term">The glossary term being matched against.</param>
    /// <param name="rawHeard">The span verbatim, punctuation included — the hyphen
    /// test reads it.</param>
    /// <param name="rawTerm">The term's text as the glossary wrote it.</param>
    internal static bool NegatingPrefixDiffers(
        string[] xs, int ownPrefixLetters, string term, string rawHeard, string rawTerm)
    {
        var heard = string.Concat(xs);
        var candidatesForm = new List<string> { heard };
        // With an induced prefix, the span is also tested without it, so a negation behind a
        // one-letter prefix is still seen.
        if (ownPrefixLetters > 0) candidatesForm.Add(heard.Substring(ownPrefixLetters));

        foreach (var form in candidatesForm)
        {
            foreach (var pre in NegatingPrefixes)
            {
                if (form.StartsWith(pre, StringComparison.Ordinal) &&
                    !term.StartsWith(pre, StringComparison.Ordinal) &&
                    form.Length - pre.Length >= 3 && IsSimilar(form.Substring(pre.Length), term))
                    return true;
                if (term.StartsWith(pre, StringComparison.Ordinal) &&
                    !form.StartsWith(pre, StringComparison.Ordinal) &&
                    term.Length - pre.Length >= 3 && IsSimilar(term.Substring(pre.Length), form))
                    return true;
            }
        }

        // the hyphenated negation: one side opens with the negating particle and a
        // hyphen while the other carries none. `חסר-אחריות` → `אחריות`.
        foreach (var pre in NegatingHyphenPrefixes)
        {
            var prefixed = HyphenRest(rawHeard, pre, ownPrefixLetters);
            var prefixedTerm = HyphenRest(rawTerm, pre, 0);
            if (prefixed != null && prefixedTerm == null &&
                prefixed.Length >= 3 && IsSimilar(prefixed, term)) return true;
            if (prefixedTerm != null && prefixed == null && prefixedTerm.Length >= 3)
                foreach (var form in candidatesForm)
                    if (IsSimilar(prefixedTerm, form)) return true;
        }

        return false;
    }

    /// <summary>
    /// The normalised rest of <paramref name="raw"/> after the hyphen when its first
    /// non-space span opens with the hyphen-negation <paramref name="prefix"/>, else <c>null</c>.
    /// </summary>
    private static string? HyphenRest(string raw, string prefix, int ownPrefixLetters)
    {
        raw ??= "";
        var i = 0;
        while (i < raw.Length && char.IsWhiteSpace(raw[i])) i++;
        var spanStart = i;
        while (i < raw.Length && !char.IsWhiteSpace(raw[i])) i++;
        var span = raw.Substring(spanStart, i - spanStart);
        var lead = LeadPunct(span);
        var hyphen = span.IndexOfAny(Hyphens, lead);
        // A hyphen must come after at least one letter; a token that opens with a hyphen carries
        // no particle.
        if (hyphen <= lead) return null;

        var first = Norm(span.Substring(lead, hyphen - lead));
        var plain = Norm(prefix);
        // The particle may also follow the span's own prefix letters, matching how the span was
        // aligned.
        if (first != plain && !(ownPrefixLetters > 0 && first.Length > ownPrefixLetters &&
                                first.Substring(ownPrefixLetters) == plain)) return null;

        // Everything after the hyphen is taken, later words included, so a multi-word rest is
        // compared as one joined key.
        return Norm(raw.Substring(spanStart + hyphen + 1)); // keep the whole rest of the text
    }

    // ----- diff-run navigation --------------------------------------------------

    /// <summary>Each token's span in the original text, in order: [start, end).</summary>
    private static List<int[]> TokenSpans(string text)
    {
        var spans = new List<int[]>();
        var pos = 0;
        while (pos < text.Length)
        {
            while (pos < text.Length && char.IsWhiteSpace(text[pos])) pos++;
            if (pos >= text.Length) break;
            var start = pos;
            while (pos < text.Length && !char.IsWhiteSpace(text[pos])) pos++;
            spans.Add(new[] { start, pos });
        }

        return spans;
    }

    private static string Join(string[] t, int from, int to) =>
        from >= to ? "" : string.Join(" ", t.Skip(from).Take(to - from));

    /// <summary>
    /// A glossary term's place in the corrected tokens: [Start, End).
    /// </summary>
    private sealed class Candidate
    {
        public TermInfo Term = null!;
        public int Start;
        public int End;
    }

    private static Candidate? FindOccurrence(TermCorrector.DiffRun r, string[] bKeys, List<TermInfo> terms)
    {
        foreach (var t in terms)
        {
            var n = t.Keys.Length;
            // Only start positions whose occurrence could cover the run's corrected tokens are
            // scanned; terms are tried longest first, so the longest fitting term is returned.
            for (var s = Math.Max(0, r.BTo - n); s <= r.BFrom && s + n <= bKeys.Length; s++)
            {
                var ok = true;
                for (var j = 0; j < n && ok; j++)
                {
                    var have = bKeys[s + j];
                    // Prefix letters are allowed only on single-word terms; each word of a
                    // multi-word term must match exactly.
                    ok = have == t.Keys[j] || (n == 1 && IsPrefixed(have, t.Keys[j]));
                }

                if (ok) return new Candidate { Term = t, Start = s, End = s + n };
            }
        }

        return null;
    }

    /// <summary>Up to two prepended prefix letters on a single word.</summary>
    private static bool IsPrefixed(string have, string term)
    {
        for (var k = 1; k <= 2; k++)
            if (have.Length == term.Length + k && have.EndsWith(term, StringComparison.Ordinal) &&
                Enumerable.Range(0, k).All(i => Prefixes.Contains(have[i])))
                return true;

        return false;
    }

    // ----- preserving what the transcript wrote around the word ----------------

    /// <summary>
    /// Count of a token's leading characters that are neither letters, digits nor
    /// combining marks, for segments written as <c>"«ריצה</c> — the glossary term
    /// replaces only the word.
    /// </summary>
    private static int LeadPunct(string tok)
    {
        var i = 0;
        while (i < tok.Length && !char.IsLetterOrDigit(tok[i]) &&
               char.GetUnicodeCategory(tok[i]) != System.Globalization.UnicodeCategory.NonSpacingMark) i++;
        return i;
    }

    private static int TrailStart(string tok)
    {
        var j = tok.Length;
        while (j > 0 && !char.IsLetterOrDigit(tok[j - 1]) &&
               char.GetUnicodeCategory(tok[j - 1]) != System.Globalization.UnicodeCategory.NonSpacingMark) j--;
        return j;
    }

    // ----- the per-line pipeline -----------------------------------------------

    private static void Reject(TermCorrectionResult res, int seg, string[] a, int aFrom, int aTo, string[] b, int bFrom, int bTo, TermRejectReason why)
    {
        res.RejectionList.Add(new TermRejection { SegmentIndex = seg, Original = Join(a, aFrom, aTo), Proposed = Join(b, bFrom, bTo), Reason = why });
    }

    /// <summary>
    /// Turn one original/corrected segment pair into accepted suggestions, rejections
    /// and cautions — first failure decides.
    /// </summary>
    internal static void EvaluateLine(int seg, string origText, string newText, List<TermInfo> terms, TermCorrectionResult res)
    {
        var a = TextTokens.Split(origText);
        var b = TextTokens.Split(newText);

        if (a.Length > MaxTokensPerLine || b.Length > MaxTokensPerLine)
        {
            if (!res.TooLongList.Contains(seg)) res.TooLongList.Add(seg);
            if (!a.SequenceEqual(b))
                res.RejectionList.Add(new TermRejection { SegmentIndex = seg, Original = "", Proposed = "", Reason = TermRejectReason.LineTooLong });
            return;
        }

        var runs = TermCorrector.DiffRuns(a, b);
        if (runs.Count == 0) return;

        var spans = TokenSpans(origText);
        var bKeys = b.Select(Norm).ToArray();
        var aKeys = a.Select(Norm).ToArray();
        var suggestions = new List<TermSuggestion>();

        // 1) Each run's occurrence inside the corrected text, before any decision:
        //    the confident term (longest) wins an overlapping or shifted claim.
        var occ = new Dictionary<TermCorrector.DiffRun, Candidate>();
        foreach (var r in runs)
        {
            var replaces = r.ATo > r.AFrom;
            // A run with no corrected tokens or no original tokens is rejected outright; only
            // replacements become candidates.
            if (r.BTo <= r.BFrom) { Reject(res, seg, a, r.AFrom, r.ATo, b, r.BFrom, r.BTo, TermRejectReason.PureDeletion); continue; }
            if (!replaces)        { Reject(res, seg, a, r.AFrom, r.ATo, b, r.BFrom, r.BTo, TermRejectReason.PureInsertion); continue; }

            var hasDigit = false;
            for (var k = r.AFrom; k < r.ATo; k++) hasDigit |= TermCorrector.HasDigit(a[k]);
            for (var k = r.BFrom; k < r.BTo; k++) hasDigit |= TermCorrector.HasDigit(b[k]);

            if (hasDigit)
            {
                Reject(res, seg, a, r.AFrom, r.ATo, b, r.BFrom, r.BTo, TermRejectReason.ContainsDigit);
                continue;
            }

            var cand = FindOccurrence(r, bKeys, terms);
            if (cand == null)
            {
                Reject(res, seg, a, r.AFrom, r.ATo, b, r.BFrom, r.BTo, TermRejectReason.NotGlossaryTerm);
                continue;
            }

            occ[r] = cand;
        }

        // Runs that claim the same occurrence of the same term are grouped, so one term split
        // across several diff runs becomes one suggestion.
        var byStart = occ
            .GroupBy(kv => kv.Value.Start + ":" + kv.Value.End + ":" + kv.Value.Term.Joined)
            .Select(g => g.Select(kv => kv.Key).OrderBy(r => r.AFrom).ToList())
            .ToList();

        foreach (var chain in byStart)
        {
            var cand = occ[chain[0]];
            var first = chain[0];
            var last = chain[chain.Count - 1];

            // The contiguous original range this candidate's corrections account for.
            var aLo = first.AFrom - (first.BFrom - cand.Start);
            var aHi = last.ATo + (cand.End - last.BTo);
            void Bail(TermRejectReason reason) => Reject(res, seg, a, aLo < 0 ? first.AFrom : aLo, Math.Min(aHi, a.Length), b, cand.Start, cand.End, reason);

            // Another run reaching into this candidate's range would be rewritten too.
            var contiguous = aLo >= 0 && aHi <= a.Length;
            if (contiguous)
                foreach (var r in runs)
                {
                    if (chain.Contains(r)) continue;
                    // An insertion run counts only when it falls strictly inside the range; one at
                    // an edge does not touch these tokens.
                    var acc = r.ATo > r.AFrom ? r.AFrom < aHi && r.ATo > aLo : r.AFrom > aLo && r.AFrom < aHi;
                    var ins = r.BTo > r.BFrom && r.BFrom < cand.End && r.BTo > cand.Start;
                    if (acc || ins) { contiguous = false; break; }
                }

            if (!contiguous) { Bail(TermRejectReason.NotGlossaryTerm); continue; }

            var protectedTok = false;
            foreach (var r in chain)
                for (var k = r.AFrom; k < r.ATo; k++) protectedTok |= IsProtectedToken(a[k]);

            for (var k = aLo; k < aHi; k++)
                if (TermCorrector.HasDigit(a[k])) { Bail(TermRejectReason.ContainsDigit); protectedTok = false; contiguous = false; break; }

            if (!contiguous) continue;
            if (protectedTok)             { Bail(TermRejectReason.ProtectedWord); continue; }
            // The heard span may have at most one token more than the term has words, e.g. a
            // two-word term may replace up to three heard words.
            if (aHi - aLo > cand.Term.Keys.Length + 1) { Bail(TermRejectReason.RunTooLong); continue; }

            // Match against everything the transcript put into this candidate.
            var n = aHi - aLo;
            var proposed = cand.Term.Joined;
            var heardKeys = aKeys.Skip(aLo).Take(n).ToArray();

            // A one-letter word inside a multi-word span would vanish in the joined term, so such
            // spans are rejected.
            if (n > 1 && heardKeys.Any(x => x.Length == 1))
            {
                Bail(TermRejectReason.OneLetterWordDropped);
                continue;
            }

            var strip = BestPrefix(heardKeys, proposed);
            if (strip < 0)
            {
                Bail(n > 1 && ConcatenatedSimilar(heardKeys, proposed)
                    ? TermRejectReason.ConcatenatedSimilar
                    : TermRejectReason.NotSimilar);
                continue;
            }

            var ownPrefix = heardKeys[0].Substring(0, strip);
            // A prefix the corrector wrote before a single-word term counts only when the
            // corrected token is longer than the term's key.
            var impliedPrefix = cand.End - cand.Start == 1 && cand.Term.Keys.Length == 1 && bKeys[cand.Start].Length > cand.Term.Keys[0].Length
                ? bKeys[cand.Start].Substring(0, bKeys[cand.Start].Length - cand.Term.Keys[0].Length)
                : "";

            var adds = false;
            if (impliedPrefix != ownPrefix)
            {
                // A prefix the corrector wrote that differs from the one heard is rejected; one
                // that is only dropped gets a caution instead.
                if (impliedPrefix.Length > 0) { Bail(TermRejectReason.PrefixChanged); continue; }
                adds = true;
            }

            // cautions, and the other terms that would fit as well
            var caut = new List<CautionReason>();
            if (heardKeys.Any(x => InSet(x, CommonWords))) caut.Add(CautionReason.CommonWord);
            if (cand.Term.Keys.Length == 1 && InSet(proposed, CommonWords)) caut.Add(CautionReason.TermIsCommonWord);
            if (proposed.Length < CautionMinTermLetters) caut.Add(CautionReason.ShortTerm);
            if (n != 1) caut.Add(CautionReason.MultiTokenRun);
            if (cand.Term.Keys.Length > 1) caut.Add(CautionReason.MultiWordTerm);
            if (adds) caut.Add(CautionReason.PrefixDropped);

            var alternatives = new List<string>();
            foreach (var t in terms)
            {
                // Terms the span is too long for are skipped, the same length bound used for the
                // chosen term.
                if (ReferenceEquals(t, cand.Term) || n > t.Keys.Length + 1) continue;
                if (BestPrefix(heardKeys, t.Joined) >= 0) alternatives.Add(t.Text);
            }

            if (alternatives.Count > 0) caut.Add(CautionReason.AmbiguousTerm);
            var heard = origText.Substring(spans[aLo][0], spans[aHi - 1][1] - spans[aLo][0]);
            if (NegatingPrefixDiffers(heardKeys, strip, proposed, heard, cand.Term.Text)) caut.Add(CautionReason.NegatingPrefix);

            // The text the user applies keeps the punctuation the transcript wrote
            // around the words, so one click cannot also rewrite it.
            var lead = a[aLo];
            var trail = a[aHi - 1];
            var leading = lead.Substring(0, LeadPunct(lead));
            var trailing = trail.Substring(TrailStart(trail));
            var begin = spans[aLo][0];
            var end = spans[aHi - 1][1];
            // The heard prefix letters are put back before the term, so accepting the change keeps
            // the word's grammatical prefix.
            var proposedText = leading + ownPrefix + cand.Term.Text + trailing;

            suggestions.Add(new TermSuggestion
            {
                SegmentIndex = seg,
                TokenIndex = aLo,
                CharStart = begin,
                CharLength = end - begin,
                Original = heard,
                Proposed = proposedText,
                Term = cand.Term.Text,
                CautionReasons = caut,
                Alternatives = alternatives,
            });
        }

        // 2) Order and number the suggestions; overlapping ones are marked as conflicts.
        suggestions = suggestions.OrderBy(x => x.CharStart).ThenBy(x => x.CharLength).ThenBy(x => x.Term, StringComparer.Ordinal).ToList();
        // Ids continue from earlier segments, so they stay unique across the whole result.
        var base0 = res.SuggestionList.Count;
        for (var i = 0; i < suggestions.Count; i++) suggestions[i].Id = base0 + 1 + i;

        for (var i = 0; i < suggestions.Count; i++)
        {
            for (var j = i + 1; j < suggestions.Count; j++)
            {
                // Every pair is compared, so conflicts are marked on both sides.
                if (suggestions[i].Overlaps(suggestions[j]))
                {
                    suggestions[i].AddConflict(suggestions[j].Id);
                    suggestions[j].AddConflict(suggestions[i].Id);
                    suggestions[i].AddCaution(CautionReason.OverlappingSuggestion);
                    suggestions[j].AddCaution(CautionReason.OverlappingSuggestion);
                }
            }
        }

        res.SuggestionList.AddRange(suggestions);
    }
}
