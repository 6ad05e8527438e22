/*
 * Shows icon-font glyphs by name, using a name-to-glyph map loaded once from Data/icons.json when
 * the type is first used. The IconName property drives this TextBlock-derived control through
 * Changed. GlyphFor gives other drawing code the same text, font and weight, and Platform maps
 * platform codes to icon names.
 */
using System.Globalization; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Media; using System.Windows.Automation; using System.Text.Json;
using System.IO;
namespace FNReplayStats;
public sealed class FaIcon : TextBlock
{
    private sealed record Glyph(string Unicode, string Family, string Label);
    private static readonly Dictionary<string, Glyph> Icons = JsonSerializer.Deserialize<Dictionary<string, Glyph>>(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "icons.json")))!;
    public static readonly DependencyProperty IconNameProperty = DependencyProperty.Register(nameof(IconName), typeof(string), typeof(FaIcon), new PropertyMetadata("user", Changed));
    public string IconName { get => (string)GetValue(IconNameProperty); set => SetValue(IconNameProperty, value); }
    /// <summary>
    /// Calls Changed directly because a dependency property's default value raises no change
    /// callback, so the default "user" icon would otherwise never appear.
    /// </summary>
    public FaIcon() { Margin = new Thickness(0); VerticalAlignment = VerticalAlignment.Center; Changed(this, default); }
    private static void Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        // An unknown or null name clears the text but keeps the previous font, tooltip and
        // automation name.
        var control = (FaIcon)d; if (!Icons.TryGetValue(control.IconName ?? "", out var icon)) { control.Text = ""; return; }
        control.FontFamily = new FontFamily(new Uri("pack://application:,,,/FNReplayStats;component/Assets/FontAwesome/"), icon.Family == "Brands" ? "./#Font Awesome 7 Brands" : "./#Font Awesome 7 Pro");
        control.FontWeight = icon.Family == "Brands" ? FontWeights.Normal : FontWeights.Black; control.Text = char.ConvertFromUtf32(Convert.ToInt32(icon.Unicode, 16)); control.ToolTip = icon.Label; AutomationProperties.SetName(control, icon.Label);
    }
    public static string Platform(string platform) => platform.ToUpperInvariant() switch { "WIN" => "windows", "PSN" or "PS5" or "PS4" => "playstation", "XSX" or "XBL" => "xbox", "IOS" or "MAC" => "apple", "AND" => "android", "SWT" or "SWT2" or "SWITCH" => "gamepad", _ => "circle-question" };
    public static (string Text, FontFamily Family, FontWeight Weight) GlyphFor(string name)
    {
        // Unknown names fall back to circle-question, so that key must exist in the map.
        if (!Icons.TryGetValue(name, out var icon)) icon = Icons["circle-question"];
        return (char.ConvertFromUtf32(Convert.ToInt32(icon.Unicode, 16)), new FontFamily(new Uri("pack://application:,,,/FNReplayStats;component/Assets/FontAwesome/"), icon.Family == "Brands" ? "./#Font Awesome 7 Brands" : "./#Font Awesome 7 Pro"), icon.Family == "Brands" ? FontWeights.Normal : FontWeights.Black);
    }
}
