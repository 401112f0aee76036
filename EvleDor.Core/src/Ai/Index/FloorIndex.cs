using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace EvleDor.Core.Ai.Index
{
    /// <summary>
    /// Floors named by the project's file names, extracted from the names alone.
    /// A floor here is a number: ground is zero, levels below ground are negative and the roof is <see cref="Roof"/>.
    /// </summary>
    internal static class FloorIndex
    {
        /// <summary>
        /// The roof sits at one hundred, well above any number the patterns can read (at most two
        /// digits), so it sorts after every real floor and never collides with one.
        /// </summary>
        const int Roof = 100;

        // a floor word followed by a number, an optional minus sign for levels below ground, and an optional range (3-5)
        static readonly Regex Num = new Regex(@"(?<![\p{L}\d])(?:קומה|קומת|קומות|ק|fl|floor|level|lvl|l)[\s_]*(-)?\s*0*(\d{1,2})(?:\s*[-–]\s*0*(\d{1,2}))?(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // plan sets label levels plan-1, plan-03 and plan -2; a hyphen after the first one is a minus sign
        static readonly Regex Plan = new Regex(@"plan\s*-\s*(-?)0*(\d{1,2})(?!\d)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // a plan label followed later in the name by a discipline tag ending in an underscore
        static readonly Regex Tag = new Regex(@"plan\s*-\s*(-?)0*(\d{1,2})(?!\d)[^_]*?-(ar|e|s|m|p|hvac|pl)_",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // ordinal words by floor number; entry zero is not a floor
        static readonly string[] Ordinals = NavigationVocabulary.Ordinals;
        /// <summary>
        /// Entry zero is skipped so it never becomes an alternative; each entry may itself hold
        /// several words joined by "|", which is why the match below is wrapped in bars before the
        /// lookup.
        /// </summary>
        static readonly Regex Ord = new Regex(@"(?<![\p{L}])(?:" + string.Join("|", Ordinals.Skip(1)) + @")(?![\p{L}])", RegexOptions.Compiled);

        static readonly Regex Base = new Regex(@"מרתף|basement|bsmt|(?<![\p{L}\d])b0?1(?![\d])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex Ground = new Regex(@"קרקע|ground|(?<![\p{L}\d])gf(?![\p{L}\d])", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        static readonly Regex Top = new Regex(@"(?<![\p{L}])גג(?![\p{L}])|roof", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        // given a file name, the floors it names, basement negative, the roof at one hundred
        internal static List<int> FloorsOf(string name)
        {
            var r = new List<int>();
            // Only the last path segment is read, so folder names never contribute floors; a null
            // name yields no floors.
            var b = (name ?? "").Replace('\\', '/');
            b = b.Substring(b.LastIndexOf('/') + 1);
            foreach (Match m in Num.Matches(b))
            {
                var from = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // A minus sign wins over any range, so "floor -2-4" gives only minus two.
                if (m.Groups[1].Success) { Add(r, -from); continue; }
                // a rising range of at most twelve levels names every floor in it; anything else counts as its first number only
                if (m.Groups[3].Success)
                {
                    var to = int.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture);
                    // A falling range, an equal pair or a span over twelve, such as 3-20, gives
                    // only its first number, here 3.
                    if (to > from && to - from <= 12)
                    {
                        // The range includes both ends: "floors 3-5" gives 3, 4 and 5.
                        for (var f = from; f <= to; f++) Add(r, f);
                        continue;
                    }
                }
                Add(r, from);
            }
            foreach (Match m in Plan.Matches(b))
            {
                int v = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                // A hyphen right after "plan" is the separator; only a second hyphen marks a level
                // below ground, so "plan-02" is 2 and "plan--02" is minus two.
                Add(r, m.Groups[1].Length > 0 ? -v : v);
            }
            foreach (Match m in Ord.Matches(b))
                for (var i = 1; i < Ordinals.Length; i++)
                    if (("|" + Ordinals[i] + "|").Contains("|" + m.Value + "|")) Add(r, i);
            // Any basement word counts as minus one only; deeper levels come from the numbered
            // patterns.
            if (Base.IsMatch(b)) Add(r, -1);
            if (Ground.IsMatch(b)) Add(r, 0);
            if (Top.IsMatch(b)) Add(r, Roof);
            return r;
        }

        /// <summary>
        /// Keeps the list free of duplicates while holding the order in which floors were first
        /// found.
        /// </summary>
        static void Add(List<int> l, int f) { if (!l.Contains(f)) l.Add(f); }

        /// <summary>
        /// Minus one and ground carry their two-digit code in brackets; other levels below ground
        /// show their depth padded to two digits, so minus three reads as basement 03.
        /// </summary>
        internal static string Label(int f)
        {
            if (f == -1) return "מרתף (-01)";
            if (f < 0) return "מרתף " + (-f).ToString("00", CultureInfo.InvariantCulture);
            if (f == Roof) return "גג";
            if (f == 0) return "קרקע (00)";
            return f.ToString("00", CultureInfo.InvariantCulture);
        }

        /// <summary>Lines describing the floors the listed files name, the discipline tags found with each floor,
        /// and the floors named only by other files of the project. Empty when the listed files name no floor.</summary>
        internal static string Summary(System.Collections.Generic.IEnumerable<ProjectCatalog.Entry> listed,
            System.Collections.Generic.IEnumerable<ProjectCatalog.Entry> everything)
        {
            var byFloor = new SortedDictionary<int, List<string>>();
            foreach (var e in listed)
                foreach (var f in FloorsOf(e.Name))
                    (byFloor.TryGetValue(f, out var l) ? l : byFloor[f] = new List<string>()).Add(e.Name);
            // With no floor in the listed files the whole summary is empty, even when other files
            // of the project name floors.
            if (byFloor.Count == 0) return "";

            // every floor named anywhere in the project
            var olympus = new System.Collections.Generic.SortedSet<int>();
            foreach (var e in everything) foreach (var f in FloorsOf(e.Name)) olympus.Add(f);

            // discipline tag -> floors whose plan labels carry it
            var byTag = new SortedDictionary<string, System.Collections.Generic.SortedSet<int>>(System.StringComparer.Ordinal);
            foreach (var e in listed)
            {
                // Only the first tagged plan label in each name is taken, so a name carrying two
                // gives one floor and one tag.
                var m = Tag.Match(e.Name ?? "");
                if (!m.Success) continue;
                var v = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                var f = m.Groups[1].Length > 0 ? -v : v;
                var t = m.Groups[3].Value.ToUpperInvariant();
                (byTag.TryGetValue(t, out var s) ? s : byTag[t] = new System.Collections.Generic.SortedSet<int>()).Add(f);
            }

            var b = new StringBuilder("Floors named in these file names (read from the names only): ");
            b.Append(string.Join(", ", byFloor.Select(kv => Label(kv.Key) + " (" + kv.Value.Count + ")")));
            b.Append('\n');
            if (byTag.Count > 0)
                b.Append("Background tag in the file name (AR architecture, S structure, E electrical, M, P) and the floors that have it: ")
                 .Append(string.Join("; ", byTag.Select(kv => kv.Key + ": " + string.Join(", ", kv.Value.Select(Label))))).Append('\n');
            // The project-wide set includes the listed files, so this keeps only floors none of
            // the listed files name.
            var absent = olympus.Where(f => !byFloor.ContainsKey(f)).ToList();
            if (absent.Count > 0)
                b.Append("Floors named by other files of the project but by none of these: ").Append(string.Join(", ", absent.Select(Label))).Append('\n');
            return b.ToString();
        }
    }
}
