/*
 * Answers questions about a project folder by giving an agent a set of document tools and then
 * checking the agent's final reply. Attach wires the hooks. Each question resets the ledger,
 * BuildPack runs seeded searches before the first model call, and every tool call goes through
 * Tool, which counts calls and records result rows with numbered ids. CheckAnswer then turns the
 * ids in the reply into citations. All tools share one catalog, which is rebuilt under a lock once
 * the cached copy is sixty seconds old. When no citation survives, the reply becomes a recorded
 * decision or a not-found notice with two choices, which ChoiceReply handles on the next message;
 * CodeOnlyReply answers without any model call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index.Ocr;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// SOLRIVEL's open exploration of a project folder: listing folders, finding files through
    /// the catalog, searching the text, reading a page, and version sets. It wires those tools
    /// into the agent, seeds each question from the same catalog, turns the ids in an answer
    /// into citations, and writes a not-found notice when no claim is backed. The numbered
    /// ledger behind the citations lives in NavLedger.
    /// </summary>
    sealed class Navigator
    {
        /// <summary>
        /// Tool names as the model sees them. The system note, the seeded PreTurnCall records and
        /// the tool definitions must all use these exact strings.
        /// </summary>
        internal const string ListFolder = "project_list_folder";
        internal const string FindFiles = "project_find_files";
        internal const string Grep = "project_search_documents";
        internal const string ReadPages = "project_read_pages";
        internal const string VersionReport = "project_version_report";
        internal const string ViewPage = "project_view_page";
        /// <summary>
        /// Caps both the agent's model calls (set in Attach) and the tool runs per question
        /// (checked in Tool through Ledger.ToolCalls). The ninth run returns the limit message
        /// instead of running.
        /// </summary>
        internal const int MaxToolCalls = 8;
        internal const int MaxHits = 12;
        /// <summary>
        /// Upper bound on the page text read by DoReadPages and on the vision description kept by
        /// DoViewPage.
        /// </summary>
        internal const int MaxReadChars = 6000;
        /// <summary>
        /// Cap cuts a listing at this length. DoGrep also uses it as its default character budget.
        /// </summary>
        private const int MaxResultChars = 9000;
        /// <summary>
        /// Number of rows shown per listing. DoFindFiles also compares its maxList to this value to
        /// choose between 30 and 8 zip members.
        /// </summary>
        private const int MaxListed = 60;
        private const int PackHits = 5;
        /// <summary>
        /// Character budget for each text search that BuildPack seeds, so the first request stays
        /// small.
        /// </summary>
        private const int PackChars = 3500;
        private const int PackFiles = 12;
        /// <summary>
        /// Age after which Catalog rebuilds instead of returning the cached catalog.
        /// </summary>
        private static readonly TimeSpan CatalogAge = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Empty set that HiddenFor returns for decision questions, so no tool is hidden.
        /// </summary>
        private static readonly HashSet<string> NoNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Set that HiddenFor returns for every other question, which hides the decision tool.
        /// </summary>
        private static readonly HashSet<string> MemoryNames = new HashSet<string>(StringComparer.Ordinal) { "project_find_decisions" };
        /// <summary>
        /// Appended to the agent's system prompt by Attach. Its citation rules match what
        /// CheckAnswer enforces: ids like [#3] become citations, and claims without a surviving id
        /// are removed.
        /// </summary>
        internal static readonly string SystemNote =
            "PROJECT DOCUMENTS. Answer every question about the project's files, folders or documents " +
            "ONLY from these tools, never from memory: " +
            "project_list_folder (one folder), project_find_files (catalog of all files: counts, types, disciplines, zip contents), " +
            "project_search_documents (text inside documents), project_read_pages (the full page), project_version_report (which version is current). " +
            "Structure questions (how many files of a type, which folders, what exists) go to project_find_files and project_list_folder; use their exact counts. " +
            "A plain request to list the project's documents or files goes to project_list_documents. " +
            "A question about what a specification, a consultant or an authority REQUIRES (what does the specification require, what are the consultant's requirements) goes first to project_find_requirements; if it finds nothing, search the documents with project_search_documents. " +
            "Content questions: search with several different Hebrew queries (synonyms, the document's likely title), then read the page. project_find_decisions only lists decisions the team RECORDED; it never holds document content, so for any value, date, standard or fact in a document use project_search_documents. Prefer the CURRENT version; say when a value comes from a superseded one. " +
            "A scan marked unreadable cannot answer. Every result line has an id like [#3]. Cite by writing that id in square brackets right after the claim it supports, for example [#3]. " +
            "Never write a file name, path or page number as a citation yourself: the code adds them from the id. A claim with no id is dropped. " +
            "At most " + MaxToolCalls + " tool calls per question. " +
            "If the tools do not contain the answer, say it was not found; the code adds the details. Answer in Hebrew, short.";

        /// <summary>
        /// Matches one bracketed id group such as "[#3]", "[ #3, 4 ]" or "[#3; #7]". The hash is
        /// required only before the first number.
        /// </summary>
        private static readonly Regex CiteRx = new Regex(@"\[\s*#\d+(?:\s*[,;]\s*#?\d+)*\s*\]", RegexOptions.Compiled);
        /// <summary>
        /// Splits after . ! ? or … followed by whitespace, or at a newline. Because of the capture
        /// group, Regex.Split keeps each separator at the odd indices, and
        /// DropUnrelatedAfterNotFound depends on that layout.
        /// </summary>
        private static readonly Regex SentenceSplitRx = new Regex(@"((?<=[.!?…])\s+|\n)", RegexOptions.Compiled);
        /// <summary>
        /// A run that starts and ends with a digit, with . , / : or - allowed between, such as
        /// "2.5" or "1:50". A lone single digit never matches.
        /// </summary>
        private static readonly Regex NumberRx = new Regex(@"\d[\d.,/:\-]*\d", RegexOptions.Compiled);
        private static readonly (string Code, string[] Words)[] DocTypes = NavigationVocabulary.DocTypes;
        /// <summary>
        /// Year-first or day-first dates separated by - . _ or /. NoValues blanks these out before
        /// it removes digit runs.
        /// </summary>
        private static readonly Regex DateRx = new Regex(@"\d{4}[-._/]\d{1,2}[-._/]\d{1,2}|\d{1,2}[-._/]\d{1,2}[-._/]\d{2,4}", RegexOptions.Compiled);
        /// <summary>
        /// Runs of two or more digits, which NoValues removes from folder and file names.
        /// </summary>
        private static readonly Regex DigitsRx = new Regex(@"\d{2,}", RegexOptions.Compiled);
        private static readonly string[] VersionWords = NavigationVocabulary.VersionQuestionWords;
        private static readonly string[] CatalogWords = NavigationVocabulary.CatalogQuestionWords;

        private readonly string _project;
        private readonly IClock _clock;
        private readonly ProjectIndex _index;
        /// <summary>
        /// The cached catalog. It is read and replaced only inside Catalog under _lock, together
        /// with _catalogAt.
        /// </summary>
        private ProjectCatalog _catalog;
        /// <summary>
        /// Set by BuildPack when any seeded search found something. Nudge reads it to skip its
        /// extra-search request.
        /// </summary>
        internal bool PackHit;
        public bool WebSearchConfigured { get; set; }

        /// <summary>
        /// Takes the page image bytes, the MIME type and the question, and returns the model's
        /// description. The view-page tool is offered only when this is set.
        /// </summary>
        internal Func<byte[], string, string, string> PageReader { get; set; }
        /// <summary>
        /// Chooses which reliability note DoViewPage attaches to a description read from a picture.
        /// </summary>
        internal bool DrawingModelSet { get; set; }
        /// <summary>
        /// May stay null; RecordedDecisionReply uses ?. and returns null in that case.
        /// </summary>
        internal IDecisionStore Decisions { get; set; }
        private readonly object _lock = new object();
        /// <summary>
        /// MinValue makes the first Catalog call build, whatever the clock says.
        /// </summary>
        private DateTime _catalogAt = DateTime.MinValue;

        /// <summary>
        /// Per-question record of ids, queries, searched folders and catalog counts. It is reset at
        /// the start of each turn through Attach, so ids restart for every question.
        /// </summary>
        public NavLedger Ledger { get; } = new NavLedger();

        /// <summary>
        /// A null project becomes an empty string. Without a supplied index, one is built for the
        /// same project and clock.
        /// </summary>
        internal Navigator(string project, IClock clock, ProjectIndex index = null)
        {
            _project = project ?? "";
            _clock = clock ?? new SystemClock();
            _index = index ?? new ProjectIndex(_project, _clock);
        }

        /// <summary>
        /// Uses the memory's own project folder and index when the memory is a ProjectMemoryImpl
        /// with a non-empty folder; otherwise it uses the given folder and a new index.
        /// </summary>
        internal static Navigator For(IProjectMemory memory, string projectFolder, IClock clock = null)
        {
            var impl = memory as ProjectMemoryImpl;
            var nav = new Navigator(impl != null && impl.ProjectFolder.Length > 0 ? impl.ProjectFolder : projectFolder, clock ?? new SystemClock(), impl?.Index);
            // A failure while reading the decision store leaves Decisions null, and the not-found
            // path then skips the decision quote.
            try { nav.Decisions = memory.Decisions; } catch (Exception) { }
            return nav;
        }

        /// <summary>Cached for sixty seconds: every question fires the seeder and the tool loop,
        /// and each of them asks for the catalog. A rebuild is made from the project index's
        /// snapshot and persisted.</summary>
        internal ProjectCatalog Catalog()
        {
            // Tool runs happen on Task.Run workers while the seeder may also ask for the catalog.
            // The lock keeps them from building at the same time and from seeing _catalog and
            // _catalogAt out of step.
            lock (_lock)
            {
                var now = _clock.UtcNow;
                // Example: a catalog built at time t is returned as is at t+59 s and rebuilt at
                // t+60 s.
                if (_catalog != null && now - _catalogAt < CatalogAge) return _catalog;
                var snap = _index.Snapshot();
                // When ScopeFolders returns null, the project folder alone is the scope.
                var cat = ProjectCatalog.Build(_project, snap, ProjectIndex.ScopeFolders(_project) ?? new[] { _project });
                cat.Persist();
                _catalog = cat; _catalogAt = now;
                return cat;
            }
        }

        /// <summary>
        /// Must be called once on the agent before a question. Every hook it sets reads or writes
        /// this instance's Ledger, so one Navigator serves one agent.
        /// </summary>
        internal void Attach(SolrivelAgent agent)
        {
            agent.MaxModelCalls = MaxToolCalls;
            agent.ExtraSystem = SystemNote;
            // The reset has to come first in each turn because CheckAnswer resolves ids only
            // against the rows of the current question.
            agent.OnTurnStart = Ledger.Reset;
            agent.FinalAnswerFilter = (userText, answer) => CheckAnswer(userText, answer, agent.RevitToolRan);
            agent.PreTurn = BuildPack;
            agent.AnswerNudge = Nudge;
            agent.HiddenTools = HiddenFor;
        }

        /// <summary>
        /// Builds the arguments JSON recorded with a seeded call. Backslashes and quotes become
        /// spaces instead of escapes, so a"b is recorded as a b.
        /// </summary>
        private static string QJson(string q)
        {
            return "{\"query\":\"" + (q ?? "").Replace("\\", " ").Replace("\"", " ") + "\"}";
        }

        /// <summary>The searches run before the first model call of a question: a catalog query,
        /// one or two text searches and the version report of the documents the passages came
        /// from. Their results go into the first request.</summary>
        internal List<PreTurnCall> BuildPack(string question)
        {
            var packed = new List<PreTurnCall>();
            PackHit = false;
            // Decision questions, fix requests, questions naming a file and questions with no
            // content words get an empty pack. The model then starts with no seeded results and
            // PackHit stays false.
            if (NavQuery.IsDecisionQuestion(question)) return packed;
            if (FixIntent.IsFixRequest(question)) return packed;
            if (NavQuery.NamesFile(question)) return packed;
            var words = NavQuery.ContentWords(question);
            if (words.Count == 0) return packed;
            // Any failure inside keeps the calls packed so far; the question still goes to the
            // model.
            try
            {
                // With no catalog entries there is nothing to search. This returns before
                // Ledger.Used is set, so CheckAnswer leaves the answer alone unless a tool runs
                // later.
                if (Catalog().Entries.Count == 0) return packed;
                Ledger.Used = true;
                var catWords = NavQuery.CatalogWords(question);
                var nouns = NavQuery.TopNouns(words);
                // The catalog query is made of the catalog words found in the question, or else
                // the single top noun.
                var catQuery = catWords.Count > 0 ? string.Join(" ", catWords) : string.Join(" ", nouns.Take(1));
                if (catQuery.Length > 0)
                {
                    var files = DoFindFiles(catQuery, 12);
                    packed.Add(new PreTurnCall { Name = FindFiles, ArgumentsJson = QJson(catQuery), Result = files });
                    // Matches DoFindFiles output such as "Files found: 3" or a zip member count.
                    // "Files found: 0" does not match, because the first digit must be 1 to 9.
                    if (System.Text.RegularExpressions.Regex.IsMatch(files, @"Files (found|listed): [1-9]|matching members")) PackHit = true;
                }
                // The first text search uses up to eight content words, five hits and the pack
                // budget.
                var query1 = string.Join(" ", words.Take(8));
                var drawings = DoGrep(query1, 5, PackChars);
                packed.Add(new PreTurnCall { Name = Grep, ArgumentsJson = QJson(query1), Result = drawings });
                // DoGrep's no-hit message starts with this phrase, so any other result counts as a
                // hit.
                if (!drawings.StartsWith("No passage matches", StringComparison.Ordinal)) PackHit = true;
                var topic = string.Join(" ", nouns);
                // A second search by the top nouns runs only when it would differ from the first
                // query.
                if (topic.Length > 0 && topic != query1)
                {
                    var docs = DoGrep(topic, 5, PackChars);
                    packed.Add(new PreTurnCall { Name = Grep, ArgumentsJson = QJson(topic), Result = docs });
                    if (!docs.StartsWith("No passage matches", StringComparison.Ordinal)) PackHit = true;
                }
                // Exact coverage when a defining document turned up: which versions of it
                // exist and which one is current.
                var byRel = Catalog().Entries.ToDictionary(e => e.Rel, e => e, StringComparer.OrdinalIgnoreCase);
                var asked = new HashSet<string>(StringComparer.Ordinal);
                // Walks the passage rows the seeded searches just added. At most two version
                // groups are reported, and asked.Add lets several passages from one group yield a
                // single report.
                foreach (var r in Ledger.All().Where(x => x.Kind == "passage"))
                {
                    if (asked.Count >= 2) break;
                    if (!byRel.TryGetValue(r.File, out var e) || !e.InVersionSet || !asked.Add(e.Group)) continue;
                    // The part of the group key before '|' is the title passed to the version
                    // report. An empty title is skipped.
                    var title = DocumentVersions.GroupKey(e.Rel).Split('|')[0];
                    if (title.Length == 0) continue;
                    var arg = "{\"document\":\"" + title.Replace("\"", " ") + "\"}";
                    packed.Add(new PreTurnCall { Name = VersionReport, ArgumentsJson = arg, Result = DoVersionReport(title) });
                }
            }
            catch (Exception) { }
            return packed;
        }

        /// <summary>Asks the model to search once more before answering, unless the question is
        /// about decisions, the seeded searches found something, two tools already ran, or the
        /// question has fewer than two content words.</summary>
        internal string Nudge(string userText, string answer)
        {
            // Null means no nudge. Example: a question with three content words, seeded searches
            // that found nothing and one tool already run returns the nudge text.
            if (NavQuery.IsDecisionQuestion(userText) || PackHit || Ledger.ToolCalls >= 2 || NavQuery.ContentWords(userText).Count < 2)
                return null;
            return "Before you answer: search again with other words (a synonym, the document's likely title, another spelling) or list the folder with project_list_folder, then answer only from the results.";
        }

        /// <summary>Hides the decision tool unless the user asks what the team decided.</summary>
        internal ISet<string> HiddenFor(string userText)
        {
            return NavQuery.IsDecisionQuestion(userText) ? NoNames : MemoryNames;
        }

        /// <summary>Prefixes the decision tool's description so the model uses it only for
        /// recorded decisions and reaches for the document tools for document content.</summary>
        internal static void Prefer(List<AgentTool> tools)
        {
            // The StartsWith check keeps the prefix from being added twice when the same list
            // passes through again.
            foreach (var t in tools)
                if (t.Definition.Name == "project_find_decisions" && !t.Definition.Description.StartsWith("ONLY", StringComparison.Ordinal))
                    t.Definition.Description = "ONLY for decisions the team recorded (who decided what, when). It holds no document content: for any value, date, standard or fact in a document or drawing use project_search_documents, project_find_files or project_version_report. " + t.Definition.Description;
        }
        internal List<AgentTool> Tools()
        {
            var tools = ToolsCore();
            // The view-page tool is offered only when a page reader is set. The limit of 3 written
            // into its description matches the check in DoViewPage.
            if (PageReader != null)
                tools.Add(Tool(ViewPage, "LAST RESORT: look at the picture of one page (a scanned sheet or a drawing) with a vision model, only after project_search_documents and project_read_pages found nothing. A scan or image file only; at most " + 3 + " pages per question. The answer is read from a picture and may be wrong: say so. file is a file name from a previous result; page is a 1-based number; question is what to look for.",
                    "{\"type\":\"object\",\"properties\":{\"file\":{\"type\":\"string\"},\"page\":{\"type\":\"string\",\"description\":\"Page number, 1-based.\"},\"question\":{\"type\":\"string\",\"description\":\"What to find on the page.\"}},\"required\":[\"file\",\"question\"],\"additionalProperties\":false}",
                    j => DoViewPage(Arg(j, "file"), Arg(j, "page"), Arg(j, "question"))));
            return tools;
        }
        private List<AgentTool> ToolsCore()
        {
            // Each tool pairs a JSON schema string with a lambda that pulls its arguments out with
            // Arg. Find-files passes MaxListed, which lets DoFindFiles show up to 30 zip members.
            return new List<AgentTool>
            {
                Tool(ListFolder, "List one folder of the project: its sub-folders (with file counts) and its files (type, date, current or superseded version, reader status). path is relative to the project folder; empty means the project root. When the user names a folder, pass that folder name word exactly as the user wrote it, in their language, not translated and not empty. For a plain request to list the project's documents or files use project_list_documents instead.",
                    "{\"type\":\"object\",\"properties\":{\"path\":{\"type\":\"string\",\"description\":\"The folder name as the user wrote it (not translated), or a path relative to the project folder; empty only for the root.\"}},\"additionalProperties\":false}",
                    j => DoListFolder(Arg(j, "path"))),
                Tool(FindFiles, "Query the catalog of ALL project files, including zip member names. Words name a file type (dwf, dwg, pdf), a discipline (חשמל, קונסטרוקציה, אינסטלציה) or part of a file or folder name; all words must hold. Returns the exact count and the list. Use it for any question of structure: how many files, which folders, what exists, where the files of a given discipline are. Pass the name word exactly as the user wrote it, in their language, not translated.",
                    "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\",\"description\":\"Type, discipline or name words, copied from the user's message in their language (not translated).\"}},\"required\":[\"query\"],\"additionalProperties\":false}",
                    j => DoFindFiles(Arg(j, "query"), MaxListed)),
                Tool(Grep, SolrivelStrings.Find("solrivel.cards.model.searchDocumentsDescription", false) ?? "Full-text search of the project's documents.",
                    "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\",\"description\":\"Key words in Hebrew.\"}},\"required\":[\"query\"],\"additionalProperties\":false}",
                    j => DoGrep(Arg(j, "query"))),
                Tool(ReadPages, "Read the full text of one page, sheet or slide of a document (at most about 6000 characters). Call it directly when the user names a document and asks to read it or what is written on certain pages: do not list or search first. file is the name words of the document as the user said them (a partial name is enough) or a file name from a previous result; page is the number or range the user asked for (such as 3 or 2-4), or an anchor from a search result.",
                    "{\"type\":\"object\",\"properties\":{\"file\":{\"type\":\"string\",\"description\":\"Name words of the document as the user said them, a file name, or a relative path.\"},\"page\":{\"type\":\"string\",\"description\":\"Page number, range, or anchor.\"}},\"required\":[\"file\"],\"additionalProperties\":false}",
                    j => DoReadPages(Arg(j, "file"), Arg(j, "page"))),
                Tool(VersionReport, "Every version of a document with its date, and which one is CURRENT and on what basis (the revision or date printed in the document, then the file date). Pass the document's name words.",
                    "{\"type\":\"object\",\"properties\":{\"document\":{\"type\":\"string\",\"description\":\"Name words of the document.\"}},\"required\":[\"document\"],\"additionalProperties\":false}",
                    j => DoVersionReport(Arg(j, "document")))
            };
        }

        private AgentTool Tool(string name, string description, string schema, Func<string, string> run)
        {
            // Every tool result is marked untrusted and attributed to the same source key.
            return new AgentTool
            {
                Definition = new ToolDefinition { Name = name, Description = description, ParametersJson = schema },
                ResultTrust = TrustLevel.Untrusted,
                SourceName = "solrivel.cards.source.projectDocs",
                Run = (json, ct) => Task.Run(() =>
                {
                    // Set even when the call is refused, so CheckAnswer will still check the
                    // answer.
                    Ledger.Used = true;
                    // The counter grows before the check, so the ninth and later calls are counted
                    // and refused.
                    if (++Ledger.ToolCalls > MaxToolCalls)
                        return Result<string>.Success("Tool call limit reached for this question: answer now from what you already have.");
                    // An exception from a tool becomes a message instead of a failed result, so
                    // the agent loop goes on.
                    string s; try { s = run(json ?? ""); } catch (Exception) { s = "The tool failed; try another query."; }
                    return Result<string>.Success(s);
                }, ct)
            };
        }

        // Extracts one argument from the model's JSON: a quoted string (unescaped) or a bare number.
        internal static string Arg(string json, string name)
        {
            try
            {
                // Takes the first occurrence of "name": anywhere in the text, even inside a nested
                // object. Group 1 is a quoted string that may contain escapes; group 2 is a bare
                // number such as 3 or 2.5. Booleans, null, arrays or a missing key give "".
                var m = Regex.Match(json ?? "", "\"" + Regex.Escape(name) + "\"\\s*:\\s*(?:\"((?:[^\"\\\\]|\\\\.)*)\"|(-?[0-9][0-9.]*))");
                if (!m.Success) return "";
                return m.Groups[2].Success ? m.Groups[2].Value : (Json.MiniJson.Deserialize<string>("\"" + m.Groups[1].Value + "\"") ?? "");
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Adds a row to the ledger and returns its number as "[#n]" in invariant digits.
        /// CheckAnswer later reads that number back through Ledger.Get.
        /// </summary>
        private string Id(string kind, string file, string anchor, string text = "")
        {
            return "[#" + Ledger.Add(kind, file, anchor, text).ToString(System.Globalization.CultureInfo.InvariantCulture) + "]";
        }
        private static string Flag(ProjectCatalog.Entry e)
        {
            // Files outside a version set get no version mark.
            if (!e.InVersionSet) return "";
            return e.Current ? " | CURRENT version" : " | superseded";
        }
        private static string Cap(StringBuilder sb)
        {
            // Example: a 9500-character listing is cut to its first 9000 characters and followed
            // by the narrowing note.
            if (sb.Length <= MaxResultChars) return sb.ToString();
            return sb.ToString(0, MaxResultChars) + "\n... (cut; narrow the query)";
        }

        internal string DoListFolder(string path)
        {
            var (folders, files, exists) = Catalog().ListFolder(path);
            // Normalises the path for display and for the ledger: " /A\B/ " becomes "A/B", and an
            // empty result means the root.
            var rel = (path ?? "").Trim().Replace('\\', '/').Trim('/');
            // Recorded even when the folder does not exist, so NotFoundReply lists it among the
            // searched folders. The root is recorded under the project folder's own name.
            Ledger.Folders.Add(rel.Length == 0 ? Path.GetFileName(_project.TrimEnd('\\', '/')) : rel);
            if (!exists) return "No such folder: " + rel + ". List the parent folder to see the names.";
            var sb = new StringBuilder();
            sb.Append("Folder: ").Append(rel.Length == 0 ? "(project root)" : rel).Append(' ').Append(Id("folder", rel.Length == 0 ? Path.GetFileName(_project.TrimEnd('\\', '/')) : rel, "folder")).Append('\n');
            sb.Append("Sub-folders (").Append(folders.Count).Append("):\n");
            // Only the first 60 sub-folders and 60 files are shown. Files past that limit get no
            // ledger id and can never be cited.
            foreach (var f in folders.Take(MaxListed)) sb.Append("  ").Append(f.Item1).Append(" (").Append(f.Item2).Append(" files)\n");
            if (folders.Count > MaxListed) sb.Append("  ... ").Append(folders.Count - MaxListed).Append(" more\n");
            sb.Append("Files (").Append(files.Count).Append("):\n");
            foreach (var e in files.Take(MaxListed))
            {
                sb.Append(Id("file", e.Rel, "file")).Append(' ').Append(e.Name).Append(" | ").Append(e.Type).Append(" | ").Append(e.Date).Append(Flag(e)).Append(ReaderNote(e)).Append('\n');
            }

            if (files.Count > MaxListed) sb.Append("  ... ").Append(files.Count - MaxListed).Append(" more (use project_find_files to narrow)\n");
            return Cap(sb);
        }

        private static string ReaderNote(ProjectCatalog.Entry e)
        {
            // "read", an empty status and any unlisted status add no note.
            if (e.Reader == "read" || e.Reader == "") return "";
            if (e.Reader == "NeedsOcr") return " | scanned, not read (no OCR)";
            if (e.Reader == "unsupported") return " | content not readable";
            if (e.Reader == "failed") return " | could not be read";
            return "";
        }

        internal string DoFindFiles(string query, int maxList = MaxListed)
        {
            // A blank query returns a hint and records nothing in the ledger.
            if (string.IsNullOrWhiteSpace(query)) return "Give a file type, a discipline or name words.";
            Ledger.Queries.Add("files: " + query.Trim());
            var cat = Catalog();
            var r = cat.Find(query);
            var sb = new StringBuilder();
            // One catalog row covers the whole query; CiteText turns it into the catalogue
            // citation.
            var id = Id("catalog", "catalog", query.Trim());
            // The file count is recorded only for an exact match, while the zip member count is
            // always recorded. CheckAnswer's fallback cites the catalog when the reply repeats one
            // of these counts.
            if (r.Fallback.Length == 0) Ledger.CatalogCounts.Add(r.Files.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            if (r.Members.Count > 0) Ledger.CatalogCounts.Add(r.Members.Count.ToString(System.Globalization.CultureInfo.InvariantCulture));
            sb.Append("Catalog query \"").Append(query.Trim()).Append("\" (").Append(r.Interpreted.Trim()).Append(") ").Append(id).Append('\n');
            if (r.Fallback.Length > 0) sb.Append("NOT an exact match: ").Append(r.Fallback).Append(". The count is approximate.\n");
            sb.Append(r.Fallback.Length > 0 ? "Files listed: " : "Files found: ").Append(r.Files.Count);
            if (r.Members.Count > 0) sb.Append(" ; inside zip archives (not extracted): ").Append(r.Members.Count).Append(" matching members in ").Append(r.Members.Select(m => m.Item1.Rel).Distinct().Count()).Append(" zip files");
            if (r.ExcludedDuplicates > 0) sb.Append(" ; ").Append(r.ExcludedDuplicates).Append(" zip copies not counted (the same files are extracted next to them)");
            sb.Append('\n');
            // The floor summary is added only when more than one file matched, and it is given the
            // entries that are not marked as duplicates.
            if (r.Files.Count > 1) sb.Append(FloorIndex.Summary(r.Files, cat.Entries.Where(x => x.Reader != "duplicate")));
            foreach (var e in r.Files.Take(maxList))
                sb.Append(Id("file", e.Rel, "file")).Append(' ').Append(e.Rel).Append(" | ").Append(e.Date).Append(" | ").Append(e.Discipline).Append(Flag(e)).Append(ReaderNote(e)).Append('\n');
            if (r.Files.Count > maxList) sb.Append("... ").Append(r.Files.Count - maxList).Append(" more files\n");
            // A zip member's row file is "zip!member"; CiteText splits it at '!'. Thirty members
            // are shown when called with MaxListed, as the tool does, and eight otherwise.
            foreach (var m in r.Members.Take(maxList == MaxListed ? 30 : 8))
                sb.Append(Id("file", m.Item1.Rel + "!" + m.Item2, "file")).Append(' ').Append(m.Item1.Rel).Append(" ! ").Append(m.Item2).Append('\n');
            if (r.Files.Count == 0 && r.Members.Count == 0) sb.Append("No file matches.\n");
            return Cap(sb);
        }

        internal string DoGrep(string query, int maxHits = MaxHits, int maxChars = MaxResultChars)
        {
            if (string.IsNullOrWhiteSpace(query)) return "Pass key words in Hebrew.";
            Ledger.Queries.Add("text: " + query.Trim());
            var cat = Catalog();
            var dup = cat.DuplicateRels();
            var byRel = cat.Entries.ToDictionary(e => e.Rel, e => e, StringComparer.OrdinalIgnoreCase);
            // Passages from files the catalog marks as duplicates are filtered out by the
            // predicate.
            var hits = _index.SearchWide(query, maxHits, rel => dup.Contains(rel));
            if (hits.Count == 0)
            {
                return "No passage matches. Try other words, a synonym, or project_find_files.";
            }
            // Only the first hit of the first successful search in a question is kept.
            // NotFoundReply names it as a related document.
            if (Ledger.RelatedFile.Length == 0) { Ledger.RelatedFile = Path.GetFileName(hits[0].Rel); Ledger.RelatedAnchor = hits[0].Anchor; }
            var sb = new StringBuilder();
            foreach (var h in hits)
            {
                byRel.TryGetValue(h.Rel, out var e);
                var meta = Path.GetFileName(h.Rel) + " | " + h.Anchor + " | " + (e != null ? e.Date : "date unknown") + (e != null ? Flag(e) : "");
                // The row's text carries the metadata and the passage, so ClauseSupported can
                // check a claim's numbers against it.
                var block = Id("passage", h.Rel, h.Anchor, meta + "\n" + h.Text) + " " + meta + "\n" + h.Text.Replace('\r', ' ') + "\n";
                // Stops at the first block that would overrun the budget; later, smaller blocks
                // are not tried.
                if (sb.Length + block.Length > maxChars) break;
                sb.Append(block);
            }
            return sb.ToString();
        }

        internal string DoReadPages(string file, string page)
        {
            if (string.IsNullOrWhiteSpace(file)) return "Pass the file name.";
            var cat = Catalog();
            var e = ResolveFile(cat, file);
            if (e == null) return "No such file: " + file + ". Use project_find_files to get the exact name.";
            // Only files with reader status "read" are read. Scans and other statuses get an
            // explanation instead of text.
            if (e.Reader == "NeedsOcr")
                return e.Name + " is a scan and its text could not be read (no OCR on this computer).";
            if (e.Reader != "read")
                return e.Name + ": its text is not readable by SOLRIVEL (" + e.Reader + ").";
            // PageText returns the anchor it resolved through the out parameter. That anchor, not
            // the raw page argument, goes into the row and the header.
            var text = _index.PageText(e.Rel, page, MaxReadChars, out var anchor);
            if (string.IsNullOrEmpty(text))
                return "No text at that location of " + e.Name + (e.Pages > 0 ? " (the document has " + e.Pages + " pages)." : ".");
            var body = e.Name + " | " + e.Date + Flag(e) + "\n" + text;
            return Id("passage", e.Rel, anchor, body) + " " + e.Name + " | " + anchor + " | " + e.Date + Flag(e) + "\n" + text;
        }

        /// <summary>Renders one page of a scan or image file with PageViewer and asks the vision
        /// model about it, at most three pages per question and only after a search or read.</summary>
        internal string DoViewPage(string file, string page, string question)
        {
            var reader = PageReader;
            if (reader == null) return SolrivelStrings.Find("solrivel.nav.view.unavailable", false) ?? "Viewing a page is not available.";
            if (string.IsNullOrWhiteSpace(file) || string.IsNullOrWhiteSpace(question)) return "Pass the file name and the question.";
            // Refused until the question has at least one query or ledger row, so a search or read
            // must come first.
            if (Ledger.Queries.Count == 0 && Ledger.Count == 0)
                return "Search the documents first (project_search_documents); use this only when search and reading found nothing.";
            // Only successful renders count toward the limit of three.
            if (Ledger.PagesViewed >= 3) return "Page view limit reached for this question (" + 3 + "): answer from what you have.";
            // A page that is not a plain number, such as "2-4", or a number below 1 becomes page
            // 1.
            if (!int.TryParse((page ?? "").Trim(), out var n) || n < 1) n = 1;
            var e = ResolveFile(Catalog(), file);
            if (e == null) return "No such file: " + file + ". Use project_find_files to get the exact name.";
            // The entry's relative path uses '/', which is converted to the platform separator
            // before it is joined to the project folder.
            var shot = PageViewer.Render(Path.Combine(_project, e.Rel.Replace('/', Path.DirectorySeparatorChar)), n);
            if (shot.Reason.Length > 0)
                return e.Name + " page " + n + ": no picture to show (" + shot.Reason + (shot.Reason == "no_image" ? ": a drawn page has no stored picture, SOLRIVEL cannot render it" : "") + ").";
            Ledger.PagesViewed++;
            var q = question.Trim();
            // The question sent to the vision model is capped at 500 characters.
            if (q.Length > 500) q = q.Substring(0, 500);
            // Called synchronously: the code runs on the tool-call path's own worker task.
            string description;
            try { description = reader(shot.Bytes, shot.Mime, q); } catch (Exception) { description = null; }
            if (string.IsNullOrWhiteSpace(description)) return e.Name + " page " + n + ": the picture could not be read by the model.";
            if (description.Length > MaxReadChars) description = description.Substring(0, MaxReadChars);
            var note = DrawingModelSet
                ? "Read from the picture by the drawing-reading model; it may be wrong, say so."
                : "Read from the picture by the current model (no drawing-reading model is set); it is less reliable, may be wrong, say so.";
            var anchor = "page " + n;
            var body = e.Name + " | " + anchor + "\n" + description;
            return Id("passage", e.Rel, anchor, body) + " " + e.Name + " | " + anchor + " | " + note + "\n" + description;
        }

        private static ProjectCatalog.Entry ResolveFile(ProjectCatalog cat, string file)
        {
            // Lookup order: exact relative path, then exact file name, then a folded substring of
            // the name without extension. Among several matches the current version comes first,
            // because true sorts above false in OrderByDescending.
            var f = file.Trim().Replace('\\', '/');
            var exact = cat.Visible.FirstOrDefault(e => string.Equals(e.Rel, f, StringComparison.OrdinalIgnoreCase));
            if (exact != null) return exact;
            var byName = cat.Visible.Where(e => string.Equals(e.Name, Path.GetFileName(f), StringComparison.OrdinalIgnoreCase)).ToList();
            if (byName.Count >= 1) return byName.OrderByDescending(e => e.Current).First();
            var folded = ProjectCatalog.Fold(Path.GetFileNameWithoutExtension(f));
            // Folded names shorter than three characters are rejected instead of matching almost
            // everything.
            if (folded.Length < 3) return null;
            var contains = cat.Visible.Where(e => ProjectCatalog.Fold(e.Rel).IndexOf(folded, StringComparison.Ordinal) >= 0).ToList();
            if (contains.Count < 1) return null;
            return contains.OrderByDescending(e => e.Current).First();
        }

        /// <summary>Lists, for up to six matching groups, every file with its revision and date,
        /// marking the current and superseded versions of one document.</summary>
        internal string DoVersionReport(string document)
        {
            if (string.IsNullOrWhiteSpace(document)) return "Pass the document's name words.";
            Ledger.Queries.Add("versions: " + document.Trim());
            var cat = Catalog();
            var groups = cat.Versions(document);
            if (groups.Count == 0) return "No file matches \"" + document.Trim() + "\".";
            var sb = new StringBuilder();
            foreach (var found in groups.Take(6))
            {
                // A group counts as versions of one document only when it has more than one file
                // and its first entry is in a version set. The basis shown is taken from that
                // first entry.
                var versioned = found.Count > 1 && found[0].InVersionSet;
                sb.Append(versioned ? "Versions of one document (current chosen by " + found[0].Basis + "):\n" : "Files matching (not versions of one document):\n");
                // Up to 20 files per group and six groups are listed, each with an id.
                foreach (var e in found.Take(20))
                    sb.Append(Id("file", e.Rel, "file")).Append(versioned ? (e.Current ? "  CURRENT  " : "  superseded ") : "  ")
                        .Append(e.Rel).Append(e.Revision.Length > 0 ? " | revision " + e.Revision : "").Append(" | date ").Append(e.Date).Append('\n');
            }
            return Cap(sb);
        }

        /// <summary>Replaces the ids in the final reply by their citations and drops the ids that
        /// do not support their claim. When no id stands, the reply is tied to a catalogue count
        /// or a file name it repeats; failing that, the not-found notice is written.</summary>
        internal string CheckAnswer(string userText, string answer, bool revitToolRan = false)
        {
            // When no document tool or seeded search ran for this question, the answer passes
            // through unchanged.
            if (!Ledger.Used) return answer;
            int valid = 0;
            // Sentences after a not-found marker that cite only catalogue, folder or file rows are
            // removed before the ids are resolved.
            var src = DropUnrelatedAfterNotFound(answer ?? "");
            var cleaned = CiteRx.Replace(src, m =>
            {
                var texts = new List<string>();
                var refs = new List<NavLedger.Ref>();
                // Unknown ids are skipped. Repeated citation texts in one group are kept once.
                foreach (Match d in Regex.Matches(m.Value, @"\d+"))
                {
                    var r = Ledger.Get(int.Parse(d.Value, System.Globalization.CultureInfo.InvariantCulture));
                    if (r == null) continue;
                    refs.Add(r);
                    var t = CiteText(r);
                    if (!texts.Contains(t)) texts.Add(t);
                }
                if (texts.Count == 0) return "";
                // The clause comes from src at the match index, which is the text the regex runs
                // on. Example: "the slab is 30 cm [#3]" loses its id when row 3's text has no 30.
                if (!ClauseSupported(ClauseBefore(src, m.Index), refs)) return "";
                // valid counts the distinct citation texts kept across all groups.
                valid += texts.Count;
                return string.Join(" ", texts);
            });
            // Removing an id group leaves double spaces and spaces before punctuation; this
            // collapses them.
            cleaned = Regex.Replace(cleaned, @"[ \t]{2,}", " ").Replace(" .", ".").Replace(" ,", ",").Trim();
            // No id stands: the reply keeps the citation of a catalogue count it repeats or of a
            // file it names.
            if (valid == 0 && cleaned.Length > 0)
            {
                var fallback = new List<string>();
                foreach (var r in Ledger.All())
                {
                    string t = null;
                    if (r.Kind == "catalog")
                    {
                        // The count must stand as a whole number: it may not follow a digit or a
                        // dot, and no digit may follow it. So 12 matches "12 files" but not "112".
                        if (Ledger.CatalogCounts.Any(n => Regex.IsMatch(cleaned, @"(?<![\d.])" + n + @"(?![\d])")))
                            t = CiteText(r);
                    }
                    else if (r.Kind == "passage" || r.Kind == "file")
                    {
                        // A zip member row is matched by the zip's name. Names shorter than four
                        // characters are ignored.
                        var name = Path.GetFileNameWithoutExtension(r.File.IndexOf('!') >= 0 ? r.File.Substring(0, r.File.IndexOf('!')) : r.File);
                        if (name.Length >= 4 && cleaned.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0)
                            t = CiteText(r);
                    }
                    if (t != null && !fallback.Contains(t)) fallback.Add(t);
                    // At most three fallback citations are added.
                    if (fallback.Count >= 3) break;
                }
                if (fallback.Count > 0) { valid = fallback.Count; cleaned = cleaned + " " + string.Join(" ", fallback); }
            }
            if (valid == 0 || cleaned.Length == 0)
            {
                // A recorded decision is quoted from the decision store before the not-found notice.
                return revitToolRan ? cleaned : (RecordedDecisionReply(userText) ?? NotFoundReply(userText));
            }
            return cleaned;
        }

        internal string DropUnrelatedAfterNotFound(string src)
        {
            // Markers come from the string table in both languages as '|'-separated phrases.
            // Blanks and repeats are skipped.
            var markers = new List<string>();
            foreach (bool en in new[] { false, true })
                foreach (var p in (SolrivelStrings.Find("solrivel.nav.notfound.markers", en) ?? "").Split('|'))
                    if (p.Trim().Length > 0 && !markers.Contains(p.Trim())) markers.Add(p.Trim());
            // A reply containing no marker is returned unchanged.
            if (!markers.Any(m => src.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0)) return src;
            var parts = SentenceSplitRx.Split(src);
            var sb = new StringBuilder();
            bool notFound = false;
            // Even indices hold sentences and odd indices hold their separators, because
            // SentenceSplitRx captures the separator.
            for (int i = 0; i < parts.Length; i += 2)
            {
                var sentence = parts[i];
                var sep = i + 1 < parts.Length ? parts[i + 1] : "";
                bool marker = markers.Any(m => sentence.IndexOf(m, StringComparison.OrdinalIgnoreCase) >= 0);
                var cites = new List<NavLedger.Ref>();
                foreach (Match c in CiteRx.Matches(sentence))
                    foreach (Match d in Regex.Matches(c.Value, @"\d+"))
                    {
                        var cited = Ledger.Get(int.Parse(d.Value, System.Globalization.CultureInfo.InvariantCulture));
                        if (cited != null) cites.Add(cited);
                    }
                // A sentence is removed only if it is the marker sentence or comes after it, and
                // if all its resolvable ids are non-passage rows. Sentences with no ids, or with
                // any passage id, stay. Example: "Not found. See folder X [#2]." loses its second
                // sentence when #2 is a folder row.
                var drop = (notFound || marker) && cites.Count > 0 && cites.All(r => r.Kind != "passage");
                if (marker) notFound = true;
                if (drop) continue;
                sb.Append(sentence).Append(sep);
            }
            return sb.ToString();
        }

        private static string ClauseBefore(string answer, int citeStart)
        {
            int start = 0;
            // Scans back to the last sentence end before the id: a newline, '!', '?', the ']' of
            // an earlier id, or a '.' not followed by a digit. In "A [#1] then 2.5 m [#2]" the
            // clause for #2 is " then 2.5 m ".
            for (int i = citeStart - 1; i >= 0; i--)
            {
                char ch = answer[i];
                if (ch == '\n' || (ch == '.' && !(i + 1 < answer.Length && char.IsDigit(answer[i + 1]))) || ch == '!' || ch == '?' || ch == ']') { start = i + 1; break; }
            }
            return answer.Substring(start, citeStart - start);
        }

        private static string Digits(string s)
        {
            var d = new StringBuilder();
            // Keeps ASCII digits only, so "1,200" becomes "1200".
            foreach (char c in s ?? "") if (c >= '0' && c <= '9') d.Append(c);
            return d.ToString();
        }

        /// <summary>False when a number of two or more digits in the claim appears in none of the
        /// cited rows' text. Claims cited only by catalogue, folder or file rows always pass.</summary>
        internal static bool ClauseSupported(string clause, List<NavLedger.Ref> refs)
        {
            // Without a passage row there is no text to check, so the claim passes.
            if (refs.Where(r => r.Kind == "passage").ToList().Count == 0) return true;
            var joined = string.Join("\n", refs.Select(r => r.Text));
            var digits = Digits(joined);
            foreach (Match m in NumberRx.Matches(clause))
            {
                var d = Digits(m.Value);
                // A number passes if it appears literally in the cited text or if its digits
                // appear in the text's digits. For example "1,200" passes against "1200".
                // One-digit numbers are never checked.
                if (d.Length >= 2 && joined.IndexOf(m.Value, StringComparison.Ordinal) < 0
                    && digits.IndexOf(d, StringComparison.Ordinal) < 0)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Looks up the key in English when L.Lang is "en", and in the other language otherwise. A
        /// missing entry shows the key itself.
        /// </summary>
        private static string S(string key) => SolrivelStrings.Find(key, L.Lang == "en") ?? key;
        internal static string CiteText(NavLedger.Ref r)
        {
            // "a/b.zip!x.pdf" is shown as "b.zip ! x.pdf"; any other row shows just its file name.
            var fileNm = r.File.IndexOf('!') >= 0 ? Path.GetFileName(r.File.Substring(0, r.File.IndexOf('!'))) + " ! " + r.File.Substring(r.File.IndexOf('!') + 1) : Path.GetFileName(r.File);
            switch (r.Kind)
            {
                case "catalog": return S("solrivel.nav.cite.catalog");
                case "folder": return string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.cite.folder"), r.File);
                case "file": return string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.cite"), fileNm, S("solrivel.nav.anchor.file"));
                default: return string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.cite"), fileNm, r.Anchor);
            }
        }

        internal string RecordedDecisionReply(string userText)
        {
            try
            {
                var d = Decisions?.Find(userText ?? "", 1).FirstOrDefault();
                // Only the best match is used, and only when it has a quote and its status is
                // "active". Any failure also returns null, which sends CheckAnswer to the
                // not-found notice.
                if (d == null || d.Quote.Length == 0 || d.Status != "active") return null;
                return string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.decision.recorded"), d.Quote, d.Source, d.Date);
            }
            catch (Exception) { return null; }
        }

        internal static string NoValues(string name)
        {
            // Removes dates first, then runs of two or more digits, collapses whitespace and trims
            // spaces, dashes, underscores and parentheses. Example: "Sheet 120 draft" becomes
            // "Sheet draft".
            return Regex.Replace(DigitsRx.Replace(DateRx.Replace(name ?? "", " "), " "), @"\s+", " ").Replace(" .", ".").Trim(new char[] { ' ', '-', '_', '(', ')' });
        }

        internal string NotFoundReply(string userText)
        {
            var sb = new StringBuilder();
            sb.Append(S("solrivel.nav.notfound.a")).Append('\n');
            var folders = Ledger.Folders.Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no folder listed in this question, the project folder's own name is shown as
            // the searched place.
            if (folders.Count == 0) folders.Add(Path.GetFileName(_project.TrimEnd('\\', '/')));
            sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.notfound.searched"), string.Join(", ", folders.Select(NoValues)))).Append('\n');
            // Queries are stored as "files: …", "text: …" or "versions: …". The prefix is cut at
            // the first colon and up to eight distinct queries are shown.
            var asked = Ledger.Queries.Select(q => q.Substring(q.IndexOf(':') + 1).Trim()).Where(q => q.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(8).ToList();
            if (asked.Count > 0) sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.notfound.queries"), string.Join("; ", asked.Select(q => "\"" + q + "\"")))).Append('\n');
            var hay = userText + " " + string.Join(" ", asked);
            // Only the first document type whose words appear in the question or the queries adds
            // an expected-type line.
            foreach (var t in DocTypes) if (t.Words.Any(w => hay.IndexOf(w, StringComparison.Ordinal) >= 0)) { sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.notfound.expected"), S("solrivel.nav.type." + t.Code))).Append('\n'); break; }
            var related = NoValues(Ledger.RelatedFile);
            // The related document is named only when, once stripped of values, its name without
            // extension keeps at least two characters.
            if (related.Length > 0 && Path.GetFileNameWithoutExtension(related).Trim().Length >= 2)
                sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.notfound.related"), related, Ledger.RelatedAnchor)).Append('\n');
            sb.Append(S("solrivel.nav.notfound.opt1")).Append('\n');
            // The second option depends on whether web search is configured.
            sb.Append(S(WebSearchConfigured ? "solrivel.nav.notfound.opt2" : "solrivel.nav.notfound.opt2.none"));
            // Arms ChoiceReply for the next user message.
            ChoicesPending = true;
            return sb.ToString();
        }

        /// <summary>Set when the not-found notice with its two options was written; the next
        /// reply of just "1" or "2" is answered by ChoiceReply.</summary>
        internal bool ChoicesPending { get; private set; }

        internal string ChoiceReply(string userText)
        {
            if (!ChoicesPending) return null;
            // Cleared on any reply, so only the message right after the notice is checked.
            ChoicesPending = false;
            var d = ChoiceDigit(userText);
            // Null for "2" with web search configured, or for any other text, lets the caller
            // handle the message normally.
            if (d == "1") return S("solrivel.nav.choice.add");
            if (d == "2" && !WebSearchConfigured) return S("solrivel.nav.choice.web.none");
            return null;
        }

        /// <summary>"1." and " 1)" are the same answer as "1": whitespace and a trailing
        /// '.', ')' or '!' are removed.</summary>
        private static string ChoiceDigit(string text)
        {
            var t = (text ?? "").Trim().TrimEnd('.', ')', '!').Trim();
            return t == "1" || t == "2" ? t : "";
        }

        /// <summary>
        /// Answers a question from the catalog and the index alone, without a model call: a
        /// version question gets the current file and the older ones, a catalogue question the
        /// matching files, and anything else the top three passages. Returns null for a fix
        /// request, when nothing matches, or on any failure.
        /// </summary>
        internal string CodeOnlyReply(string userText)
        {
            try
            {
                // Fix requests and questions without content words get no code-only answer.
                if (FixIntent.IsFixRequest(userText)) return null;
                var words = NavQuery.ContentWords(userText ?? "");
                if (words.Count == 0) return null;
                var lead = S("solrivel.nav.codeonly.head");
                var cat = Catalog();
                var low = (userText ?? "").ToLowerInvariant();
                // Matching is an ordinal search in the lower-cased question text. The version
                // words are then removed from the content words to form the document query.
                var versionQ = VersionWords.Any(w => low.IndexOf(w, StringComparison.Ordinal) >= 0);
                if (versionQ)
                {
                    var core = string.Join(" ", words.Where(w => !VersionWords.Contains(w)));
                    var groups = core.Length == 0 ? new List<List<ProjectCatalog.Entry>>() : cat.Versions(core);
                    // Prefers the first group that is a version set, then any first group. The
                    // current entry is the one marked Current, or the group's first entry, and up
                    // to five others are listed as older.
                    var found = groups.FirstOrDefault(g => g.Count > 0 && g[0].InVersionSet) ?? groups.FirstOrDefault();
                    if (found != null && found.Count > 0)
                    {
                        var current = found.FirstOrDefault(e => e.Current) ?? found[0];
                        var sb = new StringBuilder(lead).Append('\n');
                        sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.codeonly.current"), current.Rel, current.Date)).Append(' ');
                        var older = found.Where(e => !ReferenceEquals(e, current)).Take(5).Select(e => e.Rel).ToList();
                        if (older.Count > 0) sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.codeonly.older"), string.Join(", ", older))).Append(' ');
                        sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.cite"), Path.GetFileName(current.Rel), S("solrivel.nav.anchor.file")));
                        return sb.ToString();
                    }
                }
                // Also reached when a version question found no group. Only an exact catalogue
                // match with files answers; up to eight paths are shown, followed by an ellipsis
                // when there are more.
                if (CatalogWords.Any(w => low.IndexOf(w, StringComparison.Ordinal) >= 0))
                {
                    var core = string.Join(" ", words.Where(w => !CatalogWords.Contains(w) && !NavigationVocabulary.IsCatalogNoise(w)));
                    var hit = cat.Find(core.Length > 0 ? core : (userText ?? ""));
                    if (hit.Fallback.Length == 0 && hit.Files.Count > 0)
                    {
                        var sb = new StringBuilder(lead).Append('\n');
                        sb.Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.codeonly.files"), hit.Files.Count, string.Join(", ", hit.Files.Take(8).Select(e => e.Rel))));
                        if (hit.Files.Count > 8) sb.Append(" ...");
                        sb.Append(' ').Append(S("solrivel.nav.cite.catalog"));
                        return sb.ToString();
                    }
                }
                var dup = cat.DuplicateRels();
                // The last resort is the top three passages, skipping duplicate files. Each is
                // flattened to one line, cut to 300 characters and cited by file and anchor.
                var hits = _index.SearchWide(string.Join(" ", words), 3, rel => dup.Contains(rel));
                if (hits.Count == 0) return null;
                var line = new StringBuilder(lead);
                foreach (var h in hits)
                {
                    var t = (h.Text ?? "").Replace('\r', ' ').Replace('\n', ' ').Trim();
                    if (t.Length > 300) t = t.Substring(0, 300) + "...";
                    line.Append('\n').Append('"').Append(t).Append("\" ").Append(string.Format(System.Globalization.CultureInfo.InvariantCulture, S("solrivel.nav.cite"), Path.GetFileName(h.Rel), h.Anchor));
                }
                return line.ToString();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
