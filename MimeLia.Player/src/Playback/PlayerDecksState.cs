using MimeLia.OscContract;

namespace MimeLia.Player.Playback;

/// <summary>
/// A player's clock as sent on /rave/player/N/clock; -1 marks an unavailable number, as the
/// contract's sentinels do.
/// </summary>
internal readonly record struct PlayerClock(float Bpm, int Beat, int Bar, int BeatInBar, float BeatPulse)
{
    public static PlayerClock Unavailable { get; } = new(-1f, -1, -1, -1, 0f);
}

/// <summary>The transport tri-states: 1 active, 0 inactive, -1 unavailable.</summary>
internal readonly record struct PlayerTransport(int Playing, int Cued, int OnAir, int Master, int Synced)
{
    public static PlayerTransport Unavailable { get; } = new(-1, -1, -1, -1, -1);
}

/// <summary>The loop window, without the length in milliseconds, which no cell shows.</summary>
internal readonly record struct PlayerLoop(int Active, int Set, float LengthBeats, int SizeNumerator, int SizeDenominator)
{
    public static PlayerLoop Unavailable { get; } = new(-1, -1, -1f, -1, -1);
}

/// <summary>The timing grid: beat 1..16, bar 1..4 and the state word, empty when unavailable.</summary>
internal readonly record struct PlayerTimingGrid(int Beat, int Bar, string State)
{
    public static PlayerTimingGrid Unavailable { get; } = new(-1, -1, string.Empty);
}

/// <summary>One phrase tuple of a structure; the variant is left out, as no cell shows it.</summary>
internal readonly record struct PlayerPhrase(int StartBeat, int EndBeat, string Type, int FillStartBeat, int DropLandingBeat);

/// <summary>
/// The live cursor into the held structure: the 1-based current phrase and the beats within and
/// to the next phrase, each -1 when no phrase covers the current beat.
/// </summary>
internal readonly record struct PlayerStructureCursor(int CurrentPhrase, int BeatInPhrase, int BeatsToNextPhrase)
{
    public static PlayerStructureCursor None { get; } = new(-1, -1, -1);
}

/// <summary>
/// A player's song structure: the header of its chunks and all their phrase tuples in track
/// order. Compared by reference: every completed snapshot is a new instance.
/// </summary>
internal sealed class PlayerStructure(string trackId, string source, int generation, IReadOnlyList<PlayerPhrase> phrases)
{
    /// <summary>No structure held; no snapshot generation is -1.</summary>
    public static PlayerStructure None { get; } = new(string.Empty, "—", -1, []);

    /// <summary>Empty when no track is loaded.</summary>
    public string TrackId { get; } = trackId;
    public string Source { get; } = source;
    public int Generation { get; } = generation;
    public IReadOnlyList<PlayerPhrase> Phrases { get; } = phrases;
}

/// <summary>One physical player's values, from its /rave/player/N/* fields.</summary>
internal sealed class PlayerDeckState
{
    /// <summary>
    /// track_id, structure_generation, source, total_beats, phrase_count, chunk_index, chunk_count;
    /// the six-argument phrase tuples follow.
    /// </summary>
    private const int StructureHeaderLength = 7;
    private const int PhraseTupleLength = 6;

    /// <summary>The structure being assembled from its chunks, null between snapshots.</summary>
    private PlayerStructure? _pending;
    private List<PlayerPhrase> _pendingPhrases = [];
    private int _pendingChunkCount;
    private int _nextChunkIndex;

    public PlayerClock Clock { get; private set; } = PlayerClock.Unavailable;
    public PlayerTransport Transport { get; private set; } = PlayerTransport.Unavailable;
    public PlayerLoop Loop { get; private set; } = PlayerLoop.Unavailable;
    public PlayerTimingGrid TimingGrid { get; private set; } = PlayerTimingGrid.Unavailable;
    public PlayerStructure Structure { get; private set; } = PlayerStructure.None;
    public PlayerStructureCursor Cursor { get; private set; } = PlayerStructureCursor.None;

    /// <summary>
    /// Applies one of this player's fields; false when nothing changed: a structure chunk that does
    /// not complete a snapshot, or a cursor of a generation this deck does not hold.
    /// </summary>
    public bool Apply(RaveOscFieldDescriptor field, RaveOscMessage message)
    {
        if (ReferenceEquals(field, RaveOscFields.Player.Structure))
            return ApplyStructureChunk(message);

        OscFieldArguments.RequireShape(field, message);
        IReadOnlyList<RaveOscArgument> a = message.Arguments;
        if (ReferenceEquals(field, RaveOscFields.Player.Clock))
        {
            Clock = new PlayerClock(
                a[0].GetFractionalNumber(), a[1].GetWholeNumber(), a[2].GetWholeNumber(),
                a[3].GetWholeNumber(), a[4].GetFractionalNumber());
        }
        else if (ReferenceEquals(field, RaveOscFields.Player.Transport))
        {
            Transport = new PlayerTransport(
                a[0].GetWholeNumber(), a[1].GetWholeNumber(), a[2].GetWholeNumber(),
                a[3].GetWholeNumber(), a[4].GetWholeNumber());
        }
        else if (ReferenceEquals(field, RaveOscFields.Player.LoopState))
        {
            // a[3] is length_ms, which the loop leaves out.
            Loop = new PlayerLoop(
                a[0].GetWholeNumber(), a[1].GetWholeNumber(), a[2].GetFractionalNumber(),
                a[4].GetWholeNumber(), a[5].GetWholeNumber());
        }
        else if (ReferenceEquals(field, RaveOscFields.Player.TimingGrid))
        {
            TimingGrid = new PlayerTimingGrid(a[0].GetWholeNumber(), a[1].GetWholeNumber(), a[2].GetText());
        }
        else
        {
            // structure_state binds to the held snapshot by generation; any other cursor is
            // discarded, as the contract asks, and so is every cursor while none is held.
            if (ReferenceEquals(Structure, PlayerStructure.None) || a[0].GetWholeNumber() != Structure.Generation)
                return false;

            Cursor = new PlayerStructureCursor(a[1].GetWholeNumber(), a[2].GetWholeNumber(), a[3].GetWholeNumber());
        }

        return true;
    }

    /// <summary>Back to nothing received, with no structure half assembled.</summary>
    public void Reset()
    {
        Clock = PlayerClock.Unavailable;
        Transport = PlayerTransport.Unavailable;
        Loop = PlayerLoop.Unavailable;
        TimingGrid = PlayerTimingGrid.Unavailable;
        Structure = PlayerStructure.None;
        Cursor = PlayerStructureCursor.None;
        _pending = null;
    }

    /// <summary>
    /// Chunk 0 starts a snapshot and chunks 1..chunk_count-1 of the same generation extend it in
    /// order; the last one replaces the held structure. A chunk out of that order drops the
    /// snapshot, which waits for the next chunk 0.
    /// </summary>
    private bool ApplyStructureChunk(RaveOscMessage message)
    {
        OscFieldArguments.RequireShape(RaveOscFields.Player.Structure, message, StructureHeaderLength);
        IReadOnlyList<RaveOscArgument> a = message.Arguments;
        int generation = a[1].GetWholeNumber();
        int chunkIndex = a[5].GetWholeNumber();
        int chunkCount = a[6].GetWholeNumber();
        if (chunkIndex == 0)
        {
            // A fresh list each time: the completed structure keeps the one it was built with.
            _pendingPhrases = [];
            _pending = new PlayerStructure(a[0].GetText(), a[2].GetText(), generation, _pendingPhrases);
            _pendingChunkCount = chunkCount;
        }
        else if (_pending is null || _pending.Generation != generation ||
                 _pendingChunkCount != chunkCount || _nextChunkIndex != chunkIndex)
        {
            _pending = null;
            return false;
        }

        for (int index = StructureHeaderLength; index < a.Count; index += PhraseTupleLength)
        {
            // Tuple: start_beat, end_beat, type, variant, fill_start_beat, drop_landing_beat.
            _pendingPhrases.Add(new PlayerPhrase(
                a[index].GetWholeNumber(), a[index + 1].GetWholeNumber(), a[index + 2].GetText(),
                a[index + 4].GetWholeNumber(), a[index + 5].GetWholeNumber()));
        }

        _nextChunkIndex = chunkIndex + 1;
        if (_nextChunkIndex < chunkCount)
            return false;

        // A cursor belongs to the snapshot it was sent for, so a new generation drops it.
        if (Structure.Generation != generation)
            Cursor = PlayerStructureCursor.None;

        Structure = _pending;
        _pending = null;
        return true;
    }
}

/// <summary>
/// The per-player decks: exactly six, slot 0 being player 1, fed from /rave/player/N/*.
/// </summary>
internal sealed class PlayerDecksState
{
    private readonly PlayerDeckState[] _decks;

    public PlayerDecksState()
    {
        _decks = new PlayerDeckState[RaveOscAddresses.Player.MaxDeviceNumber - RaveOscAddresses.Player.MinDeviceNumber + 1];
        for (int slot = 0; slot < _decks.Length; slot++)
            _decks[slot] = new PlayerDeckState();
    }

    public IReadOnlyList<PlayerDeckState> Decks => _decks;

    /// <summary>
    /// Applies a per-player message to its deck; false for any other address, or when the deck did
    /// not change.
    /// </summary>
    public bool Apply(RaveOscMessage message)
    {
        if (!RaveOscFields.Player.TryGetByAddress(message.Address, out RaveOscFieldDescriptor field))
            return false;

        // TryGetByAddress matched one digit 1-6 right after the prefix: "/rave/player/3/clock" is
        // slot 2.
        int deviceNumber = message.Address[RaveOscAddresses.Player.RoutePrefix.Length] - '0';
        return _decks[deviceNumber - RaveOscAddresses.Player.MinDeviceNumber].Apply(field, message);
    }

    public void Reset()
    {
        foreach (PlayerDeckState deck in _decks)
            deck.Reset();
    }
}
