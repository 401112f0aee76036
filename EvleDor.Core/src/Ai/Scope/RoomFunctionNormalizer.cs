/*
 * Maps room-function names in Hebrew or English to one canonical key through a case-insensitive
 * synonym table. Default builds the built-in table. WithOverride builds on it with JSON entries,
 * which replace existing keys, and ignores input it cannot parse. Normalize trims its input and
 * falls back to the lowercased text for unknown names, so unmodelled functions still compare
 * consistently.
 */
using System;
using System.Collections.Generic;

using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Scope
{
    /// <summary>
    /// נרמול שמות תפקיד-חדר: "מרחב מוגן", "ממ\"ד", "mamad" → ערך קנוני יחיד.
    /// ניתן להרחיב את המילון ב-JSON.
    /// </summary>
    public sealed class RoomFunctionNormalizer
    {
        /// <summary>
        /// Maps a trimmed synonym to its canonical key. It is case-insensitive because every
        /// instance starts from Default.
        /// </summary>
        private readonly Dictionary<string, string> _map;

        private RoomFunctionNormalizer(Dictionary<string, string> map)
        {
            _map = map;
        }

        public static RoomFunctionNormalizer Default()
        {
            Dictionary<string, string> m = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Each canonical key is also added as its own synonym, so the canonical name
            // normalizes to itself.
            Add("mamad", m, "ממ\"ד", "ממד", "מרחב מוגן", "חדר ביטחון", "מרחב מוגן דירתי", "mamad", "safe room", "shelter");
            Add("bedroom", m, "חדר שינה", "חדר מגורים", "bedroom");
            Add("wet", m, "חדר רטוב", "אמבטיה", "שירותים", "מקלחת", "wet", "bathroom", "toilet");
            Add("kitchen", m, "מטבח", "kitchen");
            Add("entrance", m, "כניסה", "לובי", "entrance", "lobby");
            Add("stairwell", m, "חדר מדרגות", "מדרגות", "stairwell", "staircase");
            Add("balcony", m, "מרפסת", "balcony", "terrace");
            return new RoomFunctionNormalizer(m);
        }

        public static RoomFunctionNormalizer WithOverride(string? overrideJson)
        {
            RoomFunctionNormalizer n = Default();
            if (string.IsNullOrWhiteSpace(overrideJson))
            {
                return n;
            }
            try
            {
                // Expects a JSON object of name to canonical value, for example {"ממ\"ד קומתי":
                // "mamad"}. Keys are trimmed, but values are stored as given.
                Dictionary<string, string>? extra = MiniJson.Deserialize<Dictionary<string, string>>(overrideJson!);
                if (extra != null)
                {
                    foreach (KeyValuePair<string, string> kv in extra)
                    {
                        // Blank keys are skipped. A key that already exists has its canonical
                        // value replaced.
                        if (!string.IsNullOrWhiteSpace(kv.Key))
                        {
                            n._map[kv.Key.Trim()] = kv.Value;
                        }
                    }
                }
            }
            catch
            {
                // override פגום לא שובר את ברירת המחדל.
            }
            return n;
        }

        public string Normalize(string raw)
        {
            // Null or blank input maps to "", which no table entry produces.
            if (string.IsNullOrWhiteSpace(raw))
            {
                return "";
            }
            string key = raw.Trim();
            // Example: "  Safe Room " trims to "Safe Room", which matches "safe room" ignoring
            // case and returns "mamad". "Office" is not in the table and returns "office".
            if (_map.TryGetValue(key, out string canonical))
            {
                return canonical;
            }
            // ערך לא מוכר מוחזר כפי שהוא באותיות קטנות, ולא הופך ל"לא ידוע".
            return key.ToLowerInvariant();
        }

        private static void Add(string canonical, Dictionary<string, string> map, params string[] synonyms)
        {
            map[canonical] = canonical;
            foreach (string s in synonyms)
            {
                map[s] = canonical;
            }
        }
    }
}
