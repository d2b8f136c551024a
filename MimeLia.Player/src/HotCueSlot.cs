namespace MimeLia.Player;

/// <summary>
/// The two hot cue slots. The values are the indexes HotCues stores them at.
/// </summary>
internal enum HotCueSlot
{
    A = 0,
    B = 1,
}
