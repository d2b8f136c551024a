using MimeLia.Player.Audio;
using Xunit;

namespace MimeLia.Tests.Playback;

public sealed class LevelMeterBallisticsTests
{
    [Fact]
    public void Update_RisesAtOnceAndFallsByElapsedTimeAlone()
    {
        LevelMeterBallistics once = new();
        LevelMeterBallistics often = new();
        once.Update(new AudioLevels(0.9f, 0.6f), 0.01f);
        often.Update(new AudioLevels(0.9f, 0.6f), 0.01f);
        Assert.Equal((0.9f, 0.6f), ((float)once.LeftFraction, (float)once.RightFraction));

        // A quarter of a second of silence, as one update or as twenty-five.
        once.Update(default, 0.25f);
        for (int i = 0; i < 25; i++)
        {
            often.Update(default, 0.01f);
        }

        Assert.Equal(once.LeftFraction, often.LeftFraction, 5);
        Assert.InRange(once.LeftFraction, 0.01, 0.89);
        // A fall stops at zero, and a louder peak replaces the reading at once.
        once.Update(new AudioLevels(1f, 0f), 10f);
        Assert.Equal((1.0, 0.0), (once.LeftFraction, once.RightFraction));
    }
}
