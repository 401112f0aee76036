/*
 * Checks how catalog instances become size variants. Sizes are rounded and grouped, the groups are
 * ordered and given Hebrew letter keys, and existing keys are kept when variants are derived
 * again. Dimensions are formatted, and curtain-wall panel letters are assigned per instance. The
 * shared Instances array holds two nearly equal windows, two one-off sizes, and one instance with
 * no size.
 */
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Catalog;
using EvleDor.Core.Store;
using EvleDor.Core.Variants;
using Xunit;

namespace EvleDor.Core.Tests.Variants
{
    public class VariantsTests
    {
        private static CatalogInstance At(long id, double w, double h, string level = "", string facade = "")
            => new CatalogInstance { ElementId = id, WidthCm = w, HeightCm = h, Level = level, FacadeGuess = facade };

        /// <summary>
        /// 120.4×210 and 119.6×210.2 both round to 120×210 and form one group of two, and 0×0 falls
        /// into the "?" bucket.
        /// </summary>
        private static readonly CatalogInstance[] Instances =
        {
            At(1, 120.4, 210, "L1", "N"), At(2, 119.6, 210.2, "L2", "N"), At(3, 80, 210), At(4, 150, 100), At(5, 0, 0)
        };

        [Fact]
        public void DeriveGroupsRoundedSizesMostCommonThenLargestFirst()
        {
            var variants = VariantDerivation.Derive(Instances);

            // The pair comes first as the most common size. Among the one-off sizes, 80×210 comes
            // before 150×100, so the order is not by width. The unknown bucket is last.
            Assert.Equal(new[] { "א", "ב", "ג", "?" }, variants.Select(v => v.Key));
            Assert.Equal((120.0, 210.0, 2), (variants[0].WidthCm, variants[0].HeightCm, variants[0].Count));
            Assert.Equal(new long[] { 1, 2 }, variants[0].InstanceIds);
            // Levels and facades are merged across the group's instances, and the blanks of the
            // other instances are not added.
            Assert.Equal(new[] { "L1", "L2" }, variants[0].Levels);
            Assert.Equal(new[] { "N" }, variants[0].Facades);
            Assert.Equal(80, variants[1].WidthCm);
            Assert.Equal(new long[] { 5 }, variants[3].InstanceIds);
        }

        [Fact]
        public void DeriveKeepsKnownKeysAndReassignsLegacyLatinOnes()
        {
            var existing = new List<Variant>
            {
                new Variant { Key = "a", WidthCm = 120, HeightCm = 210 },
                new Variant { Key = "ד", WidthCm = 80, HeightCm = 210 }
            };

            // The Latin key "a" on 120×210 is replaced with א, "ד" on 80×210 is kept, and 150×100
            // takes the next free letter, ב.
            var variants = VariantDerivation.Derive(Instances, existing);

            Assert.Equal(new[] { "א", "ד", "ב", "?" }, variants.Select(v => v.Key));
        }

        [Fact]
        public void DimsAndPanelLettersSkipTheUnknownBucket()
        {
            var variants = VariantDerivation.Derive(Instances);

            // Format leaves out the unknown bucket, keeps a half centimetre as 120.5, and returns
            // an empty string when only the bucket is given.
            Assert.Equal("א: 120×210, ב: 80×210, ג: 150×100", DimsFormatter.Format(variants));
            Assert.Equal("120.5×210", DimsFormatter.Format(new[] { new Variant { Key = "א", WidthCm = 120.5, HeightCm = 210 } }));
            Assert.Equal("", DimsFormatter.Format(variants.Where(v => v.Key == "?").ToList()));

            // Letters are keyed by instance id; instance 5 from the unknown bucket gets none.
            var letters = CwPanelLettering.LetterByInstance(variants);
            Assert.Equal(new long[] { 1, 2, 3, 4 }, letters.Keys.OrderBy(k => k));
            Assert.Equal(("א", "ג"), (letters[2], letters[4]));
            // With only the first sized variant and the unknown bucket, no instance gets a letter.
            Assert.Empty(CwPanelLettering.LetterByInstance(variants.Take(1).Concat(variants.Skip(3)).ToList()));
        }
    }
}
