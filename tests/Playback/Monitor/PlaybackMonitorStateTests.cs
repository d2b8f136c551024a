/*
 * Drives PlaybackMonitorState with in-memory OSC tracks and checks what it writes into the live
 * values, showcase and decks states it was built with. Each Drain receives a PlaybackRelocation
 * with three values: a generation, the record to resume at after a relocation, and the record
 * index below which records count as sent. Within one generation, a drain applies only the records
 * that earlier drains have not applied.
 */
using MimeLia.Osc;
using MimeLia.OscContract;
using MimeLia.Player.Playback;
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Playback.Monitor;

public sealed class PlaybackMonitorStateTests
{
    /// <summary>
    /// Unavailable values and sentinel values display as this em dash.
    /// </summary>
    private const string Dash = "—";

    /// <summary>
    /// xUnit creates a new instance of the test class for each test, so these states start empty
    /// every time.
    /// </summary>
    private readonly LiveOscValuesState _live = new();
    private readonly OscShowcaseState _showcase = new();
    private readonly PlayerDecksState _decks = new();
    private readonly PlaybackMonitorState _monitor;

    public PlaybackMonitorStateTests() => _monitor = new PlaybackMonitorState(_live, _showcase, _decks);

    [Fact]
    public void OnAirValuesReachTheShowcaseAndTheRailAndTheirSentinelsReadAsDash()
    {
        var track = Track(
            OscPackets.Bundle(
                OscPackets.Message(RaveOscAddresses.OnAir.Track, "Artist - Title"),
                OscPackets.Message(RaveOscAddresses.OnAir.TrackId, 42),
                OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 128f),
                OscPackets.Message(RaveOscAddresses.OnAir.Bar, 17),
                OscPackets.Message(RaveOscAddresses.OnAir.BeatInBar, 3),
                OscPackets.Message(RaveOscAddresses.OnAir.BeatPulse, 0.5f),
                OscPackets.Message(RaveOscAddresses.OnAir.Levels, 0.25f, 0.5f, 0.75f),
                OscPackets.Message(RaveOscAddresses.OnAir.PhraseState, "Up", 12, 32, 0),
                OscPackets.Message(RaveOscAddresses.OnAir.NextPhraseState, "Down", 12, 16),
                OscPackets.Message(RaveOscAddresses.OnAir.DropState, 0, 4, 16, 2),
                OscPackets.Message(RaveOscAddresses.OnAir.LoopState, 1, 1, 8f, 3750, 8, 1),
                OscPackets.Message(RaveOscAddresses.OnAir.TimingGrid, 6, 2, "locked")),
            OscPackets.Bundle(
                OscPackets.Message(RaveOscAddresses.OnAir.Track, ""),
                OscPackets.Message(RaveOscAddresses.OnAir.TrackId, -1),
                OscPackets.Message(RaveOscAddresses.OnAir.Bpm, -1f),
                OscPackets.Message(RaveOscAddresses.OnAir.Levels, -1f, 0.5f, 0.75f),
                OscPackets.Message(RaveOscAddresses.OnAir.NextPhraseState, "", -1, -1),
                OscPackets.Message(RaveOscAddresses.OnAir.DropState, -1, -1, -1, -1),
                OscPackets.Message(RaveOscAddresses.OnAir.TimingGrid, -1, -1, "")));

        // The third value is 1, so only record 0 is applied.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 1));

        Assert.True(_monitor.ShowcaseChanged);
        // Only /rave/onair/ addresses arrived, so no deck changed.
        Assert.False(_monitor.DecksChanged);
        Assert.Equal(("Artist - Title", "42", "128.00", "17", 3), (_showcase.TrackDisplay, _showcase.TrackIdDisplay,
            _showcase.BpmDisplay, _showcase.BarDisplay, _showcase.BeatInBar));
        Assert.Equal((0.5, 0.25, 0.75), (_showcase.BeatPulse, _showcase.LevelLow, _showcase.LevelHigh));
        var state = _showcase.CurrentMusicalState;
        // The phrase has 12 of its 32 beats left, which gives the remaining fraction 12 / 32 =
        // 0.375.
        Assert.Equal(("Up", "Down", "in 12 beats", "12 of 32 left", 0.375), (state.Phrase.CurrentDisplay,
            state.Phrase.NextDisplay, state.Phrase.NextTimingDisplay, state.Phrase.CountLengthDisplay, state.Phrase.RemainingFraction));
        Assert.Equal(("approaching", "4", 0.75, "2 remaining", false), (state.Drop.StateDisplay, state.Drop.CountdownDisplay,
            state.Drop.MeterFraction, state.Drop.RemainingDisplay, state.Drop.IsActive));
        Assert.Equal(new MusicalLoopDisplay("rolling", "8 beats · 3750 ms", "8/1"), state.Loop);
        // The grid's first argument, 6, shows as the beat, and its second, 2, shows as the bar.
        Assert.Equal(new MusicalGridDisplay("locked", "bar 2 · beat 6", 6), state.Grid);
        // Never sent: the energy run and the fill read as unavailable.
        Assert.Equal((Dash, Dash), (state.Energy.CurrentDisplay, state.Fill.StateDisplay));
        // Each changed row yields one update. The row's address splits into the group's namespace
        // and the row's display name.
        LiveOscValueUpdate bpmRow = Assert.Single(_monitor.LiveValueUpdates, update => update.Row.FullAddress == RaveOscAddresses.OnAir.Bpm);
        Assert.Equal(("/rave/onair/", "bpm", "128.00"), (bpmRow.Group.Namespace, bpmRow.Row.DisplayName, bpmRow.Row.DisplayValue));

        // Same generation with third value 2, so only record 1 is applied. Nothing resets, and
        // values record 1 does not carry, such as the bar, keep their state.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 2));

        Assert.False(_monitor.WasReset);
        // The empty string and -1 are the sentinels that display as a dash.
        Assert.Equal((Dash, Dash, Dash, "17"), (_showcase.TrackDisplay, _showcase.TrackIdDisplay, _showcase.BpmDisplay, _showcase.BarDisplay));
        // A level of -1 shows as zero on the meter rather than as a dash.
        Assert.Equal(0.0, _showcase.LevelLow);
        state = _showcase.CurrentMusicalState;
        // Sentinels cleared the next phrase. The current phrase is absent from record 1, so it
        // stays "Up".
        Assert.Equal((Dash, Dash, "Up"), (state.Phrase.NextDisplay, state.Phrase.NextTimingDisplay, state.Phrase.CurrentDisplay));
        Assert.Equal((Dash, Dash, Dash, 0.0), (state.Drop.StateDisplay, state.Drop.CountdownDisplay, state.Drop.RemainingDisplay, state.Drop.MeterFraction));
        Assert.Equal(new MusicalGridDisplay(Dash, Dash, -1), state.Grid);
    }

    [Fact]
    public void StructureInTwoChunksAppliesWhenCompleteAndOnlyItsGenerationsCursorBinds()
    {
        const string structure = "/rave/player/3/structure";
        const string cursor = "/rave/player/3/structure_state";
        // Record 0 holds player 3's clock and chunk 0 of the generation 7 structure. Record 2 is
        // chunk 1. Records 1, 3 and 4 are cursors whose first value is 7, 7 and 8.
        var track = Track(
            OscPackets.Bundle(
                OscPackets.Message("/rave/player/3/clock", 128f, 65, 17, 1, 0.5f),
                OscPackets.Message(structure, "12345", 7, "analysis", 128, 2, 0, 2, 1, 64, "intro", 0, 0, 0)),
            OscPackets.Message(cursor, 7, 1, 5, 59),
            OscPackets.Message(structure, "12345", 7, "analysis", 128, 2, 1, 2, 65, 128, "up", 1, 97, 113),
            OscPackets.Message(cursor, 7, 2, 5, 27),
            OscPackets.Message(cursor, 8, 1, 1, 1));

        // Chunk 0 alone holds no structure, so a cursor of its generation is still dropped.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 2));

        // Decks is zero-based, so index 2 is player 3. The same deck object is read again after
        // later drains, so the asserts rely on those drains updating it in place.
        PlayerDeckState deck = _decks.Decks[2];
        Assert.Equal(6, _decks.Decks.Count);
        Assert.True(_monitor.DecksChanged);
        Assert.Equal(new PlayerClock(128f, 65, 17, 1, 0.5f), deck.Clock);
        Assert.Same(PlayerStructure.None, deck.Structure);
        Assert.Equal(PlayerStructureCursor.None, deck.Cursor);
        // A deck that never received data keeps its unavailable clock.
        Assert.Equal(PlayerClock.Unavailable, _decks.Decks[0].Clock);

        // This drain applies records 2 and 3. Chunk 1 completes the structure, so the generation 7
        // cursor now binds, stored without its generation value.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 4));

        Assert.Equal(("12345", "analysis", 7), (deck.Structure.TrackId, deck.Structure.Source, deck.Structure.Generation));
        Assert.Equal(
            [new PlayerPhrase(1, 64, "intro", 0, 0), new PlayerPhrase(65, 128, "up", 97, 113)],
            deck.Structure.Phrases);
        Assert.Equal(new PlayerStructureCursor(2, 5, 27), deck.Cursor);

        // Record 4's cursor carries generation 8, which matches no loaded structure. It is
        // dropped, and no deck counts as changed.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 5));

        Assert.False(_monitor.DecksChanged);
        Assert.Equal(new PlayerStructureCursor(2, 5, 27), deck.Cursor);
    }

    [Fact]
    public void RelocationPutsValuesBackToDashKeepsRowsAndResumesAtItsFirstRecord()
    {
        // Record 0 sets the on-air BPM and player 1's transport, record 1 sets a new BPM, and
        // record 2 sets the bar.
        var track = Track(
            OscPackets.Bundle(
                OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 126f),
                OscPackets.Message("/rave/player/1/transport", 1, 0, 1, 1, 0)),
            OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 127f),
            OscPackets.Message(RaveOscAddresses.OnAir.Bar, 9));
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 1));

        // A seek past record 1: it is never decoded; record 2 is the first sent since.
        _monitor.Drain(track, new PlaybackRelocation(2, 2, 2));

        // A new generation resets the state: the values checked here go back to a dash and their
        // rows remain, but no row reports an update.
        Assert.True(_monitor.WasReset);
        Assert.Empty(_monitor.LiveValueUpdates);
        Assert.Equal(Dash, _showcase.BpmDisplay);
        Assert.Equal(PlayerTransport.Unavailable, _decks.Decks[0].Transport);
        Assert.Equal(
            [("/rave/onair/", "bpm", Dash), ("/rave/player/1/", "transport", Dash)],
            _live.Groups.SelectMany(group => group.Rows, (group, row) => (group.Namespace, row.DisplayName, row.DisplayValue)));

        // Still generation 2, so record 2 is applied alone. Record 1 stays skipped, so the BPM
        // remains a dash.
        _monitor.Drain(track, new PlaybackRelocation(2, 2, 3));

        Assert.False(_monitor.WasReset);
        Assert.Equal((Dash, "9"), (_showcase.BpmDisplay, _showcase.BarDisplay));
        Assert.Equal(RaveOscAddresses.OnAir.Bar, Assert.Single(_monitor.LiveValueUpdates).Row.FullAddress);
    }

    [Theory]
    [InlineData("truncated")]
    [InlineData("off-contract")]
    public void BadRecordIsReportedInDecodeErrorAndTheRecordsAfterItStillApply(string fault)
    {
        // The bad record is either a bar message cut short inside its int, or a well-formed OSC
        // message that gives the BPM a string. Both surface as OscFormatException.
        byte[] bad = fault == "truncated"
            ? OscPackets.Message(RaveOscAddresses.OnAir.Bar, 5)[..^2]
            : OscPackets.Message(RaveOscAddresses.OnAir.Bpm, "fast");
        var track = Track(bad, OscPackets.Message(RaveOscAddresses.OnAir.Bar, 5));

        _monitor.Drain(track, new PlaybackRelocation(1, 0, 2));

        Assert.IsType<OscFormatException>(_monitor.DecodeError);
        // The bad record leaves the BPM as a dash, while the good record after it still sets the
        // bar.
        Assert.Equal((Dash, "5"), (_showcase.BpmDisplay, _showcase.BarDisplay));

        // There is nothing new to apply in the same generation. DecodeError reflects only the
        // latest drain, so it is cleared.
        _monitor.Drain(track, new PlaybackRelocation(1, 0, 2));

        Assert.Null(_monitor.DecodeError);
    }

    [Fact]
    public void CollectAddressesReportsEachNewAddressOfABundleOnceAndThrowsOnAMalformedPacket()
    {
        // Bar is already in the set before the call, so it is never reported.
        var seen = new HashSet<string>(StringComparer.Ordinal) { RaveOscAddresses.OnAir.Bar };
        var found = new List<string>();
        byte[] bundle = OscPackets.Bundle(
            OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 120f),
            OscPackets.Message(RaveOscAddresses.OnAir.Bar, 3),
            OscPackets.Bundle(OscPackets.Message("/rave/player/2/clock", 120f, 1, 1, 1, 0f)),
            OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 121f));

        OscPacketFormat.CollectAddresses(bundle, seen, found.Add);

        // The second BPM is skipped because CollectAddresses adds each reported address to the
        // set. The nested bundle's address is reported in packet order.
        Assert.Equal([RaveOscAddresses.OnAir.Bpm, "/rave/player/2/clock"], found);
        // Cutting three bytes breaks the bundle's layout. ThrowsAny accepts OscException or any
        // type derived from it.
        Assert.ThrowsAny<OscException>(() => OscPacketFormat.CollectAddresses(bundle[..^3], seen, found.Add));
    }

    /// <summary>
    /// One record per packet, placed 480 samples apart in the order given.
    /// </summary>
    private static OscTrackRecord[] Track(params byte[][] packets) =>
        packets.Select((packet, index) => new OscTrackRecord(index * 480L, packet)).ToArray();
}
