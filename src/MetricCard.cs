using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace FNReplayStats;

/// <summary>
/// A statistic tile: an icon in the card's Foreground colour, a caption, a large value and an
/// optional detail, beside the value or below it. Every property can change after creation.
/// </summary>
public sealed class MetricCard : UserControl
{
    public static readonly DependencyProperty LabelProperty = Register(nameof(Label), "");
    public static readonly DependencyProperty ValueProperty = Register(nameof(Value), "");
    public static readonly DependencyProperty IconProperty = Register(nameof(Icon), "");
    public static readonly DependencyProperty GlyphProperty = Register(nameof(Glyph), "");
    public static readonly DependencyProperty ColorProperty = Register(nameof(Color), "");
    public static readonly DependencyProperty DetailProperty = Register(nameof(Detail), "");
    public static readonly DependencyProperty CompactDetailProperty = Register(nameof(CompactDetail), false);
    public static readonly DependencyProperty DetailBelowValueProperty = Register(nameof(DetailBelowValue), false);

    public string Label { get => (string)GetValue(LabelProperty); set => SetValue(LabelProperty, value); }
    public string Value { get => (string)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    /// <summary>A named icon from Data/icons.json.</summary>
    public string Icon { get => (string)GetValue(IconProperty); set => SetValue(IconProperty, value); }
    /// <summary>A named icon, or a literal glyph of one or two characters, shown when no Icon is set.</summary>
    public string Glyph { get => (string)GetValue(GlyphProperty); set => SetValue(GlyphProperty, value); }
    /// <summary>A colour that sets the card's Foreground through the active theme.</summary>
    public string Color { get => (string)GetValue(ColorProperty); set => SetValue(ColorProperty, value); }
    public string Detail { get => (string)GetValue(DetailProperty); set => SetValue(DetailProperty, value); }
    public bool CompactDetail { get => (bool)GetValue(CompactDetailProperty); set => SetValue(CompactDetailProperty, value); }
    public bool DetailBelowValue { get => (bool)GetValue(DetailBelowValueProperty); set => SetValue(DetailBelowValueProperty, value); }

    readonly FaIcon icon = new() { FontSize = 18, Margin = new Thickness(0, 0, 8, 0) };
    readonly TextBlock glyph = new() { FontSize = 18, Margin = new Thickness(0, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock label = new() { FontSize = 11, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock value = new() { FontSize = 28, FontWeight = FontWeights.Bold };
    readonly TextBlock detail = new() { TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Bottom };
    readonly WrapPanel valueRow = new();

    public MetricCard()
    {
        MinWidth = 150;
        label.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
        detail.SetResourceReference(TextBlock.ForegroundProperty, "Dim");
        var header = new StackPanel { Orientation = Orientation.Horizontal };
        header.Children.Add(icon); header.Children.Add(glyph); header.Children.Add(label);
        valueRow.Children.Add(value); valueRow.Children.Add(detail);
        var body = new StackPanel();
        body.Children.Add(header); body.Children.Add(valueRow);
        Content = new Border { Padding = new Thickness(14, 10, 14, 10), CornerRadius = new CornerRadius(8), BorderThickness = new Thickness(1), Child = body };
        ((Border)Content).SetResourceReference(Border.BackgroundProperty, "PanelFill");
        ((Border)Content).SetResourceReference(Border.BorderBrushProperty, "Line");
        Render();
    }

    static DependencyProperty Register<T>(string name, T fallback) => DependencyProperty.Register(name, typeof(T), typeof(MetricCard),
        new PropertyMetadata(fallback, (card, _) => ((MetricCard)card).Render()));

    void Render()
    {
        var named = !string.IsNullOrEmpty(Icon) ? Icon : Glyph.Length > 2 ? Glyph : "";
        icon.IconName = named;
        icon.Visibility = named.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        glyph.Text = named.Length == 0 ? Glyph : "";
        glyph.Visibility = glyph.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        label.Text = Label;
        value.Text = Value;
        detail.Text = Detail;
        detail.Visibility = Detail.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        detail.FontSize = CompactDetail ? 11 : 12;
        detail.Margin = DetailBelowValue ? new Thickness(0) : new Thickness(10, 0, 0, 6);
        valueRow.Orientation = DetailBelowValue ? Orientation.Vertical : Orientation.Horizontal;
        if (Color.Length > 0) Foreground = SeasonThemes.Brush(Color);
    }
}
