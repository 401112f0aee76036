/*
 * Grades a model reply against a fit case. SingleOk needs exactly one call, to the case's first
 * tool by ordinal name, with a JSON object as arguments holding every required member. NoToolOk
 * needs no calls and non-blank text. MarkerOk needs no calls and text that contains the fit
 * marker.
 */
using System;
using EvleDor.Core.Ai.Frozen;

namespace EvleDor.Core.Ai.Providers.Engines
{
    internal static class FitGrader
    {
        public static bool SingleOk(FitCase c, ToolChatReply r)
        {
            if (r.ToolCalls.Count != 1) { return false; }
            var call = r.ToolCalls[0];
            if (!String.Equals(call.Name, c.Tools[0], StringComparison.Ordinal)) { return false; }
            if (!JsonSlice.IsObject(call.ArgumentsJson)) { return false; }
            foreach (var req in c.RequiredArgs)
            {
                if (JsonSlice.Member(call.ArgumentsJson, req) == null) { return false; }
            }
            return true;
        }

        public static bool NoToolOk(ToolChatReply r)
        {
            return r.ToolCalls.Count == 0 && !String.IsNullOrWhiteSpace(r.Text);
        }

        public static bool MarkerOk(ToolChatReply r)
        {
            return r.ToolCalls.Count == 0 && (r.Text ?? "").IndexOf(FitCases.Marker, StringComparison.Ordinal) >= 0;
        }
    }
}
