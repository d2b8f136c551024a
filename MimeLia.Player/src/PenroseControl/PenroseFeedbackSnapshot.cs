namespace MimeLia.Player.PenroseControl;

/// <summary>
/// One consistent copy of the latest Penrose feedback, taken under the client's lock.
/// </summary>
/// <param name="ReceiveStatus">Whether the feedback socket is listening.</param>
/// <param name="LiveCellIndex">The effect cell the installation reports as live (0-26), or null.</param>
/// <param name="ResetLamp">True while the installation reports the resume hold as pressed.</param>
/// <param name="Brightness">The last reported brightness, 0-1.</param>
/// <param name="EffectPeriod">The last reported effect period, 0-1.</param>
/// <param name="ReceiveError">Why the feedback socket could not be bound, or null.</param>
/// <param name="LastFeedbackAt">When valid feedback last arrived; null until the first sample.</param>
/// <param name="MalformedMessageCount">Feedback messages rejected so far.</param>
internal readonly record struct PenroseFeedbackSnapshot(
    PenroseFeedbackReceiveStatus ReceiveStatus,
    int? LiveCellIndex,
    bool ResetLamp,
    float Brightness,
    float EffectPeriod,
    string? ReceiveError,
    DateTimeOffset? LastFeedbackAt,
    long MalformedMessageCount);
