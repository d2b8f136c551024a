using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using MimeLia.Player;
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Player;

/// <summary>Opens a two-second recording through the CoreAudio stand-in's output device.</summary>
[Collection("CoreAudio")]
public sealed class HotCueTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("mimelia-cues-");

    public void Dispose() => _folder.Delete(recursive: true);

    [AvaloniaFact]
    public void HotCueSetAtThePlayheadLabelsItsTimeAndJumpsBackToIt()
    {
        var window = new MainWindow(PlayerStartupOptions.Parse([WriteRecording(), "--at", "1", "--no-splash"]));
        window.Show();
        try
        {
            Assert.Equal("A --:--", window.JumpHotCueAButton.Content);
            Assert.False(window.JumpHotCueAButton.IsEnabled);

            Click(window.SetHotCueAButton);
            Assert.Equal("A 0:01", window.JumpHotCueAButton.Content);
            Assert.True(window.JumpHotCueAButton.IsEnabled);
            Assert.Equal([48_000.0], window.PositionBar.Ticks);
            Assert.False(window.JumpHotCueBButton.IsEnabled);

            window.PositionBar.Value = 0; // a seek, as a click on the bar makes
            Click(window.JumpHotCueAButton);
            var deadline = DateTime.UtcNow.AddSeconds(2);
            while (window.PositionText.Text?.StartsWith("0:01") != true && DateTime.UtcNow < deadline)
            {
                Thread.Sleep(10);
                Dispatcher.UIThread.RunJobs();
            }
            Assert.Equal("0:01 / 0:02", window.PositionText.Text);
        }
        finally
        {
            window.Close();
        }
    }

    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    private string WriteRecording()
    {
        RecordingManifest manifest = new()
        {
            FormatVersion = 4, CreatedUtc = "2025-01-01T00:00:00Z", SampleRate = 48_000, Channels = 2,
            BitsPerSample = 24, SlateOffsetSamples = 0, TrimOffsetSamples = 0, OscRateHz = 60, OscPort = 9,
            AppVersion = "1.0.0", SessionId = "session", OscPacketCount = 0, Name = "", Notes = "",
        };
        string path = Path.Combine(_folder.FullName, "cues.rave");
        FlacFileEncoder.Encode(path, 48_000, 2, 24,
            [(byte[])[(byte)RaveBlockKind.Manifest, .. manifest.ToJsonUtf8()], (byte[])[(byte)RaveBlockKind.OscTrack]],
            [new int[96_000 * 2]]);
        return path;
    }
}
