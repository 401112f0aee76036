using System;
using System.Drawing;
using Solrivel.Recorder.Core;

/// Captures one window's own pixels for the screen lane (ADR 0003, cap #1).
///
/// Record-my-own-line (2026-11): the Recorder captures exactly one
/// window; the user opens whatever windows they want and the lane records the
/// one they point at. Captures regardless of stacking/occlusion — only
/// minimized windows stop yielding frames, an honest limit.
///
/// Does NOT touch the microphone lane (per-lane fault isolation, ADR 0000).
namespace Solrivel.Recorder.Screen
{
    internal sealed class PrintWindowGrabber : IScreenGrabber
    {
        const uint PW_CLIENTONLY = 1, PW_RENDERFULLCONTENT = 2;

        /// Exposed so the auto-install poll can tell a window that has not
        /// opened YET from one it has already checked.
        public IntPtr Hwnd { get { return _hwnd; } }

        readonly IntPtr _hwnd;
        readonly bool _clientOnly;
        int _w, _h;

        /// The target is fixed at session CREATION. There is no path to
        /// retarget a running session, so a recording can never silently
        /// follow focus onto another window.
        public PrintWindowGrabber(ScreenTarget t)
        {
            // Real HWND, client or outer frame, resolved once here.
            try { SetProcessDPIAware(); } catch { }
            _clientOnly = t.ClientAreaOnly;
            // A nonzero Hwnd from the target wins; the search runs only when none was given.
            _hwnd = t.Hwnd != 0 ? new IntPtr(t.Hwnd) : Find(t);
            if (_hwnd == IntPtr.Zero || !IsWindow(_hwnd))
                throw new InvalidOperationException("the window to record was not found");
        }

        /// Must run before the first window query. Without it every DPI value
        /// on a scaled display is VIRTUALISED for this process — the window
        /// dimensions AND the WH_MOUSE_LL coordinates both come back divided by
        /// the scale. That is why the cursor path set it first, and why the
        /// capture needs it too: on a 2195×1123 125% display (2026-11) the grabber
        /// reported 1756×898 — exactly 2195÷1.25 × 1123÷1.25, the same 64px
        /// bottom cut as before — because this was never executed. Process-wide,
        /// once, and harmless on non-scaled displays.
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetProcessDPIAware();

        /// Largest visible window of the target process matching the optional
        /// title fragment. The chosen HWND is remembered for the session, so
        /// the recording is of one window, not whichever one had focus.
        internal static IntPtr Find(ScreenTarget t)
        {
            IntPtr found = IntPtr.Zero;
            long bestArea = -1;
            EnumWindows(delegate(IntPtr h, IntPtr _)
            {
                if (!IsWindowVisible(h)) return true;
                if (t.ProcessId > 0)
                {
                    uint pid; GetWindowThreadProcessId(h, out pid);
                    // The PID is compared as int; a ProcessId of 0 or less skips this filter.
                    if ((int)pid != t.ProcessId) return true;
                }
                if (!string.IsNullOrEmpty(t.TitleContains))
                {
                    var sb = new System.Text.StringBuilder(256); GetWindowText(h, sb, 256);
                    // The title is read up to 256 characters and matched case-insensitively
                    // anywhere in it.
                    if (sb.ToString().IndexOf(t.TitleContains, StringComparison.OrdinalIgnoreCase) < 0) return true;
                }
                else if (t.ProcessId <= 0) return true;   // no filter at all is never a match

                RECT r; GetWindowRect(h, out r);
                // Area in long so large windows can't overflow an int; ties keep the first window
                // found.
                long area = (long)(r.R - r.L) * (r.B - r.T);
                if (area > bestArea) { bestArea = area; found = h; }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public Frame Grab()
        {
            if (!IsWindow(_hwnd)) throw new InvalidOperationException("the recorded window was closed");
            if (IsIconic(_hwnd)) return null;               // minimized: no pixels
            // Client area or the whole window rect, as the target asked for.
            RECT R;
            // Null means "no frame this tick", not an error; only a closed window throws.
            if (!(_clientOnly ? GetClientRect(_hwnd, out R) : GetWindowRect(_hwnd, out R))) return null;
            int w = R.R - R.L, h = R.B - R.T;
            // Windows under 16 pixels on a side give no frame.
            if (w < 16 || h < 16) return null;

            using (var bmp = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppArgb))
            {
                using (Graphics g = Graphics.FromImage(bmp))
                {
                    IntPtr hdc = g.GetHdc();
                    bool ok;
                    try { ok = PrintWindow(_hwnd, hdc, PW_RENDERFULLCONTENT | (_clientOnly ? PW_CLIENTONLY : 0)); }
                    finally { g.ReleaseHdc(hdc); }
                    if (!ok) return null;
                }

                // The first frame fixes the canvas, rounded to even, e.g. 2195×1123 becomes
                // 2194×1122; later sizes are scaled to it.
                if (_w == 0) { _w = w & ~1; _h = h & ~1; }   // even dims for H.264
                // A resize would change the frame size the encoder was opened
                // with, so scale to the committed canvas.
                Bitmap src = bmp, scaled = null;
                try
                {
                    // An odd first size also differs from the canvas, so a 1 px difference is
                    // scaled as well.
                    if (w != _w || h != _h)
                    {
                        scaled = new Bitmap(_w, _h, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                        using (var sg = Graphics.FromImage(scaled))
                        {
                            sg.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBilinear;
                            sg.DrawImage(bmp, 0, 0, _w, _h);
                        }
                        src = scaled;
                    }
                    var data = src.LockBits(new Rectangle(0, 0, _w, _h),
                        System.Drawing.Imaging.ImageLockMode.ReadOnly,
                        System.Drawing.Imaging.PixelFormat.Format32bppArgb);
                    try
                    {
                        var f = new Frame { Width = _w, Height = _h, Bgra = new byte[_w * _h * 4] };
                        for (int y = 0; y < _h; y++)
                            System.Runtime.InteropServices.Marshal.Copy(
                                data.Scan0 + y * data.Stride, f.Bgra, y * _w * 4, _w * 4);
                        // Alpha is forced to opaque because PrintWindow can leave it undefined in
                        // the captured pixels.
                        for (int i = 3; i < f.Bgra.Length; i += 4) f.Bgra[i] = 255;
                        return f;
                    }
                    finally { src.UnlockBits(data); }
                }
                finally { if (scaled != null) scaled.Dispose(); }
            }
        }

        public void Dispose() { }

        delegate bool EnumProc(IntPtr hwnd, IntPtr lp);
        struct RECT { public int L, T, R, B; }
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool PrintWindow(IntPtr hwnd, IntPtr hdc, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool GetWindowRect(IntPtr hwnd, out RECT r);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindow(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsIconic(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool IsWindowVisible(IntPtr hwnd);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        [System.Runtime.InteropServices.DllImport("user32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] static extern int GetWindowText(IntPtr hwnd, System.Text.StringBuilder sb, int max);
        [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool EnumWindows(EnumProc cb, IntPtr lp);
    }
}
