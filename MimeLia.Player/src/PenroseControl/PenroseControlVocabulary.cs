/*
 * Holds the fixed Penrose protocol vocabulary: UDP ports, cell count, OSC addresses, the
 * normalized value range and the effect display labels. Cell addresses are built from a zero-based
 * index that must be below CellCount.
 */
using System.Globalization;

namespace MimeLia.Player.PenroseControl;

/// <summary>
/// Supplies stock intent addresses and display labels for Penrose Control.
/// </summary>
internal static class PenroseControlVocabulary
{
    public const int IntentPort = 6969;
    public const int FeedbackPort = 6161;
    public const int CellCount = 27;
    private const string PushAddressPrefix = "/1/push";

    internal const float MinimumNormalizedValue = 0.0f;
    internal const float MaximumNormalizedValue = 1.0f;
    /// <summary>
    /// Equal to the maximum, so feedback of 1 reads as pressed and 0 as released.
    /// </summary>
    internal const float PressValue = 1.0f;
    internal const string ResetAddress = "/1/reset";
    internal const string NyeAddress = "/1/nav1";
    internal const string BrightnessAddress = "/1/vscroll1";
    internal const string EffectPeriodAddress = "/1/hscroll1";

    /// <summary>
    /// Maps a zero-based index to a one-based address: 0 becomes "/1/push1" and 26 becomes
    /// "/1/push27".
    /// </summary>
    internal static string CellAddress(int cellIndex)
    {
        if (cellIndex < 0 || cellIndex >= CellCount)
        {
            throw new ArgumentOutOfRangeException(nameof(cellIndex));
        }

        // Invariant culture keeps the digits unlocalized, so the address matches what the handlers
        // register.
        return string.Create(
            CultureInfo.InvariantCulture,
            $"{PushAddressPrefix}{cellIndex + 1}");
    }

    /// <summary>
    /// Holds 27 entries, the same as CellCount, wrapped read-only so callers cannot modify the
    /// array.
    /// </summary>
    public static IReadOnlyList<string> EffectLabels { get; } = Array.AsReadOnly(
    [
        "Angles", "Animate Loops", "Color Sparkle", "Crystal Growth", "Flock", "Fluid",
        "Julia", "Kscope", "Lightning", "Maze Flyer", "Meta Balls", "Mirror", "Nibbler",
        "Noise", "Noise Mixer", "Noise Tunnel", "Petals", "Pulse", "Rainbow Bars",
        "Random Effects Mixer", "Ripple", "Shape Glitch", "Tile Shapes", "Tunnel",
        "Vortex", "Waterfall", "Yin Yang Mixer"
    ]);
}
