/*
 * Draws a ring chart with a legend from a list of labeled counts. SetSegments, or SetCounts with
 * its fixed players, bots and NPCs list, stores the segments and caption and calls
 * InvalidateVisual. OnRender then redraws everything from that stored state: a faint track ring,
 * one clockwise arc per nonzero segment from the top, the total and caption in the middle, and up
 * to nine legend rows.
 */
using System.Windows; using System.Windows.Media;
using System.Windows.Controls;

namespace FNReplayStats;
public record ChartSegment(string Label, int Count, string Color, string Icon);
public sealed class BreakdownChart : FrameworkElement
{
    private List<ChartSegment> data = new();
    private string caption = "PLAYERS";
    public void SetCounts(int humans, int bots, int npcs = 0) => SetSegments(new[] {
        new ChartSegment("Players", humans, "#35E6FF", "user"), new ChartSegment("Bots", bots, "#FF2EA6", "robot"), new ChartSegment("NPCs", npcs, "#FFE93E", "ghost") }, "PLAYERS");
    public void SetSegments(IEnumerable<ChartSegment> segments, string label = "PLAYERS") { data = segments.ToList(); caption = label; InvalidateVisual(); }
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        var center = new Point(85, 74.5); double radius = 59;

        int total = data.Sum(s => s.Count);
        // Turns an angle in degrees into a point on the ring; screen Y grows downward, so angles
        // run clockwise and -90 is the top.
        Brush labelBrush = SeasonThemes.Brush("#B0A4C9"); Point Point(double a) => new(center.X + radius * Math.Cos(a * Math.PI / 180), center.Y + radius * Math.Sin(a * Math.PI / 180));
        void Text(string text, double x, double y, double size, Brush color, Typeface? type = null) => dc.DrawText(new FormattedText(text, System.Globalization.CultureInfo.CurrentCulture, System.Windows.FlowDirection.LeftToRight, type ?? new Typeface("Segoe UI"), size, color, VisualTreeHelper.GetDpi(this).PixelsPerDip), new Point(x, y));
        var trackBrush = SeasonThemes.Brush("#35E6FF").Clone(); trackBrush.Opacity = .25;
        dc.DrawEllipse(null, new Pen(trackBrush, 15), center, radius, radius);
        double start = -90;
        foreach (var segment in data.Where(s => total != 0 && s.Count != 0))
        {
            // Example: 30 players and 10 bots give sweeps of 270 and 90; the first arc runs from
            // -90 to 180 and sets the large-arc flag because 270 > 180.
            double sweep = 360.0 * segment.Count / total;
            var brush = SeasonThemes.Brush(segment.Color);
            // A segment holding the whole total would start and end at the same point, which an
            // arc cannot draw, so a full ellipse is drawn instead.
            if (sweep >= 359.99) dc.DrawEllipse(null, new Pen(brush, 15), center, radius, radius);
            else { var geometry = new StreamGeometry(); using (var gc = geometry.Open()) { gc.BeginFigure(Point(start), false, false); gc.ArcTo(Point(start + sweep), new Size(radius, radius), 0, sweep > 180, SweepDirection.Clockwise, true, false); } dc.DrawGeometry(null, new Pen(brush, 15), geometry); }
            start += sweep;
        }
        // Centring is approximate, shifting left by a fixed width per character: a total of 40
        // starts at x 69.
        string display = total == 0 ? "—" : total.ToString(); Text(display, center.X - display.Length * 8, center.Y - 23, 28, SeasonThemes.Brush("#EEE9FF"));
        Text(caption, center.X - caption.Length * 2.8, center.Y + 15, 9, labelBrush);
        double legendY = 8;
        foreach (var segment in data.Where(s => s.Count > 0 || total == 0).Take(9))
        {
            var brush = SeasonThemes.Brush(segment.Color);
            var glyph = FaIcon.GlyphFor(segment.Icon);
            Text(glyph.Text, 172, legendY + 3, 14, brush, new Typeface(glyph.Family, FontStyles.Normal, glyph.Weight, FontStretches.Normal));
            Text($"{segment.Label}  {segment.Count}", 196, legendY, 12, SeasonThemes.Brush("#EEE9FF"));
            Text(total == 0 ? "—" : $"{100.0 * segment.Count / total:0}%", Math.Max(285, ActualWidth - 43), legendY, 11, labelBrush); legendY += 24;
        }
        if (total == 0) Text("No recorded data", 170, 145, 11, labelBrush);
    }
}
