namespace MimeLia.Player.Audio;

/// <summary>
/// Turns drained peaks into steady meter readings: a reading jumps up to a new peak at once and
/// falls back at a fixed rate per second, so the fall looks the same however often it is updated.
/// </summary>
internal sealed class LevelMeterBallistics
{
    /// <summary>Full scale falls back to nothing in two thirds of a second.</summary>
    private const float FallPerSecond = 1.5f;

    private float _left;
    private float _right;

    /// <summary>The left meter's fill, 0 to 1.</summary>
    public double LeftFraction => _left;

    /// <summary>The right meter's fill, 0 to 1.</summary>
    public double RightFraction => _right;

    /// <summary>
    /// Applies the peaks since the previous update, <paramref name="elapsedSeconds"/> ago.
    /// </summary>
    public void Update(AudioLevels levels, float elapsedSeconds)
    {
        // The fall is proportional to the elapsed time, so ten updates 0.01 s apart fall as far
        // as one update 0.1 s later.
        float fall = FallPerSecond * elapsedSeconds;
        _left = Math.Max(levels.Left, Math.Max(0f, _left - fall));
        _right = Math.Max(levels.Right, Math.Max(0f, _right - fall));
    }

    /// <summary>Drops both readings to zero.</summary>
    public void Reset()
    {
        _left = 0f;
        _right = 0f;
    }
}
