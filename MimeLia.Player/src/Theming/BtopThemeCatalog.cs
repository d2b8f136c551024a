using Avalonia.Platform;

namespace MimeLia.Player.Theming;

/// <summary>
/// The btop themes bundled with the Player as resources under <c>Assets/Themes</c>.
/// </summary>
internal sealed class BtopThemeCatalog
{
    /// <summary>Menu order; onedark, the theme applied at start, comes first.</summary>
    private static readonly string[] s_bundledThemeNames = ["onedark", "nord", "tokyo-night"];

    private readonly Dictionary<string, BtopTheme> _themes;

    private BtopThemeCatalog(IReadOnlyList<BtopTheme> themes)
    {
        _themes = themes.ToDictionary(theme => theme.Name, StringComparer.Ordinal);
        ThemeNames = themes.Select(theme => theme.Name).ToArray();
    }

    public IReadOnlyList<string> ThemeNames { get; }

    /// <summary>Reads every bundled theme file; a missing or unreadable one throws.</summary>
    public static BtopThemeCatalog LoadDefault()
    {
        var themes = new List<BtopTheme>(s_bundledThemeNames.Length);
        foreach (var name in s_bundledThemeNames)
        {
            using var stream = AssetLoader.Open(new Uri($"avares://MimeLia.Player/Assets/Themes/{name}.theme"));
            using var reader = new StreamReader(stream);
            themes.Add(BtopTheme.Parse(name, reader.ReadToEnd()));
        }

        return new BtopThemeCatalog(themes);
    }

    /// <summary>The theme named <paramref name="name"/>; a name not bundled throws.</summary>
    public BtopTheme Select(string name) =>
        _themes.TryGetValue(name, out var theme)
            ? theme
            : throw new ArgumentException($"No bundled theme is named '{name}'.", nameof(name));
}
