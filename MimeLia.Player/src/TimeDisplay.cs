namespace MimeLia.Player;

/// <summary>Formatting for the playback clock.</summary>
internal static class TimeDisplay
{
    /// <summary>
    /// Elapsed time as <c>mm:ss</c>, or <c>h:mm:ss</c> once it reaches an hour.
    /// </summary>
    public static string Format(long samples, int sampleRate)
    {
        var time = TimeSpan.FromSeconds((double)samples / sampleRate);
        // Hours come from TotalHours, so they never wrap at a day. Seconds are truncated, not
        // rounded.
        return time.TotalHours >= 1
            ? $"{(int)time.TotalHours}:{time.Minutes:D2}:{time.Seconds:D2}"
            : $"{time.Minutes}:{time.Seconds:D2}";
    }
}
