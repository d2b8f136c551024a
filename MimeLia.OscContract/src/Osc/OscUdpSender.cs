using System.Net;
using System.Net.Sockets;

namespace MimeLia.Osc;

/// <summary>
/// Sends OSC packets as single UDP datagrams to one destination.
/// </summary>
public sealed class OscUdpSender : IDisposable
{
    private readonly Socket _socket;
    private readonly SocketAddress _destination;

    public OscUdpSender(IPEndPoint destination, bool allowBroadcast)
    {
        ArgumentNullException.ThrowIfNull(destination);
        _socket = new Socket(destination.AddressFamily, SocketType.Dgram, ProtocolType.Udp)
        {
            EnableBroadcast = allowBroadcast,
        };
        _destination = destination.Serialize();
    }

    /// <summary>Sends one datagram; a failure throws SocketException.</summary>
    public void Send(ReadOnlySpan<byte> datagram)
    {
        _socket.SendTo(datagram, SocketFlags.None, _destination);
    }

    public void Dispose() => _socket.Dispose();
}
