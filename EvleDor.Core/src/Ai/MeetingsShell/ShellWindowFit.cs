namespace EvleDor.Core.Ai.MeetingsShell;

/// <summary>Where the window goes, in device pixels — from the work area and the screen scale.</summary>
public readonly struct ShellWindowPlace
{
    public ShellWindowPlace(int x, int y, int width, int height, double minWidth, double minHeight)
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
    /// <see cref="ShellWindowFit.SmallestWidth"/>, or less where the work area cannot hold it.</summary>
    public double MinWidth { get; }

    /// <summary>The height counterpart of <see cref="MinWidth"/>.</summary>
    public double MinHeight { get; }
}

/// <summary>
/// The shell window's place and size: the designed 1120×780 when the work area has room,
/// otherwise the largest such window that still fits, centred — floored at 720×520 when
/// even that does not fit, and never larger than the work area itself.
/// </summary>
public static class ShellWindowFit
{
    public const double Width = 1120;

    public const double Height = 780;

    public const double SmallestWidth = 720;

    public const double SmallestHeight = 520;

    /// <summary>The most of the work area the window may take.</summary>
    public const double Share = 0.96;

    /// <summary>
    /// The window's placement in a work area of <paramref name="workWidth"/> ×
    /// <paramref name="workHeight"/> device pixels at a screen <paramref name="scale"/>.
    /// </summary>
    public static ShellWindowPlace Place(int workLeft, int workTop, int workWidth, int workHeight, double scale)
    {
        // A zero or negative scale would divide by zero or flip the signs in the minimum sizes
        // below, so it is treated as 1.
        if (scale <= 0)
        {
            scale = 1;
        }

        int w = Side(workWidth, Width, SmallestWidth, scale);
        int h = Side(workHeight, Height, SmallestHeight, scale);
        // Centring uses device pixels: a 1600-wide work area holding a 1075-pixel window puts x at
        // workLeft + 262, because integer division drops the half pixel.
        return new ShellWindowPlace(
            workLeft + ((workWidth - w) / 2),
            workTop + ((workHeight - h) / 2),
            w,
            h,
            System.Math.Min(SmallestWidth, System.Math.Floor(workWidth / scale)),
            System.Math.Min(SmallestHeight, System.Math.Floor(workHeight / scale)));
    }

    private static int Side(int work, double wanted, double smallest, double scale)
    {
        // The cap is 96% of the work area. For 1366 pixels it is floor(1311.36) = 1311.
        var cap = (int)System.Math.Floor(work * Share);
        // Rounded to the nearest pixel: 1120 at scale 1.25 is 1400, and 780 at 1.25 is 975.
        int wantedPx = (int)System.Math.Round(wanted * scale);
        int floorPx = (int)System.Math.Round(smallest * scale);

        // At least the floor, but never more than the work area itself.
        return System.Math.Min(work, System.Math.Max(System.Math.Min(wantedPx, cap), floorPx));
    }
}
