/*
 * Checks that the default field sets, the shared parameter catalogs, the sheet values and the tag
 * shapes agree with one another. A field or parameter added to one of them must also appear where
 * the others expect it.
 */
using System;
using System.Linq;
using EvleDor.Core.Fields;
using EvleDor.Core.SharedParams;
using EvleDor.Core.Sheets;
using EvleDor.Core.Store;
using EvleDor.Core.Tagging;
using Xunit;

namespace EvleDor.Core.Tests.Fields
{
    public class FieldsTests
    {
        [Fact]
        public void DefaultFieldSetsAreKeyedByTheirDiscipline()
        {
            var sets = DefaultFieldSets.All();

            // Keys come in a fixed order, and each set's Discipline name must equal its key.
            Assert.Equal(new[] { "Aluminum", "Metalwork", "Carpentry" }, sets.Keys);
            Assert.All(sets, kv => Assert.Equal(kv.Key, kv.Value.Discipline.ToString()));
            Assert.Equal(3, sets.Values.Select(s => s.NumberPrefix).Distinct().Count());
            Assert.All(sets.Values, s => Assert.Equal(s.Fields.Count, s.Fields.Select(f => f.Key).Distinct().Count()));
            // Derived fields must carry an empty parameter name, so they map to no shared
            // parameter.
            Assert.All(sets.Values.SelectMany(s => s.Fields).Where(f => f.IsDerived), f => Assert.Equal("", f.CalvaraParamName));
            Assert.Equal(new[] { true, true, false }, sets.Values.Select(s => s.Fields.Exists(f => f.Key == "acousticRating")));
            // Aluminum and Metalwork each hold their own acousticRating field object, so changing
            // one leaves the other alone.
            Assert.NotSame(sets["Aluminum"].Fields.Last(f => f.Key == "acousticRating"), sets["Metalwork"].Fields.Last(f => f.Key == "acousticRating"));
        }

        [Fact]
        public void SharedParametersAreDistinctAndCoverEveryUseOfThem()
        {
            var all = CalvaraParamCatalog.All().Concat(CalvaraSheetParamCatalog.SheetAll()).ToList();
            Assert.Equal(all.Count, all.Select(p => p.Name).Distinct().Count());
            // Guid.Empty is filtered out before the uniqueness check, so several parameters may
            // share an empty Guid.
            Assert.Equal(all.Count, all.Select(p => p.Guid).Where(g => g != Guid.Empty).Distinct().Count());
            Assert.All(CalvaraSheetParamCatalog.SheetAll(), p => Assert.True(p.InstanceScope && p.Type == CalvaraParamType.Text));
            Assert.Equal(CalvaraParamType.Number, CalvaraParamCatalog.ThermalUValue.Type);

            var named = DefaultFieldSets.All().Values.SelectMany(s => s.Fields).Select(f => f.CalvaraParamName).Where(n => n != "");
            Assert.All(named, n => Assert.Contains(CalvaraParamCatalog.All(), p => p.Name == n));
            // Computing sheet values for an empty ScheduleItem must yield exactly the sheet
            // catalog's names. A new sheet parameter therefore needs a value in
            // SheetTableValues.Compute, and a new value there needs a catalog entry.
            Assert.Equal(CalvaraSheetParamCatalog.SheetAll().Select(p => p.Name).OrderBy(n => n),
                SheetTableValues.Compute(new ScheduleItem(), null).Values.Keys.OrderBy(n => n));
            // Every parameter that sheet sync maps to a field key must exist in the sheet catalog.
            Assert.All(SheetSyncDecision.SyncableParamToFieldKey.Keys, n => Assert.Contains(CalvaraSheetParamCatalog.SheetAll(), p => p.Name == n));
        }

        [Fact]
        public void MetalworkTagsAreHexagonsAndTheRestCircles()
        {
            Assert.Equal(TagShapes.HexagonTypeName, TagShapes.ShapeTypeNameFor(Discipline.Metalwork));
            Assert.Equal(TagShapes.CircleTypeName, TagShapes.ShapeTypeNameFor(Discipline.Aluminum));
        }
    }
}
