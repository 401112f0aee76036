using System;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Agent;
using EvleDor.Core.Ai.Meetings.Calendar;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// <c>ai.calendar.recordNow</c> recorder (§8.7): starts recording through the shell controller's
    /// agent start; unavailable when there is no controller.
    /// </summary>
    public sealed class ShellMeetingRecorder : IMeetingRecorder
    {
        private readonly Func<MeetingsShellController> _controller;

        public ShellMeetingRecorder(Func<MeetingsShellController> controller)
        {
            // A null factory makes the recorder permanently unavailable instead of throwing.
            _controller = controller ?? (() => null);
        }

        public bool Available
        {
            get
            {
                // A throwing factory counts as unavailable.
                try { return _controller() != null; } catch (Exception) { return false; }
            }
        }

        public Task<Result<string>> Start(string title, CancellationToken ct)
        {
            MeetingsShellController ctrl;
            try { ctrl = _controller(); } catch (Exception) { ctrl = null; }
            // The token is not used; StartFromAgent runs synchronously and its outcome is wrapped
            // in a completed task.
            if (ctrl == null) return Task.FromResult(Result<string>.Failure("recording.unavailable", "", null));
            var start = ctrl.StartFromAgent(title);
            return Task.FromResult(start.Started
                ? Result<string>.Success("")
                : Result<string>.Failure("recording.notStarted", start.MessageHe, null));
        }
    }

    /// <summary>
    /// What the shell did — already knowledge-free so the executor can phrase the reply without
    /// touching UI types.
    /// </summary>
    public sealed class AgentStart
    {
        public bool Started { get; set; }
        public string MessageHe { get; set; } = "";
    }
}
