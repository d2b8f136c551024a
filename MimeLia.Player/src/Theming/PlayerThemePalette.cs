using Avalonia.Controls;
using Avalonia.Media;

namespace MimeLia.Player.Theming;

/// <summary>
/// The Player.* brushes the windows bind with DynamicResource, coloured from a btop theme.
/// Writing them into the application's resources recolours every open window at once.
/// </summary>
internal sealed class PlayerThemePalette
{
    /// <summary>
    /// How far secondary text moves from the main text colour towards the background: 0.35 keeps
    /// it readable while it clearly recedes.
    /// </summary>
    private const double SecondaryTextFade = 0.35;

    /// <summary>
    /// How far panels move from the background towards the text colour. A small lift keeps them
    /// apart from both the background and the divider, which btop's selection colour does not in
    /// every theme (nord's equals its divider).
    /// </summary>
    private const double ElevatedSurfaceLift = 0.06;

    private readonly IReadOnlyList<KeyValuePair<string, Color>> _brushColors;

    private PlayerThemePalette(IReadOnlyList<KeyValuePair<string, Color>> brushColors)
    {
        _brushColors = brushColors;
    }

    /// <summary>
    /// Maps btop's roles onto the Player's: its background, divider and text colours for the
    /// surfaces and text, its highlight for energy, and its low/mid/high graph colours for the
    /// bands, with mid doubling as fill and high as drop.
    /// </summary>
    public static PlayerThemePalette FromBtopTheme(BtopTheme theme)
    {
        ArgumentNullException.ThrowIfNull(theme);

        var background = theme["main_bg"];
        var text = theme["main_fg"];
        var low = theme["cpu_start"];
        var mid = theme["cpu_mid"];
        var high = theme["cpu_end"];
        return new PlayerThemePalette(
        [
            new("Player.Surface.BackgroundBrush", background),
            new("Player.Surface.ElevatedBrush", Blend(background, text, ElevatedSurfaceLift)),
            new("Player.Surface.DividerBrush", theme["div_line"]),
            new("Player.Text.PrimaryBrush", text),
            new("Player.Text.SecondaryBrush", Blend(text, background, SecondaryTextFade)),
            new("Player.Text.DisabledBrush", theme["inactive_fg"]),
            new("Player.Visualization.EnergyBrush", theme["hi_fg"]),
            new("Player.Visualization.DropBrush", high),
            new("Player.Visualization.FillBrush", mid),
            new("Player.Visualization.EmptyBrush", theme["div_line"]),
            new("Player.Visualization.BandLowBrush", low),
            new("Player.Visualization.BandMidBrush", mid),
            new("Player.Visualization.BandHighBrush", high),
        ]);
    }

    /// <summary>Sets (or replaces) every Player.* brush in <paramref name="resources"/>.</summary>
    public void ApplyTo(IResourceDictionary resources)
    {
        ArgumentNullException.ThrowIfNull(resources);
        // New brush instances, so every DynamicResource reference sees the change.
        foreach (var (key, color) in _brushColors)
            resources[key] = new SolidColorBrush(color);
    }

    /// <summary>
    /// <paramref name="from"/> moved <paramref name="amount"/> (0-1) of the way to
    /// <paramref name="to"/>, channel by channel.
    /// </summary>
    private static Color Blend(Color from, Color to, double amount)
    {
        static byte Mix(byte a, byte b, double t) => (byte)Math.Round(a + (b - a) * t);
        return Color.FromRgb(Mix(from.R, to.R, amount), Mix(from.G, to.G, amount), Mix(from.B, to.B, amount));
    }
}
