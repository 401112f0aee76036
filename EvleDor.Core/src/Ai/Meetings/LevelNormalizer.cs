/*
 * Measures the loudness of mono float audio and rescales it toward a target level. Measure reports
 * peak, overall RMS and an active RMS averaged only over 20 ms frames near the loud end, so long
 * pauses do not pull that figure down. Normalize uses the active level to pick one gain, limits
 * it, applies it with hard clipping at ±1 and measures again. FrameRmsDb and SilenceDb are shared
 * with speech detection.
 */
using System;
using System.Globalization;

namespace EvleDor.Core.Ai.Meetings
{
    public sealed class LevelStats
    {
        public double PeakDb { get; set; }

        public double RmsDb { get; set; }

        public double ActiveRmsDb { get; set; }

        public override string ToString()
        {
            return string.Format(CultureInfo.InvariantCulture,
                "peak {0:F1} dBFS, rms {1:F1} dBFS, active rms {2:F1} dBFS",
                PeakDb, RmsDb, ActiveRmsDb);
        }
    }

    public sealed class NormalizeOptions
    {
        public double TargetActiveRmsDb { get; set; } = -20;

        public double MaxGainDb { get; set; } = 50;

        public double MaxCutDb { get; set; } = 12;
    }

    public sealed class NormalizeResult
    {
        public float[] Samples { get; set; } = new float[0];

        public LevelStats Before { get; set; } = new LevelStats();

        public LevelStats After { get; set; } = new LevelStats();

        public double GainDb { get; set; }

        public int ClippedSamples { get; set; }
    }

    public static class LevelNormalizer
    {
        /// <summary>
        /// Sentinel for silence; callers compare against SilenceDb + 1 rather than testing
        /// equality.
        /// </summary>
        public const double SilenceDb = -200.0;

        public const int FrameMs = 20;

        /// <summary>20*log10, collapsing near-zero input to <see cref="SilenceDb"/>.</summary>
        public static double ToDb(double linear)
        {
            return linear <= 1e-10 ? SilenceDb : 20.0 * Math.Log10(linear);
        }

        /// <summary>
        /// A frame is rate*20/1000 samples, which is 320 at 16 kHz. A trailing partial frame is
        /// dropped, so 1000 samples give 3 frames.
        /// </summary>
        public static double[] FrameRmsDb(float[] s, int rate)
        {
            int flen = Math.Max(1, rate * FrameMs / 1000);
            int n = s.Length / flen;
            var db = new double[n];
            for (int i = 0; i < n; i++)
            {
                double sum = 0;
                int o = i * flen;
                for (int j = 0; j < flen; j++) sum += (double)s[o + j] * s[o + j];
                db[i] = ToDb(Math.Sqrt(sum / flen));
            }
            return db;
        }

        public static LevelStats Measure(float[] s, int rate = 16000)
        {
            var st = new LevelStats();
            if (s.Length == 0)
            {
                st.RmsDb = st.ActiveRmsDb = st.PeakDb = SilenceDb;
                return st;
            }
            double peak = 0, sum = 0;
            foreach (float v in s)
            {
                double a = Math.Abs(v);
                if (a > peak) peak = a;
                sum += (double)v * v;
            }
            st.PeakDb = ToDb(peak);
            st.RmsDb = ToDb(Math.Sqrt(sum / s.Length));

            var db = FrameRmsDb(s, rate);
            // Audio shorter than one frame has no frames, so the overall RMS stands in.
            if (db.Length == 0)
            {
                st.ActiveRmsDb = st.RmsDb;
                return st;
            }
            var sorted = (double[])db.Clone();
            Array.Sort(sorted);
            // The 95th-percentile frame is the loud reference; with 100 frames it is sorted[95].
            // If even that frame is silent, the whole clip counts as silent.
            double floor = sorted[Math.Min(sorted.Length - 1, (int)(sorted.Length * 0.95))];
            if (floor <= SilenceDb + 1)
            {
                st.ActiveRmsDb = SilenceDb;
                return st;
            }
            double en = 0;
            int cnt = 0;
            foreach (double d in db)
            {
                // Frames within 25 dB of the reference are averaged as power, not dB. Frames at
                // -20 and -30 dB give 0.01 and 0.001, a mean of 0.0055, or about -22.6 dB.
                if (d >= floor - 25)
                {
                    en += Math.Pow(10, d / 10.0);
                    cnt++;
                }
            }
            st.ActiveRmsDb = cnt == 0 ? SilenceDb : 10.0 * Math.Log10(en / cnt);
            return st;
        }

        public static NormalizeResult Normalize(float[] s, NormalizeOptions opt = null, int rate = 16000)
        {
            opt = opt ?? new NormalizeOptions();
            var res = new NormalizeResult { Before = Measure(s, rate) };
            // Silent input is returned as the same array, After is the same object as Before, and
            // GainDb stays 0.
            if (res.Before.ActiveRmsDb <= SilenceDb + 1)
            {
                res.Samples = s;
                res.After = res.Before;
                return res;
            }
            // An active level of -35 dB with target -20 gives +15 dB, a factor of about 5.62. The
            // gain is kept between -MaxCutDb and +MaxGainDb.
            double gain = opt.TargetActiveRmsDb - res.Before.ActiveRmsDb;
            if (gain > opt.MaxGainDb) gain = opt.MaxGainDb;
            if (gain < -opt.MaxCutDb) gain = -opt.MaxCutDb;

            float kmul = (float)Math.Pow(10, gain / 20.0);
            var outS = new float[s.Length];
            int clipped = 0;
            for (int i = 0; i < s.Length; i++)
            {
                float v = s[i] * kmul;
                if (v > 1f) { v = 1f; clipped++; }
                else if (v < -1f) { v = -1f; clipped++; }
                outS[i] = v;
            }
            res.Samples = outS;
            res.GainDb = gain;
            res.ClippedSamples = clipped;
            res.After = Measure(outS, rate);
            return res;
        }
    }
}
