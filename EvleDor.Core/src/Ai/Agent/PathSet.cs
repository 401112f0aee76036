using System.Collections.Generic;
using System.Linq;
using System.Text;

using EvleDor.Core.Ai.Catalog;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// The paths one chat has been given, compared on their normalized form and
    /// without regard to case. Safe to use from several threads.
    /// </summary>
    public sealed class PathSet
    {
        /// <summary>
        /// What a path is compared by: NFC, bidi marks out, every separator one kind,
        /// surrounding whitespace out. An authored ü, a picked ü and a copied one differ as bytes.
        /// </summary>
        public static string Normalize(string path)
        {
            if (string.IsNullOrEmpty(path)) return "";

            string composed;
            // A string with unpaired surrogates cannot be normalized; it is then compared as
            // written.
            try { composed = path.Normalize(NormalizationForm.FormC); }
            catch (System.ArgumentException) { composed = path; }

            StringBuilder sb = new StringBuilder(composed.Length);
            foreach (char c in composed)
            {
                if (ToolNames.IsBidiMark(c)) continue;
                // Forward slashes become backslashes, so "C:/a/b" and "C:\a\b" are the same key.
                sb.Append(c == '/' ? '\\' : c);
            }
            // Trimming comes last, so whitespace left behind once bidi marks are removed is cut
            // too.
            return sb.ToString().Trim();
        }

        /// <summary>Records a path in its normalized form; duplicates are ignored.</summary>
        public void Add(string path)
        {
            string key = Normalize(path);
            // Empty or whitespace-only paths are never stored.
            if (key.Length == 0) return;
            lock (_gate) _paths.Add(key);
        }

        /// <summary>Exact, on the normalized form.</summary>
        public bool Contains(string path)
        {
            string key = Normalize(path);
            if (key.Length == 0) return false;
            lock (_gate) return _paths.Contains(key);
        }

        /// <summary>
        /// The path a call meant: itself when known, or the single known path whose file
        /// name it is; null when it is unknown or names more than one path.
        /// </summary>
        public string Resolve(string pathOrName)
        {
            string key = Normalize(pathOrName);
            if (key.Length == 0) return null;

            lock (_gate)
            {
                if (_paths.Contains(key)) return key;
                // A partial path that is not an exact match is refused; only a bare file name is
                // looked up by name.
                if (key.IndexOf('\\') >= 0) return null;

                string match = null;
                foreach (string known in _paths)
                {
                    int cut = known.LastIndexOf('\\');
                    string name = cut >= 0 ? known.Substring(cut + 1) : known;
                    if (!System.StringComparer.OrdinalIgnoreCase.Equals(name, key)) continue;
                    // Two known paths with the same file name make the name ambiguous, and nothing
                    // is returned.
                    if (match != null && !System.StringComparer.OrdinalIgnoreCase.Equals(match, known))
                        return null;
                    match = known;
                }
                return match;
            }
        }

        public List<string> All()
        {
            // A copy, so callers may iterate while other threads add or clear.
            lock (_gate) return _paths.ToList();
        }

        public int Count
        {
            get { lock (_gate) return _paths.Count; }
        }

        public void Clear()
        {
            lock (_gate) _paths.Clear();
        }

        private readonly HashSet<string> _paths =
            new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        private readonly object _gate = new object();
    }
}
