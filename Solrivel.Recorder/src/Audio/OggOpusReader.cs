using System;
using System.IO;
using Concentus;

namespace Solrivel.Recorder.Audio
{
    /// <summary>Streams Opus tracks as 16 kHz speech PCM (the capture rate):
    /// Ogg pages are found by their capture pattern - a damaged page is
    /// skipped and counted in Damaged, its packets dropped, and playback
    /// continues even to EOF. Ogg positions count 48 kHz decoder samples; the
    /// reader rescales them, zero-fills the skipped stretch as "decoded" time
    /// and clips OpusHead pre-skip. The only refusal is a broken first page:
    /// that one is not a recording at all.</summary>
    internal sealed class OggOpusReader : IDisposable
    {
        public const int Rate = 16000;
        /// <summary>
        /// 48000 / 16000 = 3, so granule 48,000 corresponds to 16,000 output samples.
        /// </summary>
        private const int RateFactor = 48000 / Rate; // Ogg granulepos counts 48 kHz decoder samples
        private const int MaxFrame = 120 * Rate / 1000; // the longest Opus frame (120 ms)
        /// <summary>
        /// 10 * 60 * 16000 = 9,600,000 samples; a larger jump in position is not filled with
        /// silence.
        /// </summary>
        private const long MaxGapSamples = 10 * 60 * Rate; // an Ogg gap over 10 min is corruption, not time
        private readonly Stream _in;
        private readonly IOpusDecoder _dec;
        private readonly MemoryStream _partial = new MemoryStream(); // continued packet, reused
        private readonly short[] _frame = new short[MaxFrame];
        /// <summary>
        /// Room for 64 maximal frames at the start; Grow doubles it when a page holds more.
        /// </summary>
        private short[] _ready = new short[MaxFrame * 64];
        private int _readyPos, _readyLen;
        private long _silencePending, _skip, _decoded;
        private int _headers; // 0 = expecting OpusHead, 1 = expecting OpusTags
        private bool _end;
        public int Damaged { get; private set; }
        public long SamplesRead { get; private set; }

        public OggOpusReader(Stream input)
        {
            _in = input;
            _dec = OpusCodecFactory.CreateDecoder(Rate, 1);
            // The first page must carry a valid OpusHead, otherwise the stream is refused
            // outright.
            if (!ReadPage() || _headers == 0)
                throw new InvalidDataException("not an Ogg/Opus stream");
        }

        /// <summary>Reads up to count samples; returns the number written (less
        /// than count only at end of data).</summary>
        public int Read(short[] buf, int offset, int count)
        {
            int written = 0;
            while (written < count)
            {
                // Gap silence is served before any decoded audio, so it lands where the lost pages
                // were.
                if (_silencePending > 0)
                {
                    int z = (int)Math.Min(_silencePending, count - written);
                    Array.Clear(buf, offset + written, z);
                    _silencePending -= z;
                    written += z;
                    continue;
                }
                if (_readyPos < _readyLen)
                {
                    int t = Math.Min(_readyLen - _readyPos, count - written);
                    Array.Copy(_ready, _readyPos, buf, offset + written, t);
                    _readyPos += t;
                    written += t;
                    continue;
                }
                // Only reached after both buffers are drained, so no audio is lost when the end is
                // hit.
                if (_end) break;
                _readyPos = _readyLen = 0;
                if (!ReadPage()) _end = true;
            }
            SamplesRead += written;
            return written;
        }

        /// <summary>Reads the next page and decodes its packets into the ready
        /// buffer; false at a clean end of data. Pages that fail their CRC are
        /// skipped; a lost capture pattern is found again by streaming search.</summary>
        private bool ReadPage()
        {
            var head = new byte[27];
            for (;;)
            {
                if (!Fill(head, 0, 27)) return false; // clean EOF / lost stream
                if (head[0] != 'O' || head[1] != 'g' || head[2] != 'g' || head[3] != 'S')
                {
                    // Before the headers any damage means the stream is refused, with no resync.
                    if (_headers == 0) throw new InvalidDataException("not an Ogg/Opus stream");
                    Damaged++;
                    if (!Resync(head)) return false;
                }
                int nSeg = head[26];
                var seg = new byte[nSeg];
                if (!Fill(seg, 0, nSeg)) return false;
                int dataLen = 0;
                foreach (byte s in seg) dataLen += s;
                var page = new byte[27 + nSeg + dataLen];
                Array.Copy(head, 0, page, 0, 27);
                Array.Copy(seg, 0, page, 27, nSeg);
                if (!Fill(page, 27 + nSeg, dataLen)) return false;
                uint crc = BitConverter.ToUInt32(page, 22);
                // The CRC is computed with its own field zeroed, as when it was written.
                page[22] = page[23] = page[24] = page[25] = 0;
                if (Crc(page) != crc)
                {
                    if (_headers == 0) throw new InvalidDataException("damaged Ogg header");
                    Damaged++;
                    // A packet continued from a rejected page cannot be completed, so its fragment
                    // is dropped.
                    _partial.SetLength(0); // continuation may be broken
                    continue;
                }
                // Packets: reassemble across segments; a 255-byte segment means continuation.
                long granule = BitConverter.ToInt64(page, 6);
                int pos = 27 + nSeg;
                for (int i = 0; i < nSeg; i++)
                {
                    _partial.Write(page, pos, seg[i]);
                    pos += seg[i];
                    // A segment shorter than 255 ends a packet; a page whose last segment is 255
                    // leaves the fragment in _partial for the next page.
                    if (seg[i] != 255)
                    {
                        Packet(_partial.ToArray());
                        _partial.SetLength(0);
                    }
                }
                // Positions count 48 kHz decoding-clock samples, speech counts
                // 16 kHz: a position ahead of what was decoded is a gap a
                // damaged page cost. Its silence is zero-filled up to the
                // position - so _decoded keeps pace with it - and the zeros are
                // served before the resume page's own audio.
                if (_headers >= 2 && granule > 0)
                {
                    // Example: granule 96,000 gives 32,000; with 30,000 decoded, 2,000 samples of
                    // silence are added.
                    long gap = granule / RateFactor - _decoded;
                    if (gap > 0 && gap <= MaxGapSamples) { _decoded += gap; _silencePending += gap; }
                }
                break;
            }
            return true;
        }

        private void Packet(byte[] p)
        {
            if (_headers == 0)
            {
                if (p.Length < 19 || Ascii(p, 0, 8) != "OpusHead") throw new InvalidDataException("not an Ogg/Opus stream");
                if (p[9] != 1) throw new InvalidDataException("not a mono track");
                // Pre-skip is stored in 48 kHz samples: 312 becomes 104 output samples.
                _skip = BitConverter.ToUInt16(p, 10) / RateFactor;
                _headers = 1;
                return;
            }
            if (_headers == 1)
            {
                // A packet that is not OpusTags is still taken as the second header slot and then
                // falls through to be decoded as audio.
                _headers = 2;
                if (p.Length >= 8 && Ascii(p, 0, 8) == "OpusTags") return;
            }
            if (p.Length == 0) return;
            int n;
            try
            {
                n = _dec.Decode(p, _frame, MaxFrame, false);
            }
            catch (Exception e) when (!(e is OutOfMemoryException))
            {
                Damaged++; // one bad packet becomes frame-sized silence
                // 20 ms at 16 kHz is 320 samples of silence; the real frame length is unknown.
                Emit(null, Rate * 20 / 1000);
                return;
            }
            Emit(_frame, n);
        }

        private void Emit(short[] src, int n)
        {
            // Counted before pre-skip clipping, so _decoded follows the granule clock, which
            // includes the pre-skip.
            _decoded += n;
            int skip = (int)Math.Min(_skip, n);
            _skip -= skip;
            int keep = n - skip;
            if (keep <= 0) return;
            Grow(keep);
            if (src == null) Array.Clear(_ready, _readyLen, keep);
            else Array.Copy(src, skip, _ready, _readyLen, keep);
            _readyLen += keep;
        }

        private void Grow(int more)
        {
            if (_readyLen + more <= _ready.Length) return;
            Array.Resize(ref _ready, Math.Max(_ready.Length * 2, _readyLen + more));
        }

        private bool Fill(byte[] b, int offset, int count)
        {
            int at = 0;
            while (at < count)
            {
                int n = _in.Read(b, offset + at, count - at);
                // A short read at the end returns false, so a truncated last page is treated as a
                // clean end.
                if (n <= 0) return false;
                at += n;
            }
            return true;
        }

        /// <summary>Slides forward to the next capture pattern, scanning the
        /// bytes already read as well (a pattern may start inside them): after
        /// the call head holds a full 27-byte header starting with "OggS".
        /// False at the end of the stream.</summary>
        private bool Resync(byte[] head)
        {
            int have = 27, searchFrom = 1;
            for (;;)
            {
                int hit = -1;
                for (int i = searchFrom; i + 3 < have; i++)
                    if (head[i] == 'O' && head[i + 1] == 'g' && head[i + 2] == 'g' && head[i + 3] == 'S') { hit = i; break; }
                // With no match, the last 3 bytes are kept because a pattern may straddle into the
                // next bytes read.
                int keep = hit >= 0 ? have - hit : 3;
                Array.Copy(head, have - keep, head, 0, keep);
                if (!Fill(head, keep, 27 - keep)) return false;
                have = 27;
                searchFrom = 0;
                // After a hit the head array is refilled to a full 27 bytes before the function
                // returns.
                if (hit >= 0) return true;
            }
        }

        /// <summary>
        /// Stream close errors are ignored so disposal never throws IOException.
        /// </summary>
        public void Dispose() { try { _in.Dispose(); } catch (IOException) { } }

        private static string Ascii(byte[] b, int o, int n) { return System.Text.Encoding.ASCII.GetString(b, o, n); }

        /// <summary>Ogg CRC-32 (polynomial 0x04C11DB7, unreflected) over the whole page.</summary>
        private static readonly uint[] Table = BuildTable();
        private static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int k = 0; k < 8; k++) r = (r & 0x80000000u) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
                t[i] = r;
            }
            return t;
        }
        private static uint Crc(byte[] d)
        {
            uint c = 0;
            for (int i = 0; i < d.Length; i++) c = (c << 8) ^ Table[(int)((c >> 24) & 0xFF) ^ d[i]];
            return c;
        }
    }
}
