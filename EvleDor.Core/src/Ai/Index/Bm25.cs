using System;
using System.Collections.Generic;
using System.Linq;

namespace EvleDor.Core.Ai.Index
{
    // BM25 over Hebrew text (k1 1.2, b 0.75): an exact-stem layer plus a consonant-skeleton layer at half
    // weight. A hit must cover enough of the question's IDF weight and match enough of its tokens.
    internal sealed class Bm25
    {
        /// <summary>
        /// Standard BM25 constants: K1 limits term-frequency saturation, B sets the length
        /// normalisation strength.
        /// </summary>
        internal const double K1 = 1.2;
        internal const double B = 0.75;
        internal const int MinMatchedTokens = 2;
        internal const double SkeletonFactor = 0.5;

        internal sealed class Hit { public int Doc; public string Id = ""; public double Score; public double Coverage; public List<string> MatchedTokens = new List<string>(); }

        readonly List<string> _ids = new List<string>();
        readonly List<int> _lengths = new List<int>();
        readonly List<string> _firstTokens = new List<string>();
        readonly Dictionary<string, Dictionary<int, int>> _postings = new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
        readonly Dictionary<string, Dictionary<int, int>> _skeletons = new Dictionary<string, Dictionary<int, int>>(StringComparer.Ordinal);
        readonly List<bool> _hasNumber = new List<bool>();
        long _totalLength;

        // Corpora may opt out of equivalent-word expansion and of the attribute requirement.
        internal bool UseEquivalents { get; set; } = true;
        internal bool UseAttributes { get; set; } = true;

        internal static double DefaultMinCoverage = 0.6;
        // A corpus can name its own bar.
        internal double MinCoverage { get; set; } = DefaultMinCoverage;

        internal int Count { get { return _ids.Count; } }

        internal void Add(string id, string text) { Add(id, text, null); }

        internal void Add(string id, string text, string statedText)
        {
            // Document numbers are list positions, so ids need not be unique and documents can
            // never be removed.
            int doc = _ids.Count;
            _ids.Add(id);
            List<string> tokens = HebrewText.ContentTokens(text);
            _lengths.Add(tokens.Count);
            _totalLength += tokens.Count;
            foreach (string t in tokens)
            {
                foreach (string s in HebrewText.Stems(t)) Post(_postings, s, doc);
                foreach (string k in HebrewText.Skeletons(t)) Post(_skeletons, k, doc);
            }
            // Numbers are looked for in the stated text when one is given.
            _hasNumber.Add(HebrewText.Tokenize(statedText ?? text, true).Any(HebrewText.IsNumberToken));
        }

        static void Post(Dictionary<string, Dictionary<int, int>> into, string key, int doc)
        {
            Dictionary<int, int> docs;
            if (!into.TryGetValue(key, out docs)) into[key] = docs = new Dictionary<int, int>();
            // TryGetValue leaves n at 0 on a miss, so the first sighting stores 1.
            int n; docs.TryGetValue(doc, out n); docs[doc] = n + 1;
        }

        double Idf(string stem) { return Idf(_postings, stem); }
        double Idf(Dictionary<string, Dictionary<int, int>> postings, string key)
        {
            int df = postings.TryGetValue(key, out Dictionary<int, int> d) ? d.Count : 0;
            double docs = _ids.Count;
            // With 10 documents and a stem in 2, IDF = ln(1 + 8.5/2.5) = ln 4.4 ≈ 1.48.
            return Math.Log(1 + (docs - df + 0.5) / (df + 0.5));
        }

        internal List<Hit> Search(string query, int max) { return Search(query, max, MinCoverage); }
        internal List<Hit> Search(string query, int max, double minCoverage)
        {
            List<Hit> hits = new List<Hit>();
            if (_ids.Count == 0 || max <= 0) return hits;
            List<string> terms = HebrewText.ContentTokens(query).Distinct(StringComparer.Ordinal).ToList();
            if (terms.Count == 0) return hits;
            // An all-empty corpus uses length 1 to avoid dividing by zero.
            double avgdl = _totalLength == 0 ? 1 : (double)_totalLength / _ids.Count;
            bool wantsQuantity = HebrewText.AsksQuantity(query);

            List<List<string>> alternatives = terms.Select(t =>
            {
                List<string> r = new List<string> { t };
                r.AddRange(UseEquivalents ? HebrewText.Equivalents(t) : Enumerable.Empty<string>());
                return r;
            }).ToList();
            List<List<string>> altStems = alternatives.Select(a => a.SelectMany(HebrewText.Stems).Distinct(StringComparer.Ordinal).ToList()).ToList();

            // Weight by rarity: each question token weighs the highest IDF among its own stems; its
            // equivalents add matches but no weight.
            // IDF = ln(1 + (N - n + 0.5) / (n + 0.5)), the smoothed BM25 form, which stays above zero
            // even for a term found in nearly every document.
            List<double> idfByTerm = terms.Select(t => HebrewText.Stems(t).Select(Idf).Max()).ToList();
            // Attribute tokens must all be matched by a candidate when UseAttributes is on. A candidate must
            // also cover minCoverage of the question's IDF weight and match at least two of its tokens (all of
            // them on a shorter question).
            List<string> attributes = terms.Where(HebrewText.IsAttribute).ToList();
            double totalIdf = idfByTerm.Sum();
            // A zero total would make coverage divide by zero, so no hits are returned.
            if (totalIdf <= 0) return hits;
            Dictionary<int, double> best = new Dictionary<int, double>();
            Dictionary<int, double> coverage = new Dictionary<int, double>();
            Dictionary<int, List<string>> matched = new Dictionary<int, List<string>>();
            HashSet<int> exactDocs = new HashSet<int>();
            for (int ti = 0; ti < terms.Count; ti++)
            {
                Dictionary<int, double> perTerm = new Dictionary<int, double>();
                // Within one term only the best stem score per document counts, so synonyms do not
                // stack.
                foreach (string stem in altStems[ti])
                    Accumulate(perTerm, _postings, stem, 1.0, avgdl);
                exactDocs.UnionWith(perTerm.Keys);
                // Skeleton layer: half an exact hit, used only where no exact stem matched. It counts toward
                // coverage, but a document with no exact match at all is rejected below.
                Dictionary<int, double> skSingle = new Dictionary<int, double>();
                foreach (string key in alternatives[ti].SelectMany(HebrewText.Skeletons).Distinct(StringComparer.Ordinal))
                    Accumulate(skSingle, _skeletons, key, 0.5, avgdl);
                foreach (KeyValuePair<int, double> kv in skSingle)
                    if (!perTerm.ContainsKey(kv.Key)) perTerm[kv.Key] = kv.Value;

                foreach (KeyValuePair<int, double> kv in perTerm)
                {
                    double cur; best.TryGetValue(kv.Key, out cur); best[kv.Key] = cur + kv.Value;
                    // Coverage adds the term's full IDF weight even when the match came only
                    // through a skeleton.
                    double cov; coverage.TryGetValue(kv.Key, out cov); coverage[kv.Key] = cov + idfByTerm[ti];
                    List<string> m; if (!matched.TryGetValue(kv.Key, out m)) matched[kv.Key] = m = new List<string>();
                    m.Add(terms[ti]);
                }
            }
            foreach (KeyValuePair<int, double> kv in best)
            {
                double coveragePct = coverage[kv.Key] / totalIdf;
                if (kv.Value <= 0) continue;
                // A minCoverage of zero or less turns off every gate, including the exact-match
                // and quantity rules.
                if (minCoverage > 0 && (coveragePct + 1e-12 < minCoverage
                                        || matched[kv.Key].Count < Math.Min(2, terms.Count)
                                        // a candidate matched only through skeletons fails
                                        || !exactDocs.Contains(kv.Key)
                                        || (wantsQuantity && !_hasNumber[kv.Key])
                                        || (UseAttributes && attributes.Count > 0
                                            && !attributes.All(a => matched[kv.Key].Contains(a)))))
                    continue;
                hits.Add(new Hit { Id = _ids[kv.Key], Doc = kv.Key, Score = kv.Value, Coverage = coveragePct, MatchedTokens = matched[kv.Key] });
            }
            // Deterministic order: score desc, then insertion order.
            return hits.OrderByDescending(h => h.Score).ThenBy(h => h.Doc).Take(max).ToList();
        }

        /// <summary>One term's BM25 contribution, keeping the best score per document. <paramref name="factor"/>
        /// scales the IDF -- 1.0 for an exact stem, 0.5 for the skeleton layer -- and <paramref name="postings"/>
        /// is the exact or the skeleton posting map.</summary>
        void Accumulate(Dictionary<int, double> best, Dictionary<string, Dictionary<int, int>> postings, string key,
                        double factor, double avgdl)
        {
            if (!postings.TryGetValue(key, out Dictionary<int, int> docsMap)) return;
            double idf = Idf(postings, key);
            foreach (KeyValuePair<int, int> p in docsMap)
            {
                double docLength = _lengths[p.Key];
                double tf = p.Value;
                // For tf 2 in an average-length document: 1 × idf × 4.4 / 3.2 ≈ 1.375 × idf.
                double score = factor * idf * (tf * (K1 + 1)) / (tf + K1 * ((1 - B) + B * docLength / avgdl));
                double cur; if (!best.TryGetValue(p.Key, out cur) || score > cur) best[p.Key] = score;
            }
        }
    }
}
