/*
 * Checks OSC encoding and decoding from end to end. Penrose control intents and feedback travel
 * over real loopback UDP sockets. The decode tests hand packets built by OscPackets straight to
 * OscPacketFormat.Decode, which calls its callback once per message and flattens nested bundles
 * into one sequence.
 */
using System.Net;
using System.Net.Sockets;
using MimeLia.Osc;
using MimeLia.OscContract;
using MimeLia.Player.PenroseControl;
using MimeLia.Player.Playback;
using Xunit;

namespace MimeLia.Tests.Osc;

public sealed class OscCodecTests
{
    [Fact]
    public void PenroseIntentArrivesOnLoopbackAsOneDecodableMessage()
    {
        // Port 0 lets the system choose a free port. The next line reads that port back and uses
        // it as the client's destination.
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        var destination = (IPEndPoint)listener.Client.LocalEndPoint!;
        using var client = new PenroseControlClient(destination, new IPEndPoint(IPAddress.Loopback, 0));

        client.SetBrightness(0.25f);

        // Without a timeout, a lost datagram would block Receive forever. With it, Receive throws
        // after two seconds.
        listener.Client.ReceiveTimeout = 2000;
        IPEndPoint? from = null;
        byte[] datagram = listener.Receive(ref from);
        RaveOscMessage? message = null;
        OscPacketFormat.Decode(datagram, decoded => message = decoded);
        Assert.Equal("/1/vscroll1", message!.Address);
        Assert.Equal(0.25f, Assert.Single(message.Arguments).GetFractionalNumber());
    }

    [Fact]
    public void PenroseFeedbackDrivesTheSnapshotAndCountsRefusedMessages()
    {
        // Port 9 on loopback only gives the client somewhere to send its intents. This test reads
        // the client's feedback side, whose bound endpoint the client exposes.
        using var client = new PenroseControlClient(
            new IPEndPoint(IPAddress.Loopback, 9), new IPEndPoint(IPAddress.Loopback, 0));
        using var sender = new UdpClient();
        IPEndPoint feedback = client.FeedbackLocalEndPoint!;

        sender.Send(OscPackets.Bundle(
            OscPackets.Message("/1/push5", 1f),
            OscPackets.Message("/1/vscroll1", 0.75f)), feedback);
        // A button value other than 0 or 1, and a datagram whose address has no terminator.
        sender.Send(OscPackets.Message("/1/reset", 0.5f), feedback);
        // Raw ASCII with no NUL padding, so the address has no terminator.
        sender.Send("/1/push1"u8.ToArray(), feedback);

        var deadline = DateTime.UtcNow.AddSeconds(2);
        // Only the two refused datagrams raise the count, so the loop waits for them. It gives up
        // after two seconds and lets the asserts report whatever arrived.
        while (client.Feedback.MalformedMessageCount < 2 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(5);
        }

        PenroseFeedbackSnapshot snapshot = client.Feedback;
        Assert.Equal(PenroseFeedbackReceiveStatus.Listening, snapshot.ReceiveStatus);
        // /1/push5 selected the cell that reads back as index 4. The /1/reset value of 0.5 was
        // refused, so the lamp stays off.
        Assert.Equal(4, snapshot.LiveCellIndex);
        Assert.Equal(0.75f, snapshot.Brightness);
        Assert.False(snapshot.ResetLamp);
        Assert.Equal(2, snapshot.MalformedMessageCount);
    }

    [Fact]
    public void DecodeDeliversEveryMessageOfABundleWithEachArgumentKind()
    {
        byte[] packet = OscPackets.Bundle(
            OscPackets.Message(RaveOscAddresses.OnAir.TrackId, 42),
            OscPackets.Bundle(OscPackets.Message(RaveOscAddresses.OnAir.Bpm, 128.5f)),
            OscPackets.Message(RaveOscAddresses.OnAir.Track, "Artist - Title"));

        var messages = new List<RaveOscMessage>();
        // The inner bundle's message is delivered between the outer ones, in packet order.
        OscPacketFormat.Decode(packet, messages.Add);

        // FormatArguments prints a float with two decimals, an int as it is, and a string in
        // quotes.
        Assert.Equal(
            ["/rave/onair/track_id 42", "/rave/onair/bpm 128.50", "/rave/onair/track \"Artist - Title\""],
            messages.Select(m => $"{m.Address} {OscPacketFormat.FormatArguments(m)}"));
    }

    [Theory]
    [InlineData("unsupported tag")]
    [InlineData("truncated argument")]
    [InlineData("string without terminator")]
    [InlineData("element past the bundle")]
    public void DecodeRefusesMalformedPackets(string fault)
    {
        // Each case damages a valid layout. The first uses a 'd' tag that the decoder does not
        // take. The second cuts an int to two of its four bytes. In the third, "four" fills its
        // four bytes, so dropping the last four removes all of its NUL padding. In the last, the
        // bundle is 32 bytes and its one element declares 12 bytes, but only 8 remain after the
        // cut.
        byte[] packet = fault switch
        {
            "unsupported tag" => [.. "/a\0\0,d\0\0"u8, 0, 0, 0, 0, 0, 0, 0, 0],
            "truncated argument" => OscPackets.Message("/a", 7)[..^2],
            "string without terminator" => OscPackets.Message("/a", "four")[..^4],
            _ => OscPackets.Bundle(OscPackets.Message("/a", 1))[..^4],
        };

        Assert.Throws<OscFormatException>(() => OscPacketFormat.Decode(packet, _ => { }));
    }
}
