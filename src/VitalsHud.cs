/*
 * Draws a player's shield and health bars and an overshield badge in WPF, based on the last
 * VitalFrame it was given. Set stores the frame, rebuilds the tooltip and the accessible name from
 * it, and invalidates the element. OnRender then redraws using only that stored state. Missing
 * health is shown as 100, and other missing values are drawn blank.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Media;

namespace FNReplayStats;

public sealed class VitalsHud : FrameworkElement
{
    /// <summary>
    /// A frame with no recorded values, so before the first Set the HUD draws the starting-health
    /// caption, an empty shield bar and a full health bar.
    /// </summary>
    VitalFrame state = new(0, null, null, null, null, null, null, null, false);
    public VitalsHud() { Height = 66; MinWidth = 190; }
    public void Set(VitalFrame value)
    {
        state = value;
        ToolTip = $"Health: {Number(state.Health ?? 100)}{(state.Health is null ? " (assumed starting health)" : "")} / {Number(state.MaxHealth ?? 100)}\nShield: {Number(state.Shield)} / {Number(state.MaxShield)}\nOvershield: {Number(state.Overshield)} / 50\nHealth defaults to 100 until a recorded value is available; other missing values stay blank.";
        // Screen readers get the same text as the tooltip that was just built.
        AutomationProperties.SetName(this, ToolTip.ToString());
        InvalidateVisual();
    }
    /// <summary>
    /// Rounds up, so a shield of 0.2 shows "1" and health of 99.1 shows "100". A null value gives
    /// an empty string.
    /// </summary>
    static string Number(double? value) => value.HasValue ? Math.Ceiling(value.Value).ToString("0", CultureInfo.CurrentCulture) : "";
    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        double width = ActualWidth; Brush ink = SeasonThemes.Brush("#EEE9FF"), line = SeasonThemes.Brush("#B0A4C9"), cyan = Brush("#35BFFF");
        var shield = Geometry.Parse("M0,3 L16,0 L32,3 L30,17 Q27,29 16,36 Q5,29 2,17 Z");
        // Leaves 130 units on the right for the number and the badge, with a floor of 38. A width
        // of 190 gives 60.
        double barWidth = Math.Max(38, width - 130);
        Bar(0, state.Shield, state.MaxShield, cyan, false);
        Bar(24, state.Health ?? 100, state.MaxHealth ?? 100, Brush("#52D940"), true);
        dc.PushTransform(new TranslateTransform(width - 66, 3));
        dc.DrawGeometry(Brush("#51425770"), new Pen(line, 1), shield);
        if (state.Overshield is > 0)
        {
            // Overshield fills from the bottom out of 50 and is clipped to the shield outline. A
            // value of 25 fills 18 of the 36 units.
            const double Height = 36; double fill = Height * Math.Clamp(state.Overshield.Value / 50.0, 0, 1);
            dc.PushClip(shield); dc.DrawRectangle(cyan, null, new Rect(0, Height - fill, 32, fill)); dc.Pop();
        }
        dc.DrawGeometry(SeasonThemes.Brush("#180B37"), null, Geometry.Parse("M18,6 L10,19 L16,19 L13,30 L24,15 L18,15 L21,6 Z"));
        dc.Pop();
        Text(Number(state.Overshield), width - 28, 11, 16, ink, true);
        Text(state.Health is null && state.Shield is null && state.Overshield is null ? "Starting health · 100" : $"Last recorded · {TimeSpan.FromSeconds(Math.Max(0, state.Time)):mm\\:ss}", 0, 50, 8, line);

        void Text(string text, double x, double y, double size, Brush brush, bool bold = false)
        {
            var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface(new FontFamily("Segoe UI"), FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal), size, brush, VisualTreeHelper.GetDpi(this).PixelsPerDip);
            dc.DrawText(formatted, new Point(x, y));
        }
        void Bar(double y, double? amount, double? maximum, Brush fill, bool health)
        {
            dc.DrawRectangle(Brush("#51425770"), null, new Rect(20, y, barWidth, 18));
            // With no positive maximum, the divisor is the larger of 100 and the amount, so 150
            // draws a full bar. Any positive amount shows at least 2 units.
            if (amount is > 0) dc.DrawRectangle(fill, null, new Rect(20, y, Math.Max(2, barWidth * Math.Clamp(amount.Value / (maximum is > 0 ? maximum.Value : Math.Max(100, amount.Value)), 0, 1)), 18));
            Text(Number(amount), 20 + barWidth + 6, y - 3, 16, ink, true);
            if (health) { dc.DrawRectangle(ink, null, new Rect(0, y + 7, 12, 4)); dc.DrawRectangle(ink, null, new Rect(4, y + 3, 4, 12)); }
            else
            {
                // Scales the 32 by 36 shield outline down to about 12 by 14, so it fits as the
                // icon beside the bar.
                dc.PushTransform(new TranslateTransform(0, y + 2)); dc.PushTransform(new ScaleTransform(.38, .38)); dc.DrawGeometry(ink, null, shield); dc.Pop(); dc.Pop();
            }
        }
    }
    internal static Brush Brush(string color) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
}
