using System;
using System.Collections.Generic;
using System.Linq;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>
    /// The default tool catalogue. Paid tools link to their own storefront, coming tools link
    /// nowhere, and the only external product opens an authored secure URL.
    /// </summary>
    public static class ToolCatalog
    {
        /// <summary>The fixed catalogue, checked once on first use.</summary>
        public static IToolCatalog Default { get { return _default.Value; } }

        /// <summary>Check rows and compile them into a catalogue. Rows pass in given order.</summary>
        public static IToolCatalog FromEntries(IEnumerable<ToolCatalogEntry> entries)
        {
            // Null is rejected outright; an empty sequence compiles to an empty catalogue.
            if (entries == null)
            {
                throw new ArgumentNullException("entries");
            }
            // Materialized once, so the rows checked are the same rows compiled.
            List<ToolCatalogEntry> rows = entries.ToList();
            List<string> problems = CatalogRules.Problems(rows);
            if (problems.Count > 0)
            {
                // All problems are reported together, one per line.
                throw new ArgumentException("catalog rejected:\n" + string.Join("\n", problems));
            }
            return new CompiledCatalog(rows);
        }

        /// <summary>
        /// The default rows: the dwg editor links its product page and purchase page, schedules
        /// and easy areas are coming with no link, and the DWF conversion opens its authored
        /// product page.
        /// </summary>
        public static List<ToolCatalogEntry> DefaultEntries()
        {
            return new List<ToolCatalogEntry>
            {
                new ToolCatalogEntry
                {
                    // Ids double as action prefixes, so renaming one means renaming its ActionIds
                    // and FindingActions values too.
                    Id = "dwg_editor",
                    NameHe = "CALVARA DWG Editor",
                    NameEn = "CALVARA DWG Editor",
                    Availability = ToolAvailability.Paid,
                    ActionIds = new[] { "dwg_editor.fix_text" },
                    FindingActions = new Dictionary<string, string>
                    {
                        [FindingCodes.LinksBrokenHebrew] = "dwg_editor.fix_text",
                        [FindingCodes.UserBrokenHebrew] = "dwg_editor.fix_text",
                    },
                    ProductUrl = "https://tools-store.example/pricing",
                    PurchaseUrl = "https://tools-store.example/pricing",
                    IconId = "dwg_editor",
                    ManualWayKey = "solrivel.cards.manual.dwg_editor",
                },
                new ToolCatalogEntry
                {
                    Id = "schedules",
                    NameHe = "EvleDor",
                    NameEn = "EvleDor",
                    Availability = ToolAvailability.Coming,
                    IconId = "schedules",
                    ManualWayKey = "solrivel.cards.manual.schedules",
                },
                new ToolCatalogEntry
                {
                    Id = "easy_areas",
                    NameHe = "CALVARA Easy Areas",
                    NameEn = "CALVARA Easy Areas",
                    Availability = ToolAvailability.Coming,
                    IconId = "easy_areas",
                    ManualWayKey = "solrivel.cards.manual.easy_areas",
                },
                new ToolCatalogEntry
                {
                    Id = "dwf_to",
                    NameHe = "CALVARA DWF To",
                    NameEn = "CALVARA DWF To",
                    Availability = ToolAvailability.External,
                    ProductUrl = "https://tools-store.example/dwf",
                    IconId = "dwf_to",
                    ManualWayKey = "solrivel.cards.manual.dwf_to",
                },
            };
        }

        private static IToolCatalog BuildDefault()
        {
            return FromEntries(DefaultEntries());
        }

        /// <summary>
        /// Built lazily, so a rule failure in the default rows throws on first access to Default
        /// rather than at type load.
        /// </summary>
        private static readonly Lazy<IToolCatalog> _default = new Lazy<IToolCatalog>(BuildDefault);
    }
}
