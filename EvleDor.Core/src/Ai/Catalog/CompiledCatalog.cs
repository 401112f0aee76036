/*
 * Holds a frozen copy of the tool catalog and answers lookups by tool id, action id and finding
 * code, and it also builds tagged purchase links. The constructor passes each entry through
 * Freeze, so later edits to the caller's list or to its entries' collections do not reach the
 * catalog. Each lookup returns the first match in the original order, or null.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Catalog
{
    /// <summary>קטלוג כלים מוקפא: עותקים לקריאה-בלבד של הרשומות.</summary>
    internal sealed class CompiledCatalog : IToolCatalog
    {
        private readonly IReadOnlyList<ToolCatalogEntry> _all;
        public CompiledCatalog(List<ToolCatalogEntry> entries)
        { _all = entries.Select(Freeze).ToList().AsReadOnly(); }

        public IReadOnlyList<ToolCatalogEntry> All => _all;

        public ToolCatalogEntry Find(string toolId) =>
            _all.FirstOrDefault(e => string.Equals(e.Id, toolId, StringComparison.Ordinal));

        /// <summary>
        /// The comparison is ordinal and case-sensitive. If an action id is listed under several
        /// entries, the earliest entry wins.
        /// </summary>
        public ToolCatalogEntry ForAction(string actionId) =>
            _all.FirstOrDefault(e => e.ActionIds.Any(a => string.Equals(a, actionId, StringComparison.Ordinal)));

        public ToolCatalogEntry ForFinding(string findingCode) =>
            findingCode == null
                ? null
                : _all.FirstOrDefault(e => e.FindingActions.ContainsKey(findingCode));

        /// <summary>
        /// Returns "" unless the entry exists, is Live and has a purchase URL. A src value other
        /// than the two allowed ones throws before any lookup.
        /// </summary>
        public string PurchaseUrlFor(string toolId, string src)
        {
            if (!string.Equals(src, "solrivel", StringComparison.Ordinal)
                && !string.Equals(src, "mcp", StringComparison.Ordinal))
                throw new ArgumentException("src must be \"solrivel\" or \"mcp\"", nameof(src));
            var e = Find(toolId);
            if (e == null || e.Availability != ToolAvailability.Live
                          || string.IsNullOrEmpty(e.PurchaseUrl)) return "";

            string baseUrl = e.PurchaseUrl; string frag = "";
            // Any '#' fragment is split off so the added parameters go before it, and the fragment
            // is put back at the end.
            int h = baseUrl.IndexOf('#');
            if (h >= 0) { frag = baseUrl.Substring(h); baseUrl = baseUrl.Substring(0, h); }

            string sep;
            // A base with no '?' gets "?", and a base ending in '?' or '&' gets nothing. Any other
            // query gets "&", so "p?a=1#f" with src "mcp" becomes "p?a=1&src=mcp&tool=<id>#f".
            if (baseUrl.IndexOf('?') < 0) sep = "?";
            else if (baseUrl.EndsWith("?", StringComparison.Ordinal)
                  || baseUrl.EndsWith("&", StringComparison.Ordinal)) sep = "";
            else sep = "&";
            return baseUrl + sep + "src=" + src + "&tool=" + e.Id + frag;
        }

        /// <summary>
        /// Null collections and URLs become empty, so the lookups above never meet a null ActionIds
        /// or FindingActions. The FindingActions copy compares keys ordinally.
        /// </summary>
        private static ToolCatalogEntry Freeze(ToolCatalogEntry e) => new ToolCatalogEntry
        {
            Id = e.Id,
            NameHe = e.NameHe,
            NameEn = e.NameEn,
            ActionIds = Array.AsReadOnly((e.ActionIds ?? new string[0]).ToArray()),
            FindingActions = new ReadOnlyDictionary<string, string>(
                (e.FindingActions ?? new Dictionary<string, string>())
                    .ToDictionary(k => k.Key, k => k.Value, StringComparer.Ordinal)),
            ProductUrl = e.ProductUrl ?? "",
            PurchaseUrl = e.PurchaseUrl ?? "",
            Availability = e.Availability,
            IconId = e.IconId,
            ManualWayKey = e.ManualWayKey,
        };
    }
}
