using System.Net;

namespace MimeLia.Player;

/// <summary>
/// Where the Player's UDP broadcasts go: the limited broadcast address, unless the setting
/// MIMELIA_BROADCAST_ADDRESS names another.
/// </summary>
internal static class BroadcastAddress
{
    public static IPAddress Resolve() =>
        Environment.GetEnvironmentVariable("MIMELIA_BROADCAST_ADDRESS") is { Length: > 0 } configured
            ? IPAddress.Parse(configured)
            : IPAddress.Broadcast;
}
