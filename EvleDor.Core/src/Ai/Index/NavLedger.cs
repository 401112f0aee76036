/*
 * Keeps a per-ask registry of discovered references keyed by kind, file and anchor, and hands out
 * 1-based ids that callers later resolve with Get or snapshot with All. Adding the same key again
 * reuses its id and may append text. Add, Get, Count and All lock the reference list; the other
 * lists and counters are plain fields that callers update.
 */
namespace EvleDor.Core.Ai.Index;

using System;
using System.Collections.Generic;

/// <summary>Discovery refs, folders, related screen, and anti-exhaust counters (per ask).</summary>
internal sealed class NavLedger {
    public void Reset() {
        _refs.Clear();
        _byKey.Clear();
        Queries.Clear();
        Folders.Clear();
        CatalogCounts.Clear();
        Used = false;
        RelatedFile = "";
        RelatedAnchor = "";
        ToolCalls = 0;
        PagesViewed = 0;
    }

    /// <summary>
    /// Keys compare ignoring case, so "Def|A.cs|x" and "def|a.cs|X" share one id. Text is appended
    /// only if it is nonempty, not already present, and the stored text is under 12000 characters,
    /// so one append can push past that limit.
    /// </summary>
    public int Add(string kind, string file, string anchor, string text = "") {
        string key = kind + "|" + file + "|" + anchor;
        lock (_refs) {
            if (_byKey.TryGetValue(key, out int id)) {
                if (text.Length > 0
                    && _refs[id - 1].Text.IndexOf(text, StringComparison.Ordinal) < 0
                    && _refs[id - 1].Text.Length < 12000) {
                    _refs[id - 1].Text = _refs[id - 1].Text + "\n" + text;
                }
                return id;
            }
            // Each id is its list position plus one, which lets Get read the entry at id - 1.
            id = _refs.Count + 1;
            _refs.Add(new Ref { Id = id, Kind = kind, File = file, Anchor = anchor, Text = file + " " + anchor + "\n" + text });
            _byKey[key] = id;
            return id;
        }
    }

    public Ref Get(int id) {
        lock (_refs) {
            return id >= 1 && id <= _refs.Count ? _refs[id - 1] : null;
        }
    }

    public int Count {
        get {
            lock (_refs) {
                return _refs.Count;
            }
        }
    }

    public List<Ref> All() {
        lock (_refs) {
            // The list is copied, but the Ref objects are shared, so a later Add can still change
            // their Text.
            return new List<Ref>(_refs);
        }
    }

    private readonly List<Ref> _refs = new List<Ref>();
    private readonly Dictionary<string, int> _byKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
    public readonly List<string> Queries = new List<string>();
    public readonly List<string> Folders = new List<string>();
    public string RelatedFile = "";
    public string RelatedAnchor = "";
    public bool Used;
    public readonly HashSet<string> CatalogCounts = new HashSet<string>(StringComparer.Ordinal);
    public int ToolCalls;
    public int PagesViewed;

    internal sealed class Ref {
        public int Id;
        public string File = "";
        public string Anchor = "";
        public string Kind = "";
        public string Text = "";
    }
}
