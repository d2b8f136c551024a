namespace MimeLia.Player.Audio;

/// <summary>
/// Each channel's peak, as a linear amplitude from 0 to 1 of the audio rendered to the output.
/// </summary>
internal readonly record struct AudioLevels(float Left, float Right);
