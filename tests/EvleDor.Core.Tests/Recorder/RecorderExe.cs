using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;

namespace EvleDor.Core.Tests.Recorder
{
    /// <summary>
    /// The recorder exe under Mono, as the desktop drives it: JSON commands on stdin, events read
    /// from stdout. Each instance has its own temporary meetings root.
    /// </summary>
    internal sealed class RecorderExe : IDisposable
    {
        private static readonly JsonSerializerOptions Raw = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
        private readonly Process _p;
        private readonly BlockingCollection<JsonElement> _lines = new BlockingCollection<JsonElement>();
        private readonly Thread _reader;

        public string Root { get; }
        /// <summary>Every event read so far, in order.</summary>
        public List<JsonElement> Seen { get; } = new List<JsonElement>();

        public static string ExePath
        {
            get
            {
                string bin = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
                string config = Path.GetFileName(Path.GetDirectoryName(bin));
                return Path.GetFullPath(Path.Combine(bin, "..", "..", "..", "..", "..",
                    "Solrivel.Recorder", "bin", config, "net48", "Solrivel.Recorder.exe"));
            }
        }

        /// <summary>With wav parts, the stand-in plays them (see <see cref="WriteWav"/>) in place of both devices.</summary>
        public RecorderExe(string root = null, params (double Seconds, short Amplitude)[] wav)
        {
            Root = root ?? NewFolder();
            var psi = Start("--root", Root);
            if (wav.Length > 0) psi.Environment["SOLRIVEL_RECORDER_WAV"] = WriteWav(Root, wav);
            _p = Process.Start(psi);
            _reader = new Thread(() =>
            {
                string line;
                while ((line = _p.StandardOutput.ReadLine()) != null)
                {
                    // A line cut short when the test ends the process is dropped, as the desktop drops it.
                    try { _lines.Add(JsonDocument.Parse(line).RootElement.Clone()); }
                    catch (JsonException) { }
                }
                _lines.CompleteAdding();
            }) { IsBackground = true };
            _reader.Start();
        }

        public static string NewFolder()
        {
            string d = Path.Combine(Path.GetTempPath(), "recorder-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(d);
            return d;
        }

        private static ProcessStartInfo Start(params string[] args)
        {
            var psi = new ProcessStartInfo("mono")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                StandardInputEncoding = new UTF8Encoding(false),
                StandardOutputEncoding = new UTF8Encoding(false),
            };
            psi.ArgumentList.Add(ExePath);
            foreach (string a in args) psi.ArgumentList.Add(a);
            return psi;
        }

        public void Send(object cmd) => SendLine(cmd as string ?? JsonSerializer.Serialize(cmd, Raw));

        public void SendLine(string line)
        {
            _p.StandardInput.WriteLine(line);
            _p.StandardInput.Flush();
        }

        /// <summary>The next event named evt (or other); the ones before it stay in <see cref="Seen"/>.</summary>
        public JsonElement Next(string evt, string other = null, int timeoutMs = 15000)
        {
            var until = DateTime.UtcNow.AddMilliseconds(timeoutMs);
            while (true)
            {
                int left = (int)Math.Max(0, (until - DateTime.UtcNow).TotalMilliseconds);
                if (!_lines.TryTake(out JsonElement e, left))
                    throw new TimeoutException("no '" + evt + "' event; seen: " + string.Join(" ", Seen.ConvertAll(x => x.GetProperty("evt").GetString())));
                Seen.Add(e);
                string name = e.GetProperty("evt").GetString();
                if (name == evt || name == other) return e;
            }
        }

        public void CloseInput() => _p.StandardInput.Close();

        public int WaitExit(int ms = 15000)
        {
            if (!_p.WaitForExit(ms)) throw new TimeoutException("the recorder did not exit");
            return _p.ExitCode;
        }

        /// <summary>Runs the exe once with the given arguments (convert mode).</summary>
        public static (int Code, string Out, string Err) Run(params string[] args)
        {
            using (var p = Process.Start(Start(args)))
            {
                p.StandardInput.Close();
                string o = p.StandardOutput.ReadToEnd(), e = p.StandardError.ReadToEnd();
                p.WaitForExit();
                return (p.ExitCode, o, e);
            }
        }

        /// <summary>
        /// Writes a 16 kHz mono PCM16 WAV: for each (seconds, amplitude) a 440 Hz tone of that
        /// amplitude, 0 for silence.
        /// </summary>
        private static string WriteWav(string dir, params (double Seconds, short Amplitude)[] parts)
        {
            var samples = new List<float>();
            foreach (var (sec, amp) in parts)
                for (int i = 0; i < (int)(sec * 16000); i++)
                    samples.Add((float)(amp / 32767.0 * Math.Sin(2 * Math.PI * 440 * i / 16000)));
            string path = Path.Combine(dir, "talk.wav");
            File.WriteAllBytes(path, EvleDor.Core.Ai.Meetings.WavCodec.WriteMono16(samples.ToArray(), 16000));
            return path;
        }

        /// <summary>The samples of a PCM16 mono WAV with a 44-byte header.</summary>
        public static short[] ReadWav(string path)
        {
            byte[] b = File.ReadAllBytes(path);
            var s = new short[(b.Length - 44) / 2];
            for (int i = 0; i < s.Length; i++) s[i] = BitConverter.ToInt16(b, 44 + i * 2);
            return s;
        }

        public void Dispose()
        {
            try { if (!_p.HasExited) _p.Kill(); } catch (InvalidOperationException) { }
            _reader.Join(5000);   // it ends at the end of the output, before the process goes
            _p.Dispose();
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }
}
