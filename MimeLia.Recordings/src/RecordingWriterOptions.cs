namespace MimeLia.Recordings;

/// <summary>
/// What a recording's manifest says of the session that made it.
/// </summary>
public sealed record RecordingWriterOptions
{
    public required int OscRateHz { get; init; }
    public required int OscPort { get; init; }
    public required string AppVersion { get; init; }
    public required string SessionId { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Notes { get; init; } = string.Empty;
}
