/*
 * Holds the OSC address strings for the per-player and on-air routes. Per-player addresses are
 * built once for each route name, in arrays indexed by device number. The public accessors then
 * return a cached string after a range check, with no formatting on each call. The template
 * constants keep a literal {deviceNumber} segment and serve as descriptor addresses, while on-air
 * addresses are fixed constants with no device segment.
 */
namespace MimeLia.OscContract;

public static class RaveOscAddresses
{
    public static class Player
    {
        /// <summary>
        /// Device numbers run from 1 through 6 inclusive, and both BuildKeyedAddresses and
        /// KeyedAddress read these bounds; RaveOscFields.Player.TryGetByAddress reads the device as
        /// one character, so its parsing depends on both bounds being single digits.
        /// </summary>
        public const int MinDeviceNumber = 1;
        public const int MaxDeviceNumber = 6;
        /// <summary>
        /// The trailing slash belongs to the prefix, so a concrete address is prefix, device
        /// number, slash, route name; the address parser in RaveOscFields.Player measures offsets
        /// from this length.
        /// </summary>
        public const string RoutePrefix = "/rave/player/";
        /// <summary>
        /// The templates keep {deviceNumber} as literal text and are not formatted here; concrete
        /// addresses come only from the accessor methods below.
        /// </summary>
        public const string ClockTemplate = "/rave/player/{deviceNumber}/clock";
        public const string TransportTemplate = "/rave/player/{deviceNumber}/transport";
        public const string LoopStateTemplate = "/rave/player/{deviceNumber}/loop_state";
        public const string TimingGridTemplate = "/rave/player/{deviceNumber}/timing_grid";
        public const string StructureTemplate = "/rave/player/{deviceNumber}/structure";
        public const string StructureStateTemplate = "/rave/player/{deviceNumber}/structure_state";

        /// <summary>
        /// Each array is built once, when the class first initializes; the bounds and prefix it
        /// reads are constants, so they are set before these initializers run.
        /// </summary>
        private static readonly string[] s_clock = BuildKeyedAddresses("clock");
        private static readonly string[] s_transport = BuildKeyedAddresses("transport");
        private static readonly string[] s_loopState = BuildKeyedAddresses("loop_state");
        private static readonly string[] s_timingGrid = BuildKeyedAddresses("timing_grid");
        private static readonly string[] s_structure = BuildKeyedAddresses("structure");
        private static readonly string[] s_structureState = BuildKeyedAddresses("structure_state");

        /// <summary>
        /// Example: Clock(3) returns "/rave/player/3/clock", while Clock(0) or Clock(7) throws
        /// ArgumentOutOfRangeException.
        /// </summary>
        public static string Clock(int deviceNumber) => KeyedAddress(s_clock, deviceNumber);
        public static string Transport(int deviceNumber) => KeyedAddress(s_transport, deviceNumber);
        public static string LoopState(int deviceNumber) => KeyedAddress(s_loopState, deviceNumber);
        public static string TimingGrid(int deviceNumber) => KeyedAddress(s_timingGrid, deviceNumber);
        public static string Structure(int deviceNumber) => KeyedAddress(s_structure, deviceNumber);
        public static string StructureState(int deviceNumber) => KeyedAddress(s_structureState, deviceNumber);

        private static string[] BuildKeyedAddresses(string name)
        {
            // A length of MaxDeviceNumber + 1 lets the device number serve directly as the index;
            // slot 0 stays null and is never returned, because KeyedAddress rejects numbers below
            // MinDeviceNumber.
            var addresses = new string[MaxDeviceNumber + 1];
            for (var number = MinDeviceNumber; number <= MaxDeviceNumber; number++)
            {
                addresses[number] = $"{RoutePrefix}{number}/{name}";
            }

            return addresses;
        }

        private static string KeyedAddress(string[] addresses, int deviceNumber)
        {
            // The range check runs before indexing, so a bad number raises
            // ArgumentOutOfRangeException naming deviceNumber and not IndexOutOfRangeException,
            // and the null in slot 0 cannot leak out.
            if (deviceNumber < MinDeviceNumber || deviceNumber > MaxDeviceNumber)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(deviceNumber),
                    deviceNumber,
                    $"Per-player OSC routes exist only for physical player device numbers {MinDeviceNumber}-{MaxDeviceNumber}.");
            }

            return addresses[deviceNumber];
        }
    }

    public static class OnAir
    {
        /// <summary>
        /// On-air routes have no device segment, so each one is a single fixed string that the
        /// matching descriptor in RaveOscFields.OnAir uses as its address.
        /// </summary>
        public const string PlayersLive = "/rave/onair/players_live";
        public const string Track = "/rave/onair/track";
        public const string TrackId = "/rave/onair/track_id";
        public const string Bpm = "/rave/onair/bpm";
        public const string Beat = "/rave/onair/beat";
        public const string TotalBeats = "/rave/onair/total_beats";
        public const string Bar = "/rave/onair/bar";
        public const string NextBarMs = "/rave/onair/next_bar_ms";
        public const string BeatInBar = "/rave/onair/beat_in_bar";
        public const string BeatsCountMs = "/rave/onair/beats_count_ms";
        public const string OnBeats = "/rave/onair/on_beats";
        public const string BeatAverageMs = "/rave/onair/beat_avg_ms";
        public const string BeatPulse = "/rave/onair/beat_pulse";
        public const string Levels = "/rave/onair/levels";
        public const string PhraseState = "/rave/onair/phrase_state";
        public const string NextPhraseState = "/rave/onair/next_phrase_state";
        public const string DropState = "/rave/onair/drop_state";
        public const string FillState = "/rave/onair/fill_state";
        public const string EnergyState = "/rave/onair/energy_state";
        public const string NextEnergyState = "/rave/onair/next_energy_state";
        public const string LoopState = "/rave/onair/loop_state";
        public const string TimingGrid = "/rave/onair/timing_grid";
    }
}
