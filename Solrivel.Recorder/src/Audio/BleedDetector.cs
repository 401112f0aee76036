using System;

namespace Solrivel.Recorder.Audio
{
    // Detects speaker bleed by correlating mic audio against the system-loop signal.
    // If someone is talking AND the system loop is loud AND the mic picks the loop up,
    // this came from speakers - echo cancellation should have removed it. This catches
    // bleed that cancellation missed.
    internal static class BleedDetector
    {
        public const int Rate = 16000;
        public const int SegSamples = 16000;       // 1.0 s
        public const int MaxLag = 4000;            // search 0..250 ms of latency
        public const double ActiveRms = 0.0030517578125; // 100/32768: 0.3% of full scale = meaningful speech
        /// <summary>
        /// Bleed is declared when corr squared is at least 0.3, so corr is about 0.548 or more.
        /// </summary>
        public const double BleedExplained = 0.3;

        public static Result AnalyzeSegment(float[] mic, float[] loop, int micStart)
        {
            // Samples outside the array read as zero (see Get), so a segment near an edge is
            // zero-padded.
            int n = SegSamples;
            // Energy of this second of the mic signal.
            double micEnergy = 0;
            for (int i = 0; i < n; i++) { double v = Get(mic, micStart + i); micEnergy += v * v; }
            var r0 = new Result();
            // Below the RMS floor the result stays inactive with Corr 0.
            if (Math.Sqrt(micEnergy / n) < ActiveRms) return r0; // too quiet to bother

            r0.Active = true;

            // Cross-correlation of loop against mic at lags 0..MaxLag, via FFT.
            // Padded to a power of two for the transform.
            int span = n + MaxLag;
            // span is 20000 and span plus n is 36000, so fftLen is 65536, which is long enough
            // that the circular correlation does not wrap.
            int fftLen = 1;
            while (fftLen < span + n) fftLen <<= 1;

            var xr = new double[fftLen]; var xi = new double[fftLen];
            var yr = new double[fftLen]; var yi = new double[fftLen];
            // mic (zero-padded): x
            for (int i = 0; i < n; i++) xr[i] = Get(mic, micStart + i);
            // The loop window starts MaxLag samples before the mic segment.
            for (int i = 0; i < span; i++) yr[i] = Get(loop, micStart - MaxLag + i);

            Fft(xr, xi, false);
            Fft(yr, yi, false);
            for (int i = 0; i < fftLen; i++)
            {
                // conj(X) * Y  == correlation of loop shifted against mic
                double re = xr[i] * yr[i] + xi[i] * yi[i];
                double im = xr[i] * yi[i] - xi[i] * yr[i];
                xr[i] = re; xi[i] = im;
            }
            Fft(xr, xi, true);

            // Sliding sum of squared loop signal for per-lag denominator.
            var loopSq = new double[span + 1];
            // Prefix sums: loop energy over [lag, lag+n) is one subtraction.
            for (int t = 0; t < span; t++) loopSq[t + 1] = loopSq[t] + Sq(loop, micStart - MaxLag + t);

            double best = 0; int bestLagIdx = 0;
            for (int lag = 0; lag <= MaxLag; lag++)
            {
                double e = loopSq[lag + n] - loopSq[lag];
                // Lags where the loop is silent are skipped; an all-silent loop leaves Corr at 0.
                if (e <= 1e-9) continue;
                // Normalised correlation lies in [-1, 1]. Because best starts at 0, only a
                // positive peak is recorded.
                double corr = xr[lag] / Math.Sqrt(micEnergy * e);
                if (corr > best) { best = corr; bestLagIdx = lag; }
            }

            r0.Corr = best;
            // Index lag aligns the loop MaxLag - lag samples ahead of the mic: lag 3200 is 800
            // samples, or 50 ms (truncated).
            r0.LagMs = (MaxLag - bestLagIdx) * 1000 / Rate; // lag at which loop best explains mic
            r0.Bleed = best * best >= BleedExplained;
            return r0;
        }

        private static double Sq(float[] x, int i) { double v = Get(x, i); return v * v; }
        private static double Get(float[] x, int i) { return (i >= 0 && i < x.Length) ? x[i] : 0; }

        // Run over whole saved tracks. Returns fraction of active segments containing bleed.
        public static Summary AnalyzeAll(float[] mic, float[] loop)
        {
            var s = new Summary();
            // A trailing partial second of mic is not analysed.
            for (int st = 0; st + SegSamples <= mic.Length; st += SegSamples)
            {
                var r = AnalyzeSegment(mic, loop, st);
                s.Segments++;
                if (r.Active) { s.Active++; if (r.Bleed) s.Bleed++; }
            }
            return s;
        }

        // Iterative radix-2 FFT (inverse scaled by 1/N).
        public static void Fft(double[] re, double[] im, bool inverse)
        {
            int n = re.Length;
            // bit-reversal permutation
            for (int i = 1, j = 0; i < n; i++)
            {
                int bit = n >> 1;
                for (; (j & bit) != 0; j ^= bit, bit >>= 1) { }
                j ^= bit;
                if (i < j)
                {
                    double tmp = re[i]; re[i] = re[j]; re[j] = tmp;
                    tmp = im[i]; im[i] = im[j]; im[j] = tmp;
                }
            }
            for (int len = 2; len <= n; len <<= 1)
            {
                double ang = 2 * Math.PI / len * (inverse ? 1 : -1);
                double wcos = Math.Cos(ang), wsin = Math.Sin(ang);
                for (int i = 0; i < n; i += len)
                {
                    double cr = 1, ci = 0;
                    for (int k = 0; k < len / 2; k++)
                    {
                        int a = i + k, b = i + k + len / 2;
                        double tr = re[b] * cr - im[b] * ci;
                        double tu = re[b] * ci + im[b] * cr;
                        re[b] = re[a] - tr; im[b] = im[a] - tu;
                        re[a] += tr; im[a] += tu;
                        double ncr = cr * wcos - ci * wsin;
                        ci = cr * wsin + ci * wcos; cr = ncr;
                    }
                }
            }
            if (inverse)
                for (int i = 0; i < n; i++) { re[i] /= n; im[i] /= n; }
        }

        public sealed class Result { public bool Active; public bool Bleed; public double Corr; public int LagMs; }
        public sealed class Summary
        {
            public int Segments, Active, Bleed;
            public double BleedFractionOfActive { get { return Active == 0 ? 0 : (double)Bleed / Active; } }
            public override string ToString()
            {
                return Bleed + " of " + Active + " active microphone segments are bleed (" +
                       (BleedFractionOfActive * 100).ToString("0.0") + "%), " + Segments + " segments";
            }
        }
    }
}
