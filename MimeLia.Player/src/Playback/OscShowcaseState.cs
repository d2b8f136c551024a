using System.Globalization;
using MimeLia.OscContract;

namespace MimeLia.Player.Playback;

/// <summary>
/// A phrase or energy run: the current one from phrase_state / energy_state and the upcoming one
/// from next_phrase_state / next_energy_state.
/// </summary>
/// <param name="CountLengthDisplay">Beats left of the current run, e.g. "12 of 32 left".</param>
/// <param name="RemainingFraction">Beats left over run length, 0 to 1; 0 when either is unknown.</param>
internal sealed record MusicalRunDisplay(
    string CurrentDisplay,
    string NextDisplay,
    string NextTimingDisplay,
    string CountLengthDisplay,
    double RemainingFraction);

/// <summary>A drop or fill countdown, from drop_state / fill_state.</summary>
/// <param name="MeterFraction">How far the countdown has run, 0 to 1; 0 when it is unknown.</param>
internal sealed record MusicalCueDisplay(
    string StateDisplay,
    string CountdownDisplay,
    double MeterFraction,
    string TimingDisplay,
    string RemainingDisplay,
    bool IsActive);

/// <summary>The on-air loop, from loop_state.</summary>
internal sealed record MusicalLoopDisplay(string StateDisplay, string LengthDisplay, string SizeDisplay);

/// <summary>The on-air timing grid, from timing_grid.</summary>
/// <param name="StateDisplay">The raw state word (locked, coasting, disputed) or "—".</param>
/// <param name="BeatInBlock">The grid beat 1..16, or -1 when it is unavailable.</param>
internal sealed record MusicalGridDisplay(string StateDisplay, string PositionDisplay, int BeatInBlock);

/// <summary>Everything the "current musical state" panel shows.</summary>
internal sealed record MusicalStateDisplay(
    MusicalRunDisplay Phrase,
    MusicalRunDisplay Energy,
    MusicalCueDisplay Drop,
    MusicalCueDisplay Fill,
    MusicalLoopDisplay Loop,
    MusicalGridDisplay Grid);

/// <summary>
/// The on-air showcase, from the last message of each /rave/onair/* field. A value at its field's
/// unavailable sentinel, or never received since the last reset, shows "—".
/// </summary>
internal sealed class OscShowcaseState
{
    private const string Unavailable = "—";

    /// <summary>The last message per on-air address; the display values are read from these.</summary>
    private readonly Dictionary<string, RaveOscMessage> _latest = new(StringComparer.Ordinal);

    public string TrackDisplay => Text(RaveOscFields.OnAir.Track, 0) ?? Unavailable;
    public string TrackIdDisplay => Number(Whole(RaveOscFields.OnAir.TrackId, 0));
    /// <summary>The CSV of live players as sent, newest first, e.g. "3,1".</summary>
    public string PlayersLiveDisplay => Text(RaveOscFields.OnAir.PlayersLive, 0) ?? Unavailable;
    public string BpmDisplay => Fractional(RaveOscFields.OnAir.Bpm, 0) is { } bpm
        ? bpm.ToString("F2", CultureInfo.InvariantCulture)
        : Unavailable;
    public string BarDisplay => Number(Whole(RaveOscFields.OnAir.Bar, 0));
    public string BeatDisplay => Number(Whole(RaveOscFields.OnAir.Beat, 0));
    /// <summary>1..4 within the bar, or -1, which lights no beat cell.</summary>
    public int BeatInBar => Whole(RaveOscFields.OnAir.BeatInBar, 0) ?? -1;
    public double BeatPulse => Fractional(RaveOscFields.OnAir.BeatPulse, 0) ?? 0.0;
    // An unavailable band reads as an empty meter.
    public double LevelLow => Fractional(RaveOscFields.OnAir.Levels, 0) ?? 0.0;
    public double LevelMid => Fractional(RaveOscFields.OnAir.Levels, 1) ?? 0.0;
    public double LevelHigh => Fractional(RaveOscFields.OnAir.Levels, 2) ?? 0.0;

    public MusicalStateDisplay CurrentMusicalState => new(
        Run(RaveOscFields.OnAir.PhraseState, RaveOscFields.OnAir.NextPhraseState),
        Run(RaveOscFields.OnAir.EnergyState, RaveOscFields.OnAir.NextEnergyState),
        Cue(RaveOscFields.OnAir.DropState),
        Cue(RaveOscFields.OnAir.FillState),
        Loop(),
        Grid());

    /// <summary>
    /// Keeps an on-air message as its field's latest value; false for any other address. A message
    /// whose arguments do not fit its field throws <see cref="MimeLia.Osc.OscFormatException"/>.
    /// </summary>
    public bool Apply(RaveOscMessage message)
    {
        if (!RaveOscFields.OnAir.TryGetByAddress(message.Address, out RaveOscFieldDescriptor field))
            return false;

        OscFieldArguments.RequireShape(field, message);
        _latest[field.Address] = message;
        return true;
    }

    /// <summary>Forgets every value, so the whole showcase reads "—".</summary>
    public void Reset() => _latest.Clear();

    private MusicalRunDisplay Run(RaveOscFieldDescriptor current, RaveOscFieldDescriptor next)
    {
        // Both fields carry name, count_beats, length_beats first; count_beats is the beats left
        // of the current run, or the beats until the next one starts.
        int? count = Whole(current, 1);
        int? length = Whole(current, 2);
        int? nextCount = Whole(next, 1);
        return new MusicalRunDisplay(
            Text(current, 0) ?? Unavailable,
            Text(next, 0) ?? Unavailable,
            nextCount is { } beats ? "in " + Beats(beats) : Unavailable,
            count is null ? Unavailable
                : length is null ? string.Create(CultureInfo.InvariantCulture, $"{count} left")
                : string.Create(CultureInfo.InvariantCulture, $"{count} of {length} left"),
            Fraction(count, length));
    }

    private MusicalCueDisplay Cue(RaveOscFieldDescriptor field)
    {
        // Arguments: active, count_beats, length_beats, remaining.
        int? active = Whole(field, 0);
        int? count = Whole(field, 1);
        int? length = Whole(field, 2);
        int? remaining = Whole(field, 3);
        string state = active switch
        {
            null => Unavailable,
            1 => "active",
            _ => count is null ? "idle" : "approaching",
        };
        return new MusicalCueDisplay(
            state,
            Number(count),
            // The meter fills as the countdown runs: 4 of 16 beats to go is 0.75.
            count is null || length is not > 0 ? 0.0 : 1.0 - Fraction(count, length),
            count is null ? Unavailable
                : length is null ? "in " + Beats(count.Value)
                : string.Create(CultureInfo.InvariantCulture, $"in {count} of {Beats(length.Value)}"),
            remaining is { } left ? string.Create(CultureInfo.InvariantCulture, $"{left} remaining") : Unavailable,
            active == 1);
    }

    private MusicalLoopDisplay Loop()
    {
        // Arguments: active, set, length_beats, length_ms, size_numerator, size_denominator.
        var field = RaveOscFields.OnAir.LoopState;
        int? active = Whole(field, 0);
        int? set = Whole(field, 1);
        float? lengthBeats = Fractional(field, 2);
        int? lengthMs = Whole(field, 3);
        int? numerator = Whole(field, 4);
        int? denominator = Whole(field, 5);
        // Rolling wins over set, as on the per-player cells.
        string state = active is null || set is null ? Unavailable
            : active == 1 ? "rolling"
            : set == 1 ? "set"
            : "off";
        string length = lengthBeats is not { } beats ? Unavailable
            : lengthMs is { } ms ? string.Create(CultureInfo.InvariantCulture, $"{Beats(beats)} · {ms} ms")
            : Beats(beats);
        string size = numerator is null || denominator is null
            ? Unavailable
            : string.Create(CultureInfo.InvariantCulture, $"{numerator}/{denominator}");
        return new MusicalLoopDisplay(state, length, size);
    }

    private MusicalGridDisplay Grid()
    {
        // Arguments: beat 1..16, bar 1..4, state.
        var field = RaveOscFields.OnAir.TimingGrid;
        int? beat = Whole(field, 0);
        int? bar = Whole(field, 1);
        return new MusicalGridDisplay(
            Text(field, 2) ?? Unavailable,
            beat is null || bar is null
                ? Unavailable
                : string.Create(CultureInfo.InvariantCulture, $"bar {bar} · beat {beat}"),
            beat ?? -1);
    }

    /// <summary>The argument's value, or null when it was never received or is at its sentinel.</summary>
    private RaveOscArgument? Available(RaveOscFieldDescriptor field, int index) =>
        _latest.TryGetValue(field.Address, out RaveOscMessage? message) &&
        !OscFieldArguments.IsUnavailable(field.Arguments[index], message.Arguments[index])
            ? message.Arguments[index]
            : null;

    private int? Whole(RaveOscFieldDescriptor field, int index) =>
        Available(field, index) is { } argument ? argument.GetWholeNumber() : null;

    private float? Fractional(RaveOscFieldDescriptor field, int index) =>
        Available(field, index) is { } argument ? argument.GetFractionalNumber() : null;

    private string? Text(RaveOscFieldDescriptor field, int index) =>
        Available(field, index) is { } argument ? argument.GetText() : null;

    private static string Number(int? value) =>
        value is { } number ? number.ToString(CultureInfo.InvariantCulture) : Unavailable;

    /// <summary>"1 beat", "12 beats", "0.5 beats".</summary>
    private static string Beats(float count) =>
        count == 1f ? "1 beat" : string.Create(CultureInfo.InvariantCulture, $"{count:0.##} beats");

    /// <summary>Part over whole, clamped to 0..1; 0 when either is unknown or the whole is not positive.</summary>
    private static double Fraction(int? part, int? whole) =>
        part is { } p && whole is { } w && w > 0 ? Math.Clamp((double)p / w, 0.0, 1.0) : 0.0;
}
