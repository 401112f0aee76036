using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Solrivel.Recorder.Core
{
    internal static class WindowOwnership
    {
        // A window that ends up mostly under something else counts as hidden here,
        // not only when its own DWM cloaked bit is set. 0.95 needs the window to be
        // nearly gone before the view changes state.
        internal const double CoveredAt = 0.95;

        [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr h);
        [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr h, uint flags);
        [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr h, out uint pid);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr h, StringBuilder sb, int max);
        [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr h, out RECT r);
        [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr h, ref POINT p);
        [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
        [DllImport("user32.dll")] private static extern int GetWindowLong(IntPtr h, int index);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out int v, int size);
        [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr h, int attr, out RECT v, int size);
        [DllImport("user32.dll")] private static extern bool EnumWindows(EnumProc cb, IntPtr lp);
        private delegate bool EnumProc(IntPtr h, IntPtr lp);

        // Process tree: only windows owned by the recording process tree are candidates.
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint pid);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct PROCESSENTRY32
        {
            public uint dwSize, cntUsage, th32ProcessID;
            public IntPtr th32DefaultHeapID;
            public uint th32ModuleID, cntThreads, th32ParentProcessID;
            public int pcPriClassBase;
            public uint dwFlags;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szExeFile;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32FirstW(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern bool Process32NextW(IntPtr snap, ref PROCESSENTRY32 e);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr h);
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }
        [StructLayout(LayoutKind.Sequential)] private struct RECT { public int L, T, R, B; }

        internal static Dictionary<int, int> ParentMap()
        {
            var map = new Dictionary<int, int>();
            var snap = CreateToolhelp32Snapshot(0x2, 0); // TH32CS_SNAPPROCESS
            // A failed snapshot yields an empty map, and then IsInTree is true only when pid
            // equals rootPid.
            if (snap == IntPtr.Zero || snap == new IntPtr(-1)) return map;
            try
            {
                var e = new PROCESSENTRY32();
                // dwSize must be set before Process32FirstW or the enumeration fails.
                e.dwSize = (uint)Marshal.SizeOf(typeof(PROCESSENTRY32));
                if (Process32FirstW(snap, ref e))
                {
                    do { map[(int)e.th32ProcessID] = (int)e.th32ParentProcessID; }
                    while (Process32NextW(snap, ref e));
                }
            }
            finally { CloseHandle(snap); }
            return map;
        }

        // True when pid is rootPid or one of its descendants.
        public static bool IsInTree(int rootPid, int pid)
        {
            // Each call takes a fresh process snapshot.
            return IsInTree(rootPid, pid, ParentMap());
        }

        // Walks parent links only while the child is not older than its parent, so a recycled
        // PID with an unlucky parentage cannot pass as a descendant of the window's owner.
        internal static bool IsInTree(int rootPid, int pid, Dictionary<int, int> parents)
        {
            return IsInTree(rootPid, pid, parents, ProcessInfo.StartKey);
        }

        internal static bool IsInTree(int rootPid, int pid, Dictionary<int, int> parents,
                                      Func<int, long> startKey)
        {
            // Zero or negative ids never match, even each other.
            if (rootPid <= 0 || pid <= 0) return false;
            int cur = pid;
            // The 64-step cap ends the walk on a parent cycle longer than one, such as A to B to
            // A.
            for (int depth = 0; depth < 64; depth++)
            {
                if (cur == rootPid) return true;
                int parent;
                if (!parents.TryGetValue(cur, out parent)) return false;
                if (parent <= 0 || parent == cur) return false;   // self-parent terminates
                // A parent that started after its child is not the creator. Only checked when
                // both keys are known: a snapshot that missed one of them is not evidence.
                long childStart = startKey(cur), parentStart = startKey(parent);
                if (childStart != 0 && parentStart != 0 && parentStart > childStart) return false;
                cur = parent;
            }
            return false;
        }

        /// <summary>
        /// Returns 0 when nothing resolves. Without a fixed Hwnd, the largest visible matching
        /// window wins.
        /// </summary>
        public static long Resolve(ScreenTarget t, int rootPid)
        {
            if (t == null) return 0;
            // A specific HWND that no longer belongs to the recording is the answer
            // "unresolved", never a lookalike chosen along the way.
            if (t.Hwnd != 0)
            {
                if (StateOf(t.Hwnd, rootPid) != WindowState.Ok) return 0;
                return t.Hwnd;
            }
            var parents = ParentMap();
            long found = 0;

            long best = -1;
            EnumWindows(delegate(IntPtr h, IntPtr lp)
            {
                if (!IsWindowVisible(h)) return true;
                var owner = GetAncestor(h, 3 /*GA_ROOTOWNER*/);
                // The process is judged by the root owner, so an owned popup counts as its owner's
                // process.
                uint pid; GetWindowThreadProcessId(owner == IntPtr.Zero ? h : owner, out pid);
                if (!IsInTree(rootPid, (int)pid, parents)) return true;        // must be our process tree
                if (t.ProcessId > 0 && !IsInTree(t.ProcessId, (int)pid, parents))
                    return true;                                               // and of THIS window's process
                if (!string.IsNullOrEmpty(t.TitleContains))
                {
                    var sb = new StringBuilder(256);
                    GetWindowText(h, sb, 256);
                    if (sb.ToString().IndexOf(t.TitleContains,
                        StringComparison.OrdinalIgnoreCase) < 0) return true;  // title filter
                }
                RECT r; GetWindowRect(h, out r);
                var area = (long)(r.R - r.L) * (r.B - r.T);
                // Strict greater-than keeps the first of equal areas. Since best starts at -1, a
                // zero-area window can still be chosen.
                if (area > best) { best = area; found = h.ToInt64(); }
                return true;
            }, IntPtr.Zero);
            return found;
        }

        public static int OwnerPid(long hwnd)
        {
            var h = new IntPtr(hwnd);
            if (!IsWindow(h)) return 0;
            var owner = GetAncestor(h, 3); // GA_ROOTOWNER
            if (owner == IntPtr.Zero) owner = h;
            uint pid; GetWindowThreadProcessId(owner, out pid);
            return (int)pid;
        }

        public static WindowState StateOf(long hwnd, int rootPid)
        {
            if (hwnd == 0 || !IsWindow(new IntPtr(hwnd))) return WindowState.Gone;
            int pid = OwnerPid(hwnd);
            // Each call takes a fresh process snapshot through IsInTree.
            if (pid == 0 || !IsInTree(rootPid, pid)) return WindowState.Foreign;
            return WindowState.Ok;
        }

        // The view a screenshot of this window would show (see WindowView), judged
        // from its client area and the windows above it.
        public static WindowView ViewOf(long hwnd)
        {
            var h = new IntPtr(hwnd);
            try
            {
                if (hwnd == 0 || !IsWindow(h)) return WindowView.Hidden;
                // Minimised is tested first, so a minimised window reports Minimised rather than
                // Hidden.
                if (IsIconic(h)) return WindowView.Minimised;
                int cloaked;
                // Only a successful read (return 0) with a nonzero value counts as cloaked.
                if (DwmGetWindowAttribute(h, 14 /*CLOAKED*/, out cloaked, 4) == 0 && cloaked != 0)
                    return WindowView.Hidden;
                if (!IsWindowVisible(h)) return WindowView.Hidden;

                RECT c;        // the client area, on its own: no caption, no border
                // If the client rectangle cannot be read, the window is reported Visible.
                if (!GetClientRect(h, out c)) return WindowView.Visible;
                // Converting (0,0) gives the client area's top-left corner in screen coordinates.
                var p = new POINT(); ClientToScreen(h, ref p);
                var client = new Rect(p.X, p.Y, p.X + (c.R - c.L), p.Y + (c.B - c.T));
                // Client areas under 8 px on a side are reported Visible without an overlap test.
                if (client.W < 8 || client.H < 8) return WindowView.Visible;

                var root = GetAncestor(h, 2 /*GA_ROOT*/);
                if (root == IntPtr.Zero) root = h;
                var rootOwner = GetAncestor(h, 3 /*GA_ROOTOWNER*/);
                if (rootOwner == IntPtr.Zero) rootOwner = root;

                // Everything between the window and the top of the z-order that the window itself
                // does not own. A window is never above its own owner, so "between" never envelops us.
                var above = new List<Rect>();
                EnumWindows(delegate(IntPtr w, IntPtr lp)
                {
                    // EnumWindows runs from the top of the z-order down, so stopping at our root
                    // collects only windows above it.
                    if (w == root) return false;
                    if (!IsWindowVisible(w) || IsIconic(w)) return true;
                    int bad;
                    if (DwmGetWindowAttribute(w, 14, out bad, 4) == 0 && bad != 0) return true;
                    // Click-through windows do not block the view and are skipped.
                    if ((GetWindowLong(w, -20 /*GWL_EXSTYLE*/) & 0x20 /*WS_EX_TRANSPARENT*/) != 0)
                        return true;
                    // Windows sharing our root owner, such as our own dialogs, are not counted as
                    // cover.
                    if (GetAncestor(w, 3 /*GA_ROOTOWNER*/) == rootOwner) return true;
                    // Extended frame bounds come first and the window rectangle is the fallback; a
                    // window with neither is ignored.
                    RECT f; if (DwmGetWindowAttribute(w, 9, out f, Marshal.SizeOf(typeof(RECT))) != 0
                                && !GetWindowRect(w, out f)) return true;
                    above.Add(new Rect(f.L, f.T, f.R, f.B));
                    return true;
                }, IntPtr.Zero);

                // The virtual screen spans all monitors, so a point off every display reads as
                // covered.
                var screen = new Rect(
                    GetSystemMetrics(76 /*SM_XVIRTUALSCREEN*/), GetSystemMetrics(77 /*SM_YVIRTUALSCREEN*/),
                    GetSystemMetrics(76) + GetSystemMetrics(78 /*SM_CXVIRTUALSCREEN*/),
                    GetSystemMetrics(77) + GetSystemMetrics(79 /*SM_CYVIRTUALSCREEN*/));
                return CoveredFraction(client, above, screen) >= CoveredAt
                    ? WindowView.Hidden : WindowView.Visible;
            }
            catch (Exception)
            {
                // An unreadable view is recorded as visible rather than hidden.
                return WindowView.Visible;
            }
        }

        internal struct Rect
        {
            public int L, T, R, B;
            public Rect(int l, int t, int r, int b) { L = l; T = t; R = r; B = b; }
            public int W { get { return R - L; } }
            public int H { get { return B - T; } }
            /// <summary>
            /// Half-open: the right and bottom edges lie outside the rectangle.
            /// </summary>
            public bool Contains(int x, int y) { return x >= L && x < R && y >= T && y < B; }
        }

        // Fraction of the target's client area with something above it on that pixel. Sampled on a
        // fixed grid: the decision being made is "is this window most of the way hidden", not a
        // region computation, and 8x8 is more than enough pixels to tell hidden from not.
        internal static double CoveredFraction(Rect target, System.Collections.Generic.IList<Rect> above,
                                               Rect screen)
        {
            const int grid = 8;
            int covered = 0;
            for (int gy = 0; gy < grid; gy++)
            {
                for (int gx = 0; gx < grid; gx++)
                {
                    // Samples sit at cell centres. L=100 and W=800 give x from 150 up to 850 in
                    // steps of 100.
                    int x = target.L + (int)((gx + 0.5) * target.W / grid);
                    int y = target.T + (int)((gy + 0.5) * target.H / grid);
                    // A pixel that is on no display cannot be seen either, so it counts as covered.
                    bool onScreen = screen.Contains(x, y);
                    bool hidden = !onScreen;
                    for (int i = 0; !hidden && i < above.Count; i++)
                        if (above[i].Contains(x, y)) hidden = true;          // DWM extended frame bounds
                    if (hidden) covered++;
                }
            }
            return (double)covered / (grid * grid);
        }
    }
}
