/*
 * Encodes 16 kHz mono 16-bit PCM into an Ogg Opus stream. The constructor writes the OpusHead and
 * OpusTags pages. Write collects samples into 320-sample frames, and EncodeFrame turns each full
 * frame into a packet queued in _packets. WritePendingPage emits the queue as one page when the
 * packet count is reached or the 255-segment limit would be exceeded. Close encodes any partial
 * frame, writes the end-of-stream page and disposes the output; Write throws after that.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Concentus;
using Concentus.Enums;

namespace Solrivel.Recorder.Audio
{
    /// <summary>Minimal Ogg Opus encoder (RFC 7845): 20 ms speech-rate frames,
    /// one page per ~1 s (configurable), encoder lookahead as pre-skip.</summary>
    internal sealed class OggOpusWriter : IDisposable
    {
        public const int Rate = 16000;
        public const int FrameSamples = 320; // 20 ms at 16 kHz
        private const int OggRateFactor = 48000 / Rate;
        private readonly Stream _out;
        private readonly short[] _frame = new short[FrameSamples];
        private readonly List<byte[]> _packets = new List<byte[]>();
        private readonly byte[] _encBuf = new byte[1275]; // largest Opus packet
        private readonly IOpusEncoder _enc;
        /// <summary>
        /// _preSkip48 is in 48 kHz units. _framesPerPage is the number of packets per page.
        /// </summary>
        private readonly int _preSkip48, _framesPerPage;
        /// <summary>
        /// A random stream serial, stamped on every page.
        /// </summary>
        private readonly uint _serial;
        private readonly bool _flushToDisk;
        /// <summary>
        /// _frameFill counts the samples waiting in _frame. _pageSegments counts the lacing values
        /// queued for the next page.
        /// </summary>
        private int _frameFill, _pageSegments;
        /// <summary>
        /// The 48 kHz sample count of every packet already paged, not including the pre-skip.
        /// </summary>
        private long _granule;
        /// <summary>
        /// The sequence number of the next page, which also serves as PageCount.
        /// </summary>
        private uint _seq;
        private bool _closed;
        /// <summary>
        /// Counts every sample passed to Write, including those still held in a partial frame.
        /// </summary>
        public long SamplesWritten { get; private set; }
        /// <summary>
        /// Total bytes of all pages written, header pages included.
        /// </summary>
        public long BytesWritten { get; private set; }
        public int PageCount { get { return (int)_seq; } }

        public OggOpusWriter(Stream output, int bitrate = 16000,
            double flushSeconds = 1.0, bool flushToDisk = true)
        {
            _out = output;
            _flushToDisk = flushToDisk;
            _enc = OpusCodecFactory.CreateEncoder(Rate, 1, OpusApplication.OPUS_APPLICATION_VOIP);
            _enc.Bitrate = bitrate;
            // Header pre-skip in 48 kHz decoder samples: the encoder's
            // lookahead at 16 kHz x 3.
            _preSkip48 = _enc.Lookahead * OggRateFactor;
            // Rate/FrameSamples is 50 frames per second. So 1.0 s gives 50 packets per page, 0.25
            // s gives 12.5, which rounds to even as 12, and any value that rounds to 0 becomes 1.
            _framesPerPage = Math.Max(1, (int)Math.Round(flushSeconds * (Rate / FrameSamples)));
            _serial = (uint)new Random().Next();
            // The headers go out first, so the stream starts with the beginning-of-stream page.
            WriteHeaders();
        }

        private void WriteHeaders()
        {
            var head = new MemoryStream();
            head.Write(Encoding.ASCII.GetBytes("OpusHead"), 0, 8);
            // OpusHead is 19 bytes: magic, version 1, one channel, pre-skip, input rate, gain 0
            // and mapping family 0.
            head.WriteByte(1); head.WriteByte(1); // version, channels
            head.Write(BitConverter.GetBytes((ushort)_preSkip48), 0, 2);
            head.Write(BitConverter.GetBytes((uint)Rate), 0, 4); // original rate (informational)
            head.Write(BitConverter.GetBytes((short)0), 0, 2);   // output gain
            head.WriteByte(0); // mapping family 0
            // 0x02 flags beginning of stream. Both header pages carry granule 0.
            WritePage(new List<byte[]> { head.ToArray() }, 0, 0x02);
            var tags = new MemoryStream();
            tags.Write(Encoding.ASCII.GetBytes("OpusTags"), 0, 8);
            // The vendor string is preceded by its 32-bit length and followed by a zero comment
            // count.
            byte[] vendor = Encoding.ASCII.GetBytes("Solrivel.Recorder");
            tags.Write(BitConverter.GetBytes(vendor.Length), 0, 4);
            tags.Write(vendor, 0, vendor.Length);
            tags.Write(BitConverter.GetBytes(0), 0, 4); // no user comments
            WritePage(new List<byte[]> { tags.ToArray() }, 0, 0x00);
            FlushDisk();
        }

        public void Write(short[] pcm, int offset, int count)
        {
            // Calling Write after Close throws.
            if (_closed) throw new ObjectDisposedException("OggOpusWriter");
            int done = 0;
            while (done < count)
            {
                // Copies only what fits in the current frame. For example, 500 samples into an
                // empty frame encode one frame and leave 180 buffered.
                int n = Math.Min(FrameSamples - _frameFill, count - done);
                Array.Copy(pcm, offset + done, _frame, _frameFill, n);
                _frameFill += n;
                done += n;
                if (_frameFill == FrameSamples)
                {
                    EncodeFrame();
                    _frameFill = 0;
                }
            }
            SamplesWritten += count;
        }

        /// <summary>Encodes the current frame and queues the packet. The packet
        /// is copied out of the encoder's buffer immediately: the next Encode
        /// call reuses _encBuf.</summary>
        private void EncodeFrame()
        {
            // Encode returns the packet length in bytes.
            int encoded = _enc.Encode(_frame, FrameSamples, _encBuf, _encBuf.Length);
            var packet = new byte[encoded];
            Array.Copy(_encBuf, packet, encoded);
            // Ogg lacing uses one 255 for each full 255 bytes, then a final value below 255. So 40
            // bytes take 1 segment, 255 bytes take 2 (255 then 0), and 600 bytes take 3.
            int segments = encoded / 255 + 1;
            // A page holds at most 255 lacing values, because the count is a single byte. The
            // queue is therefore paged before a packet that would overflow it, so no packet is
            // split across pages.
            if (_pageSegments + segments > 255) WritePendingPage(false);
            _packets.Add(packet);
            _pageSegments += segments;
            // The normal page boundary, reached when the queue holds _framesPerPage packets.
            if (_packets.Count >= _framesPerPage) WritePendingPage(false);
        }

        /// <summary>Writes the pending packets as one page whose granule
        /// counts every encoded sample plus the pre-skip.</summary>
        private void WritePendingPage(bool eos)
        {
            // An empty queue writes nothing, except for the end-of-stream page, which may carry no
            // packets.
            if (_packets.Count == 0 && !eos) return;
            // Each packet is 320 samples at 16 kHz, which is 960 at 48 kHz. After 50 packets the
            // granule is 48,000, and the page records 48,000 plus the pre-skip.
            _granule += _packets.Count * (long)FrameSamples * OggRateFactor;
            // 0x04 flags end of stream.
            WritePage(_packets, _preSkip48 + _granule, eos ? (byte)0x04 : (byte)0);
            _packets.Clear();
            _pageSegments = 0;
            FlushDisk();
        }

        private void FlushDisk()
        {
            _out.Flush();
            // Stream.Flush does not fsync (FileStream or otherwise) - a power
            // cut would still truncate the tail. Flush(true) makes each page
            // flush a real durability point.
            if (_flushToDisk && _out is FileStream fs) fs.Flush(true);
        }

        private void WritePage(List<byte[]> packets, long granule, byte type)
        {
            // Builds the lacing table with the same rule as EncodeFrame, so its size matches
            // _pageSegments.
            var segments = new List<byte>();
            int dataLen = 0;
            foreach (byte[] p in packets)
            {
                int left = p.Length;
                while (left >= 255) { segments.Add(255); left -= 255; }
                segments.Add((byte)left);
                dataLen += p.Length;
            }
            var page = new byte[27 + segments.Count + dataLen];
            // Page header layout: capture pattern, version 0, header type at 5, granule at 6,
            // serial at 14, sequence at 18, CRC at 22 and segment count at 26, followed by the
            // lacing table and the packet bytes.
            Encoding.ASCII.GetBytes("OggS").CopyTo(page, 0);
            page[4] = 0; page[5] = type;
            BitConverter.GetBytes(granule).CopyTo(page, 6);
            BitConverter.GetBytes(_serial).CopyTo(page, 14);
            BitConverter.GetBytes(_seq++).CopyTo(page, 18);
            page[26] = (byte)segments.Count;
            segments.CopyTo(page, 27);
            int dp = 27 + segments.Count;
            foreach (byte[] p in packets) { p.CopyTo(page, dp); dp += p.Length; }
            // The CRC is computed while bytes 22..25 are still zero from allocation, which the Ogg
            // checksum requires, and is then stored there.
            BitConverter.GetBytes(Crc(page)).CopyTo(page, 22);
            _out.Write(page, 0, page.Length);
            BytesWritten += page.Length;
        }

        /// <summary>
        /// _closed is set before any writing. A second call, or Dispose after a Close that threw,
        /// therefore does nothing.
        /// </summary>
        public void Close()
        {
            if (_closed) return;
            _closed = true;
            // The finally disposes the output even if encoding or writing the last page throws.
            try
            {
                if (_frameFill > 0)
                {
                    // Pads the rest of the frame with silence so it encodes at full length. The
                    // final granule counts these padding samples too.
                    Array.Clear(_frame, _frameFill, FrameSamples - _frameFill); // partial frame, zero-filled
                    EncodeFrame();
                    _frameFill = 0;
                }
                WritePendingPage(eos: true);
            }
            finally { _out.Dispose(); }
        }

        /// <summary>
        /// Only IOException is swallowed here; any other exception from Close propagates.
        /// </summary>
        public void Dispose() { try { Close(); } catch (IOException) { } }

        /// <summary>Ogg CRC-32: polynomial 0x04C11DB7, zero initial value,
        /// no reflection (table built at class init).</summary>
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// Entry i is byte i moved to the top byte and run through eight most-significant-bit-first
        /// shift-and-xor rounds.
        /// </summary>
        private static uint[] BuildTable()
        {
            var t = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint r = i << 24;
                for (int k = 0; k < 8; k++)
                    r = (r & 0x80000000u) != 0 ? (r << 1) ^ 0x04C11DB7 : r << 1;
                t[i] = r;
            }
            return t;
        }

        private static uint Crc(byte[] d)
        {
            uint c = 0;
            // Each step xors the top byte of c with the data byte and uses the result as the table
            // index.
            for (int i = 0; i < d.Length; i++) c = (c << 8) ^ Table[((c >> 24) & 0xFF) ^ d[i]];
            return c;
        }
    }
}
