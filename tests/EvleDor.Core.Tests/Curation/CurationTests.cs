/*
 * Tests for the curation operations (merging and splitting schedule items) and for the automatic
 * numbering of a store document's items. Each test builds items with Item and a document with Doc.
 * It then runs one operation and checks two things: the returned result, meaning its Value holding
 * a StableId, its ErrorCode or its Ok flag, and the items the operation changed in place. Numbers
 * here take the form "א-N" in the Aluminum discipline, and an item built without a number starts
 * as null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Catalog;
using EvleDor.Core.Curation;
using EvleDor.Core.Fields;
using EvleDor.Core.Numbering;
using EvleDor.Core.Store;
using Xunit;

namespace EvleDor.Core.Tests.Curation
{
    public class CurationTests
    {
        /// <summary>
        /// Gives the item one binding, whose TypeName is "Type" plus typeId, and one variant keyed
        /// "א" that lists the given instance ids with Count set to their number.
        /// </summary>
        private static ScheduleItem Item(string id, string number, long typeId, params long[] instanceIds) => new ScheduleItem
        {
            StableId = id, Number = number, Discipline = Discipline.Aluminum, Title = "T" + id,
            RevitBindings = { new RevitBinding { FamilyName = "Window", TypeName = "Type" + typeId, RevitTypeId = typeId } },
            Variants = { new Variant { Key = "א", InstanceIds = instanceIds.ToList(), Count = instanceIds.Length } }
        };

        private static StoreDocument Doc(params ScheduleItem[] items)
        {
            var doc = StoreDocument.CreateNew("p");
            doc.Items.AddRange(items);
            return doc;
        }

        [Fact]
        public void MergeKeepsTheLowestNumberAndFoldsTheOthersIn()
        {
            var a = Item("a", "א-12", 100);
            a.SpecFields["glazing"] = "double";
            a.SpecFields["finish"] = "RAL 9016";
            a.SheetElementId = 77;
            var b = Item("b", "א-3", 200);
            b.SpecFields["glazing"] = "single";
            b.SpecFields["finish"] = "";
            var c = Item("c", null, 300);
            c.CompanionStableIds.Add("a");
            var doc = Doc(a, b, c);
            var orphans = new List<OrphanedSheetRefs>();

            // b survives because "א-3" is lower than "א-12". Its StableId comes back as the
            // merge's Value, and a is removed from the document.
            var merged = CurationOps.MergeItems(doc, new[] { "a", "b" }, orphans);

            Assert.Equal("b", merged.Value);
            Assert.Equal(new[] { "b", "c" }, doc.Items.Select(i => i.StableId));
            // b keeps its own non-empty glazing, while its empty finish is filled from a's "RAL
            // 9016".
            Assert.Equal(("single", "RAL 9016"), (b.SpecFields["glazing"], b.SpecFields["finish"]));
            // The folded item's bindings are appended after those of the surviving item.
            Assert.Equal(new long[] { 200, 100 }, b.RevitBindings.Select(x => x.RevitTypeId));
            // c's companion reference to the removed a now points to b.
            Assert.Equal(new[] { "b" }, c.CompanionStableIds);
            // a's SheetElementId 77 is reported as orphaned because nothing in the document holds
            // it any more.
            Assert.Equal(77, Assert.Single(orphans).SheetElementId);
        }

        [Fact]
        public void MergeRefusesWhatCannotBeOneItem()
        {
            var metal = Item("m", null, 1);
            metal.Discipline = Discipline.Metalwork;
            var wall = Item("w", null, 2);
            wall.IsCurtainWall = true;
            var doc = Doc(Item("a", null, 3), metal, wall);

            // A repeated id collapses to one item, so the request counts as too few.
            Assert.Equal("merge.tooFew", CurationOps.MergeItems(doc, new[] { "a", "a" }).ErrorCode);
            Assert.Equal("merge.disciplineMismatch", CurationOps.MergeItems(doc, new[] { "a", "m" }).ErrorCode);
            Assert.Equal("merge.mixedCurtainWall", CurationOps.MergeItems(doc, new[] { "a", "w" }).ErrorCode);
            Assert.Equal("item.notFound", CurationOps.MergeItems(doc, new[] { "a", "x" }).ErrorCode);
            // Every refused merge leaves all three items in place.
            Assert.Equal(3, doc.Items.Count);
        }

        [Fact]
        public void SplitMovesTheChosenInstancesToANewNumberedItem()
        {
            var source = Item("a", "א-1", 100, 1, 2, 3);
            var doc = Doc(source);
            var snapshot = new CatalogSnapshot
            {
                Entries = { new CatalogEntry { RevitTypeId = 100, Instances = { new CatalogInstance { ElementId = 1 }, new CatalogInstance { ElementId = 2 }, new CatalogInstance { ElementId = 3 } } } }
            };

            // Moving instances 1, 2 and 3 would leave the source with none, so the split is
            // refused.
            Assert.Equal("split.wouldEmptySource", CurationOps.SplitItem(doc, snapshot, "a", new long[] { 1, 2, 3 }, "").ErrorCode);
            // Instance 9 is not among the snapshot's instances for type 100.
            Assert.Equal("split.foreignInstance", CurationOps.SplitItem(doc, snapshot, "a", new long[] { 9 }, "").ErrorCode);
            Assert.Equal("split.noSnapshot", CurationOps.SplitItem(doc, null, "a", new long[] { 2 }, "").ErrorCode);
            var split = CurationOps.SplitItem(doc, snapshot, "a", new long[] { 2 }, "");

            var clone = doc.Items.Single(i => i.StableId == split.Value);
            // The clone takes the lowest free number after א-1 and gets a custom title, the source
            // title with a suffix.
            Assert.Equal(("Ta — פיצול", TitleSource.Custom, "א-2"), (clone.Title, clone.TitleSource, clone.Number));
            Assert.Equal(new long[] { 2 }, Assert.Single(clone.RevitBindings).ExplicitInstanceIds);
            // The source excludes the moved instance rather than pinning its own binding to the
            // instances that remain.
            Assert.Equal(new long[] { 2 }, source.ExcludedInstanceIds);

            // A binding pinned to exactly the moved instances leaves the source, rather than
            // turning type-wide and taking back every instance of its type.
            var pinned = Item("b", "א-3", 200, 4, 6);
            pinned.RevitBindings[0].ExplicitInstanceIds = new List<long> { 4 };
            pinned.RevitBindings.Add(new RevitBinding { FamilyName = "Window", TypeName = "Type300", RevitTypeId = 300 });
            doc.Items.Add(pinned);
            snapshot.Entries.Add(new CatalogEntry { RevitTypeId = 200, Instances = { new CatalogInstance { ElementId = 4 } } });
            snapshot.Entries.Add(new CatalogEntry { RevitTypeId = 300, Instances = { new CatalogInstance { ElementId = 6 } } });
            Assert.True(CurationOps.SplitItem(doc, snapshot, "b", new long[] { 4 }, "").Ok);
            // Only type 300's binding is left on the source, since binding 200 moved out whole.
            Assert.Equal(300, Assert.Single(pinned.RevitBindings).RevitTypeId);
        }

        [Fact]
        public void SplitBindingMovesOneTypeOut()
        {
            var source = Item("a", "א-1", 100);
            source.RevitBindings.Add(new RevitBinding { FamilyName = "Window", TypeName = "Wide", RevitTypeId = 200 });
            var doc = Doc(source);

            Assert.Equal("split.bindingNotFound", CurationOps.SplitBinding(doc, "a", 999).ErrorCode);
            var split = CurationOps.SplitBinding(doc, "a", 200);
            var clone = doc.Items.Single(i => i.StableId == split.Value);

            // The clone is titled from the moved binding's TypeName, with Type as its title
            // source.
            Assert.Equal(("Wide", TitleSource.Type, "א-2"), (clone.Title, clone.TitleSource, clone.Number));
            Assert.Equal(100, Assert.Single(source.RevitBindings).RevitTypeId);
            // Splitting out the source's last remaining binding is refused.
            Assert.Equal("split.onlyOneBinding", CurationOps.SplitBinding(doc, "a", 100).ErrorCode);
        }

        [Fact]
        public void AssignPendingFillsNumberGapsInCreationOrder()
        {
            var now = DateTimeOffset.UtcNow;
            var later = Item("later", null, 1);
            later.CreatedAt = now.AddMinutes(1);
            var earlier = Item("earlier", null, 2);
            earlier.CreatedAt = now;
            var excluded = Item("excluded", null, 3);
            excluded.Included = false;
            var metal = Item("metal", null, 4);
            metal.Discipline = Discipline.Metalwork;
            var doc = Doc(Item("x", "א-1", 5), Item("y", "א-3", 6), later, earlier, excluded, metal);

            // Only included Aluminum items are numbered. earlier fills the gap at א-2 because it
            // was created first, and later gets א-4; the excluded and Metalwork items stay null.
            AutoNumberer.AssignPending(doc, Discipline.Aluminum);

            Assert.Equal(new[] { "א-1", "א-3", "א-4", "א-2", null, null }, doc.Items.Select(i => i.Number));
            // The counter stands one past the highest number given so far: 4 + 1 = 5.
            Assert.Equal(5, doc.Numbering[nameof(Discipline.Aluminum)].NextNumber);

            // A number once given is not given again after its item is deleted.
            doc.Items.Remove(later);
            var added = Item("added", null, 7);
            doc.Items.Add(added);
            AutoNumberer.AssignPending(doc, Discipline.Aluminum);
            // א-4 is free again once later is deleted, yet the counter gives א-5.
            Assert.Equal("א-5", added.Number);
        }

        [Fact]
        public void RenumberSwapsOnConflictAndFreezingStopsIt()
        {
            var x = Item("x", "א-3", 1);
            var y = Item("y", "א-7", 2);
            var doc = Doc(x, y);

            Assert.True(AutoNumberer.TryRenumber(doc, x, "א-7"));
            // x takes y's number and y takes x's old one.
            Assert.Equal(("א-7", "א-3"), (x.Number, y.Number));
            // The counter moves to one past the highest number in use, 7 + 1 = 8.
            Assert.Equal(8, doc.Numbering[nameof(Discipline.Aluminum)].NextNumber);
            Assert.True(AutoNumberer.RenumberFromOne(doc, Discipline.Aluminum));
            // Renumbering keeps the existing order, so y (א-3) becomes א-1 and x (א-7) becomes
            // א-2.
            Assert.Equal(("א-2", "א-1"), (x.Number, y.Number));
            // A number an excluded item keeps is passed over.
            var excluded = Item("excluded", "א-1", 3);
            excluded.Included = false;
            var other = Item("other", "א-4", 4);
            Assert.True(AutoNumberer.RenumberFromOne(Doc(excluded, other), Discipline.Aluminum));
            Assert.Equal("א-2", other.Number);

            AutoNumberer.Freeze(doc, Discipline.Aluminum);
            // After Freeze, both renumbering calls return false and every number stays as it was.
            Assert.False(AutoNumberer.TryRenumber(doc, x, "א-9"));
            Assert.False(AutoNumberer.RenumberFromOne(doc, Discipline.Aluminum));
            Assert.Equal("א-2", x.Number);
        }
    }
}
