using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using MimeLia.Player;

[assembly: AvaloniaTestApplication(typeof(MimeLia.Tests.Player.PlayerTestApp))]

namespace MimeLia.Tests.Player;

/// <summary>
/// The Player's own App on the headless platform, started as Program starts it: with a classic
/// desktop lifetime and a command line, here one that skips the splash and opens a file that
/// isn't a recording. Each [AvaloniaFact] gets a fresh App started this way.
/// </summary>
public static class PlayerTestApp
{
    public static string NotARecordingPath { get; } =
        Path.Combine(Path.GetTempPath(), $"mimelia-not-a-recording-{Environment.ProcessId}.rave");

    public static AppBuilder BuildAvaloniaApp()
    {
        File.WriteAllText(NotARecordingPath, "not a recording");
        var lifetime = new ClassicDesktopStyleApplicationLifetime
        {
            Args = ["--no-splash", NotARecordingPath],
            // Closing test windows must never shut the shared dispatcher down.
            ShutdownMode = ShutdownMode.OnExplicitShutdown,
        };
        var builder = AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
        // The headless session sets the builder up itself, so the lifetime that SetupWithLifetime
        // would record is handed to the builder directly.
        typeof(AppBuilder).GetField("_lifetime", BindingFlags.NonPublic | BindingFlags.Instance)!
            .SetValue(builder, lifetime);
        return builder;
    }

    public static IClassicDesktopStyleApplicationLifetime Desktop =>
        (IClassicDesktopStyleApplicationLifetime)Application.Current!.ApplicationLifetime!;

    /// <summary>The main window the App made from the command line, shown.</summary>
    public static MainWindow ShowMainWindow()
    {
        var window = (MainWindow)Desktop.MainWindow!;
        window.Show();
        return window;
    }
}
