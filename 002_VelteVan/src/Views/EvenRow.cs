using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;

namespace VelteVan.Views;

/// <summary>Its children in one row, each as wide as the others.</summary>
public class EvenRow : Panel
{
    public static readonly StyledProperty<double> SpacingProperty =
        AvaloniaProperty.Register<EvenRow, double>(nameof(Spacing));

    static EvenRow() => AffectsMeasure<EvenRow>(SpacingProperty);

    public double Spacing
    {
        get => GetValue(SpacingProperty);
        set => SetValue(SpacingProperty, value);
    }

    private int Shown => Children.Count(child => child.IsVisible);

    protected override Size MeasureOverride(Size availableSize)
    {
        var count = Shown;
        if (count == 0) return default;
        var gaps = Spacing * (count - 1);
        var each = double.IsInfinity(availableSize.Width) ? double.PositiveInfinity
            : Math.Max(0, (availableSize.Width - gaps) / count);
        double widest = 0, tallest = 0;
        foreach (var child in Children.Where(child => child.IsVisible))
        {
            child.Measure(new Size(each, availableSize.Height));
            widest = Math.Max(widest, child.DesiredSize.Width);
            tallest = Math.Max(tallest, child.DesiredSize.Height);
        }
        var width = double.IsInfinity(each) ? widest * count + gaps : availableSize.Width;
        return new Size(width, tallest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        var count = Shown;
        if (count == 0) return finalSize;
        var each = Math.Max(0, (finalSize.Width - Spacing * (count - 1)) / count);
        var x = 0.0;
        foreach (var child in Children.Where(child => child.IsVisible))
        {
            child.Arrange(new Rect(x, 0, each, finalSize.Height));
            x += each + Spacing;
        }
        return finalSize;
    }
}
