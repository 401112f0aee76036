using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.IO;
using System.Threading;
using Solrivel.Recorder.Core;

/// Screen capture as a sequence of SHORT H.264/MP4 segments.
///
/// The problem this solves: a session is 750,000 frames, and an MP4's frame
/// index is written ONCE at finalisation. MF buffers the whole index in memory
/// and rewrites it at the very end, so a 6608x3276 session wrote a 10.7 GB file
/// stuck at 0KB for 52 minutes — the index rewrite at EOS hung (the small-frame
/// 100-frame test, same code, finished in ms). Capping each file at a few
/// seconds is the robust structural fix: an index is then a handful of frames
/// and finalises instantly, a crash loses at most one segment, and transcode/
/// export handle ONE bounded segment at a time instead of one 10 GB file.
///
/// Each segment is a fresh sink writer, so its first frame is a keyframe and
/// any frame is a valid segment start.
///
/// Single-threaded: Write + EOS + Dispose all come from the screen pump.
/// This does NOT touch the camera encoder — that one is untouched and working.
namespace Solrivel.Recorder.Screen
{
    internal sealed class MfH264Encoder : IVideoEncoder
    {
        IMFSinkWriter _w;
        readonly int _width, _height;
        readonly long _durationHns;
        bool _closed, _wrote;

        /// Milliseconds of video per segment.
        public const long SegmentMs = 5000L;

        long segStartMs;
        string curPath;
        int segIndex = 1;
        int segFrames;
        bool segNoted;
        bool hw = true;

        readonly string _path;
        readonly int _fps, _bitrate;
        readonly ISegmentFiles _files;
        readonly EncoderFaults _faults;

        public string Mode { get; private set; }

        /// Segments MF produced but left at 0 bytes (not even a header: without
        /// its moov the file isn't a video at all). Reported LOUDLY by RecorderCli
        /// rather than silently deleted — a silently-absent file is how a missing
        /// recording goes undiagnosed.
        public IReadOnlyList<string> EmptySegmentsLeft { get { return _leftEmpty; } }
        readonly System.Collections.Generic.List<string> _leftEmpty =
            new System.Collections.Generic.List<string>();

        public MfH264Encoder(string path, int width, int height, int fps = 2,
                             int bitrate = 250_000,
                             ISegmentFiles files = null, EncoderFaults faults = null)
        {
            _path = path;
            _fps = fps;
            _bitrate = bitrate;
            _files = files ?? new RealSegmentFiles();
            _faults = faults;
            // Clearing the low bit drops one pixel from an odd size, e.g. 1757 becomes 1756;
            // WriteCore accepts frames one wider or taller for that reason.
            _width = width & ~1;     // H.264 demands even dimensions (crop, not scale)
            _height = height & ~1;
            // Per-frame duration in 100 ns units, e.g. 2 fps gives 5,000,000; Math.Max keeps a
            // zero or negative fps from dividing by zero.
            _durationHns = 10_000_000L / Math.Max(1, fps);
            MF.MFStartup(0x20070 /*MF_VERSION*/, 0);

            // 2026-06: the GPU path does not just reject rgb32 — for a 72x32 frame it
            // silently drops WriteSample, producing a file with NO moov (Microsoft's
            // demux cursor then throws E_POINTER forever). Software H.264 round-trips
            // that exact frame. Never again trust "it opened" as proof of a working
            // encoder — prove it with a real sample, and fall back if it can't.
            try
            {
                // Software is tried first and hardware only after it throws; Mode records which
                // one ended up open, and Write uses it to decide whether a later fallback is still
                // allowed.
                try
                {
                    Open(path, fps, bitrate, hardware: false);
                    Mode = "media-foundation-software";
                }
                catch (COMException softFail)
                {
                    firstError = "software: " + hardwareErr(softFail);
                    // The failed writer must be released and its partial file deleted before the
                    // same path is reopened for hardware.
                    ReleaseWriter();
                    try { File.Delete(path); } catch { }
                    Open(path, fps, bitrate, hardware: true);
                    Mode = "media-foundation";
                }
            }
            catch (Exception e)
            {
                // Any failure, including the hardware retry, releases the writer and undoes
                // MFStartup, so a constructor that throws leaves nothing running.
                ReleaseWriter();
                try { MF.MFShutdown(); } catch { }
                throw new InvalidOperationException(
                    "at " + step + " (hardware try: " + firstError + "): " + e.Message, e);
            }
        }

        /// Segment 1 keeps the bare name (so a 60-frame session is still one
        /// solrivel.screen.mp4); later ones get -002, -003 …
        string SegmentPath(int index)
        {
            // Index 2 gives "<name>-002.mp4" in the same directory; the extension is always .mp4,
            // whatever _path had.
            return index == 1
                ? _path
                : Path.Combine(Path.GetDirectoryName(_path),
                    Path.GetFileNameWithoutExtension(_path) + "-" + index.ToString("D3") + ".mp4");
        }

        /// One line per segment the moment it opens: file name + session offset.
        /// This is the recorder's ONLY reliable map from media time (frame.TMs) to
        /// the segment that holds it — the index's startMs is the CAMERA-CLOCK
        /// offset and matches nothing in a screen file (live-session bug).
        void Note(string file, long startMs)
        {
            try
            {
                // Appends one JSON line per segment, with the name written unescaped; a failure to
                // write is swallowed so logging never stops recording.
                File.AppendAllText(
                    Path.Combine(Path.GetDirectoryName(_path), "screen.segments.jsonl"),
                    "{\"file\":\"" + file + "\",\"startMs\":" + startMs + "}\n");
            }
            catch { }
        }

        string hardwareErr(Exception e) { return "at " + step + ": " + e.Message; }

        /// Which attribute/activate call died on the failing machine — if applicable.
        string step = "";
        string firstError = "";
        public string LastStep { get { return step; } }

        static void Release(object o) { if (o != null) { try { Marshal.FinalReleaseComObject(o); } catch { } } }

        /// Open a (new) sink writer for one segment file. Step-tagged like before:
        /// which call fails on the failing machine names the real codec problem.
        void Open(string path, int fps, int bitrate, bool hardware)
        {
            // Per-segment state is reset here, so every path through Open, including rotation and
            // fallback, starts with zero frames and no note written.
            curPath = path;
            hw = hardware;
            segFrames = 0;
            segNoted = false;
            IMFAttributes attrs = null;
            IMFMediaType ot = null, it = null;
            try
            {
                MF.MFCreateAttributes(out attrs, 4);
                Guid g = MF.ENABLE_HW; attrs.SetUINT32(ref g, hardware ? 1 : 0);
                g = MF.DISABLE_THROTTLING; attrs.SetUINT32(ref g, 1);
                g = MF.CONTAINER; Guid cont = MF.CONTAINER_MPEG4; attrs.SetGUID(ref g, ref cont);
                // The fault hook runs after the attributes are built but before the writer exists,
                // so a forced failure leaves _w null.
                _faults?.Open(hardware);

                step = "createwriter"; MF.MFCreateSinkWriterFromURL(path, IntPtr.Zero, attrs, out _w);

                // output: H.264 at the requested bitrate
                MF.MFCreateMediaType(out ot);
                SetGuid(ot, MF.MAJOR_TYPE, MF.VIDEO);
                SetGuid(ot, MF.SUBTYPE, MF.H264);
                SetU32(ot, MF.AVG_BITRATE, bitrate);
                // A keyframe at most every two seconds of frames, e.g. 4 frames at 2 fps; Math.Max
                // keeps it at least 1.
                SetU32(ot, MF.MAX_KEYFRAME_SPACING, Math.Max(1, fps * 2));
                SetU32(ot, MF.INTERLACE_MODE, 2 /*progressive*/);
                SetU64(ot, MF.FRAME_SIZE, MF.Pack(_width, _height));
                SetU64(ot, MF.FRAME_RATE, MF.Pack(fps, 1));
                SetU64(ot, MF.PIXEL_ASPECT, MF.Pack(1, 1));
                // step is updated before each fallible call, so an exception message names the
                // call that failed.
                step = "addstream"; int stream;
                _w.AddStream(ot, out stream);

                // input: packed BGRA, monotonic, media-valued time (hns from caller)
                MF.MFCreateMediaType(out it);
                SetGuid(it, MF.MAJOR_TYPE, MF.VIDEO);
                SetGuid(it, MF.SUBTYPE, MF.RGB32);
                SetU32(it, MF.INTERLACE_MODE, 2);
                SetU64(it, MF.FRAME_SIZE, MF.Pack(_width, _height));
                SetU64(it, MF.FRAME_RATE, MF.Pack(fps, 1));
                SetU64(it, MF.PIXEL_ASPECT, MF.Pack(1, 1));
                step = "setinput"; _w.SetInputMediaType(stream, it, null);

                step = "begin"; _w.BeginWriting();
            }
            finally
            {
                Release(attrs);
                Release(ot);
                Release(it);
            }
        }

        static void SetGuid(IMFAttributes a, Guid key, Guid v) { a.SetGUID(ref key, ref v); }
        static void SetU32(IMFAttributes a, Guid key, int v) { a.SetUINT32(ref key, v); }
        static void SetU64(IMFAttributes a, Guid key, long v) { a.SetUINT64(ref key, v); }

        public void Write(Frame f, long mediaMs)
        {
            try
            {
                WriteCore(f, mediaMs);
            }
            catch (COMException ex)
            {
                // Carry the failing step AND the exact COM call site — without it
                // a failed hammer session says nothing about rotation.
                throw new InvalidOperationException(
                    "video encoder [" + firstError + "] step '" + step + "' (" + Mode + ", 0x" +
                    ex.ErrorCode.ToString("X8") + "): " + ex.Message +
                    " @ " + ex.StackTrace.Split('\n')[0].Trim(), ex);
            }
        }

        void WriteCore(Frame f, long mediaMs)
        {
            if (_closed) return;
            // A frame may be one pixel larger than the even encoder size; only _width columns and
            // _height rows are copied, and anything bigger is rejected.
            if (f.Width != _width && f.Width != _width + 1 ||
                f.Height != _height && f.Height != _height + 1)
                throw new InvalidOperationException("frame size changed");

            // Rotation only after a sample has been written, so the first segment is never closed
            // empty; e.g. at 5000 ms into a segment the next frame starts a new file.
            if (_wrote && mediaMs - segStartMs >= SegmentMs) Rotate(mediaMs);

            int stride = _width * 4;       // we copy exactly _width: ONE definition,
                                           // so buffer length == the charted SetCurrentLength
            int total = stride * _height;
            IMFMediaBuffer buf = null; IMFSample samp = null;
            try
            {
                MF.MFCreateMemoryBuffer(total, out buf);
                IntPtr p; int maxLen, curLen;
                buf.Lock(out p, out maxLen, out curLen);
                try
                {
                    for (int y = 0; y < _height; y++)
                        Marshal.Copy(f.Bgra, y * f.Width * 4, p + (_height - 1 - y) * stride, stride);
                }
                finally { buf.Unlock(); }
                buf.SetCurrentLength(total);

                MF.MFCreateSample(out samp);
                samp.AddBuffer(buf);
                // Timestamps restart at zero in each segment, e.g. mediaMs 12500 in a segment that
                // started at 10000 gives 25,000,000 hns.
                samp.SetSampleTime((mediaMs - segStartMs) * 10_000L);   // hns, segment-relative
                samp.SetSampleDuration(_durationHns);
                try
                {
                    step = "write";
                    _faults?.Sample(hw, !_wrote);
                    _w.WriteSample(0, samp);
                }
                catch (COMException ex) when (!_wrote && Mode == "media-foundation-software")
                {
                    // Opened fine, refused the first sample: reopen the same file on
                    // the hardware encoder and write the sample there, rather than
                    // writing a header on an empty encoder and calling it success.
                    // firstError keeps the failed attempt, so a fallback that still
                    // failed says which face it had.
                    firstError = "software write 0x" + ex.ErrorCode.ToString("X8") + ": " + ex.Message;
                    ReleaseWriter();
                    try { File.Delete(curPath); } catch { }
                    Open(curPath, _fps, _bitrate, hardware: true);
                    Mode = "media-foundation";
                    // The same sample object is written to the new writer, so no frame is lost
                    // across the switch.
                    _faults?.Sample(true, true);
                    _w.WriteSample(0, samp);
                }
                _wrote = true;
                segFrames++;
                // A segment is logged only once its first frame succeeds, so a file that never got
                // a sample gets no entry.
                if (!segNoted) { segNoted = true; Note(Path.GetFileName(curPath), segStartMs); }
            }
            finally
            {
                Release(samp);
                Release(buf);
            }
        }

        // ---- segment rotation ----

        internal void Rotate(long mediaMs)
        {
            // The old writer must be finalised and released before the next file opens; the new
            // segment keeps the current hardware or software choice.
            FinishSegment();             // index written, moov in place, file closed
            segIndex++;
            segStartMs = mediaMs;
            Open(SegmentPath(segIndex), _fps, _bitrate, hw);
        }

        void FinishSegment()
        {
            // Finalize errors are swallowed so the writer is always released and the empty-file
            // check still runs.
            try { _w?.DoFinalize(); } catch { }
            ReleaseWriter();
            string p = curPath;
            curPath = null;
            if (p == null) return;
            try
            {
                if (!_files.Exists(p)) return;
                // Zero frames counts as empty even if the file has bytes, since a header alone has
                // no video.
                bool empty = segFrames == 0 || _files.Length(p) == 0;
                if (empty) DeleteEmptySegment(p);
            }
            catch { }
        }

        /// A zero-length segment is removed, and that fact is never hidden.
        /// Three attempts absorb the transient sharing violation a virus scanner
        /// or indexer may hold for an instant right after the file closes. If the
        /// file is STILL there it is left in place and reported — deleting
        /// silently is exactly how a recording disappears.
        void DeleteEmptySegment(string p)
        {
            // Each attempt is checked by Exists rather than by whether Delete threw, with 30 ms
            // between tries, about 90 ms at most.
            for (int i = 0; i < 3; i++)
            {
                try { _files.Delete(p); } catch { }
                bool gone = false;
                try { gone = !_files.Exists(p); } catch { }
                if (gone) return;
                Thread.Sleep(30);
            }
            _leftEmpty.Add(p);
        }

        void ReleaseWriter() { if (_w != null) { Release(_w); _w = null; } }

        /// Finalisation is on the recording thread by design (the coordinator's
        /// contract). A watchdog cannot be bolted on WITHOUT a cross-thread
        /// Dispose race — tearing the writer out from under a mid-finalise encoder.
        /// The 540s hang was cured by the cap instead.
        public void Dispose()
        {
            // Repeated Dispose calls are ignored, so MFShutdown is paired with the constructor's
            // MFStartup only once.
            if (_closed) return;
            _closed = true;
            FinishSegment();
            try { MF.MFShutdown(); } catch { }
        }
    }
}
