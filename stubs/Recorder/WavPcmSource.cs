// Stand-in for the microphone and the per-process loopback device (WASAPI capture), which do not
// exist on this machine. It plays a 16 kHz mono 16-bit PCM WAV file in real time: 20 ms of
// samples whenever 20 ms have passed on the recorder's clock, stamped with the moment they end.
// The recorder's device wrapper makes a new source on each start, so after a pause the file plays
// again from its start; at the end of the file the source falls quiet.
// The recorder's start uses it when SOLRIVEL_RECORDER_WAV names a file.
using System;
using System.IO;
using System.Text;
using System.Threading;
using Solrivel.Recorder.Core;

namespace Solrivel.Recorder.Devices
{
    internal sealed class WavPcmSource : IPcmSource
    {
        private const int Rate = 16000;
        private const int ChunkMs = 20;
        private const int Chunk = Rate / 1000 * ChunkMs;
        /// <summary>The lag past which the recorder pads a track with silence.</summary>
        private const int MaxLateMs = 100;

        private readonly string _path;
        private readonly IClock _clock;
        private short[] _samples;
        private int _pos;
        private Thread _thread;
        private volatile bool _stop;

        public event Action<short[], int, long> Data;
        public event Action<string> Failed;

        public WavPcmSource(string path, IClock clock) { _path = path; _clock = clock; }

        public void Start()
        {
            if (_thread != null) return;
            if (_samples == null) _samples = Read(_path);
            _stop = false;
            _thread = new Thread(Play) { IsBackground = true, Name = "wav-source" };
            _thread.Start();
        }

        private void Play()
        {
            try
            {
                var buf = new short[Chunk];
                long start = _clock.MonotonicMs;
                for (long k = 1; !_stop && _pos < _samples.Length; )
                {
                    long end = start + k * ChunkMs;     // when the chunk's last sample has played
                    long now = _clock.MonotonicMs;
                    if (now < end) { Thread.Sleep((int)(end - now)); continue; }
                    int n = Math.Min(Chunk, _samples.Length - _pos);
                    // Sound that played more than MaxLateMs ago while this thread was held up is
                    // lost, as a device loses what nobody read: the file keeps to real time.
                    if (now - end <= MaxLateMs)
                    {
                        Array.Copy(_samples, _pos, buf, 0, n);
                        var d = Data; if (d != null) d(buf, n, end);
                    }
                    _pos += n;
                    k++;
                }
            }
            catch (Exception ex) { if (!_stop) { var f = Failed; if (f != null) f(Diag.Of(ex)); } }
        }

        public void Stop()
        {
            _stop = true;
            var t = _thread; _thread = null;
            if (t != null && !ReferenceEquals(Thread.CurrentThread, t)) t.Join(2000);
        }

        public void Dispose() { Stop(); }

        /// <summary>The samples of a RIFF WAV file holding 16 kHz mono PCM16; any other is refused.</summary>
        private static short[] Read(string path)
        {
            using (var r = new BinaryReader(File.OpenRead(path), Encoding.ASCII))
            {
                if (new string(r.ReadChars(4)) != "RIFF") throw new InvalidDataException("not a RIFF file");
                r.ReadInt32();
                if (new string(r.ReadChars(4)) != "WAVE") throw new InvalidDataException("not a WAVE file");
                bool fmtOk = false;
                while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
                {
                    string id = new string(r.ReadChars(4));
                    int size = r.ReadInt32();
                    if (id == "fmt ")
                    {
                        short format = r.ReadInt16(), channels = r.ReadInt16();
                        int rate = r.ReadInt32();
                        r.ReadInt32(); r.ReadInt16();
                        short bits = r.ReadInt16();
                        fmtOk = format == 1 && channels == 1 && rate == Rate && bits == 16;
                        r.BaseStream.Seek(size - 16 + (size & 1), SeekOrigin.Current);
                    }
                    else if (id == "data")
                    {
                        if (!fmtOk) throw new InvalidDataException("the WAV must be 16 kHz mono 16-bit PCM");
                        int n = (int)Math.Min(size, r.BaseStream.Length - r.BaseStream.Position) / 2;
                        var s = new short[n];
                        for (int i = 0; i < n; i++) s[i] = r.ReadInt16();
                        return s;
                    }
                    else r.BaseStream.Seek(size + (size & 1), SeekOrigin.Current);
                }
                throw new InvalidDataException("no data chunk");
            }
        }
    }
}
