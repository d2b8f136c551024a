/*
 * Draws a vertical level meter of SegmentCount equal bars separated by fixed gaps. Render asks
 * CountLitSegments how many bars Value lights, then paints those from the bottom with LitBrush and
 * the rest with UnlitBrush.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MimeLia.Player;

/// <summary>
/// A vertical bargraph rendered as a stack of square-ish segments, lit from
/// the bottom up in proportion to <see cref="Value"/>.
/// </summary>
internal sealed class SegmentedMeter : Control
{
    /// <summary>Fill level, 0-1.</summary>
    public static readonly StyledProperty<double> ValueProperty =
        AvaloniaProperty.Register<SegmentedMeter, double>(nameof(Value));

    public static readonly StyledProperty<int> SegmentCountProperty =
        AvaloniaProperty.Register<SegmentedMeter, int>(nameof(SegmentCount), 14);

    public static readonly StyledProperty<IBrush?> LitBrushProperty =
        AvaloniaProperty.Register<SegmentedMeter, IBrush?>(nameof(LitBrush));

    public static readonly StyledProperty<IBrush?> UnlitBrushProperty =
        AvaloniaProperty.Register<SegmentedMeter, IBrush?>(nameof(UnlitBrush));

    /// <summary>
    /// This gap is subtracted from the height before dividing, so adding segments makes each bar
    /// thinner.
    /// </summary>
    const double SegmentGap = 3;

    static SegmentedMeter()
    {
        // Without this registration, setting Value or a brush would not redraw the meter.
        AffectsRender<SegmentedMeter>(ValueProperty, SegmentCountProperty, LitBrushProperty, UnlitBrushProperty);
    }

    public double Value
    {
        get => GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public int SegmentCount
    {
        get => GetValue(SegmentCountProperty);
        set => SetValue(SegmentCountProperty, value);
    }

    public IBrush? LitBrush
    {
        get => GetValue(LitBrushProperty);
        set => SetValue(LitBrushProperty, value);
    }

    public IBrush? UnlitBrush
    {
        get => GetValue(UnlitBrushProperty);
        set => SetValue(UnlitBrushProperty, value);
    }

    /// <summary>How many segments a 0-1 value lights up.</summary>
    internal static int CountLitSegments(double value, int segmentCount)
    {
        if (segmentCount <= 0 || value <= 0)
            return 0;

        // Because of the ceiling, any positive level lights at least one segment. With 14
        // segments, 0.01 gives 1, 0.5 gives 7, and values above 1 clamp to all 14.
        return (int)Math.Ceiling(Math.Clamp(value, 0, 1) * segmentCount);
    }

    public override void Render(DrawingContext context)
    {
        var segments = SegmentCount;
        var bounds = Bounds;
        if (segments <= 0 || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        // Example: a height of 100 with 14 segments leaves 100 - 3*13 = 61, so each bar is about
        // 4.36 tall. Too many segments for the height gives zero or less, and nothing is drawn.
        var segmentHeight = (bounds.Height - SegmentGap * (segments - 1)) / segments;
        if (segmentHeight <= 0)
            return;

        var lit = CountLitSegments(Value, segments);

        for (var i = 0; i < segments; i++)
        {
            var brush = i < lit ? LitBrush : UnlitBrush;
            // A null brush leaves that segment's space empty.
            if (brush is null)
                continue;

            // Segments are stacked upward, so segment 0 sits at the bottom and
            // the level reads as rising from below.
            var y = bounds.Height - (i + 1) * segmentHeight - i * SegmentGap;
            context.FillRectangle(brush, new Rect(0, y, bounds.Width, segmentHeight));
        }
    }
}
