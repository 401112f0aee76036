using System.Collections.Generic;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>
    /// The setup's texts in one language. Each entry holds the Hebrew, then the English, as in the
    /// core's string tables; a text names its values as {brand} or {version}.
    /// </summary>
    public sealed class StringTable
    {
        private readonly IReadOnlyDictionary<string, string[]> _entries;
        private readonly bool _english;

        public StringTable(IReadOnlyDictionary<string, string[]> entries, bool english)
        {
            _entries = entries;
            _english = english;
        }

        /// <summary>
        /// The text with each {name} in <paramref name="vars"/> filled in. A missing key shows the
        /// key, so the gap stays visible; a name not given stays as written.
        /// </summary>
        public string Text(string key, IDictionary<string, string> vars)
        {
            string[] entry;
            if (!_entries.TryGetValue(key, out entry)) return key;
            string text = _english ? entry[1] : entry[0];
            if (vars == null) return text;
            foreach (KeyValuePair<string, string> v in vars)
                text = text.Replace("{" + v.Key + "}", v.Value ?? "");
            return text;
        }
    }
}
