/*
 * Builds MainWindow from parsed command-line options and shows it headlessly. Tests press its
 * buttons by raising Click events and run queued dispatcher jobs before reading the controls.
 */
using Avalonia.Controls;
using Avalonia.Input.Platform;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Threading;
using Avalonia.VisualTree;
using MimeLia.Player;
using Xunit;

namespace MimeLia.Tests.Player;

/// <summary>
/// The main window with a two-second recording loaded from the command line, played through the
/// CoreAudio stand-in's output device.
/// </summary>
[Collection("CoreAudio")]
public sealed class LoadedRecordingTests : IDisposable
{
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("mimelia-cues-");

    public void Dispose() => _folder.Delete(recursive: true);

    [AvaloniaFact]
    public async Task StartOptionsSeekThenPauseAndCopyOscInfoNamesThePort()
    {
        var window = new MainWindow(PlayerStartupOptions.Parse([WriteRecording(), "--at", "50%", "--pause"]));
        window.Show();
        try
        {
            // --at 50% lands on half the last sample index: 0.5 × 95,999 = 47,999.5, which
            // Math.Round takes to the even value 48,000.
            Assert.Equal(Math.Round(0.5 * (96_000 - 1)), window.PositionBar.Value);
            Assert.Equal("cues.rave — 0:02, 48.0 kHz, OSC port 9, 0 packets", window.RecordingText.Text);
            // A short wait followed by RunJobs lets queued work update the status chip before it
            // is read.
            Thread.Sleep(50);
            Dispatcher.UIThread.RunJobs();
            Assert.Equal("Paused", window.StatusChipText.Text);
            Assert.Equal("Play", window.PlayPauseButton.Content);

            Click(window.GetVisualDescendants().OfType<Button>().Single(b => Equals(b.Content, "Copy OSC info")));
            Dispatcher.UIThread.RunJobs();
            Assert.Contains("port 9;", await window.Clipboard!.TryGetTextAsync());
        }
        finally
        {
            window.Close();
        }
    }

    [AvaloniaFact]
    public void HotCueSetAtThePlayheadLabelsItsTimeAndJumpsBackToIt()
    {
        // --at 1 puts the playhead at one second, sample 48,000, as the cue label and tick below
        // confirm.
        var window = new MainWindow(PlayerStartupOptions.Parse([WriteRecording(), "--at", "1", "--no-splash"]));
        window.Show();
        try
        {
            Assert.Equal("A --:--", window.JumpHotCueAButton.Content);
            Assert.False(window.JumpHotCueAButton.IsEnabled);

            Click(window.SetHotCueAButton);
            Assert.Equal("A 0:01", window.JumpHotCueAButton.Content);
            Assert.True(window.JumpHotCueAButton.IsEnabled);
            // Setting the cue also marks its sample as a tick on the position bar.
            Assert.Equal([48_000.0], window.PositionBar.Ticks);
            Assert.False(window.JumpHotCueBButton.IsEnabled);

            window.PositionBar.Value = 0; // a seek, as a click on the bar makes
            Click(window.JumpHotCueAButton);
            var deadline = DateTime.UtcNow.AddSeconds(2);
            // The jump does not finish at once. The loop runs dispatcher jobs until the position
            // text shows 0:01 or two seconds pass.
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

    /// <summary>
    /// Raises Click directly rather than going through pointer input.
    /// </summary>
    private static void Click(Button button) => button.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// 96,000 stereo frames of zeros with OSC port 9 and no OSC records.
    /// </summary>
    private string WriteRecording() =>
        TestRecordings.Write(Path.Combine(_folder.FullName, "cues.rave"), 9, new int[96_000 * 2]);
}
