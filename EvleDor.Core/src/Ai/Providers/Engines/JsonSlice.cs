using System.Collections.Generic;
using System.Globalization;
using System.Text;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Providers.Engines
{
    /// <summary>
    /// Reads service replies as raw JSON text: a member or an array item comes back as the exact
    /// characters it had in the reply, so the providers can replay a service's own items byte for
    /// byte. Every reader takes null or malformed text and answers null (or an empty list); none
    /// throws.
    /// </summary>
    internal static class JsonSlice
    {
        /// <summary>The raw value of a top-level member of an object, or null when absent.</summary>
        public static string Member(string json, string name)
        {
            if (json == null || name == null) { return null; }
            int i = Skip(json, 0);
            if (i >= json.Length || json[i] != '{') { return null; }
            i = Skip(json, i + 1);
            if (i < json.Length && json[i] == '}') { return null; }
            while (i < json.Length)
            {
                if (json[i] != '"') { return null; }
                int keyEnd = End(json, i);
                if (keyEnd < 0) { return null; }
                string key = DecodeString(json.Substring(i, keyEnd - i));
                i = Skip(json, keyEnd);
                if (i >= json.Length || json[i] != ':') { return null; }
                int start = Skip(json, i + 1);
                int end = End(json, start);
                if (end < 0) { return null; }
                // The first of repeated names wins; services do not repeat them.
                if (key == name) { return json.Substring(start, end - start); }
                i = Skip(json, end);
                if (i >= json.Length) { return null; }
                if (json[i] == '}') { return null; }
                if (json[i] != ',') { return null; }
                i = Skip(json, i + 1);
            }
            return null;
        }

        /// <summary>A string member, decoded; null when absent or not a string.</summary>
        public static string Str(string json, string name)
        {
            return DecodeString(Member(json, name));
        }

        /// <summary>
        /// A number member; a fraction is cut off. Null when absent, not a number or out of range.
        /// </summary>
        public static long? Num(string json, string name)
        {
            string raw = Member(json, name);
            if (raw == null || raw.Length == 0 || !(raw[0] == '-' || char.IsDigit(raw[0]))) { return null; }
            long whole;
            if (long.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out whole)) { return whole; }
            double d;
            if (!double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out d)
                || d > long.MaxValue || d < long.MinValue) { return null; }
            return (long)d;
        }

        /// <summary>A true/false member; null when absent or of another kind.</summary>
        public static bool? Bool(string json, string name)
        {
            string raw = Member(json, name);
            if (raw == "true") { return true; }
            if (raw == "false") { return false; }
            return null;
        }

        /// <summary>The raw items of an array; empty when the text is not an array.</summary>
        public static IReadOnlyList<string> Items(string jsonArray)
        {
            var items = new List<string>();
            if (!IsArray(jsonArray)) { return items; }
            int i = Skip(jsonArray, Skip(jsonArray, 0) + 1);
            if (jsonArray[i] == ']') { return items; }
            while (true)
            {
                int end = End(jsonArray, i);
                items.Add(jsonArray.Substring(i, end - i));
                i = Skip(jsonArray, end);
                if (jsonArray[i] == ']') { return items; }
                i = Skip(jsonArray, i + 1);
            }
        }

        public static bool IsArray(string json)
        {
            return Whole(json, '[');
        }

        public static bool IsObject(string json)
        {
            return Whole(json, '{');
        }

        /// <summary>The text of a raw JSON string; null when the raw value is not a string.</summary>
        public static string DecodeString(string jsonString)
        {
            if (jsonString == null) { return null; }
            string t = jsonString.Trim();
            if (t.Length < 2 || t[0] != '"' || End(t, 0) != t.Length) { return null; }
            try { return MiniJson.Deserialize<string>(t); }
            catch (System.FormatException) { return null; }
        }

        // True when the text is one well-formed value opening with the given bracket.
        private static bool Whole(string json, char open)
        {
            if (json == null) { return false; }
            int i = Skip(json, 0);
            if (i >= json.Length || json[i] != open) { return false; }
            int end = End(json, i);
            return end > 0 && Skip(json, end) == json.Length;
        }

        private static int Skip(string s, int i)
        {
            while (i < s.Length && (s[i] == ' ' || s[i] == '\t' || s[i] == '\n' || s[i] == '\r' || s[i] == '\uFEFF')) { i++; }
            return i;
        }

        /// <summary>The index just past the value starting at i, or -1 when the value is malformed.</summary>
        private static int End(string s, int i)
        {
            if (i >= s.Length) { return -1; }
            char c = s[i];
            if (c == '"')
            {
                for (int j = i + 1; j < s.Length; j++)
                {
                    if (s[j] == '\\') { j++; continue; }
                    if (s[j] == '"') { return j + 1; }
                    if (s[j] < ' ') { return -1; }
                }
                return -1;
            }
            if (c == '{' || c == '[')
            {
                char close = c == '{' ? '}' : ']';
                int j = Skip(s, i + 1);
                if (j < s.Length && s[j] == close) { return j + 1; }
                while (j < s.Length)
                {
                    if (c == '{')
                    {
                        if (s[j] != '"') { return -1; }
                        int keyEnd = End(s, j);
                        if (keyEnd < 0) { return -1; }
                        j = Skip(s, keyEnd);
                        if (j >= s.Length || s[j] != ':') { return -1; }
                        j = Skip(s, j + 1);
                    }
                    int end = End(s, j);
                    if (end < 0) { return -1; }
                    j = Skip(s, end);
                    if (j >= s.Length) { return -1; }
                    if (s[j] == close) { return j + 1; }
                    if (s[j] != ',') { return -1; }
                    j = Skip(s, j + 1);
                }
                return -1;
            }
            if (Word(s, i, "true")) { return i + 4; }
            if (Word(s, i, "false")) { return i + 5; }
            if (Word(s, i, "null")) { return i + 4; }
            int k = i;
            while (k < s.Length && "+-0123456789.eE".IndexOf(s[k]) >= 0) { k++; }
            double number;
            if (k == i || !double.TryParse(s.Substring(i, k - i), NumberStyles.Float, CultureInfo.InvariantCulture, out number)) { return -1; }
            return k;
        }

        private static bool Word(string s, int i, string word)
        {
            return string.CompareOrdinal(s, i, word, 0, word.Length) == 0;
        }
    }

    /// <summary>Writes the JSON the providers build by hand.</summary>
    internal static class JsonOut
    {
        /// <summary>Appends a JSON string; null is written as "".</summary>
        public static void Str(StringBuilder sb, string value)
        {
            sb.Append(MiniJson.Serialize(value ?? ""));
        }

        /// <summary>
        /// The given object text trimmed, or "{}" when it is not one well-formed object, so a
        /// schema or argument list that fails to parse never breaks the request around it.
        /// </summary>
        public static string Obj(string json)
        {
            return JsonSlice.IsObject(json) ? json.Trim() : "{}";
        }
    }
}
