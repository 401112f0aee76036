using System;
using System.Collections.Generic;

namespace Solrivel.Recorder.Audio
{
    // Online bleed monitor: keeps mic and loop as trailing PCM and analyses complete
    // one-second segments off the capture path. Emits at most once per minute.
    internal sealed class EchoMonitor
    {
        /// <summary>
        /// 12 s of ring covers the 10 s backlog window plus one segment and its 250 ms lookback.
        /// </summary>
        private const int RingSeconds = 12;       // trailing PCM kept per track

        private long _nextSegStartSample;       // first mic sample of the next unanalysed second

        public int SegmentsAnalysed { get; private set; }
        public int ActiveSegments { get; private set; }
        public int BleedSegments { get; private set; }

        public void Feed(bool isMic, short[] pcm, int count, long arrivalMediaMs)
        {
            lock (_lock)
            {
                // Rings are indexed by absolute sample modulo their length, so a write overwrites
                // audio 12 s older.
                var dst = isMic ? _mic : _loop;
                // Arrival marks the end of the batch: back the ring write up by the batch
                // length so the samples land at the position they were produced.
                long sampleStart = arrivalMediaMs * AudioTrack.PerMs - count;
                // A batch that would start before zero is clamped to begin at sample 0.
                if (sampleStart < 0) sampleStart = 0;
                for (int i = 0; i < count; i++)
                    dst[(int)((sampleStart + i) % dst.Length)] = pcm[i] / 32768f;
            }
        }

        // Returns true when a high-confidence episode warrants an event.
        public bool Tick(long mediaMs)
        {
            lock (_lock)
            {
                bool fire = false;
                long curSample = mediaMs * AudioTrack.PerMs;

                // Time-bound the backlog to the last 10 s; older audio is no longer in the ring.
                long window = BleedDetector.SegSamples * 10; // 10 s
                // mediaMs 30000 is sample 480000, so the oldest kept is 320000, which is 20 s.
                long oldest = Math.Max(0, curSample - window);
                if (_nextSegStartSample < oldest)
                    _nextSegStartSample = oldest / BleedDetector.SegSamples * BleedDetector.SegSamples;

                // Advance only while a complete, padded segment is present.
                while (_nextSegStartSample + BleedDetector.SegSamples + BleedDetector.MaxLag <= curSample
                       && curSample - _nextSegStartSample < window + BleedDetector.SegSamples)
                {
                    // Segments starting before sample 4000 are passed over without analysis.
                    if (_nextSegStartSample >= BleedDetector.MaxLag)  // same latency guard as the file analyser
                    {
                        var mic = new float[BleedDetector.SegSamples];
                        var loop = new float[BleedDetector.SegSamples + BleedDetector.MaxLag];
                        for (int i = 0; i < mic.Length; i++) mic[i] = _mic[(int)((_nextSegStartSample + i) % _mic.Length)];
                        for (int i = 0; i < loop.Length; i++)
                            loop[i] = _loop[(int)((_nextSegStartSample - BleedDetector.MaxLag + i) % _loop.Length)];

                        var r = BleedDetector.AnalyzeSegment(Pack(mic), loop, BleedDetector.MaxLag);
                        SegmentsAnalysed++;
                        if (r.Active)
                        {
                            ActiveSegments++;
                            if (r.Bleed) BleedSegments++;
                            // Only the last five active verdicts are kept.
                            _recent.Enqueue(r.Bleed);
                            while (_recent.Count > 5) _recent.Dequeue();
                            int bad = 0;
                            foreach (var b in _recent) if (b) bad++;
                            // Fires on 3 bleeds among 5 active segments, and at most once per 60
                            // s.
                            if (_recent.Count >= 5 && bad >= 3 && (mediaMs - _lastEmitMs) >= 60000)
                            {
                                _lastEmitMs = mediaMs;
                                fire = true;
                            }
                        }
                    }
                    // Skipped segments still advance, so each second is considered once.
                    _nextSegStartSample += BleedDetector.SegSamples;
                }
                return fire;
            }
        }

        // The detector reads the mic from micStart = MaxLag; pad it at the start by that much.
        private static float[] Pack(float[] l)
        {
            var arr = new float[l.Length + BleedDetector.MaxLag];
            Array.Copy(l, 0, arr, BleedDetector.MaxLag, l.Length);
            return arr;
        }

        // 12 s of trailing PCM per track at a 16 kHz rate.
        private readonly float[] _mic = new float[RingSeconds * BleedDetector.Rate];
        private readonly float[] _loop = new float[RingSeconds * BleedDetector.Rate];
        private readonly Queue<bool> _recent = new Queue<bool>();
        /// <summary>
        /// Starting far negative lets the first qualifying episode fire at once.
        /// </summary>
        private long _lastEmitMs = -10000000;
        private readonly object _lock = new object();
    }
}
