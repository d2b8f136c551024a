using MimeLia.Osc;
using MimeLia.OscContract;
using MimeLia.Recordings;

namespace MimeLia.Player.Playback;

/// <summary>
/// Follows what the engine has re-broadcast: each drain decodes the records sent since the last
/// one and applies their messages to the rail values, the on-air showcase and the player decks,
/// then reports what changed for the UI to redraw.
/// </summary>
internal sealed class PlaybackMonitorState
{
    private readonly LiveOscValuesState _liveValues;
    private readonly OscShowcaseState _showcase;
    private readonly PlayerDecksState _decks;
    /// <summary>Cached once, so a drain does not allocate a delegate per record.</summary>
    private readonly Action<RaveOscMessage> _applyMessage;
    private readonly List<LiveOscValueUpdate> _liveValueUpdates = [];
    /// <summary>
    /// The relocation generation last drained; null for a new recording, so its first drain
    /// starts from the relocation's first record like any seek.
    /// </summary>
    private int? _generation;
    /// <summary>Index of the first track record not yet decoded.</summary>
    private int _nextRecordIndex;

    public PlaybackMonitorState(LiveOscValuesState liveValues, OscShowcaseState showcase, PlayerDecksState decks)
    {
        _liveValues = liveValues;
        _showcase = showcase;
        _decks = decks;
        _applyMessage = Apply;
    }

    /// <summary>True when this drain followed a seek or stop and put every value back first.</summary>
    public bool WasReset { get; private set; }

    /// <summary>This drain's row updates, in the order the messages were sent.</summary>
    public IReadOnlyList<LiveOscValueUpdate> LiveValueUpdates => _liveValueUpdates;

    public bool ShowcaseChanged { get; private set; }

    public bool DecksChanged { get; private set; }

    /// <summary>This drain's last decode failure, or null when every record decoded.</summary>
    public OscException? DecodeError { get; private set; }

    /// <summary>
    /// Applies every record sent since the last drain. When <paramref name="relocation"/> carries
    /// a new generation, the values are reset first and decoding resumes at its first record.
    /// </summary>
    public void Drain(IReadOnlyList<OscTrackRecord> track, PlaybackRelocation relocation)
    {
        _liveValueUpdates.Clear();
        ShowcaseChanged = false;
        DecksChanged = false;
        DecodeError = null;

        WasReset = relocation.Generation != _generation;
        if (WasReset)
        {
            _generation = relocation.Generation;
            _nextRecordIndex = relocation.FirstRecordIndex;
            _liveValues.ResetValues();
            _showcase.Reset();
            _decks.Reset();
        }

        for (; _nextRecordIndex < relocation.SentRecordCount; _nextRecordIndex++)
        {
            // One bad record is reported and skipped; the records after it still apply. Messages
            // of a bundle before the bad element have already been applied.
            try
            {
                OscPacketFormat.Decode(track[_nextRecordIndex].Packet.Span, _applyMessage);
            }
            catch (OscException exception)
            {
                DecodeError = exception;
            }
        }
    }

    /// <summary>Empties the rail rows and every value, for a new recording.</summary>
    public void Reset()
    {
        _liveValues.Clear();
        _showcase.Reset();
        _decks.Reset();
        _generation = null;
        _nextRecordIndex = 0;
        _liveValueUpdates.Clear();
        WasReset = false;
        ShowcaseChanged = false;
        DecksChanged = false;
        DecodeError = null;
    }

    private void Apply(RaveOscMessage message)
    {
        // The rail shows the message before the showcase or decks check its shape, so a message
        // that breaks the contract is still visible as sent.
        _liveValueUpdates.Add(_liveValues.Apply(message));
        ShowcaseChanged |= _showcase.Apply(message);
        DecksChanged |= _decks.Apply(message);
    }
}
