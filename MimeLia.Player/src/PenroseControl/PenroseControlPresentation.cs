/*
 * Converts normalized 0-to-1 values into display text and checks feedback freshness. Brightness
 * becomes a whole-number percentage, and effect period maps to the nearest of five evenly spaced
 * detents. Out-of-range or non-finite input throws instead of being clamped.
 */
namespace MimeLia.Player.PenroseControl;

internal static class PenroseControlPresentation
{
    /// <summary>
    /// The detents sit at quarter steps, so the index is the value times four, rounded.
    /// </summary>
    private static readonly IReadOnlyList<PenroseEffectPeriodDetent> s_effectPeriodDetents =
        Array.AsReadOnly(
        [
            new PenroseEffectPeriodDetent("1 s", 0.0f),
            new PenroseEffectPeriodDetent("5 s", 0.25f),
            new PenroseEffectPeriodDetent("10 s", 0.50f),
            new PenroseEffectPeriodDetent("2 min", 0.75f),
            new PenroseEffectPeriodDetent("60 min", 1.0f)
        ]);
    private static readonly TimeSpan s_feedbackFreshness = TimeSpan.FromSeconds(2);
    private const decimal PercentageScale = 100m;

    internal static IReadOnlyList<PenroseEffectPeriodDetent> EffectPeriodDetents => s_effectPeriodDetents;

    internal static string FormatBrightnessPercent(float normalizedValue)
    {
        ValidateNormalized(normalizedValue);
        // Rounds half away from zero, so 0.125 becomes 12.5 and then "13%".
        var percentage = decimal.Round(
            (decimal)normalizedValue * PercentageScale,
            MidpointRounding.AwayFromZero);
        return FormattableString.Invariant($"{percentage}%");
    }

    internal static PenroseEffectPeriodDetent NearestEffectPeriodDetent(float normalizedValue)
    {
        ValidateNormalized(normalizedValue);
        // 0.6 times 4 gives 2.4, which rounds to index 2 ("10 s"). 0.625 gives 2.5, which rounds
        // to 3 ("2 min"). Validation keeps the index within 0 to 4.
        var index = (int)MathF.Round(
            normalizedValue * (s_effectPeriodDetents.Count - 1),
            MidpointRounding.AwayFromZero);
        return s_effectPeriodDetents[index];
    }

    internal static bool IsOnline(DateTimeOffset? lastFeedbackAt, DateTimeOffset now)
    {
        if (lastFeedbackAt is null)
        {
            return false;
        }

        var age = now - lastFeedbackAt.Value;
        // A timestamp in the future counts as offline. An age of exactly two seconds still counts
        // as online.
        return age >= TimeSpan.Zero && age <= s_feedbackFreshness;
    }

    private static void ValidateNormalized(float normalizedValue)
    {
        if (!float.IsFinite(normalizedValue)
            || normalizedValue is < PenroseControlVocabulary.MinimumNormalizedValue
                or > PenroseControlVocabulary.MaximumNormalizedValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(normalizedValue),
                normalizedValue,
                "Value must be finite and normalized from 0 through 1.");
        }
    }
}
