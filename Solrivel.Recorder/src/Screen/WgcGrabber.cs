/*
 * Captures one window's pixels with Windows Graphics Capture and returns them as opaque BGRA byte
 * frames. The constructor resolves the window, builds a D3D11 device and its WinRT wrapper,
 * creates a free-threaded two-buffer frame pool and a capture session, and waits briefly for a
 * first frame. Each Grab drains pending frames through Pump, which recreates the pool when the
 * content size changes and copies the newest frame through a staging texture in Read, optionally
 * cropped to the client area. When no new frame arrived, the last good one is returned. The output
 * size is fixed by the first frame read, and Dispose releases objects in dependency order.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using Solrivel.Recorder.Core;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;

namespace Solrivel.Recorder.Screen {
    // Windows Graphics Capture of a single window, read back through a D3D11 staging texture.
    internal sealed class WgcGrabber : IScreenGrabber {
        private readonly IntPtr _hwnd;
        private readonly bool _clientOnly;
        private ID3D11Device _dev;
        private ID3D11DeviceContext _ctx;
        private IDirect3DDevice _winrtDev;
        private GraphicsCaptureItem _item;
        private Direct3D11CaptureFramePool _pool;
        private GraphicsCaptureSession _session;
        private ID3D11Texture2D _staging;
        private int _stagingW, _stagingH;
        /// <summary>
        /// Output size, set once from the first frame read and kept for every later frame.
        /// </summary>
        private int _w, _h;
        /// <summary>
        /// Most recent converted frame; Grab returns it again when no new frame has arrived.
        /// </summary>
        private Frame _last;
        private Windows.Graphics.SizeInt32 _poolSize;

        public IntPtr Hwnd { get { return _hwnd; } }

        /// <summary>
        /// Type name of the exception from the last failed support check, shared by all instances.
        /// </summary>
        public static string LastError;
        public static bool IsAvailable() {
            try { return GraphicsCaptureSession.IsSupported(); }
            catch (Exception e) { LastError = e.GetType().Name; return false; }
        }

        public WgcGrabber(ScreenTarget t) {
            // Makes window and client rectangles report physical pixels so they line up with the
            // captured texture; failure is ignored.
            try { SetProcessDPIAware(); } catch { }
            _clientOnly = t.ClientAreaOnly;
            // A nonzero handle in the target is used directly; otherwise PrintWindowGrabber.Find
            // looks the window up.
            _hwnd = t.Hwnd != 0 ? new IntPtr(t.Hwnd) : PrintWindowGrabber.Find(t);
            if (_hwnd == IntPtr.Zero || !IsWindow(_hwnd))
                throw new InvalidOperationException("the window to record was not found");
            if (!IsAvailable()) throw new PlatformNotSupportedException(
                "Windows Graphics Capture needs Windows 10 build 18362 or newer");
            try {
                _item = CreateItem(_hwnd);
                // Hardware device at feature level 11.0; BgraSupport is needed for the B8G8R8A8
                // surfaces the capture produces.
                if (D3D11.D3D11CreateDevice((IDXGIAdapter)null, DriverType.Hardware,
                        DeviceCreationFlags.BgraSupport,
                        new[] { FeatureLevel.Level_11_0 }, out _dev, out _ctx).Failure
                    || _dev == null) throw new InvalidOperationException("no D3D11 device");
                using (var dxgi = _dev.QueryInterface<IDXGIDevice>()) {
                    // Wraps the DXGI device as the WinRT IDirect3DDevice the frame pool needs; the
                    // raw pointer is released once the runtime wrapper holds its own reference.
                    int hr = CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var g);
                    if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                    try { _winrtDev = (IDirect3DDevice)Marshal.GetObjectForIUnknown(g); }
                    finally { Marshal.Release(g); }
                }
                // The pool starts at the item's size and follows the frames' content size.
                _poolSize = _item.Size;
                // Free-threaded, so frames are polled with TryGetNextFrame instead of being
                // delivered on a dispatcher thread.
                _pool = Direct3D11CaptureFramePool.CreateFreeThreaded(
                    _winrtDev, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
                _session = _pool.CreateCaptureSession(_item);
                // Any failure setting cursor exclusion is ignored so capture still starts.
                try { _session.IsCursorCaptureEnabled = false; } catch { }
                _session.StartCapture();
                // Wait up to two seconds for the first frame.
                for (int i = 0; i < 40 && _last == null; i++) { Pump(); if (_last == null) Thread.Sleep(50); }
            } catch { Dispose(); throw; }
        }

        // ---- WinRT activation and the capture item ---------------------------------

        private static GraphicsCaptureItem CreateItem(IntPtr hwnd) {
            IntPtr hs;
            string cls = "Windows.Graphics.Capture.GraphicsCaptureItem";
            // Builds an HSTRING for the runtime class name, gets its activation factory as
            // IGraphicsCaptureItemInterop and creates the item for the window; each native
            // reference is released in its own finally, innermost first.
            WindowsCreateString(cls, cls.Length, out hs);
            try {
                Guid iid = new Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
                // The factory is requested with the same IID as the IGraphicsCaptureItemInterop
                // declaration below.
                int hr = RoGetActivationFactory(hs, ref iid, out IntPtr factory);
                if (hr < 0) Marshal.ThrowExceptionForHR(hr);
                try {
                    var interop = (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factory);
                    try {
                        Guid iidItem = IidItem;
                        // The item interface is requested by IidItem; the runtime wrapper keeps
                        // its own reference, so raw is released after wrapping.
                        IntPtr raw = interop.CreateForWindow(hwnd, ref iidItem);
                        try { return (GraphicsCaptureItem)Marshal.GetObjectForIUnknown(raw); }
                        finally { Marshal.Release(raw); }
                    } finally { Rel(interop); }
                } finally { Marshal.Release(factory); }
            } finally { WindowsDeleteString(hs); }
        }

        private void Pump() {
            Direct3D11CaptureFrame f;
            while ((f = _pool.TryGetNextFrame()) != null) {
                using (f) {
                    var cs = f.ContentSize;
                    // After a resize the pool is recreated at the new content size; the current
                    // frame is still read at its own size.
                    if (cs.Width != _poolSize.Width || cs.Height != _poolSize.Height) {
                        _poolSize = cs;
                        _pool.Recreate(_winrtDev, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, cs);
                    }
                    if (cs.Width < 16 || cs.Height < 16) continue; // minimised / empty frame
                    // Each frame overwrites _last, so only the newest of the drained batch
                    // survives.
                    _last = Read(f, cs.Width, cs.Height);
                }
            }
        }

        private Frame Read(Direct3D11CaptureFrame f, int cw, int ch) {
            var surface = f.Surface;
            try {
                Guid iidTex = IidTexture2D;
                using (var tex = new ID3D11Texture2D(
                    ((IDirect3DDxgiInterfaceAccess)(object)surface).GetInterface(ref iidTex))) {
                    var desc = tex.Description;
                    // The staging texture is recreated only when the source size changes; it
                    // copies the source description but is CPU-readable and unbound.
                    if (_staging == null || _stagingW != desc.Width || _stagingH != desc.Height) {
                        _staging?.Dispose();
                        var d = desc;
                        d.Usage = ResourceUsage.Staging; d.BindFlags = 0;
                        d.CPUAccessFlags = CpuAccessFlags.Read; d.MiscFlags = ResourceOptionFlags.None;
                        d.MipLevels = 1; d.ArraySize = 1;
                        _staging = _dev.CreateTexture2D(d);
                        _stagingW = desc.Width; _stagingH = desc.Height;
                    }
                    _ctx.CopyResource(_staging, tex);
                    int cols = desc.Width, rows = desc.Height;
                    // The content size can be smaller than the texture while the pool still has
                    // its old size, so only the content part is used.
                    cw = Math.Min(cw, cols); ch = Math.Min(ch, rows);
                    int srcX = 0, srcY = 0, usableW = cw, usableH = ch;
                    // Cropping happens only when requested and when both the client-rectangle and
                    // frame-bounds queries succeed; otherwise the whole content area is kept.
                    if (_clientOnly && GetClientRect(_hwnd, out var cr)
                        && DwmGetWindowAttribute(_hwnd, 9 /*EXTENDED_FRAME_BOUNDS*/, out var xf,
                            Marshal.SizeOf(typeof(RECT))) == 0) {
                        var tl = new POINT(); ClientToScreen(_hwnd, ref tl);
                        // The captured texture covers the window's extended bounds; the
                        // client area starts at its top-left relative to them.
                        srcX = Math.Max(0, tl.X - xf.L); srcY = Math.Max(0, tl.Y - xf.T);
                        // For example, a client top-left at (108,131) with bounds starting at
                        // (100,100) gives srcX 8 and srcY 31; the width is the client width but no
                        // more than what remains right of srcX.
                        usableW = Math.Min(cr.R - cr.L, cw - srcX);
                        usableH = Math.Min(cr.B - cr.T, ch - srcY);
                        // A crop under 16 pixels, such as a collapsed client area, falls back to
                        // the full content.
                        if (usableW < 16 || usableH < 16) { srcX = 0; srcY = 0; usableW = cw; usableH = ch; }
                    }
                    // The writer wants an even frame; the geometry is fixed by the first frame.
                    if (_w == 0) { _w = usableW & ~1; _h = usableH & ~1; }
                    // Map waits until the CopyResource above has completed on the GPU.
                    var map = _ctx.Map(_staging, 0, MapMode.Read, MapFlags.None);
                    try {
                        // For example, a first usable size of 801x601 fixes every frame at
                        // 800x600; later frames are cropped or padded to that size.
                        var fr = new Frame { Width = _w, Height = _h, Bgra = new byte[_w * _h * 4] };
                        // The copy width is limited by the fixed width, this frame's usable width
                        // and the texture columns right of srcX; if it is smaller, the rest of
                        // each row stays zero and shows as black after alpha is forced.
                        int copyW = Math.Max(0, Math.Min(Math.Min(_w, usableW), cols - srcX));
                        int rowsOut = Math.Max(0, Math.Min(Math.Min(_h, usableH), rows - srcY));
                        // Rows are addressed with RowPitch, which can exceed width times 4 because
                        // of driver row padding.
                        for (int r = 0; r < rowsOut; r++)
                            Marshal.Copy(map.DataPointer + (r + srcY) * map.RowPitch + srcX * 4,
                                fr.Bgra, r * _w * 4, copyW * 4);
                        // Alpha is undefined in the WGC surface; force opaque so the
                        // writer can never receive fully transparent frames.
                        for (int i = 3; i < fr.Bgra.Length; i += 4) fr.Bgra[i] = 255;
                        return fr;
                    } finally { _ctx.Unmap(_staging, 0); }
                }
            } finally { Rel(surface); }
        }

        public Frame Grab() {
            // A closed window is an error, while a minimised one returns null so the caller can
            // skip this tick.
            if (!IsWindow(_hwnd)) throw new InvalidOperationException("the recorded window was closed");
            if (IsIconic(_hwnd)) return null;
            Pump();
            // Null if no frame has arrived yet; otherwise the newest frame, which may be the
            // previous one.
            return _last;
        }

        /// <summary>
        /// FinalReleaseComObject drops every reference this runtime holds to the object; errors are
        /// swallowed during teardown.
        /// </summary>
        private static void Rel(object o) { if (o != null) { try { Marshal.FinalReleaseComObject(o); } catch { } } }

        // The session and frame pool are closed before the device and context; the item
        // and WinRT device are released last.
        private bool _disposed;
        public void Dispose() {
            // A second call returns at once; the constructor's failure path also ends up here.
            if (_disposed) return; _disposed = true;
            var s = _session; var pl = _pool; var it = _item; var wd = _winrtDev;
            _session = null; _pool = null; _item = null; _winrtDev = null;
            try { s?.Dispose(); } catch { }
            try { pl?.Dispose(); } catch { }
            // After the session and pool are disposed, their runtime wrappers' COM references are
            // released too.
            Rel(s); Rel(pl);
            try { _staging?.Dispose(); } catch { }
            // ClearState unbinds resources and Flush submits pending work before the context and
            // device are released.
            try { _ctx?.ClearState(); _ctx?.Flush(); } catch { }
            try { _ctx?.Dispose(); } catch { }
            try { _dev?.Dispose(); } catch { }
            Rel(it); Rel(wd);
            _staging = null; _ctx = null; _dev = null; _last = null;
        }

        [DllImport("combase.dll")] private static extern int RoGetActivationFactory(
            IntPtr classId, [In] ref Guid iid, out IntPtr factory);
        [DllImport("combase.dll", CharSet = CharSet.Unicode)] private static extern int WindowsCreateString(
            string src, int len, out IntPtr hstring);
        [DllImport("combase.dll")] private static extern int WindowsDeleteString(IntPtr hstring);
        [DllImport("d3d11.dll")] private static extern int CreateDirect3D11DeviceFromDXGIDevice(
            IntPtr dxgiDevice, out IntPtr graphicsDevice);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hwnd);
        [DllImport("user32.dll")] private static extern bool SetProcessDPIAware();
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hwnd, out RECT r);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hwnd, ref POINT p);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(
            IntPtr hwnd, int attr, out RECT r, int size);
        private struct RECT { public int L, T, R, B; }
        private struct POINT { public int X, Y; }

        /// <summary>
        /// Interface IDs passed to CreateForWindow and GetInterface.
        /// </summary>
        private static readonly Guid IidItem = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        private static readonly Guid IidTexture2D = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");

        /// <summary>
        /// Raw WinRT objects are cast to these COM interfaces; the method order must match the
        /// native vtable after IUnknown.
        /// </summary>
        [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IDirect3DDxgiInterfaceAccess {
            IntPtr GetInterface([In] ref Guid iid);
        }
        [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IGraphicsCaptureItemInterop {
            IntPtr CreateForWindow(IntPtr window, [In] ref Guid iid);
            IntPtr CreateForMonitor(IntPtr monitor, [In] ref Guid iid);
        }
    }
}
