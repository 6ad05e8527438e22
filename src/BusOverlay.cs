using System.Windows;

namespace FNReplayStats;

/// <summary>The battle-bus line clipped to the map canvas, the bus on it and its heading in degrees.</summary>
public sealed record BusOverlay(Point Start, Point End, Point Bus, double Heading)
{
    /// <summary>
    /// Null when the flight has no direction or never crosses the canvas. The bus sits at the
    /// flight's progress (0 to 1), clamped inside the canvas by the inset.
    /// </summary>
    public static BusOverlay? Create(Point start, Point end, double progress, double canvasSize, double inset)
    {
        Vector path = end - start;
        if (!double.IsFinite(path.X) || !double.IsFinite(path.Y) || path.Length == 0) return null;
        // Keeps the part of the line inside the canvas: each edge narrows the range of t.
        double from = 0, to = 1;
        foreach (var (delta, room) in new[] { (-path.X, start.X), (path.X, canvasSize - start.X), (-path.Y, start.Y), (path.Y, canvasSize - start.Y) })
        {
            if (delta == 0) { if (room < 0) return null; continue; }
            double t = room / delta;
            if (delta < 0) from = Math.Max(from, t); else to = Math.Min(to, t);
        }
        if (from > to) return null;
        Point bus = start + path * Math.Clamp(double.IsFinite(progress) ? progress : 0, 0, 1);
        bus = new(Math.Clamp(bus.X, inset, canvasSize - inset), Math.Clamp(bus.Y, inset, canvasSize - inset));
        return new(start + path * from, start + path * to, bus, Math.Atan2(path.Y, path.X) * 180 / Math.PI);
    }
}
