using System.Collections.Generic;
using Avalonia;

namespace renronix.Services;

/// <summary>
/// Checks whether a saved window position still lands on a visible screen before restoring it.
/// </summary>
public static class WindowPlacement
{
    public const int Strip = 80;

    /// <summary>True if the window's top-left corner is within a working area
    /// with at least Strip px clear on the right and bottom edges.</summary>
    public static bool IsReachable(
        PixelPoint topLeft,
        IReadOnlyList<PixelRect> workingAreas,
        int strip = Strip)
    {
        foreach (var wa in workingAreas)
        {
            // X may start up to strip px left of the area, but Y must not be above its top so the
            // title bar stays reachable.
            if (topLeft.X >= wa.X - strip && topLeft.X <= wa.Right - strip &&
                topLeft.Y >= wa.Y && topLeft.Y <= wa.Bottom - strip)
                return true;
        }
        return false;
    }

    /// <summary>Physical-px top-left point that centers a window of the given
    /// physical size in the given working area. Never negative.</summary>
    public static PixelPoint Center(PixelRect workingArea, int physW, int physH)
        => new(
            workingArea.X + System.Math.Max(0, (workingArea.Width - physW) / 2),
            workingArea.Y + System.Math.Max(0, (workingArea.Height - physH) / 2));
}
