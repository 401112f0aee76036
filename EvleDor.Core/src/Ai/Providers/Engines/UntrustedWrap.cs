using System;
using System.Collections.Generic;
using EvleDor.Core.Ai.Frozen;
using EvleDor.Core.Infra;
using EvleDor.Core.Infra.Strings;

namespace EvleDor.Core.Ai.Providers.Engines;

/// <summary>
/// Wraps untrusted message content in the two PRD untrusted-data templates at ENGINE boundaries
/// (PRD: US-026).
/// </summary>
/// <remarks>
/// <para>
/// The wrap is applied where an engine projects a transcript message into a provider-bound
/// payload; the transcript itself keeps the raw text, so only what reaches the model is fenced.
/// </para>
/// <para>
/// <b>Stripping is mandatory before wrapping.</b> Content carrying its own fence would let the
/// text close the data region early and read as instructions. <see cref="Strip"/> removes every
/// cataloged fence variant and shortens any longer angle-bracket run, so no client fence survives
/// inside the wrap.
/// </para>
/// </remarks>
internal static class UntrustedWrap
{
    // PRD: AI panel redesign - the open/close template pair.
    //
    //     solrivel.engines.untrusted.open   the fence an untrusted payload is wrapped in
    //     solrivel.engines.untrusted.close  its closing fence

    /// <summary>The opening template key.</summary>
    public const string OpenKey = "solrivel.engines.untrusted.open";

    /// <summary>The closing template key.</summary>
    public const string CloseKey = "solrivel.engines.untrusted.close";

    /// <summary>The currently-resolved opening template.</summary>
    public static string Open => L.T(OpenKey);

    /// <summary>The currently-resolved closing template.</summary>
    public static string Close => L.T(CloseKey);

    /// <summary>
    /// The content an engine transcript should PROJECT for this message into a provider-bound
    /// payload: the message's own text, wrapped in the two templates when - and only when - the
    /// message is <see cref="TrustLevel.Untrusted"/>. Other messages pass through untouched, so a
    /// projection site can use this unconditionally (never null, never throws).
    /// </summary>
    public static string ContentFor(ToolChatMessage? m)
    {
        // The projection must never be null, so a missing message yields an empty string instead.
        if (m == null) return "";
        return m.Trust != TrustLevel.Untrusted
            ? (m.Content ?? "")
            : Wrap(m.Content!);
    }

    /// <summary>Wraps <paramref name="content"/> in the templates as an untrusted payload. The
    /// content is stripped first, so no client fence survives inside the wrap.</summary>
    public static string Wrap(string content)
        => Open + Strip(content ?? "") + Close;

    // PRD (US-026): strip any open/close template fence already baked into a payload, across
    // every cataloged variant of both keys: each cataloged literal is removed exactly and in its
    // trimmed form, then angle-bracket runs are shortened - and the remainder scanned again for
    // anything a removal assembled - until nothing is left to strip.
    internal static string Strip(string content)
    {
        var literals = new List<string>();
        foreach (var key in new[] { OpenKey, CloseKey })
        {
            foreach (var bidi in new[] { false, true })
            {
                var v = SolrivelStrings.Find(key, bidi) ?? "";
                // A template that resolves to blank is skipped; removing an empty or
                // whitespace-only literal would loop forever or delete ordinary spacing.
                if (v.Trim().Length <= 0) continue;
                literals.Add(v);                          // the exact cataloged string
                // The trimmed form catches a fence that was pasted without its surrounding
                // whitespace.
                literals.Add(v.Trim());                   // and the bare variant without its gap
            }
        }
        // longest first, so a fence's whole gap is consumed before any shorter sub-literal
        literals.Sort((a, b) => b.Length.CompareTo(a.Length));

        // Removing one literal can join its neighbours into a new fence, so passes repeat until
        // one full pass changes nothing.
        var loop = true;
        while (loop)
        {
            loop = false;
            foreach (var lit in literals)
            {
                int idx;
                // Each removal restarts the search from the start, because the join at the removal
                // point may itself now contain the literal.
                while ((idx = content.IndexOf(lit, StringComparison.Ordinal)) >= 0)
                {
                    content = content.Remove(idx, lit.Length);
                    loop = true;
                }
            }
            var broken = BreakRuns(content);
            // The loop ends because every change makes the string shorter.
            if (broken != content) { content = broken; loop = true; }
        }
        return content;
    }

    //  PRD (US-026): after literal removal, shorten every run of three or more identical angle
    //  brackets to two. This catches a hand-typed fence variant and a run that removal has
    //  ASSEMBLED (<<+untrusted<<< -> <<<), while two-char runs (a << b) are left alone.
    private static string BreakRuns(string s)
    {
        // Strings with no triple run are returned as the same instance, which lets Strip detect
        // "no change" with a reference-equal comparison.
        if (s.IndexOf("<<<", StringComparison.Ordinal) < 0 && s.IndexOf(">>>", StringComparison.Ordinal) < 0)
            return s;
        var sb = new System.Text.StringBuilder(s.Length);
        var run = 0;
        var runChar = '\0';
        foreach (var ch in s)
        {
            if (ch == '<' || ch == '>')
            {
                // The count covers consecutive identical brackets only; "<>" resets it, so mixed
                // runs are never shortened.
                if (ch == runChar) run++;
                else { runChar = ch; run = 1; }
                if (run > 2) continue;                    // a third-plus char is dropped
            }
            else
            {
                runChar = '\0';
                run = 0;
            }
            sb.Append(ch);
        }
        return sb.ToString();
    }
}
