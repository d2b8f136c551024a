namespace MimeLia.Player;

/// <summary>
/// Where playback and looping begin in a rave. Supplied with <c>--at</c>, it
/// resolves against the actual length once the audio is decoded.
/// </summary>
public readonly struct StartPosition
{
    readonly Kind _kind;
    readonly double _value;

    StartPosition(Kind kind, double value)
    {
        _kind = kind;
        _value = value;
    }

    public static StartPosition Start => new(Kind.Start, 0);

    /// <summary>A percentage of the way through, 0-1.</summary>
    public static StartPosition Fraction(double fraction) => new(Kind.Fraction, fraction);

    /// <summary>An absolute offset, in seconds.</summary>
    public static StartPosition Seconds(double seconds) => new(Kind.Seconds, seconds);

    /// <summary>
    /// Parses a <c>--at</c> value: <c>50%</c> is a percentage, <c>2:30</c> or
    /// <c>1:02:30</c> a clock time, and a bare number is seconds.
    /// </summary>
    public static StartPosition Parse(string token)
    {
        // Trimmed first so a trailing space doesn't hide the percent sign. An empty token fails in
        // ParseNumber with a FormatException.
        token = token.Trim();

        // "50%" becomes 0.5. Values over 100% are kept as they are and clamped only when resolved.
        if (token.EndsWith('%'))
            return Fraction(ParseNumber(token[..^1], token) / 100);

        if (token.Contains(':'))
            return Seconds(ParseClock(token));

        return Seconds(ParseNumber(token, token));
    }

    /// <summary>
    /// The first sample played. Clamped into range, so an offset past the end
    /// of a short file falls back to its last sample.
    /// </summary>
    public long ResolveSampleIndex(long totalSamples, int sampleRate)
    {
        if (totalSamples <= 0)
            return 0;

        var last = totalSamples - 1;
        // For example, 50% of 1001 samples gives index 500, and 2.5 s at 44100 Hz gives 110250.
        // Negative seconds start at sample 0.
        var index = _kind switch
        {
            Kind.Fraction => (long)Math.Round(Math.Clamp(_value, 0.0, 1.0) * last),
            Kind.Seconds => (long)Math.Round(Math.Max(0, _value) * sampleRate),
            _ => 0L,
        };

        return Math.Clamp(index, 0, last);
    }

    static double ParseNumber(string text, string originalToken)
    {
        // Invariant culture, so "2.5" reads the same in every locale.
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value))
        {
            throw new FormatException($"Invalid --at value '{originalToken}'; expected a percentage, mm:ss, or seconds.");
        }

        return value;
    }

    static double ParseClock(string token)
    {
        var parts = token.Split(':');
        if (parts.Length is < 2 or > 3)
            throw new FormatException($"Invalid --at clock '{token}'; expected mm:ss or hh:mm:ss.");

        var seconds = 0.0;
        // Each part multiplies the running total by 60: "1:02:30" is (1*60+2)*60+30 = 3750
        // seconds.
        foreach (var part in parts)
            seconds = seconds * 60 + ParseNumber(part, token);
        return seconds;
    }

    enum Kind
    {
        Start,
        Fraction,
        Seconds,
    }
}
