// Stand-in for the cloud speech-to-text services (see SpeechServer.cs): what the stand-in
// "hears" in the audio it is sent, one stretch of sound at a time.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Solrivel.Stubs.Speech
{
    /// <summary>One stretch of sound: where it starts and ends, in seconds, and its level in dBFS.</summary>
    public sealed class Stretch
    {
        public double Start;
        public double End;
        public int LevelDb;

        /// <summary>The text the stand-in "hears" for this stretch: its time span and level.</summary>
        public string Text =>
            string.Format(CultureInfo.InvariantCulture, "sound from {0:0.0} to {1:0.0} seconds at {2} dB", Start, End, LevelDb);
    }

    /// <summary>
    /// Finds the stretches of sound in 16-bit PCM: 20 ms frames louder than -45 dBFS, with gaps
    /// under 0.3 s joined and stretches under 0.1 s dropped.
    /// </summary>
    public static class Sound
    {
        private const double FrameSec = 0.02;
        private const double ThresholdDb = -45;
        private const double JoinGapSec = 0.3;
        private const double MinStretchSec = 0.1;

        /// <summary>Reads a RIFF/WAVE file of 16-bit PCM; several channels are averaged.</summary>
        public static List<Stretch> FromWav(byte[] wav)
        {
            using var r = new BinaryReader(new MemoryStream(wav));
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "RIFF") throw new InvalidDataException("not RIFF");
            r.ReadInt32();
            if (Encoding.ASCII.GetString(r.ReadBytes(4)) != "WAVE") throw new InvalidDataException("not WAVE");
            int channels = 1, rate = 16000, bits = 16;
            while (r.BaseStream.Position + 8 <= r.BaseStream.Length)
            {
                string id = Encoding.ASCII.GetString(r.ReadBytes(4));
                int size = r.ReadInt32();
                if (id == "fmt ")
                {
                    byte[] fmt = r.ReadBytes(size);
                    channels = BitConverter.ToInt16(fmt, 2);
                    rate = BitConverter.ToInt32(fmt, 4);
                    bits = BitConverter.ToInt16(fmt, 14);
                }
                else if (id == "data")
                {
                    if (bits != 16) throw new InvalidDataException("not 16-bit PCM");
                    byte[] data = r.ReadBytes(Math.Min(size, (int)(r.BaseStream.Length - r.BaseStream.Position)));
                    return FromPcm16(data, rate, channels);
                }
                else r.BaseStream.Position += size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        /// <summary>Raw little-endian 16-bit samples, as Google's LINEAR16 carries them.</summary>
        public static List<Stretch> FromPcm16(byte[] pcm, int rate, int channels = 1)
        {
            int count = pcm.Length / 2 / Math.Max(1, channels);
            int frame = Math.Max(1, (int)(rate * FrameSec));
            var loud = new List<(double Start, double End, double Power)>();
            for (int f = 0; f * frame < count; f++)
            {
                int from = f * frame, to = Math.Min(count, from + frame);
                double sum = 0;
                for (int i = from; i < to; i++)
                {
                    double v = 0;
                    for (int c = 0; c < channels; c++) v += BitConverter.ToInt16(pcm, (i * channels + c) * 2);
                    v /= channels * 32768.0;
                    sum += v * v;
                }
                double power = sum / (to - from);
                if (Db(power) > ThresholdDb) loud.Add(((double)from / rate, (double)to / rate, power));
            }

            var stretches = new List<Stretch>();
            int k = 0;
            while (k < loud.Count)
            {
                double start = loud[k].Start, end = loud[k].End, power = loud[k].Power;
                int frames = 1;
                while (k + 1 < loud.Count && loud[k + 1].Start - end < JoinGapSec)
                {
                    k++;
                    end = loud[k].End;
                    power += loud[k].Power;
                    frames++;
                }
                k++;
                if (end - start >= MinStretchSec)
                    stretches.Add(new Stretch { Start = start, End = end, LevelDb = (int)Math.Round(Db(power / frames)) });
            }
            return stretches;
        }

        private static double Db(double power) => power <= 0 ? -120 : 10 * Math.Log10(power);
    }
}
