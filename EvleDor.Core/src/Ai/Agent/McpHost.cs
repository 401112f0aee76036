using System.Diagnostics;
using System.IO;

using EvleDor.Core.Ai.Catalog;
using EvleDor.Core.Contracts;
using EvleDor.Core.Infra;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Agent
{
    /// <summary>
    /// Hosts the tool bridge process and the client that talks to it over the
    /// process's standard input and output. One process at a time; a dead one is
    /// replaced on the next request.
    /// </summary>
    public sealed class McpHost : System.IDisposable
    {
        /// <summary>Where the publish lands the bridge; one place to keep the two in step.</summary>
        public static string BridgePath()
        {
            // The bridge sits under the per-user roaming application data folder, so each Windows
            // user has their own copy.
            string appData = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData);
            return Path.Combine(appData, "Garvavel", "bin", "solrivel-mcp.exe");
        }

        public static bool IsInstalled()
        {
            return File.Exists(BridgePath());
        }

        public McpHost(System.Func<string> exePath = null)
        {
            // A test can pass its own path source; the default re-reads the install location on
            // every start.
            _exePath = exePath ?? BridgePath;
        }

        public async System.Threading.Tasks.Task<Result<McpClient>> Get(System.Threading.CancellationToken ct)
        {
            // One caller at a time, so two concurrent requests never start two bridges or hand out
            // a client that is being torn down.
            await _gate.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                // A bridge that has exited is replaced, not reused.
                if (_client != null && _process != null && !_process.HasExited)
                    return Result<McpClient>.Success(_client);

                // Clears any exited process and its client before a new one is started, so a stale
                // client is never returned.
                Stop();

                string exe = _exePath();
                if (!File.Exists(exe))
                    return Result<McpClient>.Failure("mcp.notInstalled", L.T("solrivel.cards.tools.mcp.notInstalled"));

                // Shell execute must be off for the standard streams to be redirected; the client
                // needs input and output, and the error stream is read only to keep it empty.
                ProcessStartInfo psi = new ProcessStartInfo(exe)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    StandardOutputEncoding = System.Text.Encoding.UTF8
                };

                Process proc = Process.Start(psi);
                if (proc == null)
                    return Result<McpClient>.Failure("mcp.start", L.T("solrivel.cards.tools.mcp.startFailed"));

                // Drained the whole time, so a full error pipe never blocks the bridge.
                proc.ErrorDataReceived += delegate { };
                proc.BeginErrorReadLine();

                // UTF-8 without a byte order mark, so the first message the bridge reads does not
                // start with a marker it would take as text.
                System.IO.StreamWriter w = new System.IO.StreamWriter(
                    proc.StandardInput.BaseStream, new System.Text.UTF8Encoding(false)) { AutoFlush = true };

                _process = proc;
                _client = new McpClient(w, proc.StandardOutput);
                return Result<McpClient>.Success(_client);
            }
            catch (System.Exception ex) when (ex is System.IO.IOException
                || ex is System.ComponentModel.Win32Exception
                || ex is System.InvalidOperationException)
            {
                // Only start and pipe failures become a failed result; any other exception still
                // propagates, and the gate is released either way.
                VsLog.Exception("McpHost.Get", ex);
                return Result<McpClient>.Failure("mcp.start", L.T("solrivel.cards.tools.mcp.startFailed"));
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// Tears the bridge down so the next ask starts a fresh one.
        /// </summary>
        public void Reset()
        {
            // Blocks synchronously, so calling this while a Get on the same thread holds the gate
            // would wait forever.
            _gate.Wait();
            try { Stop(); }
            finally { _gate.Release(); }
        }

        private void Stop()
        {
            try
            {
                // The bridge can exit between the check and the kill, which is why the kill is
                // wrapped.
                if (_process != null && !_process.HasExited)
                    _process.Kill();
            }
            catch (System.Exception ex)
                when (ex is System.InvalidOperationException || ex is System.ComponentModel.Win32Exception)
            {
                // Nothing left to stop — the common way into this catch.
            }

            // Runs whether or not the kill succeeded, so the handle and client are always dropped.
            _process?.Dispose();
            _process = null;
            _client = null;
        }

        public void Dispose() { Stop(); }

        private Process _process;
        private McpClient _client;
        private readonly System.Func<string> _exePath;
        private readonly System.Threading.SemaphoreSlim _gate =
            new System.Threading.SemaphoreSlim(1, 1);
    }
}
