using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;

namespace FNReplayStats;

/// <summary>A visual theme read from the themes catalog, with optional local media.</summary>
public sealed record SeasonTheme
{
    public string Id { get; init; } = "neon";
    public string Name { get; init; } = "Neon · Original";
    /// <summary>Larger values appear first.</summary>
    public int Order { get; init; }
    /// <summary>Marks a light theme, which uses dark ink and a soft text shadow.</summary>
    public bool IsLight { get; init; }
    public string Description { get; init; } = "";
    public string? BackgroundImage { get; init; }
    public string? BackgroundOverlay { get; init; }
    /// <summary>When false, the text glow and grid are hidden.</summary>
    public bool Decorations { get; init; } = true;
    public string? PreviewImage { get; init; }
    /// <summary>Optional replacements for the site colors this theme themes. Keys are Text, Muted, Accent, Secondary, Gold, Silver, Bronze, Positive, Violet, Background, Surface, SurfaceAlt, Border, Glow, and Shadow; values are #RRGGBB.</summary>
    public Dictionary<string, string> Palette { get; init; } = new();
}

/// <summary>Picker item shown by its name.</summary>
public sealed record ThemeChoice(string? Id, string Name)
{
    public override string ToString() => Name;
}

/// <summary>Loads themes and applies their palette to the application resources.</summary>
public static class SeasonThemes
{
    public static SeasonTheme Current { get; private set; } = new();
    public static string Folder => Path.Combine(AppContext.BaseDirectory, "Themes");

    /// <summary>Returns every theme, highest Order first. Theme IDs must be unique and nonempty.</summary>
    public static IReadOnlyList<SeasonTheme> Load(string? folder = null)
    {
        // A missing file or an empty or null JSON array yields no themes here; the next step then
        // supplies the default Neon theme.
        var path = Path.Combine(folder ?? Folder, "themes.json");
        var loaded = File.Exists(path)
            ? JsonSerializer.Deserialize<List<SeasonTheme>>(File.ReadAllText(path),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true }) ?? []
            : [];
        // This guarantees at least one theme, which Resolve relies on when it falls back to the
        // first one.
        if (loaded.Count == 0) loaded.Add(new SeasonTheme());
        // IDs are compared case-insensitively, matching Resolve's lookup, so "Neon" and "neon"
        // count as duplicates.
        if (loaded.Any(t => string.IsNullOrWhiteSpace(t.Id))
            || loaded.Select(t => t.Id).Distinct(StringComparer.OrdinalIgnoreCase).Count() != loaded.Count)
            throw new InvalidDataException("Theme IDs must be unique and nonempty.");
        // Ordinal ID order breaks ties between equal Order values, so the list order is
        // deterministic.
        return loaded.OrderByDescending(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
    }

    /// <summary>Returns the theme matching the selection, or the first theme in order.</summary>
    public static SeasonTheme Resolve(IEnumerable<SeasonTheme> themes, string? selection)
    {
        // Sorted again because the caller may pass any sequence; First throws on an empty one.
        var ordered = themes.OrderByDescending(t => t.Order).ThenBy(t => t.Id, StringComparer.Ordinal).ToList();
        // A null or unknown selection matches nothing and returns the first theme.
        return ordered.FirstOrDefault(t => t.Id.Equals(selection, StringComparison.OrdinalIgnoreCase)) ?? ordered.First();
    }

    /// <summary>Theme media stays within the deployed Themes folder so a downloaded folder cannot point at an arbitrary local file.</summary>
    public static string? Asset(SeasonTheme theme, string? relative)
    {
        if (string.IsNullOrWhiteSpace(relative)) return null;
        var path = DataPack.SafePath(Folder, relative);
        return File.Exists(path) ? path : null;
    }

    public static void Apply(SeasonTheme theme)
    {
        // Set first: Brush and Gradient below map colors through Hex, which reads Current.
        Current = theme;
        var app = Application.Current.Resources;
        // Any palette key the theme omits keeps its original color.
        foreach (var key in app.Keys.OfType<string>().Where(k => k.StartsWith("ThemeColor_")).ToArray())
        {
            // key[11..] drops the 11-character "ThemeColor_" prefix, so "ThemeColor_35E6FF" maps
            // "#35E6FF", which becomes the Accent token.
            var color = (Color)ColorConverter.ConvertFromString(ColorFor(theme, "#" + key[11..]));
            app[key] = color;
            app["ThemeBrush_" + key[11..]] = new SolidColorBrush(color);
        }
        var static_ = new Dictionary<string, string?> { ["Cyan"] = "#35E6FF", ["Magenta"] = "#FF2EA6", ["Gold"] = "#FFE93E",
            ["Dim"] = "#B0A4C9", ["Ink"] = "#EEE9FF", ["Line"] = "#22FFFFFF" };
        // These names carry Neon hex values, but Brush still remaps them through the palette.
        foreach (var (key, color) in static_) app[key] = Brush(color!);
        app["Spectrum"] = Gradient(("#35E6FF", 0), ("#FF2EA6", .65), ("#FFE93E", 1));
        app["PanelFill"] = Gradient(("#F0180B37", 0), ("#F0201047", 1));

        var shadow = theme.Palette.GetValueOrDefault("Shadow", "#FFE93E");
        var surface = theme.Palette.GetValueOrDefault("Surface", "#F8ECCE");
        app["ThemePrimaryFill"] = theme.Palette.Count == 0
            ? Gradient(("#35E6FF", 0), ("#B58BFF", .55), ("#FF2EA6", 1))
            : new LinearGradientBrush(new GradientStopCollection { new((Color)ColorConverter.ConvertFromString(shadow), 0), new((Color)ColorConverter.ConvertFromString(surface), .55), new((Color)ColorConverter.ConvertFromString(shadow), 1) }, new(0, 0), new(1, 0));
        app["ThemeScanFill"] = theme.Palette.Count == 0
            ? new LinearGradientBrush(new GradientStopCollection { new((Color)ColorConverter.ConvertFromString("#35E6FF"), 0), new((Color)ColorConverter.ConvertFromString("#B58BFF"), .55), new((Color)ColorConverter.ConvertFromString("#FF2EA6"), 1) }, new(0, 0), new(1, 0))
            : new LinearGradientBrush(new GradientStopCollection { new((Color)ColorConverter.ConvertFromString(theme.IsLight ? "#805A20" : shadow), 0), new((Color)ColorConverter.ConvertFromString(theme.IsLight ? "#C8A047" : "#D1D5DB"), .55), new((Color)ColorConverter.ConvertFromString(theme.IsLight ? "#805A20" : shadow), 1) }, new(0, 1), new(1, 0));
        app["ThemePrimaryInk"] = theme.Palette.Count > 0 ? new SolidColorBrush(theme.IsLight ? (Color)ColorConverter.ConvertFromString("#25282B") : Colors.White) : Brush("#0A0420");
        // This theme must define a Surface entry, or the indexer throws KeyNotFoundException.
        app["ThemeScanInk"] = theme.Id == "treasure-hunters-dark" ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Palette["Surface"])) : app["ThemePrimaryInk"];
        app["ThemeTitleEcho1"] = theme.IsLight ? new SolidColorBrush((Color)ColorConverter.ConvertFromString(theme.Palette.GetValueOrDefault("Shadow", "#C8A047"))) : Brush("#FF2EA6");
        // Light themes share one brush instance for both echoes.
        app["ThemeTitleEcho2"] = theme.IsLight ? app["ThemeTitleEcho1"] : Brush("#35E6FF");
        // Light themes hide the glow and grid even when Decorations is true.
        app["ThemeGlowOpacity"] = theme.IsLight || !theme.Decorations ? 0.0 : 1.0;
        app["ThemeGridOpacity"] = theme.IsLight || !theme.Decorations ? 0.0 : 1.0;

        Brush wallpaper = Brush("#0A0420");
        if (Asset(theme, theme.BackgroundImage) is { } image)
            wallpaper = new ImageBrush(new BitmapImage(new(image)))
            { Stretch = Stretch.UniformToFill };
        // The overlay color is drawn over the wallpaper.
        if (theme.BackgroundOverlay is { } overlay)
        {
            var group = new DrawingGroup();
            // Both layers use the image's rectangle (a unit one for a plain color), and
            // Stretch.UniformToFill scales the group to the target area as the image alone would be.
            var area = wallpaper is ImageBrush { ImageSource: { } source } ? new Rect(0, 0, source.Width, source.Height) : new Rect(0, 0, 1, 1);
            group.Children.Add(new GeometryDrawing(wallpaper, null, new RectangleGeometry(area)));
            group.Children.Add(new GeometryDrawing(new SolidColorBrush((Color)ColorConverter.ConvertFromString(overlay)), null, new RectangleGeometry(area)));
            wallpaper = new DrawingBrush(group){ Stretch = Stretch.UniformToFill };
        }
        app["ThemeBackground"] = wallpaper;
        // Dark themes get a zero-opacity effect, so the resource always exists but draws nothing.
        app["ThemeTextShadow"] = new DropShadowEffect
        { Color = (Color)ColorConverter.ConvertFromString(theme.Palette.GetValueOrDefault("Shadow", "#000000")),
          BlurRadius = theme.IsLight ? 1.5 : 0, ShadowDepth = theme.IsLight ? 1 : 0, Direction = 315,
          Opacity = theme.IsLight ? 0.65 : 0 };
    }

    /// <summary>Maps a Neon color to the active theme's palette.</summary>
    public static string Hex(string source) => ColorFor(Current, source);

    /// <summary>Maps a Neon color to the theme's palette token; an #AARRGGBB source keeps its alpha with a #RRGGBB replacement.</summary>
    public static string ColorFor(SeasonTheme theme, string source)
    {
        // With an empty palette every color stays as is, so the default theme keeps the Neon look.
        if (theme.Palette.Count == 0) return source;
        var upper = source.ToUpperInvariant();
        // Alpha is dropped for matching: "#22FFFFFF" matches as "#FFFFFF".
        var opaque = upper.Length == 9 ? "#" + upper[3..] : upper;
        var token = opaque switch
        {
            "#EEE9FF" or "#FFFFFF" or "#D8FAFF" => "Text",
            "#B0A4C9" or "#D2C5EB" or "#80BCC6" => "Muted",
            "#35E6FF" or "#2E4F58" => "Accent",
            "#FF2EA6" or "#FF5D8F" => "Secondary",
            "#FFE93E" or "#FFE066" => "Gold",
            "#D1DAE4" => "Silver",
            "#CD965C" => "Bronze",
            "#39FF8A" or "#CCFA99" => "Positive",
            "#9B6BFF" or "#B58BFF" or "#72B8FF" => "Violet",
            "#0A0420" or "#100A26" or "#0B071D" => "Background",
            "#180B37" or "#110923" or "#0C0621" or "#100726" => "Surface",
            "#201047" or "#170C30" or "#211144" or "#1C0F42" or "#241448" or
            "#160A2C" or "#160A34" or "#190B32" or "#160938" => "SurfaceAlt",
            "#38145F" => "Glow",
            _ => "Border"
        };
        // If the palette lacks the token, the source color is kept.
        var color = theme.Palette.GetValueOrDefault(token, source);
        // Example: source "#22FFFFFF" with Text "#202124" gives "#22202124".
        return upper.Length == 9 && color.Length == 7 ? "#" + upper[1..3] + color[1..] : color;
    }

    public static Brush Brush(string source) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Hex(source)));

    internal static LinearGradientBrush Gradient(params (string Color, double Offset)[] stops) =>
        new(new GradientStopCollection(stops.Select(s => new GradientStop((Color)ColorConverter.ConvertFromString(Hex(s.Color)), s.Offset))), new(0, 0), new(1, 1));
}
