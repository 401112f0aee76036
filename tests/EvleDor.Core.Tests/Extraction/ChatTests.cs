using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EvleDor.Core.Ai.Chat;
using EvleDor.Core.Ai.Coverage;
using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Ingest;
using EvleDor.Core.Ai.Model;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class ChatTests : IDisposable
    {
        private readonly TempDir _dir = new TempDir();

        private string Project => _dir.Path;

        public void Dispose() => _dir.Dispose();

        [Fact]
        public void AQuestionIsGroundedInTheStoredRequirementsAndOldTurnsFoldIntoASummary()
        {
            const string chunkText = "דלתות הכניסה לדירות יהיו בעמידות אש של 60 דקות לפחות";
            AiStore store = AiStore.Open(Project).Value;
            Assert.True(store.SaveChunks(new AiChunkFile
            {
                DocHash = "d1",
                Chunks = { new AiChunk { ChunkId = "d1-0", DocHash = "d1", PageIndex = 2, LineFirst = 10, LineLast = 12, Text = chunkText } },
            }).Ok);
            AiRequirementStore requirements = AiRequirementStore.Open(store).Value;
            var file = new RequirementFile();
            file.Requirements.Add(new Requirement
            {
                Id = "req-1", Axis = "fire_rating", Value = 60, Unit = "דקות", RawSnippet = "עמידות אש של 60 דקות",
                Anchor = new RequirementAnchor { DocHash = "d1", Page = 2, LineFirst = 10, LineLast = 12, ChunkId = "d1-0" },
            });
            file.Requirements.Add(new Requirement { Id = "req-2", Axis = "fire_rating", RawSnippet = "דלת אש", DisputedReason = "" });
            requirements.SaveRequirements(file);

            var session = new ChatSession();
            for (int i = 0; i < 45; i++)
            {
                if (i % 2 == 0) session.AddUser("שאלה", 100);
                else session.AddAssistant("תשובה", null, 100, 20);
            }
            Assert.Equal(ChatSession.MaxTurns + 1, session.Turns.Count);
            Assert.Equal("summary", session.Turns[0].Role);
            Assert.Contains("סיכום 5 ", session.Turns[0].Text);
            Assert.Equal(4500, session.SessionTokensIn);

            Dictionary<string, string> chunks = store.LoadChunks("d1").Chunks.ToDictionary(c => c.ChunkId, c => c.Text);
            string banner = SourceCoverage.Build(store.LoadRegistry()).BannerHe;
            ChatContext ctx = ChatContextBuilder.Build("מה עמידות האש של הדלת?", new List<ChatItemSummary>(),
                requirements.LoadRequirements().Requirements, id => chunks.TryGetValue(id, out var t) ? t : null,
                banner, session.RecentContext());

            RetrievedSnippet snippet = Assert.Single(ctx.Snippets);
            Assert.Equal("req-1", snippet.RequirementId);
            Assert.Equal(chunkText, snippet.Text);
            Assert.StartsWith("[הקשר קודם] ", ctx.Messages[1].Content);
            Assert.Equal(1 + 13 + 1, ctx.Messages.Count);
            string grounding = ctx.Messages.Last().Content;
            Assert.Contains("נקראו 0 מתוך 0 מסמכים", grounding);
            Assert.Contains("[1] עמ' 3, שורות 10-12: " + chunkText, grounding);
            Assert.Equal(new[] { "openSource", "addQuestion" }, ctx.Actions.Select(a => a.Kind));
        }
    }
}
