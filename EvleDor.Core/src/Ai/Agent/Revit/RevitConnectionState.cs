using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using EvleDor.Core.Ai.Cards;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.Agent.Revit
{
    /// <summary>
    /// What the assistant knows about the Revit connection right now. Carries no
    /// host types, so the card and the system prompt can read it on any thread.
    /// </summary>
    public sealed class RevitConnectionState
    {
        /// <summary>Longest model key that IsSafeModelKey accepts.</summary>
        public const int MaxModelKeyLength = 79;

        public RevitConnectionKind Kind { get; private set; }
        public string ModelTitle { get; private set; } = "";
        public string PluginVersion { get; private set; } = "";
        public int Pid { get; private set; }
        /// <summary>
        /// Unlike the other text fields, RevitVersion can stay null.
        /// </summary>
        public string RevitVersion { get; private set; }
        public IReadOnlyList<string> Caps { get; private set; } = new string[0];
        public DateTime? AsOfUtc { get; private set; }
        public bool? EngineDeployed { get; private set; }
        public string ModelKey { get; private set; } = "";
        public bool IsCloud { get; private set; }
        public string Code { get; private set; } = "";

        private RevitConnectionState()
        {
        }

        public static RevitConnectionState PluginMissing()
            => new RevitConnectionState { Kind = RevitConnectionKind.PluginMissing, Code = "mcp.notInstalled" };

        public static RevitConnectionState NotReachable(string code = "")
            => new RevitConnectionState { Kind = RevitConnectionKind.RevitNotReachable, Code = code ?? "" };

        public static RevitConnectionState Busy(string code = "")
            => new RevitConnectionState { Kind = RevitConnectionKind.RevitBusy, Code = code ?? "" };

        public static RevitConnectionState NoDocument(string pluginVersion = "", int pid = 0, string revitVersion = null,
            IReadOnlyList<string> caps = null, bool? engineDeployed = null)
            => new RevitConnectionState
            {
                Kind = RevitConnectionKind.NoDocument, PluginVersion = pluginVersion ?? "", Pid = pid, RevitVersion = revitVersion,
                Caps = caps ?? new string[0], EngineDeployed = engineDeployed
            };

        public static RevitConnectionState Connected(string title, string pluginVersion, int pid, string revitVersion = null,
            IReadOnlyList<string> caps = null, bool? engineDeployed = null)
            => new RevitConnectionState
            {
                Kind = RevitConnectionKind.Connected, ModelTitle = title ?? "", PluginVersion = pluginVersion ?? "",
                Pid = pid, RevitVersion = revitVersion, Caps = caps ?? new string[0], EngineDeployed = engineDeployed
            };

        public static RevitConnectionState Offline(DateTime asOfUtc, string modelTitle = "")
            => new RevitConnectionState { Kind = RevitConnectionKind.Offline, AsOfUtc = asOfUtc, ModelTitle = modelTitle ?? "" };

        /// <summary>True when the key is not empty, not too long and holds no character a file name cannot hold.</summary>
        public static bool IsSafeModelKey(string k)
        {
            // "." and ".." are rejected even though they hold only valid characters, because as
            // names they point to a folder.
            if (string.IsNullOrEmpty(k) || k.Length > MaxModelKeyLength || k == "." || k == "..") return false;
            char[] bad = Path.GetInvalidFileNameChars();
            foreach (var c in k)
                if (Array.IndexOf(bad, c) >= 0 || c < ' ') return false;
            return true;
        }

        /// <summary>A copy tagged with the model these answers belong to. Never throws: a key that fails the check becomes no model at all.</summary>
        public RevitConnectionState WithModel(string key, bool cloud)
        {
            // MemberwiseClone shares the Caps list with the original, which is fine while nothing
            // changes Caps after it is built.
            var copy = (RevitConnectionState)MemberwiseClone();
            copy.ModelKey = IsSafeModelKey(key) ? key : "";
            // The cloud flag is kept only when a key was accepted, so a rejected key never looks
            // like a cloud model.
            copy.IsCloud = copy.ModelKey.Length > 0 && cloud;
            return copy;
        }

        public bool IsConnected => Kind == RevitConnectionKind.Connected;

        public bool HasCap(string cap)
        {
            foreach (var c in Caps)
                if (string.Equals(c, cap, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>True when the two states describe the same situation, so callers can skip re-announcing.</summary>
        public bool SameAs(RevitConnectionState other)
            => other != null
               && Kind == other.Kind
               && ModelTitle == other.ModelTitle
               && AsOfUtc == other.AsOfUtc
               && Pid == other.Pid
               && Code == other.Code
               && ModelKey == other.ModelKey
               && IsCloud == other.IsCloud;
    }

    /// <summary>Short Hebrew wording shared by the assistant card and the tool results.</summary>
    public static class RevitConnectionText
    {
        /// <summary>Formats a stored UTC time as local "dd.MM.yyyy HH:mm". Kind is forced, so a DateTime that lost its Kind still shows the right local time.</summary>
        public static string DateText(DateTime utc)
        {
            // A DateTime read as Local or Unspecified is taken as UTC without any shift, then
            // turned into local time once.
            var u = DateTime.SpecifyKind(utc, DateTimeKind.Utc);
            return u.ToLocalTime().ToString("dd.MM.yyyy HH:mm", CultureInfo.InvariantCulture);
        }

        /// <summary>The connection state of a tool set, or null when the object offers none.</summary>
        public static RevitConnectionState StateOf(Ai.Frozen.IRevitTools revit)
        {
            // A tool set that throws while reporting its state is treated as one that reports nothing.
            try { return (revit as IRevitConnection)?.Current; }
            catch (Exception) { return null; }
        }

        /// <summary>Whether the tool set has a document to answer from. Null for a tool set that does not report a state.</summary>
        public static bool? ModelPresent(Ai.Frozen.IRevitTools revit)
            => StateOf(revit) is RevitConnectionState s
                ? s.Kind == RevitConnectionKind.Connected || s.Kind == RevitConnectionKind.Offline
                : (bool?)null;

        /// <summary>The one status line shown above the composer, or null when there is nothing worth a row and phrase of its own.</summary>
        public static string StatusLine(Ai.Frozen.IRevitTools revit)
        {
            if (!(StateOf(revit) is RevitConnectionState s)) return null;
            // Connected with no title gets no status line.
            if (s.Kind == RevitConnectionKind.Connected && s.ModelTitle.Length > 0)
                return CardText.Plain("solrivel.cards.tools.revit.connected",
                    ("app", "Revit"), ("model", CardText.CleanValue(s.ModelTitle)));
            if (s.Kind == RevitConnectionKind.Offline && s.AsOfUtc.HasValue)
            {
                var name = CardText.CleanValue(s.ModelTitle ?? "").Trim();
                return name.Length == 0
                    ? CardText.Plain("solrivel.cards.tools.revit.statusOfflineNoModel",
                        ("app", "Revit"), ("date", DateText(s.AsOfUtc.Value)))
                    : CardText.Plain("solrivel.cards.tools.revit.statusOffline",
                        ("app", "Revit"), ("model", name), ("date", DateText(s.AsOfUtc.Value)));
            }
            return null;
        }

        /// <summary>The system wording for the current connection state: connected, offline with the snapshot date, or the plain desktop wording.</summary>
        public static string SystemDesktopNote(RevitConnectionState state)
        {
            if (state != null && state.Kind == RevitConnectionKind.Connected)
                return L.T("solrivel.cards.agent.systemDesktopConnected");
            // Offline with no snapshot time falls back to the plain desktop wording.
            if (state != null && state.Kind == RevitConnectionKind.Offline && state.AsOfUtc.HasValue)
                return L.T("solrivel.cards.agent.systemDesktopOffline").Replace("{date}", DateText(state.AsOfUtc.Value));
            return L.T("solrivel.cards.agent.systemDesktop");
        }
    }
}
