using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Agent.Revit;
using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Ai.Providers;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Memory
{
    /// <summary>
    /// The project memory as the pane opens it (ProjectMemory.Open), with the project tools the
    /// pane gives its agent over it (SolrivelTools and the navigator) and the decision tool.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class ProjectMemoryTests : IDisposable
    {
        /// <summary>
        /// A fresh folder per test instance keeps the index and decisions of one test out of the
        /// next.
        /// </summary>
        private readonly string _root = Path.Combine(Path.GetTempPath(), "evledor-memory-" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        /// <summary>
        /// The fixed clock gives each recorded decision a known day, which the Arabic-Indic date
        /// search below depends on.
        /// </summary>
        private readonly FixedClock _clock = new FixedClock { UtcNow = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc) };

        public ProjectMemoryTests()
        {
            _project = Path.Combine(_root, "project");
            Directory.CreateDirectory(_project);
            // LocalRootOverride is static, so this class runs in the process-state collection.
            // Dispose resets it before deleting the folder.
            StoragePaths.LocalRootOverride = Path.Combine(_root, "local");
        }

        public void Dispose()
        {
            StoragePaths.LocalRootOverride = null;
            Directory.Delete(_root, true);
        }

        private string At(string rel) => Path.Combine(_project, rel.Replace('/', Path.DirectorySeparatorChar));

        /// <summary>
        /// The author passed here is the value each recorded decision's Author must equal.
        /// </summary>
        private IProjectMemory Open() => ProjectMemory.Open(_project, _clock, "dana");

        /// <summary>The project tools the pane's agent is given over this memory, joined as
        /// PaneController joins them when it builds the agent (no Revit running).</summary>
        private List<AgentTool> PaneTools(IProjectMemory memory) => PaneTools(memory, out _);

        private List<AgentTool> PaneTools(IProjectMemory memory, out Navigator nav)
        {
            // The connection factory always fails, so the Revit tools are built as they are when
            // no Revit is running.
            var revit = new McpRevitTools(_ => Task.FromResult(Result<McpClient>.Failure("test.noRevit")), () => { });
            List<AgentTool> tools = SolrivelTools.PaneTools(revit, _project, new ScanMemory(), () => null, ToolCatalog.Default, null, () => _project);
            tools.Add(SolrivelTools.FindDecisionsTool(memory));
            nav = Navigator.For(memory, _project);
            Navigator.Prefer(tools);
            tools.AddRange(nav.Tools());
            return tools;
        }

        private static string Call(List<AgentTool> tools, string name, string args)
        {
            // Single throws if a tool name is absent or appears twice, so a name clash among the
            // joined tools fails here.
            Result<string> result = tools.Single(t => t.Definition.Name == name).Run(args, CancellationToken.None).GetAwaiter().GetResult();
            // Tool errors come back as a failed Result, not an exception. The error code is the
            // assertion message.
            Assert.True(result.Ok, result.ErrorCode);
            return result.Value;
        }

        [Fact]
        public void IndexesTheFolderSearchesHebrewAndEnglishAndFindsListsAndVersionsFiles()
        {
            TestDocs.Text(At("minutes/ישיבת תכנון.txt"), "סיכום ישיבה", "הוחלט על חלונות אלומיניום בגוון אפור בחזית הצפונית");
            TestDocs.Docx(At("spec.docx"), "Facade specification", "Glazing shall be laminated safety glass");
            TestDocs.Pdf(At("Electrical/lighting plan rev 1.pdf"), new[] { "Lighting plan revision 1" });
            TestDocs.Pdf(At("Electrical/lighting plan rev 2.pdf"), new[] { "Lighting plan revision 2" });

            IProjectMemory memory = Open();
            Assert.True(memory.Reachable);
            List<AgentTool> tools = PaneTools(memory);

            // The query uses the singular "חלון" while the minutes say "חלונות". The hit relies on
            // the search matching that inflected form.
            string he = Call(tools, Navigator.Grep, "{\"query\":\"חלון אלומיניום\"}");
            Assert.Contains("ישיבת תכנון.txt | line 1", he);
            Assert.Contains("בגוון אפור", he);
            Assert.Contains("spec.docx | ", Call(tools, Navigator.Grep, "{\"query\":\"laminated glazing\"}"));

            string pdfs = Call(tools, Navigator.FindFiles, "{\"query\":\"pdf\"}");
            // Only the two lighting plans carry "pdf" in their names.
            Assert.Contains("Files found: 2", pdfs);
            Assert.Contains("Electrical/lighting plan rev 1.pdf", pdfs);
            string root = Call(tools, Navigator.ListFolder, "{\"path\":\"\"}");
            // The project root holds the "minutes" and "Electrical" folders and spec.docx as its
            // one file.
            Assert.Contains("Sub-folders (2):", root);
            Assert.Contains("Files (1):", root);
            Assert.Contains("spec.docx", root);
            // The document list names the readable documents, relative to the project folder.
            string documents = Call(tools, SolrivelTools.ListDocuments, "{}");
            // Separators are normalised and the names sorted ordinally, so the check depends on
            // neither the list's order nor the platform's separator.
            Assert.Equal(new[] { "Electrical/lighting plan rev 1.pdf", "Electrical/lighting plan rev 2.pdf", "spec.docx" },
                documents.Split('\n').Select(n => n.Replace('\\', '/')).OrderBy(n => n, StringComparer.Ordinal));
            string versions = Call(tools, Navigator.VersionReport, "{\"document\":\"lighting plan\"}");
            Assert.Contains("CURRENT  Electrical/lighting plan rev 2.pdf", versions);
            Assert.Contains("superseded Electrical/lighting plan rev 1.pdf", versions);
        }

        [Fact]
        public void ReadsThePagesOfADocumentWithTheirCitations()
        {
            TestDocs.Pdf(At("report.pdf"), new[] { "Site survey summary", "Soil is clay" }, new[] { "Foundation piles 18 m deep", "Concrete B40" });
            IProjectMemory memory = Open();
            List<AgentTool> tools = PaneTools(memory, out Navigator nav);
            // The navigator is attached after the agent exists, because Attach takes the agent.
            var agent = new SolrivelAgent(new PageReadingEngine(), tools);
            nav.Attach(agent);

            AgentTurn turn = agent.Send("What does page 2 of the report say about the piles?").GetAwaiter().GetResult();

            Assert.Equal(Navigator.ReadPages, turn.ToolsRun.Last());
            // The engine answers with page 2's first line and the tool's [#n] id. The expected
            // text carries a citation to report.pdf page 2 in the id's place.
            Assert.Equal("Foundation piles 18 m deep " + string.Format(L.T("solrivel.nav.cite"), "report.pdf", "page 2"), turn.Text);
            // A missing file is a successful result whose text explains it. Call asserts Ok, so
            // this is not an error code.
            Assert.StartsWith("No such file", Call(tools, Navigator.ReadPages, "{\"file\":\"nothing.pdf\",\"page\":\"1\"}"));
        }

        [Fact]
        public void RecordsAnApprovedDecisionAnchoredInAQuoteThatWasRead()
        {
            string minutes = TestDocs.Docx(At("minutes.docx"), "ישיבת צוות", "הוחלט: חיפוי החזית יהיה מאבן ירושלמית מסותתת");
            IProjectMemory memory = Open();
            var seen = new PathSet();
            // Only the minutes are marked as read. The recorder takes quotes only from sources in
            // this set.
            seen.Add(minutes);
            var recorder = new DecisionRecorder(memory, () => "", seen);
            string args = "{\"subject\":\"חיפוי חזית\",\"quote\":\"חיפוי החזית יהיה מאבן ירושלמית\",\"source\":" + Json(minutes) + ",\"supersedes\":\"\"}";

            // Written only after the user approved this very draft.
            Assert.Equal("memory.not_approved", Run(recorder, args).ErrorCode);
            // The approval is for the draft Propose builds from these same arguments, and Run
            // accepts it on the second try.
            DecisionApprovals.Approve(recorder.Propose(args).Draft, _clock);
            Assert.True(Run(recorder, args).Ok);

            DecisionRecord found = memory.Decisions.Find("אבן לחזית", 5).Single();
            Assert.Equal("חיפוי החזית יהיה מאבן ירושלמית", found.Quote);
            Assert.Equal("minutes.docx", found.Source);
            Assert.Equal("line 2", found.Anchor);
            Assert.Equal("dana", found.Author);
            Assert.True(found.Verified);
            Assert.Contains("חיפוי חזית", File.ReadAllText(StoragePaths.DecisionsView(_project)));
            // The day it was recorded, written in Arabic-Indic digits, finds it too.
            Assert.Equal(found.Quote, memory.Decisions.Find("٠١/٠٣/٢٠٢٦", 5).Single().Quote);

            // A quote that is not in the source, and a remark about the product, are refused.
            DecisionProposal invented = recorder.Propose(args.Replace("ירושלמית", "גרניט"));
            Assert.False(invented.Ok);
            Assert.Equal(L.T("solrivel.cards.decision.err.notAnchored"), invented.ErrorHe);
            // The quote differs from the source text in one word. Write itself refuses it even
            // though the draft is approved, so the anchor check does not rest on the recorder
            // alone.
            var draft = new DecisionDraft { Subject = "גוון", Quote = "הגוון יהיה אפור כהה", SourceText = "נאמר: הגוון יהיה אפור בהיר" };
            DecisionApprovals.Approve(draft, _clock);
            Assert.Equal("memory.quote_not_anchored", memory.Decisions.Write(draft).ErrorCode);
            DecisionProposal product = recorder.Propose("{\"subject\":\"SOLRIVEL indicator\",\"quote\":\"חיפוי החזית יהיה מאבן\",\"source\":\"conversation\",\"supersedes\":\"\"}");
            Assert.Equal(L.T(DecisionRecorder.ProductFeedbackKey), product.ErrorHe);
            var feedback = new DecisionDraft { Subject = "כפתור לסוכן", Quote = "צריך כפתור לסוכן", SourceText = "צריך כפתור לסוכן" };
            // Here the quote matches its source exactly, so the refusal comes from the
            // product-feedback check.
            Assert.Equal("memory.product_feedback", memory.Decisions.Write(feedback).ErrorCode);
        }

        [Fact]
        public void ProjectGuidanceIsShownAndBecomesGuidanceOnlyOnceAccepted()
        {
            string agents = StoragePaths.AgentsMd(_project);
            Directory.CreateDirectory(Path.GetDirectoryName(agents));
            File.WriteAllText(agents, "# Guidance\nAnswer in Hebrew. Quote the drawing number.");

            AgentsMdBlock shown = Open().LoadAgentsMd();
            Assert.True(shown.Present);
            Assert.Equal("# Guidance\nAnswer in Hebrew. Quote the drawing number.", shown.Text);
            // Not accepted yet: changed outside, with the note the pane shows once.
            Assert.True(shown.ChangedOutside);
            Assert.Contains(shown.ChangedDate, shown.NoteHe);

            Open().AcceptAgentsMd();
            // Accepting stores the SHA-256 hex of the text. The next load compares against it and
            // no longer reports a change made outside.
            Assert.Contains(DecisionApprovals.Sha256Hex(shown.Text), File.ReadAllText(StoragePaths.AgentsMdHashFile));
            Assert.False(Open().LoadAgentsMd().ChangedOutside);
        }

        private static Result<string> Run(DecisionRecorder recorder, string args)
        {
            return recorder.Tool.Run(args, CancellationToken.None).GetAwaiter().GetResult();
        }

        /// <summary>
        /// Backslashes are escaped before quotes, so the backslashes added for quotes are not
        /// doubled. Windows paths carry backslashes.
        /// </summary>
        private static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

        /// <summary>An engine in the test: it reads the page the question names, then answers with
        /// the page's first line and the id the tool gave it.</summary>
        private sealed class PageReadingEngine : IToolChatProvider
        {
            public EngineKind Engine => EngineKind.Anthropic;

            public Task<Result<ToolChatReply>> ChatWithTools(IReadOnlyList<ToolChatMessage> messages,
                IReadOnlyList<ToolDefinition> tools, CancellationToken ct = default)
            {
                var reply = new ToolChatReply();
                // On the first turn there is no tool result with id "read-1", so the engine asks
                // for page 2 of "report" without an extension. On the second turn it answers from
                // that result.
                ToolChatMessage read = messages.LastOrDefault(m => m.ToolCallId == "read-1");
                if (read == null)
                    reply.ToolCalls.Add(new ToolCallRequest { Id = "read-1", Name = Navigator.ReadPages, ArgumentsJson = "{\"file\":\"report\",\"page\":\"2\"}" });
                else
                {
                    // Group 1 is the [#n] id. Group 2 is the whole line after the line that holds
                    // it.
                    Match page = Regex.Match(read.Content, @"(\[#\d+\])[^\n]*\n([^\n]*)");
                    reply.Text = page.Groups[2].Value + " " + page.Groups[1].Value;
                }
                return Task.FromResult(Result<ToolChatReply>.Success(reply));
            }
        }
    }
}
