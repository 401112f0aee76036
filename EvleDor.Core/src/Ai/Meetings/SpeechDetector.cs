/*
 * Finds speech intervals in normalized mono audio from its 20 ms frame levels, judged against the
 * clip's own quiet and loud levels. Frames above a threshold form runs. Runs closer than
 * MinSilenceSec are joined and runs shorter than MinSpeechSec are dropped. The rest are padded and
 * merged again, giving sorted, non-overlapping ranges in seconds.
 */
using System;
using System.Collections.Generic;

namespace EvleDor.Core.Ai.Meetings
{
    public struct TimeRange
    {
        public double Start;

        public double End;

        public TimeRange(double s, double e)
        {
            Start = s;
            End = e;
        }

        public double Length { get { return End - Start; } }
    }

    public sealed class SpeechDetectOptions
    {
        public double MinSilenceSec { get; set; } = 0.4;

        public double PadSec { get; set; } = 0.2;

        public double MinSpeechSec { get; set; } = 0.25;

        public double NoSignalPeakDb { get; set; } = -66;

        public double MinContrastDb { get; set; } = 6;
    }

    public static class SpeechDetector
    {
        public static List<TimeRange> Detect(float[] normalized, int rate, SpeechDetectOptions opt = null)
        {
            opt = opt ?? new SpeechDetectOptions();
            var outR = new List<TimeRange>();
            var db = LevelNormalizer.FrameRmsDb(normalized, rate);
            if (db.Length == 0) return outR;

            var sorted = (double[])db.Clone();
            Array.Sort(sorted);
            // The 10th-percentile frame stands for the noise floor and the 95th for the loud
            // level; a silent clip or one with too little contrast yields no speech.
            double floor = sorted[(int)(sorted.Length * 0.10)];
            double peak = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.95))];
            if (peak <= LevelNormalizer.SilenceDb + 1) return outR;
            if (peak - floor < opt.MinContrastDb) return outR;

            // Floor -60 and peak -20 give a threshold of -50 dB, while floor -30 and peak -20 give
            // -25 dB. The threshold sits at most 10 dB above the floor and never below peak - 35.
            double thr = Math.Max(floor + Math.Min(10, (peak - floor) / 2), peak - 35);
            double hop = LevelNormalizer.FrameMs / 1000.0;
            int start = -1;
            var raw = new List<TimeRange>();
            // Running one step past the end closes a run that lasts to the final frame.
            for (int i = 0; i <= db.Length; i++)
            {
                bool voice = i < db.Length && db[i] >= thr;
                if (voice && start < 0) start = i;
                else if (!voice && start >= 0)
                {
                    raw.Add(new TimeRange(start * hop, i * hop));
                    start = -1;
                }
            }
            foreach (var r in raw)
            {
                if (outR.Count > 0 && r.Start - outR[outR.Count - 1].End < opt.MinSilenceSec)
                    outR[outR.Count - 1] = new TimeRange(outR[outR.Count - 1].Start, r.End);
                else
                    outR.Add(r);
            }
            outR.RemoveAll(r => r.Length < opt.MinSpeechSec);

            double total = normalized.Length / (double)rate;
            for (int i = 0; i < outR.Count; i++)
                outR[i] = new TimeRange(
                    Math.Max(0, outR[i].Start - opt.PadSec),
                    Math.Min(total, outR[i].End + opt.PadSec));
            // Padding can make neighbours touch; walking backwards lets a chain of overlapping
            // ranges collapse into one.
            for (int i = outR.Count - 1; i > 0; i--)
            {
                if (outR[i].Start <= outR[i - 1].End)
                {
                    outR[i - 1] = new TimeRange(outR[i - 1].Start, outR[i].End);
                    outR.RemoveAt(i);
                }
            }
            return outR;
        }
    }
}
