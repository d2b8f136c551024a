namespace MimeLia.Player.PenroseControl;

/// <summary>
/// One stop of the effect-period slider: its label and the normalized value sent for it.
/// </summary>
internal readonly record struct PenroseEffectPeriodDetent(string Label, float NormalizedValue);
