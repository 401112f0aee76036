/*
 * Decides which model items a proposal on a given axis applies to, by splitting a free-text scope
 * phrase into category words, material (discipline) words, neutral words and leftover words.
 * Category and material words narrow the items within the categories compatible with the axis. Any
 * leftover word becomes the qualifier and sends every match to Unverified rather than Confirmed.
 * RefusedTargets later checks each proposed change against the proposal resolved for its axis: the
 * target must be in the match, the field must belong to the axis, and the value must equal the
 * chosen value. Words may carry up to two leading one-letter prefixes, which are stripped before
 * any vocabulary lookup.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

using EvleDor.Core.Fields;

namespace EvleDor.Core.Ai.Scope
{
    /// <summary>
    /// מכריע לאילו פריטים חלה הצעה לפי ציר, ומפריד בין פריטים מאושרים
    /// לבין פריטים שדורשים אימות.
    /// </summary>
    public static class ProposalScopeMatcher
    {
        /// <summary>
        /// These names must equal ScopeTargetItem.Category exactly, because the compatibility check
        /// in Match uses case-sensitive ordinal equality.
        /// </summary>
        private const string Windows = "Windows";
        private const string Doors = "Doors";
        private const string Railings = "Railings";

        // אותיות שימוש (ו/ב/ה/ל/מ/ש) הנדבקות לתחילת מילה (ובדלת).
        private const string Prefixes = "ובהלמש";

        // ציר -> הקטגוריות שהוא חל עליהן.
        private static readonly Dictionary<string, string[]> CategoriesByAxis = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            ["acoustic_rw"] = new[] { Windows, Doors },
            ["thermal_u"] = new[] { Windows, Doors },
            ["glazing_thickness"] = new[] { Windows, Doors },
            ["frame_thickness_mm"] = new[] { Windows, Doors },
            ["fire_rating"] = new[] { Doors },
            ["galvanization_micron"] = new[] { Windows, Doors, Railings },
            ["railing_height"] = new[] { Railings },
        };

        // מילים -> קטגוריה; "ויטרינה" נספרת כחלון.
        private static readonly Dictionary<string, string> CategoryWords = new Dictionary<string, string>
        {
            ["חלון"] = Windows,
            ["חלונות"] = Windows,
            ["ויטרינה"] = Windows,
            ["ויטרינות"] = Windows,
            ["דלת"] = Doors,
            ["דלתות"] = Doors,
            ["מעקה"] = Railings,
            ["מעקות"] = Railings,
        };

        // מילים -> תחום ביצוע.
        private static readonly Dictionary<string, Discipline> MaterialWords = new Dictionary<string, Discipline>
        {
            ["אלומיניום"] = Discipline.Aluminum,
            ["מסגרות"] = Discipline.Metalwork,
            ["נגרות"] = Discipline.Carpentry,
        };

        // מילים כלליות שאינן מצמצמות את התחום: "כל החלונות".
        private static readonly HashSet<string> NeutralWords = new HashSet<string>
        {
            "כל",
            "של",
            "פריט",
            "פריטי",
            "פריטים",
        };

        // ציר -> השדה שההצעה משנה.
        private static readonly Dictionary<string, string> FieldByAxis = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["acoustic_rw"] = "acousticRating",
            ["thermal_u"] = "thermalUValue",
            ["glazing_thickness"] = "glazing",
            ["frame_thickness_mm"] = "frame",
            ["fire_rating"] = "fireRating",
            ["galvanization_micron"] = "finish",
            ["railing_height"] = "dims",
        };

        // יחידה קנונית -> תווית תצוגה.
        private static readonly Dictionary<string, string> DisplayUnits = new Dictionary<string, string>
        {
            ["dB"] = "dB",
            ["mm"] = "מ\"מ",
            ["W/m2K"] = "W/m²K",
            ["micron"] = "מיקרון",
            ["cm"] = "ס\"מ",
            ["min"] = "דק'",
        };

        /// <summary>
        /// Read-only views of the axis-to-field and unit-label tables, for callers that need the
        /// same mapping used in RefusedTargets and ValueMatches.
        /// </summary>
        public static IReadOnlyDictionary<string, string> AxisFields => FieldByAxis;
        public static IReadOnlyDictionary<string, string> UnitLabels => DisplayUnits;

        /// <summary>
        /// פריטים תואמים נכנסים ל-<see cref="ProposalScopeMatch.Confirmed"/> כשתיאור התחום מורכב
        /// רק ממילות קטגוריה/תחום, ואחרת ל-<see cref="ProposalScopeMatch.Unverified"/>.
        /// ציר לא מוכר מחזיר תוצאה ריקה.
        /// </summary>
        public static ProposalScopeMatch Match(string? axis, string? scopeText, IEnumerable<ScopeTargetItem> items)
        {
            ProposalScopeMatch result = new ProposalScopeMatch();
            // A null or unknown axis returns empty Confirmed and Unverified lists and an empty
            // Qualifier, without looking at the items.
            if (axis == null || !CategoriesByAxis.TryGetValue(axis, out string[]? compatible))
            {
                return result;
            }

            HashSet<string> requestedCategories = new HashSet<string>();
            HashSet<Discipline> requestedMaterials = new HashSet<Discipline>();
            List<string> qualifier = new List<string>();

            // Splits on whitespace and simple punctuation. Null or empty text yields no tokens, so
            // nothing narrows the scope and every compatible item ends up in Unverified.
            foreach (string raw in (scopeText ?? "").Split(new[] { ' ', '\t', '\r', '\n', ',', '.', ':', ';', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // A word is tried as a category first, then as a material, then as neutral. Only a
                // word that is none of these counts as a qualifier.
                if (TryVocabulary(raw, CategoryWords, out string? category))
                {
                    requestedCategories.Add(category!);
                }
                else if (TryVocabulary(raw, MaterialWords, out Discipline material))
                {
                    requestedMaterials.Add(material);
                }
                else if (!IsNeutral(raw))
                {
                    qualifier.Add(raw);
                }
            }

            result.Qualifier = string.Join(" ", qualifier);
            // Example: "כל החלונות" gives neutral "כל" plus Windows from "החלונות", with no
            // qualifier, so matches are confirmed. "חלונות בקומה 3" leaves "בקומה" and "3" as the
            // qualifier, so every match is unverified.
            bool allConfirmed = (requestedCategories.Count > 0 || requestedMaterials.Count > 0) && qualifier.Count == 0;

            foreach (ScopeTargetItem item in items)
            {
                // פריט שלא נכלל או קיר מסך אינו בתחום ההצעה.
                if (!item.Included || item.IsCurtainWall) continue;
                // compatible is non-null here because TryGetValue succeeded above. Items outside
                // the axis categories are skipped even when the text names them.
                if (!Array.Exists(compatible!, cat => string.Equals(cat, item.Category))) continue;
                // Each requested set narrows only when non-empty. Naming both a category and a
                // material requires the item to satisfy both.
                if (requestedCategories.Count > 0 && !requestedCategories.Contains(item.Category)) continue;
                if (requestedMaterials.Count > 0 && !requestedMaterials.Contains(item.Discipline)) continue;
                (allConfirmed ? result.Confirmed : result.Unverified).Add(item.StableId);
            }

            return result;
        }

        /// <summary>מחזיר את מזהי הפריטים ששינוי בהם אינו תואם את ההצעה לצירו: פריט מחוץ לתחום,
        /// שדה אחר או ערך אחר. שינוי ללא ציר אינו נבדק.</summary>
        public static List<string> RefusedTargets(
            IEnumerable<ProposalChange> changes,
            Func<string, ResolvedProposal?> proposalForAxis)
        {
            // The cache is per call and case-insensitive. proposalForAxis runs at most once per
            // axis, and a null result is cached too.
            Dictionary<string, ResolvedProposal?> cache = new Dictionary<string, ResolvedProposal?>(StringComparer.OrdinalIgnoreCase);
            List<string> refused = new List<string>();

            foreach (ProposalChange change in changes)
            {
                string? proposalAxis = change.Axis;
                // Changes without an axis are never refused; they are manual edits outside any
                // proposal.
                if (string.IsNullOrEmpty(proposalAxis)) continue;
                if (!cache.TryGetValue(proposalAxis!, out ResolvedProposal? proposal))
                {
                    cache[proposalAxis!] = proposal = proposalForAxis(proposalAxis!);
                }

                // A target counts whether it was confirmed or only unverified.
                bool containsTarget = proposal != null && (
                    proposal.Match.Confirmed.Contains(change.StableId) ||
                    proposal.Match.Unverified.Contains(change.StableId));
                // The change must set exactly the field mapped to its axis, compared
                // case-sensitively. An axis with no field entry refuses all of its changes.
                bool matched = containsTarget &&
                               FieldByAxis.TryGetValue(proposalAxis!, out string? field) &&
                               field == change.Parameter &&
                               ValueMatches(change.Value, proposal!);
                if (!matched)
                {
                    refused.Add(change.StableId);
                }
            }

            return refused;
        }

        /// <summary>“הצעת SOLRIVEL — …” עם הצירים שבשינויים; בלי אף ציר מוחזרת התווית הידנית.</summary>
        public static string CommitLabel(IEnumerable<ProposalChange> changes, string manualLabel)
        {
            // The changes are materialized because they are enumerated twice below, once for the
            // axis names and once for manual edits.
            List<ProposalChange> materialized = changes.ToList();
            // Axis names keep the casing and order of their first occurrence. Later duplicates
            // that differ only in case are dropped.
            List<string> axes = materialized
                .Where(c => !string.IsNullOrEmpty(c.Axis))
                .Select(c => c.Axis!)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (axes.Count == 0)
            {
                return manualLabel;
            }

            string named = "הצעת SOLRIVEL — " + string.Join(", ", axes);
            bool hasManual = materialized.Any(c => string.IsNullOrEmpty(c.Axis));
            // Example: axes thermal_u and fire_rating plus one change without an axis give "הצעת
            // SOLRIVEL — thermal_u, fire_rating + עריכה ידנית".
            return hasManual ? named + " + עריכה ידנית" : named;
        }

        private static bool ValueMatches(string? value, ResolvedProposal proposal)
        {
            // The value is split at the first space into a number and an optional unit remainder.
            // Example: "4.5 W/m²K" gives tokens "4.5" and "W/m²K".
            string[] tokens = (value ?? "").Split(new[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) return false;
            // The number is parsed with the invariant culture, so a decimal point is required.
            // Unparseable text is treated as a mismatch.
            if (!double.TryParse(tokens[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double canonical)) return false;
            // This is an absolute tolerance of 1e-9 around the chosen value, which absorbs parsing
            // round-off only.
            if (Math.Abs(canonical - proposal.ChosenValue) >= 1e-9) return false;
            // A bare number with no unit is accepted once the value matches.
            if (tokens.Length == 1) return true;
            // The canonical unit is shown through its display label when one exists. For example,
            // "W/m2K" must be written as "W/m²K"; units without a label compare raw and
            // case-sensitively.
            string unit = DisplayUnits.TryGetValue(proposal.CanonicalUnit, out string? label) ? label! : proposal.CanonicalUnit;
            return tokens[1].Trim() == unit;
        }

        /// <summary>
        /// Forms yields the whole word first, so an exact vocabulary word wins over a
        /// prefix-stripped reading. The vocabulary dictionaries compare with their default
        /// comparer, which is ordinal.
        /// </summary>
        private static bool TryVocabulary<T>(string word, Dictionary<string, T> vocabulary, out T value)
        {
            foreach (string key in Forms(word))
            {
                if (vocabulary.TryGetValue(key, out value))
                {
                    return true;
                }
            }

            value = default(T)!;
            return false;
        }

        private static bool IsNeutral(string word)
        {
            // A word is neutral if any of its forms is neutral. For example, "וכל" is neutral
            // through "כל".
            return Forms(word).Any(NeutralWords.Contains);
        }

        private static IEnumerable<string> Forms(string word)
        {
            yield return word;
            // Strips at most two leading prefix letters, one at a time. It stops at the first
            // letter that is not a prefix and never removes the last letter. For example, "ובדלת"
            // yields "ובדלת", then "בדלת", then "דלת", which maps to Doors.
            for (int i = 0; i < 2 && i < word.Length - 1 && Prefixes.IndexOf(word[i]) >= 0; i++)
            {
                yield return word.Substring(i + 1);
            }
        }
    }
}
