// Stand-in for the AI engine services: the reply to a structured-extraction request, the same on
// every wire format. A last user text that opens with a JSON schema (an object with "properties")
// is answered with one JSON object of that schema, built from the text after the schema:
//  - an array property whose items are objects gets one item per line that holds a number
//    followed by the unit of a known measure (dB, W/m2K, mm, min, cm, micron, in Hebrew too);
//  - such an item's rawSnippet is the line, value the number, unit the unit, axis the measure's
//    name and valueKind "Single"; every other property gets its type's empty value (the first
//    value of an enum, "", null, false, [] or {});
//  - a line with no known measure gives no item.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Stubs.Engines
{
    public static class StructuredReply
    {
        private static readonly Regex NumberThenWord = new Regex(@"(\d+(?:\.\d+)?)\s*([^\s,;:()]+)");

        private static readonly Dictionary<string, string> Measures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["dB"] = "acoustic_rw",
            ["W/m2K"] = "thermal_u", ["W/m²K"] = "thermal_u",
            ["mm"] = "glazing_thickness", ["מ\"מ"] = "glazing_thickness",
            ["min"] = "fire_rating", ["דקות"] = "fire_rating",
            ["cm"] = "railing_height", ["ס\"מ"] = "railing_height",
            ["micron"] = "galvanization_micron", ["מיקרון"] = "galvanization_micron",
        };

        /// <summary>The reply text, or null when the text does not open with a schema.</summary>
        public static string For(string text)
        {
            int end;
            JsonObject schema = Conversation.ObjectAt(text, 0, out end);
            if (!(schema?["properties"] is JsonObject properties)) { return null; }
            string rest = text.Substring(end);
            var reply = new JsonObject();
            foreach (var p in properties)
            {
                reply[p.Key] = p.Value?["items"]?["properties"] is JsonObject item ? Items(item, rest) : Empty(p.Value);
            }
            return reply.ToJsonString();
        }

        private static JsonArray Items(JsonObject item, string text)
        {
            var items = new JsonArray();
            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                foreach (Match m in NumberThenWord.Matches(line))
                {
                    string unit = m.Groups[2].Value.TrimEnd('.');
                    string axis;
                    if (!Measures.TryGetValue(unit, out axis)) { continue; }
                    var found = new JsonObject();
                    foreach (var p in item) { found[p.Key] = Empty(p.Value); }
                    found["rawSnippet"] = line;
                    found["axis"] = axis;
                    found["valueKind"] = "Single";
                    found["value"] = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                    found["unit"] = unit;
                    items.Add(found);
                    break;
                }
            }
            return items;
        }

        private static JsonNode Empty(JsonNode property)
        {
            if (property?["enum"] is JsonArray values && values.Count > 0) { return values[0]?.DeepClone(); }
            JsonNode type = property?["type"];
            string first = type is JsonArray types ? (string)types[0] : (string)type;
            switch (first)
            {
                case "string": return "";
                case "boolean": return false;
                case "array": return new JsonArray();
                case "object": return new JsonObject();
                default: return null;
            }
        }
    }
}
