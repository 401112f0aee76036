/*
 * Converts one media file into 16 kHz mono 16-bit WAV parts in a target folder, then prints a
 * one-line JSON result or a short error text and returns an exit code. Run checks the arguments
 * and opens a MediaFoundationReader. Write downmixes and resamples the decoded float samples and
 * streams them into numbered .tmp files. Seal fills in each file's WAV header and renames it to
 * its part name. If a failure happens after decoding has started, Clean deletes the files written
 * so far.
 */
using System;
using System.IO;
using System.Text;
using NAudio.Wave;

namespace Solrivel.Recorder.Audio
{
    /// <summary>"convert media file" — decode a media file with MediaFoundation
    /// into 16 kHz mono speech parts in <meeting folder>\speech-NNN.wav. Stdout
    /// on success: {"parts":N,"durationMs":N}; stderr on failure:
    /// decode | write | no audio. Exit codes 0..6.</summary>
    internal static class MediaImport
    {
        /// <summary>
        /// The sample rate of every part: Write resamples to it and Seal writes it into each WAV
        /// header.
        /// </summary>
        public const int Rate = 16000;

        public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
        {
            // args[0] is not read here. The source is args[1] and the folder is args[2]. Exit
            // codes up to this point: 2 for bad usage, 3 for a missing source, 5 if the folder
            // cannot be created.
            if (args.Length < 3) { stderr.WriteLine("usage: convert <media file> <meeting folder>"); return 2; }
            string src = args[1], dir = args[2];
            if (!File.Exists(src)) { stderr.WriteLine("source missing"); return 3; }
            try { Directory.CreateDirectory(dir); }
            catch (Exception e) { stderr.WriteLine("write: " + e.GetType().Name); return 5; }
            MediaFoundationReader reader;
            // The reader is created in its own try, so a file that cannot be opened or decoded
            // gives code 4 before anything is written.
            try { reader = new MediaFoundationReader(src); }
            catch (Exception e) { stderr.WriteLine("decode: " + e.GetType().Name); return 4; }
            using (reader)
            {
                // IO and access errors raised while writing give code 5, and any other exception
                // gives code 4. In both cases Clean runs first to remove the partial output.
                try
                {
                    int parts;
                    // Parts are cut at SpeechExport.DefaultPartSec seconds, so a 90-minute source
                    // gives one 60-minute part and one 30-minute part.
                    long ms = Write(reader.ToSampleProvider(), dir, SpeechExport.DefaultPartSec, out parts);
                    // A source that yields no samples never opens a file, so there is nothing to
                    // clean up.
                    if (parts == 0) { stderr.WriteLine("no audio"); return 6; }
                    stdout.WriteLine("{\"parts\":" + parts + ",\"durationMs\":" + ms + "}");
                    return 0;
                }
                catch (IOException e) { Clean(dir); stderr.WriteLine("write: " + e.GetType().Name); return 5; }
                catch (UnauthorizedAccessException e) { Clean(dir); stderr.WriteLine("write: " + e.GetType().Name); return 5; }
                catch (Exception e) { Clean(dir); stderr.WriteLine("decode: " + e.GetType().Name); return 4; }
            }
        }

        /// <summary>Mixes to mono, resamples to 16 kHz and writes WAV speech
        /// parts; returns total ms written.</summary>
        internal static long Write(ISampleProvider input, string dir, int partSec, out int parts)
        {
            ISampleProvider s = input;
            // Downmixing happens before resampling, so the resampler only ever sees one channel.
            if (s.WaveFormat.Channels > 1) s = new MonoMix(s);
            if (s.WaveFormat.SampleRate != Rate) s = new NAudio.Wave.SampleProviders.WdlResamplingSampleProvider(s, Rate);

            // With 3600 s this is 57,600,000 samples per part.
            long partSamples = partSec * (long)Rate;
            long samplesInPart = 0, total = 0;
            // Each read fills at most one second of samples. outBytes holds the same count as
            // 16-bit values, low byte first.
            float[] block = new float[Rate];
            byte[] outBytes = new byte[block.Length * 2];
            FileStream w = null;
            string tmp = null;
            parts = 0;
            int n;
            while ((n = s.Read(block, 0, block.Length)) > 0)
            {
                int off = 0;
                while (off < n)
                {
                    // A part is opened only when a sample is ready to write. If the total is an
                    // exact multiple of the part length, no empty trailing part is created.
                    if (w == null)
                    {
                        tmp = Path.Combine(dir, SpeechExport.PartName(parts + 1) + ".tmp");
                        w = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                        // These 44 zero bytes reserve space for the WAV header, which Seal
                        // overwrites once the data length is known.
                        w.Write(new byte[44], 0, 44);
                        samplesInPart = 0;
                    }
                    // Take only what still fits in the current part. Any rest of the block loops
                    // round and opens the next part.
                    int take = (int)Math.Min(n - off, partSamples - samplesInPart);
                    for (int i = 0; i < take; i++)
                    {
                        // Clamp to [-1,1], scale and round. For example, 0.5 gives 16383.5, which
                        // Math.Round's default round-half-to-even turns into 16384; 1.0 gives
                        // 32767.
                        short v = (short)Math.Round(Math.Max(-1f, Math.Min(1f, block[off + i])) * 32767f);
                        outBytes[i * 2] = (byte)v;
                        outBytes[i * 2 + 1] = (byte)(v >> 8);
                    }
                    w.Write(outBytes, 0, take * 2);
                    off += take;
                    samplesInPart += take;
                    total += take;
                    // parts+1 is the index of the file being sealed. parts is only incremented
                    // after Seal returns.
                    if (samplesInPart >= partSamples) { Seal(ref w, ref tmp, samplesInPart, dir, parts + 1); parts++; }
                }
            }
            // Seals the last, usually shorter, part.
            if (w != null) { Seal(ref w, ref tmp, samplesInPart, dir, parts + 1); parts++; }
            // Whole milliseconds, truncated: 24,000 samples gives 1500 ms, and 15 samples gives 0.
            return total * 1000 / Rate;
        }

        /// <summary>
        /// Finishes the current .tmp file. It writes the header, forces the data to disk, closes
        /// the stream, clears w and tmp through ref so the caller opens a fresh file next, and
        /// renames the file to its part name.
        /// </summary>
        private static void Seal(ref FileStream w, ref string tmp, long samples, string dir, int index)
        {
            long dataBytes = samples * 2;
            var head = new MemoryStream(44);
            var bw = new BinaryWriter(head, Encoding.ASCII);
            // RIFF size is the data length plus the 36 header bytes that follow the size field.
            // The fmt chunk is 16 bytes: PCM format 1, one channel, Rate, byte rate Rate*2, block
            // align 2, 16 bits.
            bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write((uint)(36 + dataBytes));
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(Rate); bw.Write(Rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write((uint)dataBytes);
            bw.Flush();
            w.Position = 0;
            w.Write(head.ToArray(), 0, 44);
            // The data reaches the disk before the rename makes the part visible under its final
            // name.
            w.Flush(true);
            w.Dispose();
            w = null;
            File.Move(tmp, Path.Combine(dir, SpeechExport.PartName(index)));
            tmp = null;
        }

        private static void Clean(string dir)
        {
            try
            {
                // The pattern matches both finished parts and .tmp files, since both start with
                // the prefix. Every error is swallowed so cleanup cannot replace the exit code
                // already chosen.
                foreach (string f in Directory.GetFiles(dir, SpeechExport.Prefix + "*"))
                    try { File.Delete(f); } catch (Exception) { }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Averages the interleaved channels of each frame into a single float. The output is IEEE
        /// float mono at the source's rate.
        /// </summary>
        private sealed class MonoMix : ISampleProvider
        {
            private readonly ISampleProvider _src;
            private readonly int _ch;
            private float[] _buf = new float[0];
            public MonoMix(ISampleProvider src) { _src = src; _ch = src.WaveFormat.Channels; WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(src.WaveFormat.SampleRate, 1); }
            public WaveFormat WaveFormat { get; }
            public int Read(float[] buffer, int offset, int count)
            {
                // Asks the source for count frames, which is count*_ch interleaved samples. The
                // scratch buffer only ever grows.
                int need = count * _ch;
                if (_buf.Length < need) _buf = new float[need];
                // Integer division drops an incomplete trailing frame.
                int got = _src.Read(_buf, 0, need) / _ch;
                for (int i = 0; i < got; i++)
                {
                    float sum = 0;
                    for (int c = 0; c < _ch; c++) sum += _buf[i * _ch + c];
                    // For example, stereo samples 0.2 and 0.6 become 0.4.
                    buffer[offset + i] = sum / _ch;
                }
                return got;
            }
        }
    }
}
