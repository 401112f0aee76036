using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using EvleDor.Core.Ai.Meetings;

namespace EvleDor.Core.Ai.MeetingsShell
{
    /// <summary>
    /// The production link to the recording helper: runs Solrivel.Recorder.exe with
    /// <c>--root</c> the meeting store's root, writes each command as one line to its standard
    /// input and raises <see cref="Line"/> for each line it prints. <see cref="Exited"/> follows
    /// the last line once the helper has ended, so a restart starts a fresh helper.
    /// </summary>
    public sealed class RecorderLink : IRecorderLink, IDisposable
    {
        private readonly string _exe;
        private readonly string _root;
        private readonly object _gate = new object();
        private Process _process;
        private StreamWriter _stdin;

        public RecorderLink(string helperExe, string root)
        {
            _exe = helperExe;
            _root = root;
        }

        public event Action<string> Line;

        public event Action Exited;

        public bool EnsureStarted()
        {
            lock (_gate)
            {
                if (_process != null) return true;
                // A missing helper costs no process start.
                if (!File.Exists(_exe)) return false;
                var psi = HelperProcess.StartInfo(_exe, "--root " + HelperProcess.Quote(_root));
                psi.RedirectStandardInput = true;
                var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
                // Two ends: the output closing and the process ending, in either order.
                int ends = 0;
                p.OutputDataReceived += (_, e) =>
                {
                    if (e.Data != null) Line?.Invoke(e.Data);
                    else if (Interlocked.Increment(ref ends) == 2) Ended(p);
                };
                p.Exited += (_, __) => { if (Interlocked.Increment(ref ends) == 2) Ended(p); };
                // The helper's diagnostics go to stderr; they are drained and not shown.
                p.ErrorDataReceived += (_, __) => { };
                try
                {
                    if (!p.Start()) { p.Dispose(); return false; }
                }
                catch (Exception)
                {
                    p.Dispose();
                    return false;
                }
                // The helper reads UTF-8 without a BOM, one command per line.
                _stdin = new StreamWriter(p.StandardInput.BaseStream, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
                _process = p;
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                return true;
            }
        }

        public void Send(string line)
        {
            lock (_gate)
            {
                // Nothing is running to take the line; the caller learns of it through Exited.
                if (_stdin == null) return;
                _stdin.WriteLine(line);
            }
        }

        /// <summary>Raised once both the output closed and the process ended, so every line came first.</summary>
        private void Ended(Process p)
        {
            lock (_gate)
            {
                if (ReferenceEquals(_process, p))
                {
                    _process = null;
                    _stdin = null;
                }
            }
            p.Dispose();
            Exited?.Invoke();
        }

        /// <summary>
        /// Closes the helper's input, which the helper takes as the controller going away: it
        /// stops any recording, keeps what was recorded and ends.
        /// </summary>
        public void Dispose()
        {
            StreamWriter stdin;
            lock (_gate)
            {
                stdin = _stdin;
                _stdin = null;
            }
            try { stdin?.Dispose(); } catch (Exception) { }
        }
    }
}
