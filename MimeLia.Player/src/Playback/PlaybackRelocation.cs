namespace MimeLia.Player.Playback;

/// <summary>
/// Where the OSC re-broadcast stands: <see cref="Generation"/> changes with every applied seek or
/// stop; since then the records <see cref="FirstRecordIndex"/> up to, not including,
/// <see cref="SentRecordCount"/> of the OSC track have been sent.
/// </summary>
internal readonly record struct PlaybackRelocation(int Generation, int FirstRecordIndex, int SentRecordCount);
