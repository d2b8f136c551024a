using System.Net;
using System.Net.Sockets;

namespace MimeLia.Osc;

/// <summary>Receives one datagram; the span is valid only for the duration of the call.</summary>
public delegate void OscPacketHandler(ReadOnlySpan<byte> packet, SocketAddress sender);

/// <summary>
/// A bound UDP socket that raises <see cref="PacketReceived"/> for each datagram on a background
/// thread from <see cref="Start"/> until Dispose.
/// </summary>
public sealed class OscUdpSocket : IDisposable
{
    private const int MaxDatagramSize = 65_536;

    private readonly Socket _socket;
    private Thread? _receiveThread;
    private volatile bool _disposed;

    /// <summary>Binds at once, so a port in use throws SocketException here.</summary>
    public OscUdpSocket(IPEndPoint bindEndPoint)
    {
        ArgumentNullException.ThrowIfNull(bindEndPoint);
        _socket = new Socket(bindEndPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            _socket.Bind(bindEndPoint);
        }
        catch
        {
            _socket.Dispose();
            throw;
        }

        LocalEndPoint = (IPEndPoint)_socket.LocalEndPoint!;
    }

    public IPEndPoint LocalEndPoint { get; }

    public event OscPacketHandler? PacketReceived;

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _receiveThread = new Thread(ReceiveLoop) { Name = "OscUdpSocket.Receive", IsBackground = true };
        _receiveThread.Start();
    }

    private void ReceiveLoop()
    {
        byte[] buffer = new byte[MaxDatagramSize];
        SocketAddress sender = new(_socket.AddressFamily);
        while (!_disposed)
        {
            int received;
            try
            {
                received = _socket.ReceiveFrom(buffer, SocketFlags.None, sender);
            }
            catch (SocketException) when (!_disposed)
            {
                // An ICMP error from an earlier send surfaces here on some platforms; the socket
                // stays usable.
                continue;
            }
            catch (Exception) when (_disposed)
            {
                return;
            }

            PacketReceived?.Invoke(buffer.AsSpan(0, received), sender);
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // Closing the socket ends a blocking ReceiveFrom on the receive thread.
        _socket.Dispose();
        if (_receiveThread is not null && _receiveThread != Thread.CurrentThread)
        {
            _receiveThread.Join();
        }
    }
}
