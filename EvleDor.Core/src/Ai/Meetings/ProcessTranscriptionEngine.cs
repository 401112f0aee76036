using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using EvleDor.Core.Json;

namespace EvleDor.Core.Ai.Meetings
{
    /// <summary>
    /// The local model as a transcription engine: each chunk is written to a temporary WAV file
    /// and the helper is run on it with the catalogue's arguments, where <c>{audio}</c>,
    /// <c>{model}</c> and <c>{language}</c> stand for the file, the model folder and the language
    /// tag. The helper prints one JSON object, <c>{"segments":[{"start","end","text"}]}</c>, with
    /// times in seconds from the start of the chunk.
    /// </summary>
    public sealed class ProcessTranscriptionEngine : ITranscriptionEngine
    {
        private readonly ProcessEngineConfig _cfg;

        public ProcessTranscriptionEngine(ProcessEngineConfig config)
        {
            _cfg = config;
            Info = new EngineInfo
            {
                Name = config.Name, Kind = EngineKind.Local,
                MeasuredWer = config.MeasuredWer, PreferredMaxChunkSec = config.PreferredMaxChunkSec,
            };
        }

        public EngineInfo Info { get; }

        public async Task<EngineChunkResult> TranscribeChunkAsync(AudioChunk chunk, CancellationToken ct)
        {
            if (string.IsNullOrEmpty(_cfg.ExecutablePath) || !File.Exists(_cfg.ExecutablePath))
                return EngineChunkResult.Fail("engine.not-installed");
            string dir = string.IsNullOrEmpty(_cfg.TempDirectory) ? Path.GetTempPath() : _cfg.TempDirectory;
            string wav = Path.Combine(dir, "chunk-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                Directory.CreateDirectory(dir);
                File.WriteAllBytes(wav, WavCodec.WriteMono16(chunk.Samples, chunk.Rate));
                return await RunAsync(wav, ct).ConfigureAwait(false);
            }
            catch (IOException e) { return EngineChunkResult.Fail("engine.failed", e.GetType().Name); }
            catch (UnauthorizedAccessException e) { return EngineChunkResult.Fail("engine.failed", e.GetType().Name); }
            finally
            {
                // The chunk's audio never stays behind in the temporary folder.
                try { File.Delete(wav); } catch (Exception) { }
            }
        }

        private async Task<EngineChunkResult> RunAsync(string wav, CancellationToken ct)
        {
            string args = (_cfg.ArgumentsTemplate ?? "")
                .Replace("{audio}", HelperProcess.Quote(wav))
                .Replace("{model}", HelperProcess.Quote(_cfg.ModelPath ?? ""))
                .Replace("{language}", HelperProcess.Quote(_cfg.LanguageTag ?? ""));
            using (var p = new Process { StartInfo = HelperProcess.StartInfo(_cfg.ExecutablePath, args) })
            {
                try
                {
                    if (!p.Start()) return EngineChunkResult.Fail("engine.not-installed");
                }
                catch (Exception e) { return EngineChunkResult.Fail("engine.not-installed", e.GetType().Name); }
                // Stderr is diagnostics; it is drained so the helper never blocks on a full pipe.
                p.ErrorDataReceived += (_, __) => { };
                p.BeginErrorReadLine();

                using (var timeout = new CancellationTokenSource(_cfg.Timeout))
                using (var both = CancellationTokenSource.CreateLinkedTokenSource(ct, timeout.Token))
                {
                    byte[] output;
                    try
                    {
                        output = await ReadCapped(p.StandardOutput.BaseStream, _cfg.MaxOutputBytes, both.Token)
                            .ConfigureAwait(false);
                        if (output != null) await Task.Run(() => p.WaitForExit(), both.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        Kill(p);
                        ct.ThrowIfCancellationRequested();
                        return EngineChunkResult.Fail("engine.timed-out");
                    }
                    // More output than the cap allows is not a transcript of one chunk.
                    if (output == null)
                    {
                        Kill(p);
                        return EngineChunkResult.Fail("engine.bad-output", "too-long");
                    }
                    if (p.ExitCode != 0) return EngineChunkResult.Fail("engine.failed", "exit " + p.ExitCode);
                    return Parse(Encoding.UTF8.GetString(output));
                }
            }
        }

        /// <summary>All of the stream, or null once it passes <paramref name="cap"/> bytes.</summary>
        private static async Task<byte[]> ReadCapped(Stream s, int cap, CancellationToken ct)
        {
            var all = new MemoryStream();
            var buf = new byte[8192];
            int n;
            while ((n = await s.ReadAsync(buf, 0, buf.Length, ct).ConfigureAwait(false)) > 0)
            {
                if (all.Length + n > cap) return null;
                all.Write(buf, 0, n);
            }
            return all.ToArray();
        }

        private static void Kill(Process p)
        {
            try { if (!p.HasExited) p.Kill(); } catch (Exception) { }
        }

        private static EngineChunkResult Parse(string text)
        {
            Output o;
            try { o = MiniJson.Deserialize<Output>(text.Trim()); }
            catch (FormatException) { return EngineChunkResult.Fail("engine.bad-output", "unparseable"); }
            if (o == null || o.Segments == null) return EngineChunkResult.Fail("engine.bad-output", "no-segments");

            var r = new EngineChunkResult { Ok = true };
            foreach (OutSegment s in o.Segments)
            {
                if (s == null || string.IsNullOrWhiteSpace(s.Text)) continue;
                bool timed = s.Start.HasValue && s.End.HasValue && s.Start.Value >= 0 && s.End.Value >= s.Start.Value;
                // Times are all or nothing, as with the cloud engines: one untimed segment clears
                // them all.
                if (!timed) r.HasTimestamps = false;
                r.Segments.Add(new TranscriptSegment
                {
                    Text = s.Text.Trim(),
                    StartSec = timed ? s.Start.Value : -1,
                    EndSec = timed ? s.End.Value : -1,
                });
            }
            if (!r.HasTimestamps)
                foreach (TranscriptSegment s in r.Segments) { s.StartSec = -1; s.EndSec = -1; }
            return r;
        }

        private sealed class Output { public List<OutSegment> Segments { get; set; } }

        private sealed class OutSegment
        {
            public double? Start { get; set; }
            public double? End { get; set; }
            public string Text { get; set; }
        }
    }
}
