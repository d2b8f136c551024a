/*
 * Names the playback states; the command line chooses Stopped (the default), Playing or Paused.
 */
namespace MimeLia.Player.Playback;

public enum PlaybackState
{
    Stopped,
    Playing,
    Paused,
    Faulted,
}
