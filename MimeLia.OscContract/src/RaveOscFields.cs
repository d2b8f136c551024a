/*
 * Publishes a readable description of each OSC route: its address, name, meaning and ordered
 * argument descriptors with type and optional unavailable sentinel. The private factory helpers
 * set the RaveOscArgumentType and pass null for both sentinel parts when an argument has no
 * unavailable value. On-air descriptors hold concrete addresses and are found by exact ordinal
 * match. Per-player descriptors hold the {deviceNumber} template and are found by parsing the
 * prefix, one device digit and the route name. Each nested class's All list is its lookup table,
 * so TryGetByAddress cannot find a descriptor left out of All.
 */
namespace MimeLia.OscContract;

public static class RaveOscFields
{
    /// <summary>
    /// The sentinel is stored as text, so every argument type shares one representation: "-1" for
    /// most numbers and string.Empty for most text, and each argument carries its own meaning
    /// string.
    /// </summary>
    private static RaveOscArgumentDescriptor WholeNumberArgument(string name, string unavailableValue, string unavailableMeaning)
    {
        return new RaveOscArgumentDescriptor(name, RaveOscArgumentType.WholeNumber, unavailableValue, unavailableMeaning);
    }

    /// <summary>
    /// This overload passes null for both sentinel parts and is used for arguments with no
    /// unavailable value, such as structure_generation, phrase_count and the chunk and beat
    /// positions of a structure tuple.
    /// </summary>
    private static RaveOscArgumentDescriptor WholeNumberArgument(string name)
    {
        return new RaveOscArgumentDescriptor(name, RaveOscArgumentType.WholeNumber, null, null);
    }

    private static RaveOscArgumentDescriptor TextArgument(string name, string unavailableValue, string unavailableMeaning)
    {
        return new RaveOscArgumentDescriptor(name, RaveOscArgumentType.Text, unavailableValue, unavailableMeaning);
    }

    /// <summary>
    /// Only beat_pulse uses this sentinel-free fractional form, in both the on-air field and the
    /// per-player clock.
    /// </summary>
    private static RaveOscArgumentDescriptor FractionalNumberArgument(string name)
    {
        return new RaveOscArgumentDescriptor(name, RaveOscArgumentType.FractionalNumber, null, null);
    }

    private static RaveOscArgumentDescriptor FractionalNumberArgument(string name, string unavailableValue, string unavailableMeaning)
    {
        return new RaveOscArgumentDescriptor(name, RaveOscArgumentType.FractionalNumber, unavailableValue, unavailableMeaning);
    }

    public static class OnAir
    {
        /// <summary>
        /// A single text argument where string.Empty means no live players; otherwise it holds
        /// comma-separated device numbers, newest first, for example "3,1".
        /// </summary>
        public static RaveOscFieldDescriptor PlayersLive { get; } = new(
            RaveOscAddresses.OnAir.PlayersLive,
            "players_live",
            "CSV of active player device numbers in live-order, newest first.",
            [TextArgument("players_live", unavailableValue: string.Empty, unavailableMeaning: "no live players")]);

        public static RaveOscFieldDescriptor Track { get; } = new(
            RaveOscAddresses.OnAir.Track,
            "track",
            "Current on-air track display string.",
            [TextArgument("track", unavailableValue: string.Empty, unavailableMeaning: "no current track")]);

        public static RaveOscFieldDescriptor TrackId { get; } = new(
            RaveOscAddresses.OnAir.TrackId,
            "track_id",
            "The rekordbox track id from the loaded-track identity of the on-air focus, so clients detect track changes from identity instead of diffing display strings. " +
            "-1 = unavailable (no on-air focus or no complete loaded-track identity).",
            [WholeNumberArgument("track_id", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        /// <summary>
        /// Although bpm is fractional, it declares the same "-1" sentinel text as the whole-number
        /// fields.
        /// </summary>
        public static RaveOscFieldDescriptor Bpm { get; } = new(
            RaveOscAddresses.OnAir.Bpm,
            "bpm",
            "Effective BPM of the focus player, accounting for pitch.",
            [FractionalNumberArgument("bpm", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        public static RaveOscFieldDescriptor Beat { get; } = new(
            RaveOscAddresses.OnAir.Beat,
            "beat",
            "Absolute beat counter since the start of the track.",
            [WholeNumberArgument("beat", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        public static RaveOscFieldDescriptor TotalBeats { get; } = new(
            RaveOscAddresses.OnAir.TotalBeats,
            "total_beats",
            "Total beats in the loaded track.",
            [WholeNumberArgument("total_beats", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        public static RaveOscFieldDescriptor Bar { get; } = new(
            RaveOscAddresses.OnAir.Bar,
            "bar",
            "Absolute bar counter since the start of the track.",
            [WholeNumberArgument("bar", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        public static RaveOscFieldDescriptor NextBarMs { get; } = new(
            RaveOscAddresses.OnAir.NextBarMs,
            "next_bar_ms",
            "Milliseconds until the next bar boundary.",
            [WholeNumberArgument("next_bar_ms", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        public static RaveOscFieldDescriptor BeatInBar { get; } = new(
            RaveOscAddresses.OnAir.BeatInBar,
            "beat_in_bar",
            "Beat position within the current bar.",
            [WholeNumberArgument("beat_in_bar", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        /// <summary>
        /// Four positional arguments, beat1 to beat4, one per beat of a four-beat bar, each with
        /// its own -1 sentinel.
        /// </summary>
        public static RaveOscFieldDescriptor BeatsCountMs { get; } = new(
            RaveOscAddresses.OnAir.BeatsCountMs,
            "beats_count_ms",
            "Millisecond countdown intervals for beats one through four of the current bar.",
            [
                WholeNumberArgument("beat1", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat2", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat3", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat4", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// Uses the same beat1..beat4 layout as BeatsCountMs; for example, during the first quarter
        /// of the second beat the values read 0,1,0,0, and for the rest of that beat all four read
        /// 0.
        /// </summary>
        public static RaveOscFieldDescriptor OnBeats { get; } = new(
            RaveOscAddresses.OnAir.OnBeats,
            "on_beats",
            "Beat-label gates for beats one through four of the current bar: the current beat label reads 1 for the first quarter of the beat interval and 0 otherwise; all four read 0 outside that window.",
            [
                WholeNumberArgument("beat1", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat2", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat3", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat4", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        public static RaveOscFieldDescriptor BeatAverageMs { get; } = new(
            RaveOscAddresses.OnAir.BeatAverageMs,
            "beat_avg_ms",
            "Moving average beat interval in milliseconds across live players.",
            [WholeNumberArgument("beat_avg_ms", unavailableValue: "-1", unavailableMeaning: "unavailable")]);

        /// <summary>
        /// Unlike the other on-air numbers, beat_pulse declares no unavailable sentinel, so it has
        /// no reserved value for a missing focus.
        /// </summary>
        public static RaveOscFieldDescriptor BeatPulse { get; } = new(
            RaveOscAddresses.OnAir.BeatPulse,
            "beat_pulse",
            "Normalized 0-1 pulse value decaying from 1.0 at each beat of the focus player.",
            [FractionalNumberArgument("beat_pulse")]);

        /// <summary>
        /// Three fractional bands in fixed low, mid, high order, each with its own -1 sentinel.
        /// </summary>
        public static RaveOscFieldDescriptor Levels { get; } = new(
            RaveOscAddresses.OnAir.Levels,
            "levels",
            "Low, mid, and high aggregate energy levels.",
            [
                FractionalNumberArgument("low", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                FractionalNumberArgument("mid", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                FractionalNumberArgument("high", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// irregular is a whole-number tri-state: a 24-beat phrase gives 1 because 24 is not a
        /// multiple of 16, and a 32-beat phrase gives 0.
        /// </summary>
        public static RaveOscFieldDescriptor PhraseState { get; } = new(
            RaveOscAddresses.OnAir.PhraseState,
            "phrase_state",
            "Current phrase of the on-air focus: name, beats remaining in the phrase, and total phrase length. " +
            "irregular is tri-state: 1 = phrase length not divisible by 16, 0 = regular, -1 = unavailable.",
            [
                TextArgument("name", unavailableValue: string.Empty, unavailableMeaning: "unavailable"),
                WholeNumberArgument("count_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("irregular", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// Matches the first three arguments of PhraseState and has no irregular flag, so a reader
        /// of phrase_state's first three arguments can read this field too.
        /// </summary>
        public static RaveOscFieldDescriptor NextPhraseState { get; } = new(
            RaveOscAddresses.OnAir.NextPhraseState,
            "next_phrase_state",
            "Upcoming phrase of the on-air focus: name, beats until the phrase boundary, and the next phrase's own total length.",
            [
                TextArgument("name", unavailableValue: string.Empty, unavailableMeaning: "unavailable"),
                WholeNumberArgument("count_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// DropState and FillState share one four-argument layout from CountdownArguments, and each
        /// call builds its own list.
        /// </summary>
        public static RaveOscFieldDescriptor DropState { get; } = new(
            RaveOscAddresses.OnAir.DropState,
            "drop_state",
            "Drop countdown state for the focus player.",
            CountdownArguments());

        public static RaveOscFieldDescriptor FillState { get; } = new(
            RaveOscAddresses.OnAir.FillState,
            "fill_state",
            "Fill countdown state combined across the live set: the soonest fill event on any live player (ADR-0007).",
            CountdownArguments());

        /// <summary>
        /// Same three-argument layout as the phrase fields, with the level text in the place of the
        /// phrase name.
        /// </summary>
        public static RaveOscFieldDescriptor EnergyState { get; } = new(
            RaveOscAddresses.OnAir.EnergyState,
            "energy_state",
            "Current energy run of the on-air focus: level (Low, Mid, or High), beats remaining in the run, and total run length.",
            [
                TextArgument("level", unavailableValue: string.Empty, unavailableMeaning: "unavailable"),
                WholeNumberArgument("count_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        public static RaveOscFieldDescriptor NextEnergyState { get; } = new(
            RaveOscAddresses.OnAir.NextEnergyState,
            "next_energy_state",
            "Upcoming energy run of the on-air focus: level (Low, Mid, or High), beats until the energy change, and the next run's own total length.",
            [
                TextArgument("level", unavailableValue: string.Empty, unavailableMeaning: "unavailable"),
                WholeNumberArgument("count_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// Six positional arguments; for example, a half-beat loop region on a paused deck reads
        /// active 0, set 1, length_beats 0.5 and size 1/2, while an unquantized manual region may
        /// report size 0/0.
        /// </summary>
        public static RaveOscFieldDescriptor LoopState { get; } = new(
            RaveOscAddresses.OnAir.LoopState,
            "loop_state",
            "Loop state of the on-air focus: whether looping audio is rolling, whether a loop region is set, and the region's length. " +
            "active is tri-state: 1 = looping audio is rolling (looping and playing), 0 = not rolling, -1 = unavailable. " +
            "set is tri-state: 1 = a loop region exists on the deck (persists while paused), 0 = no region, -1 = unavailable. " +
            "length_beats is fractional (half- and quarter-beat loops are real); length_ms is the region duration in milliseconds derived from the raw loop positions (equals length_beats at the current tempo, so clients skip BPM math); " +
            "size_numerator/size_denominator carry the deck's nominal loop size as a beat fraction exactly as the deck reports it — a 32-beat loop is 32/1 and a 1/128 loop is 1/128; " +
            "size_denominator > 0 means the deck reports a quantized size (beat-loops and quantized manual loops); 0/0 means no nominal size is reported (unquantized manual in/out regions may also report 0/0).",
            [
                WholeNumberArgument("active", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("set", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                FractionalNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_ms", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("size_numerator", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("size_denominator", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// Example: beat 13 falls in bar 4, because each bar spans four beats and 13 to 16 form the
        /// fourth; beat and bar can be -1 while state keeps a live word.
        /// </summary>
        public static RaveOscFieldDescriptor TimingGrid { get; } = new(
            RaveOscAddresses.OnAir.TimingGrid,
            "timing_grid",
            "Timing grid of the on-air focus: the cyclic 16-beat count live DJ music moves in, anchored by the loaded track's phrase map (a phrase start is always a One). " +
            "beat counts up 1..16 with 1 as the One; bar is the 1..4 four-beat subdivision. " +
            "state is the grid-confidence vocabulary: locked = phrase-anchored and agreeing with the beat, coasting = riding the last good anchor or a track-anchored guess when nothing was ever anchored, disputed = an anchor is held and usable but fresh evidence disagrees with it. A disputed grid remains usable; a focus with no placeable beat reports beat/bar -1 while state keeps its live value, and the full unavailable shape (state empty) appears only when there is no on-air focus.",
            [
                WholeNumberArgument("beat", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("bar", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                TextArgument("state", unavailableValue: string.Empty, unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// The wire order active, count_beats, length_beats, remaining applies to both countdown
        /// fields, and every argument uses the -1 sentinel.
        /// </summary>
        private static IReadOnlyList<RaveOscArgumentDescriptor> CountdownArguments()
        {
            return
            [
                WholeNumberArgument("active", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("count_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("length_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("remaining", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ];
        }

        /// <summary>
        /// Runs a linear, case-sensitive ordinal scan over All, so only an exact address matches; a
        /// per-player address or one with a trailing slash returns false, with descriptor set to
        /// null despite its non-nullable type.
        /// </summary>
        public static bool TryGetByAddress(string address, out RaveOscFieldDescriptor descriptor)
        {
            foreach (var field in All)
            {
                if (string.Equals(field.Address, address, StringComparison.Ordinal))
                {
                    descriptor = field;
                    return true;
                }
            }

            descriptor = null!;
            return false;
        }

        /// <summary>
        /// Declared after every descriptor because static initializers run in textual order; if
        /// moved above them, it would capture nulls. The addresses in it are distinct, so the first
        /// match TryGetByAddress finds is the only one.
        /// </summary>
        public static IReadOnlyList<RaveOscFieldDescriptor> All { get; } =
        [
            PlayersLive, Track, TrackId, Bpm, Beat, TotalBeats, Bar, NextBarMs, BeatInBar,
            BeatsCountMs, OnBeats, BeatAverageMs, BeatPulse, Levels, PhraseState, NextPhraseState,
            DropState, FillState, EnergyState, NextEnergyState, LoopState, TimingGrid
        ];
    }

    public static class Player
    {
        /// <summary>
        /// Address holds the {deviceNumber} template, not a concrete route; concrete strings come
        /// from RaveOscAddresses.Player.Clock(n).
        /// </summary>
        public static RaveOscFieldDescriptor Clock { get; } = new(
            RaveOscAddresses.Player.ClockTemplate,
            "clock",
            "Per-player 60 Hz clock: effective BPM (pitch-adjusted), absolute beat, absolute bar, beat in bar, and the normalized beat pulse of one physical player.",
            [
                FractionalNumberArgument("bpm", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("bar", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("beat_in_bar", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                FractionalNumberArgument("beat_pulse")
            ]);

        /// <summary>
        /// Five tri-states in the order playing, cued, onair, master, synced; a receiver derives
        /// live as playing == 1 and onair == 1.
        /// </summary>
        public static RaveOscFieldDescriptor Transport { get; } = new(
            RaveOscAddresses.Player.TransportTemplate,
            "transport",
            "Per-player transport tri-states from the capture-proven status predicates: playing (audio rolling), cued (engaged with a cue point), onair (mixer channel on-air), master (tempo master), synced (full beat sync). " +
            "Each is tri-state: 1 = active, 0 = inactive, -1 = unavailable. Live (actually heard: playing AND onair) is derivable and not transmitted.",
            [
                WholeNumberArgument("playing", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("cued", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("onair", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("master", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("synced", unavailableValue: "-1", unavailableMeaning: "unavailable")
            ]);

        /// <summary>
        /// Reading OnAir.LoopState.Arguments starts the OnAir class initializer first, so this
        /// per-player field declares the same arguments as the on-air one.
        /// </summary>
        public static RaveOscFieldDescriptor LoopState { get; } = new(
            RaveOscAddresses.Player.LoopStateTemplate,
            "loop_state",
            "Per-player loop state, identical in shape, argument meanings, and unavailable sentinels to " +
            RaveOscAddresses.OnAir.LoopState + " — one parser serves both scopes. " +
            "See the on-air loop_state descriptor for the full argument semantics.",
            OnAir.LoopState.Arguments);

        public static RaveOscFieldDescriptor TimingGrid { get; } = new(
            RaveOscAddresses.Player.TimingGridTemplate,
            "timing_grid",
            "Per-player timing grid with the locked/coasting/disputed confidence vocabulary, identical in shape, argument meanings, and unavailable sentinels to " +
            RaveOscAddresses.OnAir.TimingGrid + " — one parser serves both scopes. " +
            "See the on-air timing_grid descriptor for the full argument semantics.",
            OnAir.TimingGrid.Arguments);

        /// <summary>
        /// A seven-argument header is followed by repeated six-argument phrase tuples, and the
        /// descriptor lists the tuple once; a chunk with n tuples carries 7 + 6n arguments, so 3
        /// tuples give 25. The sentinels differ by argument: 0 means absent for variant and the two
        /// beat markers, and source and type use words, not empty strings.
        /// </summary>
        public static RaveOscFieldDescriptor Structure { get; } = new(
            RaveOscAddresses.Player.StructureTemplate,
            "structure",
            "Per-player song-structure chunk: header (track_id, structure_generation, source, total_beats, full-track phrase_count, zero-based chunk_index, chunk_count) then contiguous " +
            "(start_beat, end_beat, type, variant, fill_start_beat, drop_landing_beat) tuples in track order; single-datagram snapshots use 0/1.",
            [
                TextArgument("track_id", unavailableValue: string.Empty, unavailableMeaning: "no track loaded"),
                WholeNumberArgument("structure_generation"),
                TextArgument("source", unavailableValue: "unavailable", unavailableMeaning: "no applied structure"),
                WholeNumberArgument("total_beats", unavailableValue: "-1", unavailableMeaning: "unavailable"),
                WholeNumberArgument("phrase_count"),
                WholeNumberArgument("chunk_index"),
                WholeNumberArgument("chunk_count"),
                WholeNumberArgument("start_beat"),
                WholeNumberArgument("end_beat"),
                TextArgument("type", unavailableValue: "unknown", unavailableMeaning: "phrase kind not in the published vocabulary"),
                WholeNumberArgument("variant", unavailableValue: "0", unavailableMeaning: "variantless"),
                WholeNumberArgument("fill_start_beat", unavailableValue: "0", unavailableMeaning: "no fill"),
                WholeNumberArgument("drop_landing_beat", unavailableValue: "0", unavailableMeaning: "no pinned drop landing")
            ]);

        /// <summary>
        /// The three -1 sentinels occur together in the no-coverage case, so checking
        /// current_phrase alone tells whether the other two are set.
        /// </summary>
        public static RaveOscFieldDescriptor StructureState { get; } = new(
            RaveOscAddresses.Player.StructureStateTemplate,
            "structure_state",
            "Per-player live structure cursor: structure_generation (binds the cursor to the held /structure snapshot — a client discards any cursor whose generation it does not hold), current_phrase (1-based ordinal into the held structure, -1 when no phrase covers the current beat), beat_in_phrase, and beats_to_next_phrase (both -1 in the same no-coverage case).",
            [
                WholeNumberArgument("structure_generation"),
                WholeNumberArgument("current_phrase", unavailableValue: "-1", unavailableMeaning: "no phrase covers the current beat"),
                WholeNumberArgument("beat_in_phrase", unavailableValue: "-1", unavailableMeaning: "no phrase covers the current beat"),
                WholeNumberArgument("beats_to_next_phrase", unavailableValue: "-1", unavailableMeaning: "no phrase covers the current beat")
            ]);

        /// <summary>
        /// Accepts only the prefix, one device character, a slash and a route name, then matches
        /// that name against each descriptor's Name.
        /// </summary>
        public static bool TryGetByAddress(string address, out RaveOscFieldDescriptor descriptor)
        {
            ReadOnlySpan<char> route = address.AsSpan();
            // Length above prefix + 2 ensures the device character, the slash and at least one
            // name character exist before indexing. The device character must be '1' to '6', so
            // "/rave/player/3/clock" passes, while "/rave/player/7/clock" and
            // "/rave/player/10/clock" fail.
            if (route.Length > RaveOscAddresses.Player.RoutePrefix.Length + 2 &&
                route.StartsWith(RaveOscAddresses.Player.RoutePrefix.AsSpan(), StringComparison.Ordinal) &&
                route[RaveOscAddresses.Player.RoutePrefix.Length + 1] == '/' &&
                route[RaveOscAddresses.Player.RoutePrefix.Length] is >= (char)('0' + RaveOscAddresses.Player.MinDeviceNumber)
                    and <= (char)('0' + RaveOscAddresses.Player.MaxDeviceNumber))
            {
                // Matching uses Name, not Address, because the per-player Address is the template
                // and would never equal a concrete route.
                ReadOnlySpan<char> name = route.Slice(RaveOscAddresses.Player.RoutePrefix.Length + 2);
                foreach (var field in All)
                {
                    if (name.Equals(field.Name.AsSpan(), StringComparison.Ordinal))
                    {
                        descriptor = field;
                        return true;
                    }
                }
            }

            descriptor = null!;
            return false;
        }

        /// <summary>
        /// The same textual-order rule as OnAir.All applies here, and TryGetByAddress searches only
        /// these six descriptors.
        /// </summary>
        public static IReadOnlyList<RaveOscFieldDescriptor> All { get; } = [Clock, Transport, LoopState, TimingGrid, Structure, StructureState];
    }
}
