using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// Fire-and-forget desktop start for the standalone-desktop condition (§8.7): launches the
    /// installed desktop app with an explicit <c>--record [--title T]</c> command line.
    /// Success means only that the launch succeeded; the desktop app owns the recording itself.
    /// </summary>
    public sealed class DesktopAppRecorder : IMeetingRecorder
    {
        public const string RecordArg = "--record";
        public const string TitleArg = "--title";

        private readonly Func<string> _exePath;
        private readonly Func<string, string, bool> _launch;

        public DesktopAppRecorder(Func<string> exePath, Func<string, string, bool> launch)
        {
            _exePath = exePath ?? (() => null);
            // A null launcher always reports failure, so Start then returns launchFailed.
            _launch = launch ?? ((a, b) => false);
        }

        /// <summary>
        /// Available only checks that a path is known; the launch can still fail.
        /// </summary>
        public bool Available => ExeOrNull() != null;

        private string ExeOrNull()
        {
            try
            {
                var exe = _exePath();
                return string.IsNullOrEmpty(exe) ? null : exe;
            }
            catch (Exception) { return null; }
        }

        public Task<Result<string>> Start(string title, CancellationToken ct)
        {
            var exe = ExeOrNull();
            if (exe == null) return Task.FromResult(Result<string>.Failure("recording.unavailable", "", null));
            bool ok;
            // The token is ignored; the launch is not cancellable and its outcome only reports
            // that the process started.
            try { ok = _launch(exe, Arguments(title)); } catch (Exception) { ok = false; }
            return Task.FromResult(ok
                ? Result<string>.Success("")
                : Result<string>.Failure("recording.launchFailed", L.T("solrivel.shell.agent.launchFailed"), null));
        }

        /// <summary>
        /// <c>--title</c> argv (testable pure surface): quotes/control chars stripped, ≤ 80 chars,
        /// trailing <c>\</c> escape-trap removed (MSVCRT argv rule), and the whole title
        /// double-quoted so a calendar title with spaces is ONE argument.
        /// </summary>
        public static string Arguments(string title)
        {
            var sb = new StringBuilder();
            foreach (var c in title ?? "")
            {
                if (c == '"' || char.IsControl(c)) continue;
                sb.Append(c);
            }
            // A trailing backslash is removed because before the closing quote it would escape it
            // and swallow the rest of the command line.
            string t = sb.ToString().Trim().TrimEnd('\\').Trim();
            // The cut to 80 characters can leave a new trailing backslash, so it is trimmed again.
            if (t.Length > 80) t = t.Substring(0, 80).TrimEnd('\\');
            // An empty title after cleaning gives just --record, with no empty --title argument.
            return t.Length == 0 ? RecordArg : RecordArg + " " + TitleArg + " \"" + t + "\"";
        }
    }
}
