namespace MimeLia.Player;

/// <summary>
/// Two hot cue slots (A and B) for a single track, stored session-only, no file persistence.
/// Slot present = a cue; slot absent = no cue for that track.
/// </summary>
internal sealed class HotCues
{
    /// <summary>
    /// Indexed by (int)slot, so only slots converting to 0 or 1 fit; any other value throws
    /// IndexOutOfRangeException.
    /// </summary>
    private readonly long?[] _samples = new long?[2];

    /// <summary>The stored cue position for <paramref name="slot"/>, or <c>null</c> if unset.</summary>
    public long? this[HotCueSlot slot] => _samples[(int)slot];

    /// <summary>Stores (replaces) a cue for <paramref name="slot"/> at <paramref name="sampleIndex"/>.</summary>
    public void Set(HotCueSlot slot, long sampleIndex)
    {
        _samples[(int)slot] = sampleIndex;
    }

    /// <summary>Clears both slots.</summary>
    public void Clear()
    {
        // Resets both entries to null, so both slots read as unset.
        Array.Clear(_samples);
    }

    /// <summary>Display label for the jump button in <paramref name="slot"/> at some sample rate — "--:--" when unset.</summary>
    public string JumpLabel(HotCueSlot slot, int sampleRate)
    {
        // Any slot other than A is labelled 'B'.
        char name = slot == HotCueSlot.A ? 'A' : 'B';
        long? sample = this[slot];
        return sample is null
            ? $"{name} --:--"
            : $"{name} {TimeDisplay.Format(sample.Value, sampleRate)}";
    }
}
