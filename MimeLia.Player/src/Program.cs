using Avalonia;

namespace MimeLia.Player;

internal static class Program
{
    private const string Usage =
        "Usage: MimeLia.Player [recording.rave] [--at POSITION] [--play | --pause] [--no-splash]";

    [STAThread]
    public static int Main(string[] args)
    {
        // The command line is checked before Avalonia starts, so a bad option ends the start with
        // a message on standard error rather than an exception inside the framework's start.
        try
        {
            PlayerStartupOptions.Parse(args);
        }
        catch (FormatException exception)
        {
            Console.Error.WriteLine($"{PlayerIdentity.ProductName}: {exception.Message}");
            Console.Error.WriteLine(Usage);
            return 2;
        }

        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    /// <summary>Also used by the designer.</summary>
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect();
}
