using System;

namespace MimeLia.Player;

/// <summary>
/// The Player's product identity, read once from the executing assembly's version metadata.
/// </summary>
internal static class PlayerIdentity
{
    public const string ProductName = "MimeLia Player";

    /// <summary>Normalised to three components.</summary>
    public static Version Version { get; } = ReadVersion();

    /// <summary>
    /// Static initializers run in textual order. This must stay below Version, or it would read
    /// Version before it is set.
    /// </summary>
    public static string DisplayName { get; } = $"{ProductName} v{Version}";

    private static Version ReadVersion()
    {
        Version version = typeof(PlayerIdentity).Assembly.GetName().Version
            ?? throw new InvalidOperationException("The Player assembly has no version metadata.");
        return new Version(version.Major, version.Minor, version.Build);
    }
}
