using System;

namespace Solrivel.Recorder.Audio
{
    // One audio track written to its own Ogg-Opus file. Gaps between arrivals
    // are padded with silence by the track itself, so the file stays in step
    // with media time.
    internal sealed class AudioTrack : IDisposable
    {
        /// <summary>
        /// Every sample count in this class assumes 16 kHz.
        /// </summary>
        public const int PerMs = 16;                                    // samples per millisecond (16 kHz)

        // 100 ms. A gap larger than this between the written samples and an
        // arrival is filled with silence before the arrival is written.
        public const int GapToleranceSamples = 100 * PerMs;

        private readonly OggOpusWriter _w;

        public string Name { get; }
        public string Path { get; }

        // Samples written to the file so far, silence included.
        public long Written { get; private set; }

        public System.Exception Fault { get; private set; }
        public int PeakSinceLastTake { get; private set; }

        // Encode completions run on the shared worker; pad/write run on the capture side.
        private readonly object _lock = new object();

        public AudioTrack(string name, string path, OggOpusWriter writer)
        {
            Name = name; Path = path; _w = writer;
        }

        /// <summary>
        /// Integer division truncates: 15 samples is 0 ms.
        /// </summary>
        public long WrittenMs => Written / PerMs;

        // Returns the peak of the samples handed in (for the meter).
        public int Append(short[] pcm, int count, long arrivalMediaMs)
        {
            int peak = 0;
            for (int i = 0; i < count; i++)
            {
                // Casting to int before Math.Abs keeps -32768 from overflowing a short.
                int a = Math.Abs((int)pcm[i]);
                if (a > peak) peak = a;
            }
            lock (_lock)
            {
                // After the first fault every write is skipped, and Fault keeps that first
                // exception.
                if (Fault != null) return peak;
                try
                {
                    // The batch ends at its arrival time, so it started `count` samples earlier.
                    long startSample = arrivalMediaMs * PerMs - count;
                    // Only gaps over 1600 samples are padded. A batch overlapping Written is still
                    // appended after it, so the file never goes backwards.
                    if (startSample - Written > GapToleranceSamples)
                        FillSilence(startSample - Written);

                    _w.Write(pcm, 0, count);
                    Written += count;
                    // The meter peak counts only batches that were actually written.
                    if (peak > PeakSinceLastTake) PeakSinceLastTake = peak;
                }
                catch (System.Exception e)
                {
                    Fault = e;    // recording fails closed
                }
            }
            return peak;
        }

        // Pad the track up to mediaMs, less the gap tolerance.
        public void PadTo(long mediaMs)
        {
            lock (_lock)
            {
                if (Fault != null) return;
                // mediaMs 2000 pads to 30400 samples, stopping 1600 short, the same slack Append
                // allows.
                long target = mediaMs * PerMs - GapToleranceSamples;   // whole samples, so the
                if (target - Written > 0)                               // file never goes backwards
                {
                    try { FillSilence(target - Written); }
                    catch (System.Exception e) { Fault = e; }
                }
            }
        }

        // Pad a source that has ended exactly onto the shared end, and nothing more.
        public void PadExactTo(long mediaMs)
        {
            lock (_lock)
            {
                if (Fault != null) return;
                // mediaMs 2000 pads to exactly 32000 samples.
                long target = mediaMs * PerMs;        // exact: never less than the session end
                if (target - Written > 0)
                {
                    try { FillSilence(target - Written); }
                    catch (System.Exception e) { Fault = e; }
                }
            }
        }

        private void FillSilence(long samples)
        {
            // The buffer is capped at one second, so a long gap reuses it instead of allocating
            // the whole gap.
            var sil = new short[Math.Min(samples, 16000)];
            while (samples > 0)
            {
                int c = (int)Math.Min(samples, sil.Length);
                _w.Write(sil, 0, c);
                // `Written` is the file's sample count, silence included.
                Written += c;
                samples -= c;
            }
        }

        public int TakePeak()
        {
            lock (_lock)
            {
                int p = PeakSinceLastTake;
                PeakSinceLastTake = 0;
                return p;
            }
        }

        public long FileBytes { get { lock (_lock) return _w.BytesWritten; } }

        // Normal stop: flush and seal the track.
        public void Close()
        {
            lock (_lock)
            {
                // A close failure is recorded only when no earlier fault exists.
                try { _w.Close(); }
                catch (System.Exception e) { if (Fault == null) Fault = e; }
            }
        }

        public void Dispose() { Close(); }
    }
}
