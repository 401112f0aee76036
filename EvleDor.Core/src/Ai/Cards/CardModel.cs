using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Pane;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Cards
{
    public static class CardPlanner
    {
        /// <summary>Decide what kind of card, if any, to put up: whether the tool gets an
        /// action card, a sales offer, a plain reply or nothing at all.
        /// needHasAction says whether the tool's commands can act on what the person asked
        /// for; without it a direct question keeps to the plain reply instead of the card.</summary>
        public static CardOutcome Decide(ToolCatalogEntry tool, LicenseState lic, string surface,
            string trigger, bool marked, bool hasNewUserMessage, bool needHasAction = false)
        {
            if (tool == null) return CardOutcome.UnknownTool;
            bool direct = string.Equals(trigger, "direct_question", StringComparison.Ordinal);
            bool finding = string.Equals(trigger, "finding", StringComparison.Ordinal);
            if (direct)
            {
                // A direct question is answered only when it is unmarked and there is a new user
                // message; these checks come before availability so such turns never yield any
                // card.
                if (marked) return CardOutcome.RejectedMarked;
                if (!hasNewUserMessage) return CardOutcome.RejectedNoUserMessage;
            }
            // Tools that are coming or external get a plain reply to a question but stay silent on
            // a finding, whatever the license.
            if (tool.Availability == ToolAvailability.Coming)
                return finding ? CardOutcome.Silent : CardOutcome.ComingReply;
            if (tool.Availability == ToolAvailability.External)
                return finding ? CardOutcome.Silent : CardOutcome.ExternalReply;
            // Normalizing here turns a spent trial into TrialExhausted and a missing install on
            // the pane into Unknown, so the switch below sees those states, not the raw ones.
            LicenseState s = LicenseReader.Normalize(lic, surface);
            bool card = string.Equals(surface, "desktop", StringComparison.Ordinal);
            switch (s.Kind)
            {
                case LicenseStateKind.Licensed:
                    // A finding always gets the action card; a direct question gets it only when
                    // the tool's commands can act on the need.
                    return !direct || needHasAction ? CardOutcome.ActionCard : CardOutcome.IncludedReply;
                case LicenseStateKind.Trial:
                    return !direct || needHasAction ? CardOutcome.ActionCard : CardOutcome.TrialReply;
                case LicenseStateKind.TrialExhausted:
                    return CardOutcome.SalesCandidate;
                case LicenseStateKind.NotInstalled:
                    // Only the desktop surface offers a sales card for an uninstalled tool;
                    // elsewhere a finding stays silent and a question is told the license cannot
                    // be read.
                    return card ? CardOutcome.SalesCandidate
                         : finding ? CardOutcome.Silent : CardOutcome.LicenseUnreadable;
                default:
                    return finding ? CardOutcome.Silent : CardOutcome.LicenseUnreadable;
            }
        }
    }

    /// <summary>One card on the wire plus its host-side state. Dto and Claimed are changed
    /// under CardRegistry's lock.</summary>
    public sealed class CardRecord
    {
        public CardDto Dto { get; set; } = new CardDto();
        public ActionPlan Plan { get; set; } = null;
        public ActionExecutor Executor { get; set; } = null;
        public bool Claimed { get; set; }
        public bool BusyOpen { get; set; }
        public string Trigger { get; set; } = "";
        /// <summary>The decision the card was built from, if any.</summary>
        public DecisionDraft Decision { get; set; } = null;
        /// <summary>Whether the card's answer is being recorded now.</summary>
        public bool Recording { get; set; }
        public string PendingId { get; set; } = "";
        public LicenseState LicAtBuild { get; set; } = LicenseState.Of(LicenseStateKind.Unknown, 0);
        public bool Active => Dto.State == "ready" || Dto.State == "waiting_revit";
        /// <summary>Cancels an answer still running in the background; cancelled when the
        /// registry is cleared.</summary>
        public CancellationTokenSource RunCts { get; set; } = null;
    }

    /// <summary>The cards of a session in the order they were registered. Every access
    /// goes through one lock.</summary>
    public sealed class CardRegistry
    {
        private readonly object _gate = new object();
        private readonly Dictionary<string, CardRecord> _cards = new Dictionary<string, CardRecord>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();
        private int _counter;

        /// <summary>A fresh card id: "c1", "c2" and so on.</summary>
        public string NextId()
        {
            lock (_gate)
            {
                _counter++;
                return "c" + _counter.ToString(CultureInfo.InvariantCulture);
            }
        }

        public CardRecord Register(CardRecord record)
        {
            if (record == null) throw new ArgumentNullException(nameof(record));
            lock (_gate)
            {
                // A repeated card id replaces the stored record but is appended to the order a
                // second time, so All and ActiveOf can return that record twice.
                _cards[record.Dto.CardId] = record;
                _order.Add(record.Dto.CardId);
            }
            return record;
        }

        public CardRecord Find(string cardId)
        {
            lock (_gate)
            {
                return _cards.TryGetValue(cardId ?? "", out CardRecord r) ? r : null;
            }
        }

        /// <summary>Claims an active, unclaimed card for a press of one of its enabled
        /// buttons. Null when the card, or such a button, is not there.</summary>
        public CardRecord TryClaim(string cardId, string buttonId)
        {
            lock (_gate)
            {
                // A null id is looked up as "" and so finds nothing unless a card was registered
                // under "".
                if (!_cards.TryGetValue(cardId ?? "", out CardRecord r)) return null;
                // Claiming inside the lock makes two presses on one card race safely: only the
                // first sees Claimed false.
                if (!r.Active || r.Claimed) return null;
                if (!r.Dto.Buttons.Any(b => !b.Disabled && string.Equals(b.Id, buttonId, StringComparison.Ordinal)))
                    return null;
                r.Claimed = true;
                return r;
            }
        }

        /// <summary>Replaces the card; it stays claimed only while busy, so its buttons are
        /// free again once the work is done.</summary>
        public void Update(CardRecord record, CardDto dto, bool busy = false)
        {
            lock (_gate)
            {
                record.Dto = dto;
                record.Claimed = busy;
            }
        }

        /// <summary>The active, unclaimed cards of the given kinds for a tool, and for one
        /// action of it when actionId is given, oldest first.</summary>
        public List<CardRecord> ActiveOf(IEnumerable<string> kinds, string toolId, string actionId)
        {
            var k = new HashSet<string>(kinds, StringComparer.Ordinal);
            lock (_gate)
            {
                // Walks _order rather than the dictionary so the result is oldest first.
                return _order.Select(id => _cards[id]).Where(r =>
                    r.Active && !r.Claimed && k.Contains(r.Dto.Kind)
                    && string.Equals(r.Dto.ToolId, toolId, StringComparison.Ordinal)
                    && (string.IsNullOrEmpty(actionId) || string.Equals(r.Dto.ActionId, actionId, StringComparison.Ordinal)))
                    .ToList();
            }
        }

        /// <summary>The tool of the newest sales or action card that names one, or "".</summary>
        public string LastRecoToolId()
        {
            lock (_gate)
            {
                for (int i = _order.Count - 1; i >= 0; i--)
                {
                    CardRecord r = _cards[_order[i]];
                    if ((r.Dto.Kind == "sales" || r.Dto.Kind == "action") && !string.IsNullOrEmpty(r.Dto.ToolId))
                        return r.Dto.ToolId;
                }
                return "";
            }
        }

        public int Count
        {
            get
            {
                lock (_gate) return _cards.Count;
            }
        }

        public IReadOnlyList<CardRecord> All()
        {
            lock (_gate)
            {
                return _order.Select(id => _cards[id]).ToList();
            }
        }

        /// <summary>Forgets every card, cancelling any answer still running.</summary>
        public void Clear()
        {
            lock (_gate)
            {
                // Running answers are cancelled before the records are forgotten, so none keeps
                // working for a card that no longer exists.
                foreach (CardRecord r in _cards.Values) r.RunCts?.Cancel();
                _cards.Clear();
                _order.Clear();
            }
        }
    }

    /// <summary>The fixed sentences of the card, written as templates and filled in one
    /// named value at a time. Each value stays its own segment, so it is never spliced
    /// into the running text around it.</summary>
    public static class CardText
    {
        private static readonly Regex Placeholder = new Regex(@"\{([A-Za-z_][A-Za-z0-9_]*)\}",
            RegexOptions.CultureInvariant);

        /// <summary>The card's sentence with each named value woven in as its own segment.
        /// Missing values raise -- a card that cannot be filled in is a bug, and a blank
        /// where a label should be is worse than an exception. Values are cleaned of
        /// control, direction and invisible characters.</summary>
        public static List<CardSegment> Segs(string key, params (string Name, string Value)[] values)
        {
            string t = L.T(key);
            var r = new List<CardSegment>();
            int at = 0;
            foreach (Match m in Placeholder.Matches(t))
            {
                // Text before each placeholder becomes a text segment; empty stretches between
                // adjacent placeholders add no segment.
                if (m.Index > at) r.Add(CardSegment.T(t.Substring(at, m.Index - at)));
                r.Add(CardSegment.V(CleanValue(ValueOf(key, m.Groups[1].Value, values))));
                at = m.Index + m.Length;
            }
            if (at < t.Length) r.Add(CardSegment.T(t.Substring(at)));
            return r;
        }

        /// <summary>One line on the wire, its wording built from a template and its values.</summary>
        public static CardLine Line(string role, string key, params (string Name, string Value)[] values)
            => new CardLine { Role = role, Segments = Segs(key, values) };

        /// <summary>A line that is one value and nothing else, such as the label above the
        /// passage it names.</summary>
        public static CardLine ValueLine(string role, string value)
            => new CardLine { Role = role, Segments = new List<CardSegment> { CardSegment.V(CleanValue(value)) } };

        /// <summary>The card's words with each value dropped in line, as one string.</summary>
        public static string Plain(string key, params (string Name, string Value)[] values)
        {
            var t = L.T(key);
            // Unlike Segs, the values here are not cleaned and are spliced straight into the text.
            return Placeholder.Replace(t, m => ValueOf(key, m.Groups[1].Value, values));
        }

        /// <summary>A value with its control, direction and invisible characters dropped;
        /// everything else is kept exactly.</summary>
        public static string CleanValue(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                // Control characters include CR, LF and tab, so a value always comes out on one
                // line.
                if (!char.IsControl(c) && !IsBidiOrInvisible(c)) sb.Append(c);
            }
            return sb.ToString();
        }

        private static bool IsBidiOrInvisible(char c)
        {
            // Covers zero-width space and joiners, directional embeddings and overrides,
            // directional isolates, the byte-order mark, and the line and paragraph separators.
            return c == '\u200E' || c == '\u200F' || c == '\u061C'
                || (c >= 8203 && c <= 8205)
                || (c >= 8234 && c <= 8238)
                || (c >= 8294 && c <= 8297)
                || c == 65279
                || c == 8232
                || c == 8233;
        }

        /// <summary>The placeholders a template names, in the order they appear.</summary>
        public static IReadOnlyList<string> PlaceholdersOf(string template)
        {
            var names = new List<string>();
            foreach (Match m in Placeholder.Matches(template ?? "")) names.Add(m.Groups[1].Value);
            return names;
        }

        /// <summary>A template with its placeholders dropped.</summary>
        public static string WithoutPlaceholders(string template) => Placeholder.Replace(template ?? "", "");

        /// <summary>A card line's visible words in reading order, for things that still need
        /// one string.</summary>
        public static string Flatten(CardLine line)
        {
            var sb = new StringBuilder();
            foreach (var s in line.Segments) sb.Append(s.Text);
            return sb.ToString();
        }

        private static string ValueOf(string key, string name, (string Name, string Value)[] values)
        {
            foreach (var v in values)
                if (string.Equals(v.Name, name, StringComparison.Ordinal)) return v.Value ?? "";
            // Thrown at fill time so a template naming a value the caller did not pass fails
            // loudly instead of leaving a blank.
            throw new InvalidOperationException("template " + key + " needs a value for {" + name + "}");
        }
    }

    /// <summary>Whether a message asks Solrivel to repair something, as opposed to asking it
    /// to say something. The words that count -- the command, its subject and carrier, and
    /// the words that hold it back -- are language data looked up by key, so every
    /// language shares one rule.</summary>
    public static class FixIntent
    {
        /// <summary>A request longer than this is not taken as a fix request.</summary>
        public const int MaxWords = 40;

        private static readonly string[] CadExtensions = { ".dwg", ".dxf" };

        /// <summary>Any CAD file name in the text, whatever the case of its extension.</summary>
        private static readonly Regex OtherCadFile = new Regex(
            @"[\p{L}\p{Nd}_]\.(?:dwg|dxf)(?![\p{L}\p{Nd}_])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        public static bool IsFixRequest(string userText)
        {
            return Asks(userText) && !HoldsBack(userText);
        }

        /// <summary>The linked files a fix request names, by file name with or without its
        /// CAD extension. Empty when the text is no fix request, when a name is ambiguous
        /// (two files at one place, or one name for several paths), or when the rest of the
        /// text names another CAD file or holds back.</summary>
        public static IReadOnlyList<string> NamedFiles(string userText, IReadOnlyList<LinkInfo> links)
        {
            string[] none = new string[0];
            if (!Asks(userText) || links == null) return none;
            string text = Fold(userText);
            var byFile = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
            foreach (var l in links)
            {
                string path = PathSet.Normalize(l?.Path);
                // Takes what follows the last backslash; with none, LastIndexOf gives -1 and the
                // whole path is the name. A path ending in a backslash gives an empty name and is
                // skipped.
                string name = path.Substring(path.LastIndexOf('\\') + 1);
                if (name.Length == 0) continue;
                if (!byFile.TryGetValue(name, out HashSet<string> paths))
                    byFile[name] = paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                paths.Add(path);
            }
            var hits = new List<(int At, int End, string File)>();
            foreach (string name in byFile.Keys)
            {
                string folded = Fold(name);
                string cad = CadExtensions.FirstOrDefault(
                    x => folded.EndsWith(x, StringComparison.OrdinalIgnoreCase)) ?? "";
                // Only a ".dwg" or ".dxf" extension is stripped; any other name is matched whole
                // as its stem.
                string stem = folded.Substring(0, folded.Length - cad.Length);
                if (stem.Length == 0) continue;
                // Each occurrence is tried, including overlapping ones, since the search restarts
                // one character on.
                for (int i = text.IndexOf(stem, StringComparison.OrdinalIgnoreCase); i >= 0;
                    i = text.IndexOf(stem, i + 1, StringComparison.OrdinalIgnoreCase))
                {
                    if (!StartsName(text, i, stem)) continue;
                    int end = i + stem.Length;
                    bool said = cad.Length > 0 && Follows(text, end, cad);
                    if (said) end += cad.Length;
                    else if (CadExtensions.Any(x => Follows(text, end, x))) continue;
                    if (!EndsName(text, end, stem)) continue;
                    // Without its extension a stem must look like a file name, so a plain word
                    // such as "plan" in the text never selects a file.
                    if (!said && !LooksLikeAName(stem)) continue;
                    hits.Add((i, end, name));
                }
            }
            // A hit is dropped when a longer hit covers its span, so "plan-2.dwg" wins over "plan"
            // inside it. Hits of equal length at one place both survive and are caught as
            // ambiguous below.
            var winners = hits.OrderBy(h => h.At).Where(h =>
                !hits.Any(o => o.At <= h.At && o.End >= h.End && o.End - o.At > h.End - h.At)).ToList();
            if (winners.Count == 0) return none;
            // one place matched by two file names is ambiguous
            if (winners.GroupBy(h => (h.At, h.End)).Any(g => g.Count() > 1)) return none;
            // One file name linked from several paths cannot say which link is meant, so the whole
            // request yields nothing rather than a guess.
            if (winners.Any(h => byFile[h.File].Count > 1)) return none;
            // with the named files blanked out, the rest must name no other CAD file and not hold back
            var rest = new StringBuilder(text);
            foreach (var h in winners)
                for (int i = h.At; i < h.End; i++) rest[i] = ' ';
            string kept = rest.ToString();
            if (OtherCadFile.IsMatch(kept) || HoldsBack(kept)) return none;
            return winners.Select(h => h.File).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }

        internal static bool Asks(string userText)
        {
            var words = UserReports.Words(userText);
            // Empty text and text over MaxWords words never count as asking.
            if (words.Count == 0 || words.Count > MaxWords) return false;
            // All three of command, subject and carrier must be present; a command alone is not a
            // fix request.
            return UserReports.Spans(words, "solrivel.cards.phrases.fix.command", false).Count > 0
                && UserReports.Spans(words, "solrivel.cards.phrases.report.subject", true).Count > 0
                && UserReports.Spans(words, "solrivel.cards.phrases.report.carrier", true).Count > 0;
        }

        private static bool HoldsBack(string text)
        {
            return UserReports.Spans(UserReports.Words(text), "solrivel.cards.phrases.fix.hold", false).Count > 0;
        }

        /// <summary>Text folded for matching: composed to canonical form, direction marks
        /// dropped, and every kind of dash turned into a hyphen-minus, so a file name and the
        /// person's text match however either was typed.</summary>
        private static string Fold(string s)
        {
            string n;
            // Normalize throws on invalid UTF-16 such as a lone surrogate; the text is then used
            // unnormalized.
            try { n = s.Normalize(NormalizationForm.FormC); } catch (ArgumentException) { n = s; }
            var sb = new StringBuilder(n.Length);
            foreach (char c in n)
            {
                if (ToolNames.IsBidiMark(c)) continue;
                // Maps the Hebrew maqaf, the dashes U+2010 through U+2015 and the minus sign to
                // '-', so "plan‑2" and "plan-2" match alike.
                bool punct = c == '\u05BE' || (c >= '\u2010' && c <= '\u2015') || c == '\u2212';
                sb.Append(punct ? '-' : c);
            }
            return sb.ToString();
        }

        private static bool IsHebrew(char c) => c >= 0x05D0 && c <= 0x05EA;

        private static bool IsLatinOrDigit(char c) => char.IsDigit(c) || (char.IsLetter(c) && !IsHebrew(c));

        private static bool Follows(string text, int at, string value)
        {
            return string.Compare(text, at, value, 0, value.Length, StringComparison.OrdinalIgnoreCase) == 0;
        }

        /// <summary>A name begins here: at the start of the text, or after a character that
        /// cannot be part of a longer name. A hyphen or dot counts only when no letter or
        /// digit stands before it. A Hebrew name may carry up to three one-letter Hebrew
        /// prefixes, taken from the language data.</summary>
        private static bool StartsName(string text, int i, string stem)
        {
            if (i == 0) return true;
            char p = text[i - 1];
            if (p == '_' || IsLatinOrDigit(p)) return false;
            // A hyphen or dot before the stem joins it to a longer name when a Latin letter or
            // digit precedes it ("a-plan"), but not after a space ("-plan").
            if (p == '-' || p == '.') return i < 2 || !IsLatinOrDigit(text[i - 2]);
            if (!IsHebrew(p) || !IsHebrew(stem[0])) return true;
            string prefixes = Infra.Strings.SolrivelStrings.Find("solrivel.cards.phrases.hebrewPrefixes", false) ?? "";
            int run = i - 1;
            while (run >= 0 && i - run <= 3 && prefixes.IndexOf(text[run]) >= 0) run--;
            // At least one prefix letter must have been consumed; a Hebrew letter that is not a
            // prefix directly before a Hebrew stem means the stem sits inside a longer word.
            return run < i - 1 && (run < 0 || !char.IsLetterOrDigit(text[run]));
        }

        private static bool EndsName(string text, int end, string stem)
        {
            if (end >= text.Length) return true;
            char n = text[end];
            if (n == '_' || IsLatinOrDigit(n)) return false;
            // A Hebrew letter right after a Hebrew stem continues the same word; after a Latin
            // stem it does not, so mixed-script text can touch a name.
            if (IsHebrew(n)) return !IsHebrew(stem[stem.Length - 1]);
            // A trailing hyphen or dot followed by a Latin letter or digit means a longer name
            // ("plan-2"), which this stem alone does not match.
            if ((n == '-' || n == '.') && end + 1 < text.Length && IsLatinOrDigit(text[end + 1])) return false;
            return true;
        }

        /// <summary>A stem that reads as a file name even without its extension: at least
        /// three characters with a digit, dash, underscore, space or dot in it -- never a
        /// bare word.</summary>
        private static bool LooksLikeAName(string stem)
        {
            return stem.Length >= 3 && stem.Any(c => char.IsDigit(c) || c == '-' || c == '_' || c == ' ' || c == '.');
        }
    }

    public static class LicenseReader
    {
        /// <summary>Read a tool's license state, folding every failure into Unknown. The read
        /// runs on a pool thread and is waited on with a bound, so a stalled reader never
        /// holds up the turn.</summary>
        public static LicenseState Read(ILicenseStatus status, string toolId, string surface, TimeSpan timeout)
        {
            if (status == null) return LicenseState.Of(LicenseStateKind.Unknown, 0);
            LicenseState raw = null;
            try
            {
                Task<LicenseState> t = Task.Run(() => status.Read(toolId));
                // On timeout the read is left running and its result is ignored; raw stays null
                // and becomes Unknown.
                if (t.Wait(timeout)) raw = t.Result;
            }
            catch (Exception) { raw = null; }
            return Normalize(raw, surface);
        }

        public static LicenseState Normalize(LicenseState raw, string surface)
        {
            if (raw == null) return LicenseState.Of(LicenseStateKind.Unknown, 0);
            LicenseStateKind k = raw.Kind;
            int used = raw.TrialUsesLeft;
            // A trial with zero or fewer uses left is treated as exhausted, so Trial always
            // carries at least one use.
            if (k == LicenseStateKind.Trial && used <= 0)
            {
                k = LicenseStateKind.TrialExhausted;
                used = 0;
            }
            if (k == LicenseStateKind.NotInstalled
                && string.Equals(surface, "pane", StringComparison.Ordinal))
                k = LicenseStateKind.Unknown;
            // The use count is kept only for Trial; every other kind reports 0.
            return LicenseState.Of(k, k == LicenseStateKind.Trial ? used : 0);
        }
    }

    public sealed class FilteredText
    {
        public int Removed { get; set; }
        public string Text { get; set; } = "";
    }
}
