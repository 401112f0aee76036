/*
 * Covers the sheet side of the schedule: choosing a drawing scale and a caption position, deciding
 * whether an edit made on a sheet is taken back into the table, seeding the last-written baseline,
 * and computing the values a sheet and a spec card show for an item. It also checks the view
 * orientation stamp. Item() builds one fixture that several tests read. Its variants cover an
 * ordinary size, a fractional width, a zero count and a variant with no size.
 */
using System.Collections.Generic;
using EvleDor.Core.Fields;
using EvleDor.Core.SharedParams;
using EvleDor.Core.Sheets;
using EvleDor.Core.Store;
using Xunit;

namespace EvleDor.Core.Tests.Sheets
{
    public class SheetsTests
    {
        /// <summary>
        /// The variants are listed as ב, א, ג, ?. The expected outputs show where the code keeps
        /// this order and where it reorders or drops entries.
        /// </summary>
        private static ScheduleItem Item() => new ScheduleItem
        {
            SpecFields = { ["description"] = "Sliding window", ["location"] = "Living room", ["notes"] = "Check on site" },
            Variants =
            {
                new Variant { Key = "ב", WidthCm = 80, HeightCm = 210, Count = 1, Levels = { "L2" }, Facades = { "S" } },
                new Variant { Key = "א", WidthCm = 120.25, HeightCm = 210, Count = 2, Levels = { "l2", "L1" }, Facades = { "N", "X" } },
                new Variant { Key = "ג", WidthCm = 150, HeightCm = 100, Count = 0 },
                new Variant { Key = "?", Count = 1 }
            }
        };

        [Fact]
        public void ScaleGrowsAlongTheLadderOnlyWhenTheCropDoesNotFit()
        {
            // With the same other arguments, a crop of 20 stays at the starting scale 50 and 30
            // moves to 75. A crop of 500 ends at 200, never above it from a start of 50. A start
            // of 250 comes back unchanged.
            Assert.Equal(50, SheetLayout.ChooseScaleToFit(20, 10, 50, 0.5, 0.5));
            Assert.Equal(75, SheetLayout.ChooseScaleToFit(30, 10, 50, 0.5, 0.5));
            Assert.Equal(200, SheetLayout.ChooseScaleToFit(500, 10, 50, 0.5, 0.5));
            Assert.Equal(250, SheetLayout.ChooseScaleToFit(500, 10, 250, 0.5, 0.5));
            // 0.28 is 0.5 − 0.2 − 0.02 and 0.72 is 0.5 + 0.2 + 0.02. The caption sits one gap past
            // the crop edge, below it unless raising the last argument from 0.2 to 0.27 moves it
            // above.
            Assert.Equal(0.28, SheetLayout.CaptionYFor(0.5, 0.2, 0.02, 0.2, out bool above), 9);
            Assert.False(above);
            Assert.Equal(0.72, SheetLayout.CaptionYFor(0.5, 0.2, 0.02, 0.27, out above), 9);
            Assert.True(above);
        }

        /// <summary>
        /// Cases in order: the sheet equals the table; the sheet differs and nothing was written
        /// before; the sheet is empty; the sheet equals the last written value; and the sheet
        /// differs from both.
        /// </summary>
        [Theory]
        [InlineData("T", "W", "T", SheetSyncDecision.Action.None)]
        [InlineData("U", null, "T", SheetSyncDecision.Action.AdoptSheetValue)]
        [InlineData("", null, "T", SheetSyncDecision.Action.None)]
        [InlineData("W", "W", "T", SheetSyncDecision.Action.None)]
        [InlineData("U", "W", "T", SheetSyncDecision.Action.AdoptSheetValue)]
        public void SheetEditIsAdoptedOnlyWhenItDiffersFromTableAndLastWrite(string sheet, string lastWritten, string table, SheetSyncDecision.Action expected)
        {
            Assert.Equal(expected, SheetSyncDecision.Decide(sheet, lastWritten, table));
        }

        [Fact]
        public void BaselineIsSeededOnceFromTheSyncableParameters()
        {
            var item = new ScheduleItem();
            var sheet = new Dictionary<string, string>
            {
                [CalvaraSheetParamCatalog.Notes.Name] = "n", [CalvaraSheetParamCatalog.Scale.Name] = "1 : 50", [CalvaraSheetParamCatalog.Leaf.Name] = null
            };

            // Only Notes enters the baseline: Scale is left out and the null Leaf value is
            // dropped. The second call, with an empty sheet, returns false and the single entry
            // stays.
            Assert.True(SheetSyncDecision.SeedBaseline(item, sheet));
            Assert.Equal(new Dictionary<string, string> { [CalvaraSheetParamCatalog.Notes.Name] = "n" }, item.SheetValuesWritten);
            Assert.False(SheetSyncDecision.SeedBaseline(item, new Dictionary<string, string>()));
            Assert.Single(item.SheetValuesWritten);
        }

        [Fact]
        public void TableValuesFillSlotsAndClearEverythingElse()
        {
            var fieldSet = DefaultFieldSets.Aluminum();
            // Excluding NOTES leaves the notes slot blank even though the item's spec fields say
            // "Check on site".
            fieldSet.SheetExcludedKeys.Add("NOTES");

            var values = SheetTableValues.Compute(Item(), fieldSet).Values;

            // 120.25 is shown with one decimal as 120.3, and each slot carries its own variant's
            // count.
            Assert.Equal(("120.3×210", "2", "80×210", "1"), (values["CalvaraSheet_Dims_A"], values["CalvaraSheet_Count_A"], values["CalvaraSheet_Dims_C"], values["CalvaraSheet_Count_C"]));
            // Variants beyond the dimension slots collapse into one "more" text. ג keeps its size,
            // and the sizeless variant appears as a missing-dimensions count of 1.
            Assert.Equal("ג: 150×100 · חסרות מידות — 1 יח'", values["CalvaraSheet_Dims_More"]);
            // Levels "l2", "L1" and "L2" collapse to "L1, L2", so repeats that differ only in case
            // count once. The facade codes S and N appear as Hebrew letters, X is kept as written,
            // and they are joined with slashes.
            Assert.Equal(("L1, L2", "ד/צ/X"), (values["CalvaraSheet_Floor"], values["CalvaraSheet_Facade"]));
            Assert.Equal(("Sliding window", "", ""), (values["CalvaraSheet_Description"], values["CalvaraSheet_Notes"], values["CalvaraSheet_Glazing"]));
            // Scale and the discipline letter are filled although the fixture item sets neither.
            Assert.Equal(("1 : 50", "א"), (values["CalvaraSheet_Scale"], values["CalvaraSheet_DisciplineLetter"]));
        }

        [Fact]
        public void SpecCardShowsTheSameValuesOrADash()
        {
            var item = Item();
            // The card keeps the fixture order and leaves out the sizeless variant. Count is 1 + 2
            // + 0 = 3, so the sizeless variant's count is not added.
            Assert.Equal("ב: 80×210, א: 120.3×210, ג: 150×100", SpecCardValues.Dims(item));
            Assert.Equal(("3", "L1, L2", "ד/צ/X", "Living room"), (SpecCardValues.Count(item), SpecCardValues.Floor(item), SpecCardValues.Facade(item), SpecCardValues.Location(item)));
            var empty = new ScheduleItem();
            // An item with no variants or spec fields shows an em dash in every field, not an
            // empty string.
            Assert.Equal(new[] { "—", "—", "—", "—", "—" }, new[] { SpecCardValues.Dims(empty), SpecCardValues.Count(empty), SpecCardValues.Floor(empty), SpecCardValues.Facade(empty), SpecCardValues.Location(empty) });
        }

        [Fact]
        public void OrientationStampRoundsTheDirection()
        {
            // Each component is rounded to three decimals, and −0.0000001 becomes 0 rather than
            // "-0". The stamp carries an "A2" prefix and the view type.
            var stamp = ViewOrientationStamp.Build("Elevation", 0.70710, -0.70749, -0.0000001);
            Assert.Equal("A2|Elevation|0.707,-0.707,0", stamp);
            // Directions that differ only below the rounding still match, but a different view
            // type does not.
            Assert.True(ViewOrientationStamp.Matches(stamp, ViewOrientationStamp.Build("Elevation", 0.7071, -0.7071, 0)));
            Assert.False(ViewOrientationStamp.Matches(stamp, ViewOrientationStamp.Build("Plan", 0.7071, -0.7071, 0)));
            // A null stamp matches an empty one and counts as missing.
            Assert.True(ViewOrientationStamp.Matches(null, "") && ViewOrientationStamp.IsMissing(null));
        }
    }
}
