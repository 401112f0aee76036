/*
 * Converts between WAV bytes and mono float samples, and between sample rates. Read walks the RIFF
 * chunks, takes the format from fmt and the samples from data, and averages all channels into one.
 * WriteMono16 writes a 16-bit mono WAV with a 44-byte header. Resample and ToPipelineRate bring
 * audio to the 16 kHz the pipeline uses.
 */
using System;
using System.IO;
using System.Text;

namespace EvleDor.Core.Ai.Meetings
{
    public static class WavCodec
    {
        public static PcmAudio Read(string path)
        {
            return Read(File.ReadAllBytes(path));
        }

        public static PcmAudio Read(byte[] b)
        {
            if (b.Length < 44 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a WAV file (" + b.Length + " bytes)");
            int dataPos = -1, dataLen = 0;
            // These defaults apply when no fmt chunk comes before data.
            int format = 0, channels = 1, bits = 16, rate = 16000;
            long pos = 12;
            while (pos + 8 <= b.Length)
            {
                int at = (int)pos;
                string id = Encoding.ASCII.GetString(b, at, 4);
                int size = BitConverter.ToInt32(b, at + 4);
                int body = at + 8;
                if (id == "fmt " && body + 16 <= b.Length)
                {
                    format = BitConverter.ToUInt16(b, body);
                    channels = BitConverter.ToInt16(b, body + 2);
                    rate = BitConverter.ToInt32(b, body + 4);
                    bits = BitConverter.ToInt16(b, body + 14);
                    // For WAVE_FORMAT_EXTENSIBLE, the real format code is the first two bytes of
                    // the sub-format GUID at offset 24.
                    if (format == 0xFFFE && size >= 26 && body + 26 <= b.Length)
                        format = BitConverter.ToUInt16(b, body + 24);
                }
                else if (id == "data")
                {
                    dataPos = body;
                    long avail = b.Length - (long)body;
                    // A size that is negative or larger than the remaining bytes is replaced by
                    // what is left, and chunks after data are never read.
                    dataLen = (int)(size < 0 || size > avail ? avail : size);
                    break;
                }
                if (size < 0) break;
                // Chunks are padded to even length, so an odd size skips one more byte.
                pos = (long)body + size + (size & 1);
            }
            if (dataPos < 0) throw new InvalidDataException("no data chunk");
            if (channels < 1 || rate < 1000) throw new InvalidDataException("bad WAV format");
            int bytesPerSample = bits / 8;
            if (bytesPerSample < 1) throw new InvalidDataException("bad bit depth");
            // A partial trailing frame is dropped.
            int frames = dataLen / (bytesPerSample * channels);
            var mono = new float[frames];
            for (int f = 0; f < frames; f++)
            {
                double sum = 0;
                for (int c = 0; c < channels; c++)
                {
                    int o = dataPos + (f * channels + c) * bytesPerSample;
                    // Only 16-bit PCM, scaled by 1/32768 into [-1, 1), and 32-bit float are
                    // decoded. Any other pair throws at the first sample, so an empty data chunk
                    // decodes to no samples whatever its format.
                    if (format == 1 && bits == 16) sum += BitConverter.ToInt16(b, o) / 32768.0;
                    else if (format == 3 && bits == 32) sum += BitConverter.ToSingle(b, o);
                    else throw new InvalidDataException("unsupported WAV format " + format + "/" + bits);
                }
                mono[f] = (float)(sum / channels);
            }
            return new PcmAudio(mono, rate);
        }

        /// <summary>
        /// Samples are clipped to ±1 and scaled by 32767. The header declares PCM, one channel, the
        /// given rate, rate*2 bytes per second and 2-byte frames.
        /// </summary>
        public static byte[] WriteMono16(float[] samples, int rate)
        {
            using (var ms = new MemoryStream(44 + samples.Length * 2))
            using (var w = new BinaryWriter(ms, Encoding.ASCII))
            {
                int dataLen = samples.Length * 2;
                w.Write(Encoding.ASCII.GetBytes("RIFF"));
                w.Write(36 + dataLen);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                w.Write(16);
                w.Write((short)1);
                w.Write((short)1);
                w.Write(rate);
                w.Write(rate * 2);
                w.Write((short)2);
                w.Write((short)16);
                w.Write(Encoding.ASCII.GetBytes("data"));
                w.Write(dataLen);
                foreach (float s in samples)
                {
                    float c = s > 1f ? 1f : (s < -1f ? -1f : s);
                    w.Write((short)Math.Round((double)(c * 32767f)));
                }
                w.Flush();
                return ms.ToArray();
            }
        }

        public static float[] Resample(float[] src, int fromRate, int toRate)
        {
            // Equal rates or empty input return src itself, not a copy.
            if (fromRate == toRate || src.Length == 0) return src;
            double ratio = (double)fromRate / toRate;
            int outLen = (int)Math.Floor(src.Length / ratio);
            var dst = new float[outLen];
            // Downsampling averages the input each output window covers, weighting partly covered
            // samples. From 48 kHz to 16 kHz the ratio is 3, so dst[i] is the mean of src[3i] to
            // src[3i+2].
            if (ratio > 1)
            {
                for (int i = 0; i < outLen; i++)
                {
                    double a = i * ratio, z = (i + 1) * ratio;
                    int k0 = (int)a;
                    int k1 = Math.Min(src.Length, (int)Math.Ceiling(z));
                    double sum = 0, cover = 0;
                    for (int k = k0; k < k1; k++)
                    {
                        double o = Math.Min(z, k + 1) - Math.Max(a, k);
                        if (o <= 0) continue;
                        sum += src[k] * o;
                        cover += o;
                    }
                    dst[i] = cover > 0 ? (float)(sum / cover) : 0f;
                }
            }
            else
            {
                // Upsampling interpolates linearly between neighbours and repeats the last sample
                // at the end. From 8 kHz to 16 kHz, dst[1] = (src[0] + src[1]) / 2.
                for (int i = 0; i < outLen; i++)
                {
                    double x = i * ratio;
                    int a = (int)x;
                    int b = Math.Min(src.Length - 1, a + 1);
                    double t = x - a;
                    dst[i] = (float)(src[a] * (1 - t) + src[b] * t);
                }
            }
            return dst;
        }

        public static PcmAudio ToPipelineRate(PcmAudio a)
        {
            // Audio already at 16 kHz comes back as the same instance.
            return a.Rate == 16000
                ? a
                : new PcmAudio(Resample(a.Samples, a.Rate, 16000), 16000);
        }
    }
}
