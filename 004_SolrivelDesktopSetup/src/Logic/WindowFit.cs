using System;

namespace Solrivel.DesktopSetup.Logic
{
    /// <summary>Where the window goes, in device pixels, from the work area and the screen scale.</summary>
    public readonly struct WindowPlace
    {
        public WindowPlace(int x, int y, int width, int height, double minWidth, double minHeight)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
            MinWidth = minWidth;
            MinHeight = minHeight;
        }

        public int X { get; }
        public int Y { get; }
        public int Width { get; }
        public int Height { get; }

        /// <summary>The smallest width the window may be dragged to, in device-independent units:
        /// <see cref="WindowFit.SmallestWidth"/>, or less where the work area cannot hold it.</summary>
        public double MinWidth { get; }

        /// <summary>The height counterpart of <see cref="MinWidth"/>.</summary>
        public double MinHeight { get; }
    }

    /// <summary>
    /// The setup window's place and size, by the same rules as the desktop shell's window (the
    /// core's ShellWindowFit): the designed 1120×780 when the work area has room, otherwise the
    /// largest such window that still fits, centred, floored at 720×520 and never larger than the
    /// work area itself. The setup references no core assembly, and ShellWindowFit shares its file
    /// with the meeting room's types, so the rules are written here rather than linked.
    /// </summary>
    public static class WindowFit
    {
        public const double Width = 1120;

        public const double Height = 780;

        public const double SmallestWidth = 720;

        public const double SmallestHeight = 520;

        /// <summary>The most of the work area the window may take.</summary>
        public const double Share = 0.96;

        public static WindowPlace Place(int workLeft, int workTop, int workWidth, int workHeight, double scale)
        {
            // A zero or negative scale would divide by zero or flip the minimum sizes, so it counts
            // as 1.
            if (scale <= 0) scale = 1;
            int w = Side(workWidth, Width, SmallestWidth, scale);
            int h = Side(workHeight, Height, SmallestHeight, scale);
            // Centred in device pixels; integer division drops the half pixel.
            return new WindowPlace(
                workLeft + (workWidth - w) / 2,
                workTop + (workHeight - h) / 2,
                w,
                h,
                Math.Min(SmallestWidth, Math.Floor(workWidth / scale)),
                Math.Min(SmallestHeight, Math.Floor(workHeight / scale)));
        }

        private static int Side(int work, double wanted, double smallest, double scale)
        {
            var cap = (int)Math.Floor(work * Share);
            int wantedPx = (int)Math.Round(wanted * scale);
            int floorPx = (int)Math.Round(smallest * scale);
            // At least the floor, but never more than the work area itself.
            return Math.Min(work, Math.Max(Math.Min(wantedPx, cap), floorPx));
        }
    }
}
