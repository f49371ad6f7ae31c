/*
 * Decides where the main window opens. Resolve keeps the saved geometry if it overlaps any screen
 * work area, and otherwise DefaultGeometry centres a window on the primary work area.
 */
using System.Windows;

namespace FenbeTra.App.Services;

public static class WindowGeometryService
{
    private const double DefaultWidth = 1280;
    private const double DefaultHeight = 800;
    private const double DefaultScreenFraction = 0.9;

    public static Rect ToDips(Rect physicalPixels, double scale)
    {
        // A zero or negative scale would give infinite or flipped values, so the rectangle is
        // returned unchanged.
        if (scale <= 0)
        {
            return physicalPixels;
        }

        return new Rect(
            physicalPixels.X / scale,
            physicalPixels.Y / scale,
            physicalPixels.Width / scale,
            physicalPixels.Height / scale);
    }

    public static bool IsVisibleOnAnyScreen(WindowGeometry geometry, IReadOnlyList<Rect> screenWorkAreas)
    {
        // Width and height are raised to at least 1, so a saved zero-size window can still
        // intersect a work area.
        var windowRect = new Rect(geometry.Left, geometry.Top, Math.Max(geometry.Width, 1), Math.Max(geometry.Height, 1));
        return screenWorkAreas.Any(area => area.IntersectsWith(windowRect));
    }

    public static WindowGeometry DefaultGeometry(Rect primaryWorkArea)
    {
        // For a 1920x1080 work area at the origin, width is min(1280, 1728)=1280, height is
        // min(800, 972)=800, left is (1920-1280)/2=320 and top is (1080-800)/2=140.
        var width = Math.Min(DefaultWidth, primaryWorkArea.Width * DefaultScreenFraction);
        var height = Math.Min(DefaultHeight, primaryWorkArea.Height * DefaultScreenFraction);
        var left = primaryWorkArea.Left + (primaryWorkArea.Width - width) / 2;
        var top = primaryWorkArea.Top + (primaryWorkArea.Height - height) / 2;
        return new WindowGeometry(left, top, width, height, IsMaximized: false);
    }

    public static WindowGeometry Resolve(WindowGeometry? saved, IReadOnlyList<Rect> screenWorkAreas, Rect primaryWorkArea)
    {
        if (saved is not null && IsVisibleOnAnyScreen(saved, screenWorkAreas))
        {
            return saved;
        }

        return DefaultGeometry(primaryWorkArea);
    }
}
