using EvleDor.Core.Ai.Extract;
using EvleDor.Core.Ai.Resolve;
using Xunit;

namespace EvleDor.Core.Tests.Extraction
{
    public class AnchorTests
    {
        [Fact]
        public void ASnippetAnchorsThroughTheWaysTextIsWrittenButNeverWhenItIsNotThere()
        {
            const string chunk = "זיגוג בעובי 6 מ\"מ לפחות, לפי ת\"י 1099.\nדלתות בעמידות אש 60 דקות";

            Assert.True(AnchorVerifier.Verify("\u200Fלפי ת״י  1099", chunk));
            Assert.True(AnchorVerifier.Verify("לפחות, לפי ת\"י 1099. דלתות", chunk));
            Assert.False(AnchorVerifier.Verify("לפי ת\"י 1045", chunk));
            Assert.False(AnchorVerifier.Verify(" \u200E ", chunk));

            // The same finding quoted with other marks is one requirement, not two.
            Requirement a = ResolveTests.Req("r1", "glazing_thickness", 6, "מ\"מ", "");
            Requirement b = ResolveTests.Req("r2", "glazing_thickness", 6, "מ\"מ", "");
            a.RawSnippet = "זיגוג בעובי 6 מ\"מ לפחות";
            b.RawSnippet = "בעובי 6 מ״מ";
            Assert.True(RequirementGate.SameFinding(a, b, AxisTable.Default()));
        }
    }
}
