/*
 * Checks how the Player starts. The headless App, which PlayerTestApp opened on a plain-text file
 * with the splash off, must show a faulted window. The command-line parser must read a path, a
 * start position, a start state and the splash switch, and must refuse bad arguments by naming
 * them. Main must stop on a bad command line with a message on standard error.
 */
using Avalonia.Headless.XUnit;
using MimeLia.Player;
using MimeLia.Player.Playback;
using Xunit;

namespace MimeLia.Tests.Player;

public sealed class PlayerStartTests
{
    [AvaloniaFact]
    public void StartWithAFileThatIsNotARecordingShowsTheErrorStripWithTheTransportOff()
    {
        // The file the App was given holds plain text, so the window it shows is the one left
        // after the open failed.
        var window = PlayerTestApp.ShowMainWindow();

        Assert.Equal(PlayerIdentity.DisplayName, window.Title);
        Assert.True(window.StatusText.IsVisible);
        Assert.StartsWith("Could not open the recording:", window.StatusText.Text);
        Assert.Equal("Faulted", window.StatusChipText.Text);
        // With no recording loaded, the monitor panel stays hidden and every transport control
        // checked here is disabled.
        Assert.False(window.MonitorPanel.IsVisible);
        Assert.False(window.PlayPauseButton.IsEnabled);
        Assert.False(window.PositionBar.IsEnabled);
        Assert.False(window.SetHotCueAButton.IsEnabled);
    }

    [Fact]
    public void ParseReadsTheRecordingPositionStateAndSplashSwitch()
    {
        var options = PlayerStartupOptions.Parse(["show.rave", "--at", "25%", "--pause", "--no-splash"]);
        Assert.Equal("show.rave", options.RecordingPath);
        // A percentage resolves against the sample count: 25% of 101 samples is 25.25, and the
        // resolved index is 25.
        Assert.Equal(25, options.Position.ResolveSampleIndex(101, 48_000));
        Assert.Equal(PlaybackState.Paused, options.StartState);
        Assert.False(options.ShowsSplash);

        var empty = PlayerStartupOptions.Parse([]);
        Assert.Null(empty.RecordingPath);
        // With no --at option, the position resolves to the first sample and the Player starts
        // stopped with the splash.
        Assert.Equal(0, empty.Position.ResolveSampleIndex(101, 48_000));
        Assert.Equal(PlaybackState.Stopped, empty.StartState);
        Assert.True(empty.ShowsSplash);
    }

    [Theory]
    [InlineData("--loop", "--loop")]
    [InlineData("--at", "--at")]
    [InlineData("--at soon", "soon")]
    [InlineData("a.rave b.rave", "b.rave")]
    public void ParseRefusesWithAMessageNamingTheBadArgument(string commandLine, string named)
    {
        // The cases are an unknown option, --at with nothing after it, --at with an unreadable
        // value, and a second recording path. Each message must contain the offending token.
        var exception = Assert.Throws<FormatException>(() => PlayerStartupOptions.Parse(commandLine.Split(' ')));
        Assert.Contains(named, exception.Message);
    }

    [Fact]
    public void MainStopsABadCommandLineWithAMessageOnStandardError()
    {
        var error = new StringWriter();
        var original = Console.Error;
        // Console.Error is swapped for a StringWriter so Main's message can be read back, and the
        // finally puts the real stream back for later tests.
        Console.SetError(error);
        try
        {
            Assert.NotEqual(0, Program.Main(["--loop"]));
        }
        finally
        {
            Console.SetError(original);
        }

        Assert.Contains("Unknown option '--loop'", error.ToString());
    }
}
