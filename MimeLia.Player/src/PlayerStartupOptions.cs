using MimeLia.Player.Playback;

namespace MimeLia.Player;

/// <summary>
/// What the command line asks of the Player's start:
/// <c>[recording.rave] [--at POSITION] [--play | --pause] [--no-splash]</c>.
/// </summary>
public sealed class PlayerStartupOptions
{
    private PlayerStartupOptions(
        string? recordingPath,
        StartPosition position,
        PlaybackState startState,
        bool showsSplash)
    {
        RecordingPath = recordingPath;
        Position = position;
        StartState = startState;
        ShowsSplash = showsSplash;
    }

    /// <summary>No recording, from the start, stopped, with the splash: an empty command line.</summary>
    public static PlayerStartupOptions None { get; } =
        new(null, StartPosition.Start, PlaybackState.Stopped, showsSplash: true);

    /// <summary>The recording to open once the window opens, or null for an empty window.</summary>
    public string? RecordingPath { get; }

    /// <summary>Where the loaded recording starts; <see cref="StartPosition.Start"/> without <c>--at</c>.</summary>
    public StartPosition Position { get; }

    /// <summary>
    /// Playing with <c>--play</c>, Paused with <c>--pause</c>, otherwise Stopped (loaded and
    /// waiting).
    /// </summary>
    public PlaybackState StartState { get; }

    /// <summary>False only with <c>--no-splash</c>.</summary>
    public bool ShowsSplash { get; }

    /// <summary>
    /// Reads the command line. An unknown option, a second recording, or a missing or unreadable
    /// <c>--at</c> value throws <see cref="FormatException"/> with a message naming it.
    /// </summary>
    public static PlayerStartupOptions Parse(string[] args)
    {
        ArgumentNullException.ThrowIfNull(args);

        string? recordingPath = null;
        var position = StartPosition.Start;
        var startState = PlaybackState.Stopped;
        var showsSplash = true;

        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            switch (arg)
            {
                case "--at":
                    // The value is the next argument; StartPosition.Parse names a bad one.
                    if (i + 1 >= args.Length)
                        throw new FormatException("Option --at needs a value: a percentage, mm:ss, or seconds.");
                    position = StartPosition.Parse(args[++i]);
                    break;
                // The later of --play and --pause wins.
                case "--play":
                    startState = PlaybackState.Playing;
                    break;
                case "--pause":
                    startState = PlaybackState.Paused;
                    break;
                case "--no-splash":
                    showsSplash = false;
                    break;
                default:
                    if (arg.StartsWith('-'))
                        throw new FormatException($"Unknown option '{arg}'.");
                    if (recordingPath is not null)
                        throw new FormatException($"Unexpected argument '{arg}'; only one recording can be opened.");
                    recordingPath = arg;
                    break;
            }
        }

        return new PlayerStartupOptions(recordingPath, position, startState, showsSplash);
    }
}
