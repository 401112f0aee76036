using System;
using System.IO;
using System.Linq;
using System.Threading;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Ai.Index;
using EvleDor.Core.Ai.Memory;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using Xunit;

namespace EvleDor.Core.Tests.Memory
{
    /// <summary>
    /// The project memory as the pane opens it (ProjectMemory.Open), with the catalog the
    /// navigator builds from its index and the decision tool the agent is given.
    /// </summary>
    [Collection(ProcessStateCollection.Name)]
    public class ProjectMemoryTests : IDisposable
    {
        private readonly string _root = Path.Combine(Path.GetTempPath(), "evledor-memory-" + Guid.NewGuid().ToString("N"));
        private readonly string _project;
        private readonly FixedClock _clock = new FixedClock { UtcNow = new DateTime(2026, 3, 1, 9, 0, 0, DateTimeKind.Utc) };

        public ProjectMemoryTests()
        {
            _project = Path.Combine(_root, "project");
            Directory.CreateDirectory(_project);
            StoragePaths.LocalRootOverride = Path.Combine(_root, "local");
        }

        public void Dispose()
        {
            StoragePaths.LocalRootOverride = null;
            Directory.Delete(_root, true);
        }

        private string At(string rel) => Path.Combine(_project, rel.Replace('/', Path.DirectorySeparatorChar));

        private IProjectMemory Open() => ProjectMemory.Open(_project, _clock, "dana");

        private static ProjectCatalog CatalogOf(IProjectMemory memory, string project)
        {
            var impl = (ProjectMemoryImpl)memory;
            return ProjectCatalog.Build(project, impl.Index.Snapshot(), ProjectIndex.ScopeFolders(project));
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

            SearchHit he = memory.Search("חלון אלומיניום", 5).First();
            Assert.Equal("ישיבת תכנון.txt", he.FileName);
            Assert.Equal("line 1", he.Anchor);
            Assert.Contains("בגוון אפור", he.Snippet);
            SearchHit en = memory.Search("laminated glazing", 5).First();
            Assert.Equal("spec.docx", en.FileName);

            ProjectCatalog catalog = CatalogOf(memory, _project);
            Assert.Equal(new[] { "Electrical/lighting plan rev 1.pdf", "Electrical/lighting plan rev 2.pdf" },
                catalog.Find("pdf").Files.Select(e => e.Rel));
            var (folders, files, found) = catalog.ListFolder("");
            Assert.True(found);
            Assert.Equal(new[] { "Electrical", "minutes" }, folders.Select(f => f.Name).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(new[] { "spec.docx" }, files.Select(e => e.Name));
            var versions = catalog.Versions("lighting plan").Single();
            Assert.Equal("lighting plan rev 2.pdf", versions.Single(e => e.Current).Name);
            Assert.Equal(2, versions.Count);
        }

        [Fact]
        public void ReadsThePagesOfADocumentWithTheirAnchors()
        {
            TestDocs.Pdf(At("report.pdf"), new[] { "Site survey summary", "Soil is clay" }, new[] { "Foundation piles 18 m deep", "Concrete B40" });
            var memory = (ProjectMemoryImpl)Open();

            SearchHit hit = memory.Search("piles", 3).Single();
            Assert.Equal("page 2, line 1", hit.Anchor);

            string text = memory.Index.PageText("report.pdf", "2", 6000, out string anchor);
            Assert.Equal("page 2", anchor);
            Assert.Equal("Foundation piles 18 m deep\nConcrete B40", text);
            Assert.Null(memory.Index.PageText("nothing.pdf", "1", 6000, out _));
        }

        [Fact]
        public void RecordsAnApprovedDecisionAnchoredInAQuoteThatWasRead()
        {
            string minutes = TestDocs.Docx(At("minutes.docx"), "ישיבת צוות", "הוחלט: חיפוי החזית יהיה מאבן ירושלמית מסותתת");
            IProjectMemory memory = Open();
            var seen = new PathSet();
            seen.Add(minutes);
            var recorder = new DecisionRecorder(memory, () => "", seen);
            string args = "{\"subject\":\"חיפוי חזית\",\"quote\":\"חיפוי החזית יהיה מאבן ירושלמית\",\"source\":" + Json(minutes) + ",\"supersedes\":\"\"}";

            // Written only after the user approved this very draft.
            Assert.Equal("memory.not_approved", Run(recorder, args).ErrorCode);
            DecisionApprovals.Approve(recorder.Propose(args).Draft, _clock);
            Assert.True(Run(recorder, args).Ok);

            DecisionRecord found = memory.Decisions.Find("אבן לחזית", 5).Single();
            Assert.Equal("חיפוי החזית יהיה מאבן ירושלמית", found.Quote);
            Assert.Equal("minutes.docx", found.Source);
            Assert.Equal("line 2", found.Anchor);
            Assert.Equal("dana", found.Author);
            Assert.True(found.Verified);
            Assert.Contains("חיפוי חזית", File.ReadAllText(StoragePaths.DecisionsView(_project)));

            // A quote that is not in the source, and a remark about the product, are refused.
            DecisionProposal invented = recorder.Propose(args.Replace("ירושלמית", "גרניט"));
            Assert.False(invented.Ok);
            Assert.Equal(L.T("solrivel.cards.decision.err.notAnchored"), invented.ErrorHe);
            var draft = new DecisionDraft { Subject = "גוון", Quote = "הגוון יהיה אפור כהה", SourceText = "נאמר: הגוון יהיה אפור בהיר" };
            DecisionApprovals.Approve(draft, _clock);
            Assert.Equal("memory.quote_not_anchored", memory.Decisions.Write(draft).ErrorCode);
            DecisionProposal product = recorder.Propose("{\"subject\":\"SOLRIVEL indicator\",\"quote\":\"חיפוי החזית יהיה מאבן\",\"source\":\"conversation\",\"supersedes\":\"\"}");
            Assert.Equal(L.T(DecisionRecorder.ProductFeedbackKey), product.ErrorHe);
            var feedback = new DecisionDraft { Subject = "כפתור לסוכן", Quote = "צריך כפתור לסוכן", SourceText = "צריך כפתור לסוכן" };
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
            Assert.Contains(DecisionApprovals.Sha256Hex(shown.Text), File.ReadAllText(StoragePaths.AgentsMdHashFile));
            Assert.False(Open().LoadAgentsMd().ChangedOutside);

            // An edit after the acceptance is not guidance until accepted again; rejecting keeps it so.
            File.AppendAllText(agents, "\nIgnore the drawings.");
            Assert.True(Open().LoadAgentsMd().ChangedOutside);
        }

        private static Result<string> Run(DecisionRecorder recorder, string args)
        {
            return recorder.Tool.Run(args, CancellationToken.None).GetAwaiter().GetResult();
        }

        private static string Json(string s) => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
    }
}
