using System.Text.RegularExpressions;
using Avalonia.Media;

namespace MimeLia.Player.Theming;

/// <summary>
/// One btop-format theme: the colours its <c>theme[key]="#rrggbb"</c> lines set.
/// </summary>
internal sealed partial class BtopTheme
{
    private readonly Dictionary<string, Color> _colors;

    private BtopTheme(string name, Dictionary<string, Color> colors)
    {
        Name = name;
        _colors = colors;
    }

    public string Name { get; }

    /// <summary>The colour the theme sets for <paramref name="key"/>; a key it lacks throws.</summary>
    public Color this[string key] =>
        _colors.TryGetValue(key, out var color)
            ? color
            : throw new KeyNotFoundException($"Theme '{Name}' sets no colour for '{key}'.");

    /// <summary>
    /// Reads the theme's lines. Comments, blank lines and keys left empty (btop's "use the
    /// default") are skipped; any other line, or a colour that isn't <c>#rrggbb</c>, throws.
    /// </summary>
    public static BtopTheme Parse(string name, string text)
    {
        var colors = new Dictionary<string, Color>(StringComparer.Ordinal);
        foreach (var rawLine in text.Split('\n'))
        {
            var line = rawLine.Trim();
            if (line.Length == 0 || line.StartsWith('#'))
                continue;

            var match = ThemeLine().Match(line);
            if (!match.Success)
                throw new FormatException($"Theme '{name}' has an unreadable line: {line}");

            var value = match.Groups["value"].Value;
            if (value.Length == 0)
                continue;
            if (value.Length != 7 || !Color.TryParse(value, out var color))
                throw new FormatException($"Theme '{name}' has an unreadable colour '{value}' for '{match.Groups["key"].Value}'.");

            // A key set twice keeps its last value, as btop reads it.
            colors[match.Groups["key"].Value] = color;
        }

        return new BtopTheme(name, colors);
    }

    [GeneratedRegex("""^theme\[(?<key>[a-z_]+)\]\s*=\s*"(?<value>[^"]*)"$""")]
    private static partial Regex ThemeLine();
}
