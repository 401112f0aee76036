/*
 * Converts one media file by running a helper executable in convert mode on the source and the
 * meeting directory, then parsing the standard output collected while it ran as JSON once the
 * process exits. Success needs exit code zero and a reported part count above zero; any other
 * outcome comes back as Ok false with zero duration.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Ai.Meetings;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// Production converter: runs the recorder helper in convert mode and reads its JSON
    /// result from standard output.
    /// </summary>
    public sealed class RecorderMediaConverter : IMediaConverter
    {
        private readonly string _exe;

        /// <summary>
        /// A null path becomes "", which File.Exists rejects, so every conversion then fails at
        /// once.
        /// </summary>
        public RecorderMediaConverter(string helperExe) { _exe = helperExe ?? ""; }

        public async Task<MediaConvertResult> ConvertAsync(string source, string meetingDir, CancellationToken ct)
        {
            if (!File.Exists(_exe) || !File.Exists(source)) return new MediaConvertResult { Ok = false };
            var psi = HelperProcess.StartInfo(_exe, $"convert {HelperProcess.Quote(source)} {HelperProcess.Quote(meetingDir)}");
            try
            {
                using var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // RunContinuationsAsynchronously keeps the awaiting code from resuming on the
                // thread that raises Exited.
                var done = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                var stdout = new StringBuilder();
                // Output lines arrive on another thread, so both the appends and the final read
                // lock the builder.
                p.OutputDataReceived += (_, e) => { if (e.Data != null) lock (stdout) stdout.AppendLine(e.Data); };
                p.ErrorDataReceived += (_, e) => { /* convert mode writes JSON on stdout; stderr is diagnostics */ };
                p.Exited += (_, __) => done.TrySetResult(true);
                if (!p.Start()) return new MediaConvertResult { Ok = false };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // Cancellation kills the process so that Exited fires and the wait ends instead of
                // hanging.
                using (ct.Register(() => { try { if (!p.HasExited) p.Kill(); } catch (Exception) {} }))
                    await done.Task.ConfigureAwait(false);
                // WaitForExit with no timeout also waits until redirected output has been drained,
                // so the buffer read below is complete.
                p.WaitForExit();
                if (p.ExitCode != 0) return new MediaConvertResult { Ok = false };
                string json;
                lock (stdout) json = stdout.ToString().Trim();
                var o = MiniJson.Deserialize<Out>(json);
                return new MediaConvertResult { Ok = o != null && o.Parts > 0, DurationMs = o?.DurationMs ?? 0 };
            }
            catch (Exception) { return new MediaConvertResult { Ok = false }; }
        }

        private sealed class Out { public long DurationMs { get; set; } public int Parts { get; set; } }
    }
}
