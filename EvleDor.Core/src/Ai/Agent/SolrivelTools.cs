using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The tools the assistant's chat exposes: the Revit tools (the link tools and the local log reader) and
    /// the read-only project tools. The Revit tools are pass-throughs to Vitruvius's own machinery, so the
    /// assistant's answers come from the same place the add-in's actions do, and the fix tool changes nothing
    /// the user has not approved.
    /// </summary>
    public static class SolrivelTools
    {
        public const string Status = "vitruvius_status";
        public const string ScanLinks = "vitruvius_scan_links";
        public const string FixText = "vitruvius_fix_text";
        public const string ReadLog = "vitruvius_read_log";
        public const string ListFixed = "vitruvius_list_fixed";
        public const string ListDocuments = "project_list_documents";
        public const string FindRequirements = "project_find_requirements";
        public const string FindDecisions = "project_find_decisions";
        public const string ReadOpenDocument = "project_read_document";
        /// <summary>Read only: passages of the project's design documents.</summary>
        public const string SearchDocuments = "project_search_documents";
        public const int MaxDecisions = 5;
        /// <summary>How many passages a search returns at most.</summary>
        public const int MaxPassages = 8;
        /// <summary>The most characters the search tool puts into one result.</summary>
        public const int MaxSearchChars = 4_000;

        /// <summary>
        /// Also caps the project document list.
        /// </summary>
        private const int MaxListed = 200;   // a task pane should not print thousands of lines
        /// <summary>
        /// Caps found requirements and the listed fixed links.
        /// </summary>
        private const int MaxFound = 30;

        public const string SuggestTool = "suggest_tool";
        public const string RecoDismiss = "reco_dismiss";
        public const string ReportUnmetIntent = "report_unmet_intent";
        public const string LicenseStatus = "license_status";
        public const string LogSourceName = "diagnostic.log";

        /// <summary>
        /// The project's logged decisions whose subject or quote match the words. Read only.
        /// </summary>
        public static AgentTool FindDecisionsTool(IProjectMemory memory)
        {
            if (memory == null) { throw new ArgumentNullException(nameof(memory)); }
            return new AgentTool
            {
                Definition = new ToolDefinition
                {
                    Name = FindDecisions,
                    Description = SolrivelStrings.Find("solrivel.cards.model.findDecisionsDescription", false) ?? "",
                    ParametersJson = "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"," +
                                     "\"description\":\"Key words in Hebrew.\"}},\"required\":[\"query\"]," +
                                     "\"additionalProperties\":false}"
                },
                ResultTrust = TrustLevel.Untrusted,
                SourceName = "solrivel.cards.source.projectDocs",
                Run = (json, _) =>
                {
                    // A missing or broken query becomes "", which the memory's own rules then
                    // read.
                    string query = ParseArgs<FindArgs>(json)?.Query ?? "";
                    return Task.FromResult(Result<string>.Success(FormatDecisions(memory, query)));
                }
            };
        }

        /// <summary>
        /// Passages of the project's design documents, with where each lies. Untrusted: a document is somebody
        /// else's text, so it is fenced as data. The search is run off the calling thread.
        /// </summary>
        public static AgentTool SearchDocumentsTool(IProjectMemory memory)
        {
            if (memory == null) { throw new ArgumentNullException(nameof(memory)); }
            return new AgentTool
            {
                Definition = new ToolDefinition
                {
                    Name = SearchDocuments,
                    Description = SolrivelStrings.Find("solrivel.cards.model.searchDocumentsDescription", false)
                                  ?? "",
                    ParametersJson = "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"," +
                                     "\"description\":\"Topic words in Hebrew.\"}},\"required\":[\"query\"]," +
                                     "\"additionalProperties\":false}"
                },
                ResultTrust = TrustLevel.Untrusted,
                SourceName = "solrivel.cards.source.projectDocs",
                Run = (json, ct) => Task.Run(() =>
                    Result<string>.Success(FormatPassages(memory, ParseArgs<FindArgs>(json)?.Query ?? "")),
                    ct)
            };
        }

        /// <summary>
        /// The passages as the assistant reads them: one line each, the document and its place first so the
        /// answer can name a source, capped so a broad word does not fill the context. Nothing when the store
        /// is unreachable or nothing matches.
        /// </summary>
        public static string FormatPassages(IProjectMemory memory, string query)
        {
            IReadOnlyList<SearchHit> hits;
            try
            {
                // An unreachable store and an empty query answer without searching.
                if (!memory.Reachable)
                {
                    return L.T("solrivel.cards.tools.searchOffline");
                }

                if (string.IsNullOrWhiteSpace(query))
                {
                    return L.T("solrivel.cards.tools.searchNone");
                }

                // A null answer from the store counts as no hits, not as an error.
                hits = memory.Search(query, MaxPassages) ?? new SearchHit[0];
            }
            catch (Exception)
            {
                // Any exception from the store is shown as offline, so a search never breaks the
                // turn.
                return L.T("solrivel.cards.tools.searchOffline");
            }

            // Built under a ceiling so a broad word meeting a long section does not outweigh the rest of
            // the conversation.
            var text = new StringBuilder();
            int lines = 0;
            foreach (SearchHit hit in hits)
            {
                // A capped count skips the remaining hits rather than breaking, so any null hits
                // are still skipped cheaply.
                if (hit == null || lines >= MaxPassages)
                {
                    continue;
                }

                string source = OneLine(string.IsNullOrWhiteSpace(hit.FileName)
                    ? NameOfPath(hit.Path) : hit.FileName);
                string quote = OneLine(hit.Snippet);
                // A hit with no usable source or quote is dropped, because the assistant could not
                // cite it.
                if (source.Length == 0 || quote.Length == 0)
                {
                    continue;
                }

                string line = source + " | " + OneLine(hit.Anchor) + " | " + quote;
                // The +1 counts the newline added before the line. The first line that would pass
                // 4,000 characters ends the list, and later, shorter hits are not tried.
                if (text.Length + line.Length + 1 > MaxSearchChars)
                {
                    break;
                }

                // Each line starts with a newline, so the text sits below the header with nothing
                // trailing.
                text.Append('\n').Append(line);
                lines++;
            }

            return lines == 0
                ? L.T("solrivel.cards.tools.searchNone")
                : L.T("solrivel.cards.model.searchDocumentsHeader") + text;
        }

        private static string OneLine(string value)
        {
            // Line breaks and pipes are replaced because each hit is one line whose fields are
            // separated by " | ". A pipe inside a field would shift the fields.
            return CardText.CleanValue((value ?? "").Replace('\r', ' ').Replace('\n', ' ')
                .Replace('|', '/')).Trim();
        }

        /// <summary>
        /// The project's logged decisions as the assistant reads them, as text. The query is read by the
        /// memory's own rules, so the assistant and the log cannot disagree about it.
        /// </summary>
        public static string FormatDecisions(IProjectMemory memory, string query)
        {
            IReadOnlyList<DecisionRecord> hits;
            try
            {
                if (!memory.Reachable)
                {
                    return L.T("solrivel.cards.tools.memoryOffline");
                }

                // A missing decisions log reads as no decisions, not as offline.
                hits = memory.Decisions?.Find(query ?? "", MaxDecisions) ?? new DecisionRecord[0];
            }
            catch (Exception)
            {
                return L.T("solrivel.cards.tools.memoryOffline");
            }

            if (hits.Count == 0)
            {
                return L.T("solrivel.cards.tools.noDecisions");
            }

            var text = new StringBuilder();
            foreach (DecisionRecord hit in hits)
            {
                if (hit == null) { continue; }
                if (text.Length > 0) { text.Append('\n'); }
                text.Append(hit.Date).Append(" | ").Append(hit.Source).Append(" | ")
                    .Append(hit.Anchor).Append(" | ").Append(hit.Subject).Append(" | ").Append(hit.Quote);
                // Markers are appended in the user's language, so the assistant can say a decision
                // replaced an earlier one or was not verified.
                if (hit.HadEarlier) { text.Append(" | ").Append(L.T("solrivel.cards.tools.replacesEarlier")); }
                if (!hit.Verified) { text.Append(" | ").Append(L.T("solrivel.cards.tools.unverified")); }
            }
            return text.ToString();
        }

        /// <summary>
        /// The Revit tools as plain MCP calls through the client the caller connects: status, the link scan,
        /// the fixed links, the log reader and the fix tool.
        /// </summary>
        public static List<AgentTool> RevitTools(Func<CancellationToken, Task<Result<McpClient>>> client)
        {
            var empty = new Dictionary<string, object>();

            async Task<Result<string>> Call(string name, IDictionary<string, object> args, CancellationToken ct)
            {
                // Connecting is left to the caller's function on each call, and its failure code
                // and messages are passed on unchanged.
                Result<McpClient> connected = await client(ct).ConfigureAwait(false);
                if (!connected.Ok)
                {
                    return Result<string>.Failure(connected.ErrorCode, connected.UserMessageHe, connected.Detail);
                }

                return await connected.Value.CallTool(name, args, ct, null).ConfigureAwait(false);
            }

            return new List<AgentTool>
            {
                new AgentTool
                {
                    IsLinkTool = true,
                    Definition = new ToolDefinition
                    {
                        Name = Status,
                        Description = "Check whether Revit with the Vitruvius add-in is reachable and whether a " +
                                      "model is open. It says nothing about the links: for any question about the " +
                                      "state of the links or XREFs, what is broken, or which files need fixing, " +
                                      "call vitruvius_scan_links instead (no need to call this tool first)."
                    },
                    Run = (_, ct) => Call(Status, empty, ct)
                },
                new AgentTool
                {
                    IsLinkTool = true,
                    Definition = new ToolDefinition
                    {
                        Name = ScanLinks,
                        Description = "List every DWG/DXF link (XREF) in the active Revit model with its status: " +
                                      "which are broken, which need a text fix, which were fixed. Read-only. Call " +
                                      "it for any question about the state of the links or which files need fixing."
                    },
                    Run = (_, ct) => Call(ScanLinks, empty, ct)
                },
                new AgentTool
                {
                    IsLinkTool = true,
                    Definition = new ToolDefinition
                    {
                        Name = ListFixed,
                        Description = "List links Vitruvius has already fixed, with their backup paths. Read-only."
                    },
                    Run = (_, ct) => Call(ListFixed, empty, ct)
                },
                new AgentTool
                {
                    Definition = new ToolDefinition
                    {
                        Name = ReadLog,
                        Description = "Read the tail of the local Vitruvius diagnostic log. Read-only. Pass the " +
                                      "number of lines the user asked for, as a whole number from 1 to 500 (\"the " +
                                      "last 50 lines\" means 50). Use 80 only when the user gave no number. If the " +
                                      "log comes back empty, say so; do not call again with another number.",
                        ParametersJson = "{\"type\":\"object\",\"properties\":{\"lines\":{\"type\":\"integer\"," +
                                         "\"description\":\"How many lines from the end: the number the user asked " +
                                         "for, a whole number from 1 to 500. Use 80 only when the user gave no " +
                                         "number.\"}},\"required\":[\"lines\"],\"additionalProperties\":false}"
                    },
                    Run = (json, ct) =>
                    {
                        // An out-of-range count is refused with a message before any connection is
                        // made.
                        Result<string> badLines = LogLinesError(json);
                        return badLines != null
                            ? Task.FromResult(badLines)
                            : Call(ReadLog, new Dictionary<string, object>
                                { ["lines"] = ParseArgs<LogArgs>(json)?.Lines ?? 80 }, ct);
                    }
                },
                new AgentTool
                {
                    IsWrite = true,
                    IsLinkTool = true,
                    Definition = new ToolDefinition
                    {
                        Name = FixText,
                        Description = "Repair reversed Hebrew text in DWG/DXF links of the active model. Modifies " +
                                      "the link files on disk (a backup is kept) and reloads them. The user approves " +
                                      "each run. When the user asks to fix all the links, every file, or all the " +
                                      "files that need it, pass an empty paths array and do not list the paths " +
                                      "yourself (the code picks every fixable link). Pass paths only for the files " +
                                      "the user named.",
                        ParametersJson = "{\"type\":\"object\",\"properties\":{\"paths\":{\"type\":\"array\"," +
                                         "\"items\":{\"type\":\"string\"},\"description\":\"Full paths of the link " +
                                         "files to fix. Empty array = every fixable link.\"}},\"required\":[\"paths\"]," +
                                         "\"additionalProperties\":false}"
                    },
                    DescribeHe = DescribeFixText,
                    Run = (json, ct) => Call(FixText, FixTextArgs(json), ct)
                }
            };
        }

        /// <summary>The fix tool's call arguments: the chosen paths, or none for every fixable link.</summary>
        internal static IDictionary<string, object> FixTextArgs(string json)
        {
            List<string> paths = ParseArgs<FixArgs>(json)?.Paths;
            var args = new Dictionary<string, object>();
            // An empty or missing list is left out entirely. The receiving side takes the absent
            // key as "every fixable link".
            if (paths != null && paths.Count > 0)
            {
                // The strings are boxed to objects so they serialize as a plain JSON array in the
                // call arguments.
                args["paths"] = paths.Cast<object>().ToList();
            }

            return args;
        }

        /// <summary>What the approval shows for a fix run: the header, the chosen files and how many more.</summary>
        public static string DescribeFixText(string json)
        {
            var text = new StringBuilder(FixTextHeader(json));
            foreach (string path in FixTextPathValues(json))
            {
                text.Append("\n" + path);
            }

            string more = FixTextMoreLine(json);
            if (more.Length > 0)
            {
                text.Append("\n" + more);
            }

            return text.ToString();
        }

        public static string FixTextHeader(string json)
        {
            List<string> paths = ParseArgs<FixArgs>(json)?.Paths;
            var text = new StringBuilder(CardText.Plain("solrivel.cards.tools.fixText.describe",
                ("dwg", "DWG"), ("app", "Revit")) + "\n");
            if (paths == null || paths.Count == 0)
            {
                text.Append(L.T("solrivel.cards.tools.fixText.scopeAll"));
            }
            else
            {
                // A single file gets its own wording. The count is formatted invariantly, so no
                // culture-specific digits appear.
                text.Append(paths.Count == 1
                    ? CardText.Plain("solrivel.cards.tools.fixText.scopeOneFile", ("count", "1"))
                    : CardText.Plain("solrivel.cards.tools.fixText.scopeFiles",
                        ("count", paths.Count.ToString(CultureInfo.InvariantCulture))));
            }

            return text.ToString();
        }

        /// <summary>The first twenty chosen paths, cleaned; empty ones are left out.</summary>
        public static List<string> FixTextPathValues(string json)
        {
            List<string> paths = ParseArgs<FixArgs>(json)?.Paths;
            var values = new List<string>();
            if (paths == null)
            {
                return values;
            }

            // Only the first twenty paths are shown, and FixTextMoreLine reports the rest. An
            // empty cleaned path is dropped, so fewer than twenty may show.
            foreach (string path in paths.Take(20))
            {
                string value = CardText.CleanValue(path);
                if (value.Length > 0)
                {
                    values.Add(value);
                }
            }

            return values;
        }

        /// <summary>How many chosen paths lie beyond the first twenty, or nothing.</summary>
        public static string FixTextMoreLine(string json)
        {
            List<string> paths = ParseArgs<FixArgs>(json)?.Paths;
            // Paths are counted before cleaning, so the more line agrees with the Take(20) above.
            if (paths == null || paths.Count <= 20)
            {
                return "";
            }

            return CardText.Plain("solrivel.cards.tools.fixText.more",
                ("count", (paths.Count - 20).ToString(CultureInfo.InvariantCulture)));
        }

        /// <summary>The read only project tools for one project folder, none of which touch Revit.</summary>
        public static List<AgentTool> ProjectTools(string projectFolder)
        {
            return new List<AgentTool>
            {
                new AgentTool
                {
                    Definition = new ToolDefinition
                    {
                        Name = ListDocuments,
                        Description = SolrivelStrings.Find("solrivel.cards.model.listDocumentsDescription", false) ?? ""
                    },
                    Run = (_, __) => Task.FromResult(ListProjectDocuments(projectFolder))
                },
                new AgentTool
                {
                    Definition = new ToolDefinition
                    {
                        Name = FindRequirements,
                        Description = (SolrivelStrings.Find("solrivel.cards.model.findRequirementsDescription", false)
                                       ?? "")
                            .Replace("{examples}", SolrivelStrings.Find("solrivel.cards.phrases.findReqExamples",
                                       false) ?? ""),
                        ParametersJson = "{\"type\":\"object\",\"properties\":{\"query\":{\"type\":\"string\"," +
                                         "\"description\":\"Key words in Hebrew. Empty string returns the " +
                                         "first ones.\"}},\"required\":[\"query\"],\"additionalProperties\":false}"
                    },
                    Run = (json, _) => Task.FromResult(FindProjectRequirements(
                        projectFolder, ParseArgs<FindArgs>(json)?.Query ?? ""))
                }
            };
        }

        /// <summary>
        /// The tools the in-app pane's chat exposes: the link tools over the revit adapter, the log reader, the
        /// fix tool marked as one that changes files, the read-only project tools and the gate tools, plus
        /// license_status when a licence reader is given.
        /// </summary>
        public static List<AgentTool> PaneTools(IRevitTools revit, string projectFolder, ScanMemory scans,
            Func<string> modelFolder, IToolCatalog catalog, ILicenseStatus license,
            Func<string> projectFolderNow = null)
        {
            var all = PaneToolsCore(revit, projectFolder, scans, modelFolder, catalog, projectFolderNow);
            if (license != null)
            {
                all.Add(LicenseStatusTool(license, catalog));
            }

            return all;
        }

        /// <summary>
        /// license_status: a read-only tool the assistant calls when the user asks about a licence, a
        /// subscription, trial uses left, or whether a tool is paid. The answer carries the existing reply
        /// card's own sentence for each tool, so the assistant does not paraphrase a count. Read only.
        /// </summary>
        public static AgentTool LicenseStatusTool(ILicenseStatus license,
            IToolCatalog catalog = null)
        {
            if (license == null) { throw new ArgumentNullException("license"); }
            IToolCatalog cat = catalog ?? ToolCatalog.Default;
            return new AgentTool
            {
                Definition = new ToolDefinition
                {
                    Name = LicenseStatus,
                    Description = SolrivelStrings.Find("solrivel.cards.model.licenseStatusDescription", false)
                                  ?? "",
                    ParametersJson = ToolIdSchema()
                },
                ResultTrust = TrustLevel.Office,
                Run = (json, _) =>
                {
                    // The id is read directly instead of through ParseArgs, so a broken or absent
                    // id falls back to listing every tool.
                    string id = ParseString(json, "tool_id");
                    // An unknown or missing id reports every tool, one line each.
                    string[] ids = ToolIds.All.Contains(id)
                        ? new[] { id }
                        : ToolIds.All.ToArray();
                    var lines = new List<string>();
                    foreach (string toolId in ids)
                    {
                        // Each read is given two seconds.
                        LicenseState st = LicenseReader.Read(license, toolId, "pane",
                            TimeSpan.FromSeconds(2));
                        lines.Add(LicenseLine(cat.Find(toolId), toolId, st));
                    }

                    return Task.FromResult(
                        Result<string>.Success(string.Join("\n", lines.ToArray())));
                }
            };
        }

        /// <summary>One line the model reads back, in the reply card's own words.</summary>
        public static string LicenseLine(ToolCatalogEntry tool, string toolId, LicenseState st)
        {
            string name = tool != null ? (tool.NameHe ?? toolId) : toolId;
            // Coming and external tools use their reply wording whatever the licence state.
            if (tool != null && tool.Availability == ToolAvailability.Coming)
            {
                return L.T("solrivel.cards.coming.reply").Replace("{tool}", name);
            }

            if (tool != null && tool.Availability == ToolAvailability.External)
            {
                return L.T("solrivel.cards.external.reply").Replace("{tool}", name);
            }

            return L.T(
                st.Kind == LicenseStateKind.Licensed ? "solrivel.cards.license.line.licensed"
                : st.Kind == LicenseStateKind.Trial
                    ? (st.TrialUsesLeft == 1 ? "solrivel.cards.license.line.trialOne"
                                             : "solrivel.cards.license.line.trial")
                : st.Kind == LicenseStateKind.TrialExhausted ? "solrivel.cards.license.line.trialExhausted"
                : st.Kind == LicenseStateKind.NotInstalled ? "solrivel.cards.license.line.notInstalled"
                : "solrivel.cards.license.line.unknown")
                .Replace("{tool}", name)
                .Replace("{n}", st.TrialUsesLeft.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>The same tools without license_status.</summary>
        public static List<AgentTool> PaneTools(IRevitTools revit, string projectFolder, ScanMemory scans,
            Func<string> modelFolder = null, IToolCatalog catalog = null)
        {
            return PaneToolsCore(revit, projectFolder, scans, modelFolder, catalog, null);
        }

        private static List<AgentTool> PaneToolsCore(IRevitTools revit, string projectFolder, ScanMemory scans,
            Func<string> modelFolder, IToolCatalog catalog, Func<string> projectFolderNow)
        {
            if (revit == null) { throw new ArgumentNullException(nameof(revit)); }
            if (scans == null) { throw new ArgumentNullException(nameof(scans)); }

            // The legacy tools supply the descriptions and schemas the model decides by. The pane runs none of
            // their bodies, so its Run lambdas call the revit adapter directly.
            var legacy = RevitTools(_ => Task.FromResult(Result<McpClient>.Failure("pane", "pane")))
                .ToDictionary(t => t.Definition.Name, StringComparer.Ordinal);

            string statusBlock = null, scanBlock = null, fixedBlock = null;
            // The fix tool gets its own schema here: the pane takes file names as the scan lists
            // them, while the legacy tool takes full paths.
            ToolDefinition Def(string name, bool isWrite = false) => new ToolDefinition
            {
                Name = name,
                Description = legacy[name].Definition.Description,
                IsWrite = isWrite,
                ParametersJson = name == FixText
                    ? "{\"type\":\"object\",\"properties\":{\"paths\":{\"type\":\"array\"," +
                      "\"items\":{\"type\":\"string\"},\"description\":\"File names of the link files to fix, as listed by " +
                      "vitruvius_scan_links. Empty array = every fixable link.\"}},\"required\":[\"paths\"]," +
                      "\"additionalProperties\":false}"
                    : legacy[name].Definition.ParametersJson
            };

            // Shared by the link tools: a checked scan, recorded in the memory only when it succeeded.
            async Task<Result<IReadOnlyList<LinkInfo>>> Scan(CancellationToken ct)
            {
                // Only a successful scan is recorded, so a failed or unverified reading never
                // replaces the last good one in the memory.
                var result = await SolrivelTools.ScanLinksChecked(revit, modelFolder, ct).ConfigureAwait(false);
                if (result.Ok)
                {
                    // A successful result with a null list is recorded as empty rather than passed
                    // on as null.
                    scans.RecordScan(result.Value ?? new LinkInfo[0]);
                }

                return result;
            }

            ToolDefinition statusDefinition = Def(Status);
            statusDefinition.Description = "Check whether Revit with the Vitruvius add-in is reachable and whether " +
                                           "a model is open. Read-only. Use only when the user asks about the " +
                                           "connection, the add-in or whether a model is open. For the state of " +
                                           "the links or XREFs, what is broken, or which files need fixing, call " +
                                           "vitruvius_scan_links instead. For a question about a licence, a " +
                                           "subscription, trial uses left or whether a tool is paid for, call " +
                                           "license_status instead.";

            // Each link tool keeps the block it last showed, for the result card under the turn.
            var tools = new List<AgentTool>
            {
                new AgentTool { Definition = statusDefinition, ResultTrust = TrustLevel.Office, IsLinkTool = true,
                    LastScanBlock = () => statusBlock,
                    Run = async (_, ct) =>
                    {
                // The block is cleared first, so a run that throws leaves no card from an earlier
                // run behind.
                statusBlock = null;
                Result<string> status;
                try { status = await revit.Status(ct).ConfigureAwait(false); }
                catch (OperationCanceledException) { throw; }
                catch (Exception) { status = Result<string>.Failure("status.failed", "", null); }

                // A failed status probe ends the run as a success carrying the not-connected text,
                // so the assistant reads it as an answer and no scan follows.
                if (!status.Ok)
                {
                    // No connection, no link query: a scan is never attempted, and the result is disclosed as such.
                    statusBlock = CardText.Plain("solrivel.cards.tools.statusNotConnected",
                        ("app", "Revit"));
                    return Result<string>.Success(statusBlock);
                }

                string line = RevitConnectionText.StatusLine(revit)
                              ?? CardText.Plain("solrivel.cards.tools.statusOk", ("app", "Revit"));

                // A connected status also scans, so the answer includes the links. A failed scan
                // still returns the connection line, with the scan's message.
                var scan = await Scan(ct).ConfigureAwait(false);
                string links = scan.Ok ? SolrivelTools.FormatLinks(scan.Value)
                                       : scan.UserMessageHe ?? SolrivelTools.ScanFailedText();
                statusBlock = line + "\n" + links;
                // The card keeps the bidi isolates through LastScanBlock, and the model reads the
                // text without them.
                return Result<string>.Success(SolrivelTools.PlainNames(statusBlock));
            } },
                new AgentTool { Definition = Def(ScanLinks), ResultTrust = TrustLevel.Office, IsLinkTool = true,
                    LastScanBlock = () => scanBlock,
                    Run = async (_, ct) =>
                    {
                scanBlock = null;
                var scan = await Scan(ct).ConfigureAwait(false);
                if (!scan.Ok)
                {
                    return Result<string>.Failure(scan.ErrorCode, scan.UserMessageHe, scan.Detail);
                }

                scanBlock = SolrivelTools.FormatLinks(scan.Value);
                return Result<string>.Success(SolrivelTools.PlainNames(scanBlock));
            } },
                new AgentTool { Definition = Def(ListFixed), ResultTrust = TrustLevel.Office, IsLinkTool = true,
                    LastScanBlock = () => fixedBlock,
                    Run = async (_, ct) =>
                    {
                // The links whose status is "fixed", followed by the whole listing.
                fixedBlock = null;
                var scan = await Scan(ct).ConfigureAwait(false);
                if (!scan.Ok)
                {
                    return Result<string>.Failure(scan.ErrorCode, scan.UserMessageHe, scan.Detail);
                }

                var links = scan.Value ?? new LinkInfo[0];
                fixedBlock = SolrivelTools.FormatLinks(links);
                // The fixed names come first for the assistant; the full listing follows, and it
                // is also the card block.
                return Result<string>.Success(SolrivelTools.PlainNames(
                    SolrivelTools.FormatFixedLinks(links.Where(l => l != null && string.Equals(
                        l.Status, "fixed", StringComparison.Ordinal)).ToList()) + "\n" + fixedBlock));
            } },
                new AgentTool { Definition = Def(ReadLog), ResultTrust = TrustLevel.Untrusted,
                    SourceName = SolrivelTools.LogSourceName, IsRevitTool = true,
                    Run = (json, ct) =>
                    {
                Result<string> badLines = SolrivelTools.LogLinesError(json);
                return badLines != null
                    ? Task.FromResult(badLines)
                    : revit.ReadLog(ParseArgs<LogArgs>(json)?.Lines ?? 80, ct);
            } },
                new AgentTool { IsWrite = true, Definition = Def(FixText, isWrite: true),
                    ResultTrust = TrustLevel.Office, IsLinkTool = true,
                    ActionId = "dwg_editor.fix_text",
                    DescribeHe = DescribeFixText,
                    Run = (_, __) => Task.FromResult(Result<string>.Failure("agent.gateOnly",
                        L.T("solrivel.cards.agent.toolUnavailable"))),
                    // source grounding: when the user names a file to fix, this turn names it to the code path too.
                    CodeRoute = async (userText, ct) =>
                    {
                // Null means the code route adds no arguments, either because the text asks for no
                // fix or because the scan failed.
                if (!FixIntent.Asks(userText))
                {
                    return null;
                }

                var scan = await Scan(ct).ConfigureAwait(false);
                if (!scan.Ok)
                {
                    return null;
                }

                // Files the user named that match the scanned links become the paths, so the
                // approval lists exactly those files.
                var named = FixIntent.NamedFiles(userText, scan.Value);
                return named.Count == 0
                    ? null
                    : MiniJson.Serialize(new Dictionary<string, object>
                    { ["paths"] = named.Cast<object>().ToList() });
            } }
            };
            // A project folder known at build time gets both project tools.
            if (!string.IsNullOrEmpty(projectFolder))
            {
                // A project document's text is somebody else's text: its results are Untrusted, fenced as data.
                foreach (AgentTool projectTool in ProjectTools(projectFolder))
                {
                    projectTool.ResultTrust = TrustLevel.Untrusted;
                    projectTool.SourceName = "solrivel.cards.source.projectDocs";
                    tools.Add(projectTool);
                }
            }
            else
            {
                // No project folder when built: the tool reads the pane's current folder when it runs, and says
                // so when there is none rather than reading an empty folder.
                AgentTool noFolder = ProjectTools("")[0];
                noFolder.Run = (_, __) =>
                {
                    string folderNow = null;
                    // The caller's current-project function comes first, then the model folder. A
                    // throwing callback counts as no folder.
                    try { folderNow = (projectFolderNow ?? modelFolder)?.Invoke(); }
                    catch (Exception) { folderNow = null; }

                    return Task.FromResult(string.IsNullOrEmpty(folderNow)
                        ? Result<string>.Success(L.T("solrivel.cards.tools.noProjectFolder"))
                        : ListProjectDocuments(folderNow));
                };
                noFolder.ResultTrust = TrustLevel.Untrusted;
                noFolder.SourceName = "solrivel.cards.source.projectDocs";
                tools.Add(noFolder);
            }

            tools.Add(GateTool(SuggestTool,
                SolrivelStrings.Find("solrivel.cards.model.suggestToolDescription", false) ?? "",
                NeedSchema(catalog ?? ToolCatalog.Default)));

            tools.Add(GateTool(RecoDismiss,
                SolrivelStrings.Find("solrivel.cards.model.recoDismissDescription", false) ?? "",
                ToolIdSchema()));

            tools.Add(GateTool(ReportUnmetIntent,
                SolrivelStrings.Find("solrivel.cards.model.reportUnmetDescription", false) ?? "",
                UnmetIntentSchema()));

            // The offline model tools come only with the composite adapter.
            if (revit is Revit.CompositeRevitTools composite)
            {
                // The offline model tools follow the pane's current project when the caller can name it, then
                // the model folder, then the folder this set was built with.
                tools.AddRange(Revit.OfflineModelTools.For(composite,
                    projectFolderNow ?? modelFolder ?? (() => projectFolder)));
            }

            return tools;
        }

        private static AgentTool GateTool(string name, string description, string schema)
        {
            return new AgentTool
            {
                Definition = new ToolDefinition { Name = name, Description = description, ParametersJson = schema },
                ResultTrust = TrustLevel.Office,
                Run = (_, __) => Task.FromResult(Result<string>.Failure("agent.gateOnly",
                    L.T("solrivel.cards.agent.toolUnavailable")))
            };
        }

        public static string FormatLinks(IReadOnlyList<LinkInfo> links)
        {
            // Null entries are dropped before counting, so the count in the header matches the
            // lines that follow.
            var all = (links ?? new LinkInfo[0]).Where(l => l != null).ToList();
            if (all.Count == 0)
            {
                return CardText.Plain("solrivel.cards.tools.links.none", ("dwg", "DWG"));
            }

            var text = new StringBuilder(all.Count == 1
                ? L.T("solrivel.cards.tools.links.one")
                : CardText.Plain("solrivel.cards.tools.links.many", ("count", all.Count.ToString(CultureInfo.InvariantCulture))));
            // At most 200 lines are listed, and the rest are summed up in one "more" line.
            foreach (LinkInfo link in all.Take(MaxListed))
            {
                // The file name, shielded as an isolated bidi run: the turn is Hebrew and a name beginning a line
                // puts the line's own direction on it.
                string name = CardText.CleanValue(!string.IsNullOrWhiteSpace(link.FileName)
                    ? link.FileName : NameOfPath(link.Path)).Trim();
                text.Append('\n').Append(Isolate(name)).Append(" - ").Append(StatusLabel(link.Status));
            }

            if (all.Count > MaxListed)
            {
                text.Append('\n').Append(CardText.Plain("solrivel.cards.tools.fixText.more",
                    ("count", (all.Count - MaxListed).ToString(CultureInfo.InvariantCulture))));
            }

            return text.ToString();
        }

        /// <summary>
        /// One link's status in the pane's own interface language, or the unknown label for a code the strings
        /// do not know.
        /// </summary>
        public static string StatusLabel(string status)
        {
            string found = SolrivelStrings.Find("solrivel.cards.tools.link.status." + status, false);
            // An unknown or empty status code falls back to the unknown label instead of showing
            // the raw key.
            return found != null && found.Length > 0
                ? found
                : L.T("solrivel.cards.tools.link.status.unknown");
        }

        /// <summary>
        /// Every link in the active model with its status, read through the revit adapter. A failed reading
        /// carries a Hebrew message. An empty reading is trusted only when a model is open and the status
        /// probe answers; otherwise it is reported as no model or as unverified.
        /// </summary>
        public static async Task<Result<IReadOnlyList<LinkInfo>>> ScanLinksChecked(
            IRevitTools revit, Func<string> modelFolder, CancellationToken ct)
        {
            Result<IReadOnlyList<LinkInfo>> result;
            try
            {
                result = await revit.ScanLinks(ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // The run's own cancellation, not the link scan's failure: the pane's catch turns it into
                // the run-stopped text, where a failure message would report the reading as broken.
                throw;
            }
            catch (Exception)
            {
                // Any other exception becomes the fixed scan-failure text, so no raw exception
                // message reaches the user.
                return Result<IReadOnlyList<LinkInfo>>.Failure("scan.failed", ScanFailedText());
            }

            if (!result.Ok)
            {
                // A Hebrew message travels as it is; anything else gets the fixed wording.
                string message = result.UserMessageHe ?? "";
                // A message counts as Hebrew when it holds any character from alef to tav. An
                // empty or non-Hebrew message is replaced by the fixed wording.
                bool langHe = message.Any(c => c >= '\u05D0' && c <= '\u05EA');
                return Result<IReadOnlyList<LinkInfo>>.Failure(result.ErrorCode ?? "scan.failed",
                    langHe ? message : ScanFailedText(), result.Detail);
            }

            var links = result.Value ?? new LinkInfo[0];
            // A non-empty reading is trusted as it is. Only an empty one goes through the checks
            // below.
            if (links.Count > 0)
            {
                return Result<IReadOnlyList<LinkInfo>>.Success(links);
            }

            // No model open: no reading exists.
            bool? present = RevitConnectionText.ModelPresent(revit);
            string folder = null;
            // A throwing model-folder callback is treated as giving no folder.
            try { folder = modelFolder?.Invoke(); } catch (Exception) { }

            // No model is reported only when presence is not confirmed and a folder callback
            // exists but yields no folder. Without a callback, the check falls through to the
            // status probe.
            if (present != true && modelFolder != null && string.IsNullOrEmpty(folder))
            {
                return Result<IReadOnlyList<LinkInfo>>.Failure("scan.noModel", L.T("solrivel.cards.tools.links.noModel"));
            }

            // The emptiness is trusted only if the status probe answers.
            try
            {
                // An empty list from a live model is believed only if the status probe also
                // succeeds.
                var status = await revit.Status(ct).ConfigureAwait(false);
                if (!status.Ok)
                {
                    // An unreachable model is not a quiet model: the card promises what its scan shows.
                    return Result<IReadOnlyList<LinkInfo>>.Failure("scan.unverified", ScanFailedText());
                }
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                return Result<IReadOnlyList<LinkInfo>>.Failure("scan.unverified", ScanFailedText());
            }

            return Result<IReadOnlyList<LinkInfo>>.Success(links);
        }

        /// <summary>
        /// The names of the given fixed links, each once, capped; an empty list says so rather than inventing
        /// outcomes.
        /// </summary>
        public static string FormatFixedLinks(IReadOnlyList<LinkInfo> links)
        {
            // The list is deduplicated by cleaned name, so two links to the same file show once
            // and count once.
            var all = (links ?? new LinkInfo[0]).Where(l => l != null).ToList();
            var names = new List<string>();
            foreach (LinkInfo link in all)
            {
                string name = CardText.CleanValue(
                    !string.IsNullOrWhiteSpace(link.FileName) ? link.FileName : NameOfPath(link.Path)).Trim();
                if (name.Length > 0 && !names.Contains(name))
                {
                    names.Add(name);
                }
            }

            if (names.Count == 0)
            {
                return L.T("solrivel.cards.tools.fixed.none");
            }

            var text = new StringBuilder(names.Count == 1
                ? L.T("solrivel.cards.tools.fixed.one")
                : CardText.Plain("solrivel.cards.tools.fixed.many",
                    ("count", names.Count.ToString(CultureInfo.InvariantCulture))));
            // The list is capped at 30 names; the overflow line carries the remainder. For
            // example, 45 names show 30 plus "15 more".
            foreach (string name in names.Take(MaxFound))
            {
                text.Append('\n').Append(name);
            }

            if (names.Count > MaxFound)
            {
                text.Append('\n').Append(CardText.Plain("solrivel.cards.tools.fixText.more",
                    ("count", (names.Count - MaxFound).ToString(CultureInfo.InvariantCulture))));
            }

            return text.ToString();
        }

        /// <summary>
        /// The tool result with the directional isolates removed: each file name is wrapped with them so the
        /// Hebrew card does not take its direction from an English name leading a line. The assistant's read
        /// does not need the marks.
        /// </summary>
        public static string PlainNames(string text)
        {
            // U+2068 and U+2069 are the first-strong isolate and pop directional isolate that
            // Isolate adds.
            return (text ?? "").Replace("\u2068", "")
                               .Replace("\u2069", "");
        }

        /// <summary>The name wrapped as an isolated run, for the Hebrew cards; empty stays empty.</summary>
        public static string Isolate(string name)
        {
            // Empty names are left unwrapped, so no bare pair of invisible marks is emitted.
            return name.Length == 0 ? name : "\u2068" + name + "\u2069";
        }

        /// <summary>The file name at the end of a path, whichever separator it uses; the whole value when it has none.</summary>
        private static string NameOfPath(string path)
        {
            if (string.IsNullOrEmpty(path)) { return ""; }
            // Trailing separators are trimmed first, so a path ending in a slash still yields its
            // last segment.
            string clean = path.TrimEnd('\\', '/');
            int cut = Math.Max(clean.LastIndexOf('\\'), clean.LastIndexOf('/'));
            return cut < 0 ? clean : clean.Substring(cut + 1);
        }

        /// <summary>The tool_id the catalog tools take: enum'd over ToolIds.All, one definition everywhere.</summary>
        public static string ToolIdSchema()
        {
            return "{\"type\":\"object\",\"properties\":{\"tool_id\":{\"type\":\"string\"," +
                   "\"enum\":" + MiniJson.Serialize(ToolIds.All) + ",\"description\":\"The tool id.\"}}," +
                   "\"required\":[\"tool_id\"],\"additionalProperties\":false}";
        }

        /// <summary>suggest_tool's need parameter, enum'd over the catalog's needs.</summary>
        public static string NeedSchema(IToolCatalog catalog)
        {
            return "{\"type\":\"object\",\"properties\":{\"need\":{\"type\":\"string\"," +
                   "\"enum\":" + MiniJson.Serialize(ToolNeeds.All(catalog)) + ",\"description\":\"The user's need, one id from the list.\"}}," +
                   "\"required\":[\"need\"],\"additionalProperties\":false}";
        }

        /// <summary>The intent parameter the reporting tool takes, enum'd over UnmetIntents.</summary>
        public static string UnmetIntentSchema()
        {
            return "{\"type\":\"object\",\"properties\":{\"intent\":{\"type\":\"string\"," +
                   "\"enum\":" + MiniJson.Serialize(UnmetIntents) + ",\"description\":\"The unmet request, one id from the list.\"}}," +
                   "\"required\":[\"intent\"],\"additionalProperties\":false}";
        }

        public static readonly string[] UnmetIntents =
        {
            "easy_areas"
        };

        /// <summary>The scan failure message, which is also the result card's error text.</summary>
        public static string ScanFailedText()
        {
            return CardText.Plain("solrivel.cards.tools.links.scanFailed", ("dwg", "DWG"));
        }

        public static string ParseToolId(string json)
        {
            return ParseString(json, "tool_id");
        }

        public static string ParseUnmetIntent(string json)
        {
            return ParseString(json, "intent");
        }

        public static string ParseNeed(string json)
        {
            return ParseString(json, "need");
        }

        internal static string ParseString(string json, string name)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    return "";
                }

                Dictionary<string, object> args = MiniJson.Deserialize<Dictionary<string, object>>(json);
                object value;
                // A value that is missing, not a string, or unparsable gives "", never null.
                return args != null && args.TryGetValue(name, out value)
                    ? value as string ?? ""
                    : "";
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>The chosen paths out of vitruvius_fix_text's arguments; an absent or broken list means every fixable link.</summary>
        public static List<string> ParseFixPaths(string json)
        {
            // Blank arguments return an empty list, which means every fixable link, the same as a
            // broken list.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<string>();
            }

            var args = ParseArgs<FixArgs>(json);
            return args?.Paths ?? new List<string>();
        }

        /// <summary>The project's documents, subfolders included, named relative to its folder: the names the other tools accept back.</summary>
        internal static Result<string> ListProjectDocuments(string folder)
        {
            try
            {
                // A missing folder is reported as a failure before any enumeration.
                if (!Directory.Exists(folder))
                {
                    return Result<string>.Failure("project.noFolder", L.T("solrivel.cards.tools.noFolder"));
                }

                var names = ProjectScope.Documents(ProjectScope.FoldersFor(folder))
                    .Select(path => path.Substring(folder.TrimEnd('\\', '/').Length).TrimStart('\\', '/'))
                    .Take(MaxListed + 1).ToList();
                string text = string.Join("\n", names.Take(MaxListed));
                if (names.Count > MaxListed)
                {
                    text += "\n" + L.T("solrivel.cards.tools.moreDocs");
                }

                return Result<string>.Success(names.Count == 0 ? L.T("solrivel.cards.tools.noDocs") : text);
            }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
            {
                return Result<string>.Failure("project.readFailed", L.T("solrivel.cards.tools.readFailed"));
            }
        }

        /// <summary>Requirement lines whose text matches the query, read from the project's extracted requirements.</summary>
        internal static Result<string> FindProjectRequirements(string folder, string query)
        {
            // No extraction has been stored means there is nothing to find yet: an honest answer, not a
            // read error. Opening the store creates its folders, so the absent case is said before it opens.
            if (!Directory.Exists(Path.Combine(VsInfo.StoreFolderFor(folder), "ai")))
            {
                return Result<string>.Success(L.T("solrivel.cards.tools.noRequirements"));
            }

            var store = AiRequirementStore.OpenForProject(folder);
            if (!store.Ok)
            {
                // The store's own failure rides through.
                return Result<string>.Failure(store.ErrorCode, store.UserMessageHe, store.Detail);
            }

            var file = store.Value.LoadRequirements();
            // Matches keep their score order, and only the best 30 are written.
            var matches = MatchRequirements(file.Requirements, query).Take(MaxFound).ToList();
            if (matches.Count == 0)
            {
                return Result<string>.Success(L.T("solrivel.cards.tools.noMatches"));
            }

            var text = new StringBuilder();
            foreach (Requirement req in matches)
            {
                // A null value writes nothing between the axis and the unit, rather than failing.
                text.Append(req.Axis).Append(": ").Append(req.Value?.ToString(CultureInfo.InvariantCulture)).Append(' ')
                    .Append(req.Unit).Append(CardText.Plain("solrivel.cards.tools.findReq.line",
                        ("scope", req.ScopeText ?? ""), ("page", req.Anchor.Page.ToString(CultureInfo.InvariantCulture)),
                        ("snippet", req.RawSnippet ?? ""))).Append('\n');
            }

            return Result<string>.Success(text.ToString());
        }

        // The axis vocabulary comes from the strings file, read once.
        private static (string he, string en)[] _axisWords;
        /// <summary>
        /// Lazy and unlocked: concurrent first reads may each load the list, and the last one wins.
        /// The result is the same either way.
        /// </summary>
        private static (string he, string en)[] AxisWords => _axisWords
            ?? (_axisWords = LoadAxisWords());

        /// <summary>The (hebrew=english) pairs of cards.phrases.axisWords: the vocabulary a query word may mean an axis by.</summary>
        internal static (string he, string en)[] LoadAxisWords()
        {
            return (SolrivelStrings.Find("solrivel.cards.phrases.axisWords", false) ?? "")
                .Split('|')
                .Select(e => e.Split('='))
                .Where(kv => kv.Length == 2 && kv[0].Trim().Length > 0 && kv[1].Trim().Length > 0)
                .Select(kv => (kv[0].Trim(), kv[1].Trim()))
                .ToArray();
        }

        private static string HebrewPrefixes => SolrivelStrings.Find("solrivel.cards.phrases.hebrewPrefixes", false) ?? "";

        /// <summary>
        /// The requirements a search's words point at: a requirement answers a word of two or more characters
        /// when its text contains the word, when its axis does, or when an axis word leads the word and its
        /// English name is in the axis. Rarer words weigh more, the best scores come first, and requirements
        /// that answer no word are left out; a query without such words returns them all.
        /// </summary>
        internal static IEnumerable<Requirement> MatchRequirements(IEnumerable<Requirement> all, string query)
        {
            // Single characters are dropped, so a query made only of one-letter words counts as
            // empty.
            var words = (query ?? "").Split(new[] { ' ', ',', '.', '?', '!', ';', ':', '-', '/', '\t', '\n' },
                StringSplitOptions.RemoveEmptyEntries)
                .Where(w => w.Length >= 2)
                .ToList();
            // With no word of two or more characters the query selects nothing, so every
            // requirement is returned in stored order.
            if (words.Count == 0)
            {
                return all;
            }

            // The pool is materialised once because each word's weight and every score scan it
            // again.
            var pool = all.ToList();
            // Each word weighs one over the number of requirements it matches, so a rare word
            // counts for more. For example, a word found in 2 requirements weighs 0.5, one found
            // in 10 weighs 0.1, and a word found in none weighs 0.
            double[] weight = words.Select(w =>
            {
                int count = pool.Count(r => MatchesWord(r, w));
                return count == 0 ? 0.0 : 1.0 / count;
            }).ToArray();
            // The score is the sum of the weights of the words a requirement matches. Requirements
            // that score zero are dropped, and the rest come best first.
            return pool.Select(r => (r, score: words.Select((w, i) => MatchesWord(r, w) ? weight[i] : 0.0).Sum()))
                .Where(x => x.score > 0)
                .OrderByDescending(x => x.score)
                .Select(x => x.r);
        }

        internal static bool MatchesWord(Requirement r, string w)
        {
            string hay = r.RawSnippet + " " + r.ScopeText;
            // A Hebrew preposition in front of a query word is not part of it: the prefix is stripped, so a
            // query in "בשנה" also finds "שנה" in the text.
            string bare = w.Length > 3 && HebrewPrefixes.IndexOf(w[0]) >= 0 ? w.Substring(1) : w;
            // A word of one or two letters must stand alone, with no letter on either side, so a
            // short word does not match inside every longer one. Longer words match anywhere,
            // ignoring case, or by their prefix-stripped form.
            bool substring = w.Length <= 2
                ? Regex.IsMatch(hay, "(?<![\\p{L}])" + Regex.Escape(w) + "(?![\\p{L}])")
                : hay.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0
                  || (bare.Length >= 2 && hay.IndexOf(bare, StringComparison.Ordinal) >= 0);
            if (!substring
                && (r.Axis ?? "").IndexOf(w, StringComparison.OrdinalIgnoreCase) < 0)
            {
                // No text or axis match: an axis word at the start of the query word, or of its
                // bare form, still counts when that axis word's English name appears in the
                // requirement's axis.
                return AxisWords.Any(a => (w.StartsWith(a.he, StringComparison.Ordinal)
                                          || bare.StartsWith(a.he, StringComparison.Ordinal))
                                         && (r.Axis ?? "").IndexOf(a.en, StringComparison.OrdinalIgnoreCase) >= 0);
            }
            return true;
        }

        /// <summary>What the two controller families pass as tool arguments: a JSON text the route parses. Arrays arrive as lists.</summary>
        private static T ParseArgs<T>(string json) where T : class
        {
            try
            {
                // Blank text gives null without calling the parser, and callers then fall back to
                // their defaults.
                return string.IsNullOrWhiteSpace(json) ? null : MiniJson.Deserialize<T>(json);
            }
            catch (Exception)
            {
                // A broken argument text is treated as absent: the tool then does what it does without arguments.
                return null;
            }
        }

        /// <summary>vitruvius_read_log's line count must be a whole number from 1 to 500, when given.</summary>
        internal static Result<string> LogLinesError(string json)
        {
            int? lines = ParseArgs<LogArgs>(json)?.Lines;
            // A missing count passes here, so the caller's default of 80 applies. Only a given
            // value outside 1 to 500 is refused.
            if (lines == null || (lines >= 1 && lines <= 500))
            {
                return null;
            }

            const string key = "solrivel.cards.model.logLinesRange";
            // The user gets the localized text; the detail carries the same key's text from the
            // other lookup mode.
            string text = L.T(key).Replace("{0}", lines.ToString());
            return Result<string>.Failure("args.lines", text,
                (SolrivelStrings.Find(key, true) ?? key).Replace("{0}", lines.ToString()));
        }

        /// <summary>
        /// Property names are matched to the JSON keys "paths", "lines" and "query" by MiniJson.
        /// </summary>
        private sealed class FixArgs
        {
            public List<string> Paths { get; set; }
        }
        private sealed class LogArgs
        {
            public int? Lines { get; set; }
        }
        private sealed class FindArgs
        {
            public string Query { get; set; }
        }
    }
}
