/*
 * Rebuilds a meeting folder's speech parts from its two Opus tracks. Run opens an OggOpusReader
 * for each track that exists and is not empty, deletes earlier part files, then reads one second
 * at a time from every reader. It sums the samples in an int buffer, clamps them to 16 bits and
 * streams them into numbered .tmp files. Seal writes each WAV header, renames the file and records
 * it in the Result. Any exception during writing removes all part files and is rethrown; the
 * readers are disposed in every case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solrivel.Recorder.Audio
{
    /// <summary>Speech export: decodes both tracks at 16 kHz, sums them and
    /// cuts the mix into speech-NNN.wav parts (PCM16, mono).</summary>
    internal static class SpeechExport
    {
        /// <summary>
        /// The same prefix matches both finished parts and their .tmp files, so deleting by it
        /// removes both.
        /// </summary>
        public const string Prefix = "speech-";
        public const int DefaultPartSec = 3600;
        public const int MinPartSec = 60, MaxPartSec = 6000;

        private static readonly string[] Tracks = { "loopback.opus", "mic.opus" };

        public static string PartName(int index)
        {
            // "000" pads to at least three digits: 7 gives speech-007.wav, and 1000 gives
            // speech-1000.wav.
            return Prefix + index.ToString("000") + ".wav";
        }

        public sealed class Result
        {
            public long DurationMs;
            /// <summary>
            /// The part length actually used, after clamping.
            /// </summary>
            public int PartSec;
            public int Damaged; // unreadable tracks plus damaged pages skipped, silence-filled
            /// <summary>
            /// File names only, relative to the meeting folder, in part order.
            /// </summary>
            public List<string> Files = new List<string>();
            public List<string> TracksUsed = new List<string>();
        }

        /// <summary>Mixes the meeting's tracks into parts of partSec seconds
        /// (clamped to 60..6000), replacing any earlier parts. Null when no
        /// track can be read or nothing was written; on a failure the parts
        /// written so far are removed.</summary>
        public static Result Run(string dir, int partSec = DefaultPartSec)
        {
            // For example, 30 becomes 60 and 9000 becomes 6000.
            partSec = Math.Max(MinPartSec, Math.Min(MaxPartSec, partSec));
            var readers = new List<OggOpusReader>();
            var res = new Result { PartSec = partSec };
            try
            {
                foreach (string track in Tracks)
                {
                    string path = Path.Combine(dir, track);
                    // Missing or empty tracks are skipped and not counted as damaged.
                    if (!File.Exists(path) || new FileInfo(path).Length == 0) continue;
                    // Only InvalidDataException from the reader's first-page check is counted and
                    // skipped. Any other exception leaves Run, and the finally disposes the
                    // readers opened so far.
                    try
                    {
                        // The sharing flags let other handles keep writing to or deleting the
                        // track while it is read.
                        readers.Add(new OggOpusReader(new FileStream(path, FileMode.Open, FileAccess.Read,
                            FileShare.ReadWrite | FileShare.Delete)));
                        res.TracksUsed.Add(track);
                    }
                    catch (InvalidDataException) { res.Damaged++; }
                }
                // This check comes before the deletion, so a folder with no readable track keeps
                // its earlier parts.
                if (readers.Count == 0) return null;
                // Removes old parts and stale .tmp files, because numbering restarts at 1.
                foreach (string f in Directory.GetFiles(dir, Prefix + "*")) File.Delete(f);

                const int rate = OggOpusReader.Rate;
                int[] mix = new int[rate];
                short[] pcm = new short[rate];
                byte[] outBytes = new byte[rate * 2];
                long partSamples = partSec * (long)rate;
                long samplesInPart = 0, total = 0;
                FileStream w = null;
                string tmp = null;
                try
                {
                    for (;;)
                    {
                        // mix is cleared every second, so a track that has ended adds zeros.
                        Array.Clear(mix, 0, rate);
                        int got = 0;
                        foreach (OggOpusReader r in readers)
                        {
                            // pcm is reused for each reader; only its first n entries are valid
                            // for this reader.
                            int n = r.Read(pcm, 0, rate);
                            for (int i = 0; i < n; i++) mix[i] += pcm[i];
                            // got follows the longest track, so mixing continues until every track
                            // has ended.
                            if (n > got) got = n;
                        }
                        // got is zero only when every reader is exhausted.
                        if (got == 0) break;
                        int off = 0;
                        while (off < got)
                        {
                            if (w == null)
                            {
                                tmp = Path.Combine(dir, PartName(res.Files.Count + 1) + ".tmp");
                                w = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
                                w.Write(new byte[44], 0, 44);
                                samplesInPart = 0;
                            }
                            int take = (int)Math.Min(got - off, partSamples - samplesInPart);
                            for (int i = 0; i < take; i++)
                            {
                                int sum = mix[off + i];
                                // Sums are clamped to 16 bits: 20,000 + 20,000 = 40,000 becomes
                                // 32767.
                                short v = sum > short.MaxValue ? short.MaxValue
                                    : sum < short.MinValue ? short.MinValue : (short)sum;
                                outBytes[i * 2] = (byte)v;
                                outBytes[i * 2 + 1] = (byte)(v >> 8);
                            }
                            w.Write(outBytes, 0, take * 2);
                            samplesInPart += take;
                            off += take;
                            total += take;
                            // Seal appends to res.Files, so the next part opens under the next
                            // index.
                            if (samplesInPart >= partSamples) Seal(ref w, ref tmp, samplesInPart, dir, res);
                        }
                    }
                    if (w != null) Seal(ref w, ref tmp, samplesInPart, dir, res);
                }
                catch
                {
                    // Closes the open part so its .tmp file can be deleted below.
                    if (w != null)
                    {
                        try { w.Dispose(); } catch (IOException) { }
                        w = null;
                    }
                    foreach (string f in Directory.GetFiles(dir, Prefix + "*"))
                    {
                        try { File.Delete(f); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                    // Rethrows the original exception; errors during cleanup are ignored.
                    throw;
                }
                // Truncated to whole milliseconds of the longest track, including silence filled
                // in for gaps.
                res.DurationMs = total * 1000 / rate;
                // Adds each reader's skipped pages and bad packets to the count of tracks that
                // could not be opened.
                foreach (OggOpusReader r in readers) res.Damaged += r.Damaged;
                // Returns null when no part was written, which happens when every readable track
                // yields no samples.
                return res.Files.Count == 0 ? null : res;
            }
            finally
            {
                foreach (OggOpusReader r in readers) r.Dispose();
            }
        }

        /// <summary>
        /// Writes the 44-byte header for 16 kHz mono 16-bit PCM, forces the data to disk and closes
        /// the stream. It then renames the .tmp file to the next part name, appends that name to
        /// res.Files and clears w and tmp through ref.
        /// </summary>
        private static void Seal(ref FileStream w, ref string tmp, long samples, string dir, Result res)
        {
            long dataBytes = samples * 2;
            var head = new MemoryStream(44);
            var bw = new BinaryWriter(head, Encoding.ASCII);
            bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write((uint)(36 + dataBytes));
            bw.Write(Encoding.ASCII.GetBytes("WAVEfmt ")); bw.Write(16); bw.Write((short)1); bw.Write((short)1);
            bw.Write(OggOpusReader.Rate); bw.Write(OggOpusReader.Rate * 2); bw.Write((short)2); bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write((uint)dataBytes);
            bw.Flush();
            w.Position = 0;
            w.Write(head.ToArray(), 0, 44);
            w.Flush(true);
            w.Dispose();
            w = null;
            string name = PartName(res.Files.Count + 1);
            File.Move(tmp, Path.Combine(dir, name));
            tmp = null;
            res.Files.Add(name);
        }
    }
}
