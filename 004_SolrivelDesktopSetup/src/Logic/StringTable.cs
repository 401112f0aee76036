using System.Collections.Generic;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>
    /// The setup's texts; a text names its values as {brand} or {version}.
    /// </summary>
    public sealed class StringTable
    {
        private readonly IReadOnlyDictionary<string, string> _entries;

        public StringTable(IReadOnlyDictionary<string, string> entries)
        {
            _entries = entries;
        }

        /// <summary>
        /// The text with each {name} in <paramref name="vars"/> filled in. A missing key shows the
        /// key, so the gap stays visible; a name not given stays as written.
        /// </summary>
        public string Text(string key, IDictionary<string, string> vars)
        {
            string text;
            if (!_entries.TryGetValue(key, out text)) return key;
            foreach (KeyValuePair<string, string> v in vars)
                text = text.Replace("{" + v.Key + "}", v.Value ?? "");
            return text;
        }
    }
}
