using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace MimeLia.Player;

/// <summary>
/// A 4x4 grid of beat-phase lamps: the cell for the current beat in the
/// 16-beat block is lit, the ones already counted dim, and the ones still to
/// come stay faint.
/// </summary>
internal sealed class TimingGridMatrix : Control
{
    /// <summary>
    /// Which cell is current, 1-16 in reading order. Out of that range lights
    /// nothing, which <c>-1</c> does before playback has found the beat phase.
    /// </summary>
    public static readonly StyledProperty<int> BeatInBlockProperty =
        AvaloniaProperty.Register<TimingGridMatrix, int>(nameof(BeatInBlock), -1);

    public static readonly StyledProperty<IBrush?> CellBrushProperty =
        AvaloniaProperty.Register<TimingGridMatrix, IBrush?>(nameof(CellBrush));

    const int Side = 4;
    const double CellGap = 4;
    const double PlayedOpacity = 0.45;
    const double CurrentOpacity = 1.0;
    const double UpcomingOpacity = 0.12;

    static TimingGridMatrix()
    {
        AffectsRender<TimingGridMatrix>(BeatInBlockProperty, CellBrushProperty);
    }

    public int BeatInBlock
    {
        get => GetValue(BeatInBlockProperty);
        set => SetValue(BeatInBlockProperty, value);
    }

    public IBrush? CellBrush
    {
        get => GetValue(CellBrushProperty);
        set => SetValue(CellBrushProperty, value);
    }

    /// <summary>
    /// How lit the cell at <paramref name="cellIndex"/> (0-15) is given the
    /// current beat, before it is multiplied by <see cref="Control.Opacity"/>.
    /// </summary>
    internal static double CellOpacity(int cellIndex, int beatInBlock)
    {
        // Every cell is still drawn, all at the faint upcoming level.
        if (beatInBlock < 1 || beatInBlock > 16)
            return UpcomingOpacity;

        var position = cellIndex + 1;
        if (position == beatInBlock)
            return CurrentOpacity;

        // For example, at beat 6, cells 0-4 are played, cell 5 is current and cells 6-15 are
        // upcoming.
        return position < beatInBlock ? PlayedOpacity : UpcomingOpacity;
    }

    public override void Render(DrawingContext context)
    {
        var brush = CellBrush;
        var bounds = Bounds;
        if (brush is null || bounds.Width <= 0 || bounds.Height <= 0)
            return;

        // Three gaps per axis come out first: 100 px wide gives 22 px cells at x = 0, 26, 52 and
        // 78.
        var cellWidth = (bounds.Width - CellGap * (Side - 1)) / Side;
        var cellHeight = (bounds.Height - CellGap * (Side - 1)) / Side;
        if (cellWidth <= 0 || cellHeight <= 0)
            return;

        var beatInBlock = BeatInBlock;
        for (var row = 0; row < Side; row++)
        {
            for (var column = 0; column < Side; column++)
            {
                // Row-major with row 0 at the top, matching the 1-16 reading order of BeatInBlock.
                var index = row * Side + column;
                var opacity = CellOpacity(index, beatInBlock);

                // Disposed at the end of each cell, so opacities never compound from one cell to
                // the next.
                using var _ = context.PushOpacity(opacity);
                context.FillRectangle(brush, new Rect(
                    column * (cellWidth + CellGap),
                    row * (cellHeight + CellGap),
                    cellWidth,
                    cellHeight));
            }
        }
    }
}
