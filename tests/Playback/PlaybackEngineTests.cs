/*
 * Plays recordings through PlaybackEngine, which writes float samples to the file named by
 * MIMELIA_COREAUDIO_OUTPUT. The engine sends its OSC datagrams to a loopback listener whose port
 * each recording names. Each test checks the rendered samples, the datagrams in order, and the
 * position and relocation reported after play, seek, stop, mute or a failed send. xUnit runs tests
 * in one collection one at a time, so no other test in the collection changes these environment
 * variables mid-test.
 */
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using MimeLia.Player.Audio;
using MimeLia.Player.Playback;
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Playback;

/// <summary>
/// Plays recordings through the CoreAudio stand-in (stubs/coreaudio/install.sh must have run) and
/// listens for the re-broadcast on 127.0.0.1.
/// </summary>
[Collection("CoreAudio")]
public sealed class PlaybackEngineTests : IDisposable
{
    private const int Frames = 24_000; // half a second at 48 kHz
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("mimelia-playback-");
    /// <summary>
    /// Port 0 picks a free loopback port. WriteRecording stores that port as the recording's OSC
    /// port, so the engine sends there.
    /// </summary>
    private readonly UdpClient _listener = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly string _output;

    public PlaybackEngineTests()
    {
        _output = Path.Combine(_folder.FullName, "output.f32");
        // Points the engine's broadcasts at loopback, where the listener waits.
        CoreAudioCollection.SetEnvironment("MIMELIA_BROADCAST_ADDRESS", "127.0.0.1");
        CoreAudioCollection.SetEnvironment("MIMELIA_COREAUDIO_OUTPUT", _output);
        // A missing datagram makes Receive throw after one second instead of blocking.
        _listener.Client.ReceiveTimeout = 1000;
    }

    private int Port => ((IPEndPoint)_listener.Client.LocalEndPoint!).Port;

    [Fact]
    public void Play_RendersScaledAudioAndSendsEachRecordOnceInOrder()
    {
        byte[][] packets = [OscPackets.Message("/rave/onair/bpm", 128f), OscPackets.Message("/rave/onair/bar", 2), OscPackets.Message("/rave/onair/bar", 3)];
        using PlaybackEngine engine = PlaybackEngine.Load(WriteRecording((0, packets[0]), (9_600, packets[1]), (Frames - 1, packets[2])));
        engine.Volume = 0.5f;

        engine.Play();
        WaitFor(() => engine.State == PlaybackState.Stopped);

        Assert.Equal(packets, packets.Select(_ => Receive()));
        // Nothing left queued on the listener means each record went out exactly once.
        Assert.Equal(0, _listener.Available);
        Assert.Equal(packets.Length, engine.OscPacketsSent);
        float[] rendered = ReadOutput();
        int[] pcm = Pcm();
        // The samples are 24-bit, so dividing by 8,388,608 (2^23) maps them to floats, and a
        // volume of 0.5 halves them. Anything the output holds after the recording is silence.
        Assert.Equal(pcm.Select(s => s / 8388608f * 0.5f), rendered[..pcm.Length]);
        Assert.All(rendered[pcm.Length..], s => Assert.Equal(0f, s));
        // The meters see the loudest rendered sample of each channel.
        Assert.Equal(pcm.Where((_, i) => i % 2 == 0).Max(s => Math.Abs(s)) / 8388608f * 0.5f, engine.DrainAudioLevels().Left);
        // The end of the recording stops as Stop does.
        Assert.Equal((0L, 1), (engine.PositionSamples, engine.ReadRelocation().Generation));
    }

    [Fact]
    public void SeekToSample_MovesPlayheadAudioAndOscCursor()
    {
        byte[][] packets = [OscPackets.Message("/rave/onair/bar", 1), OscPackets.Message("/rave/onair/bar", 2), OscPackets.Message("/rave/onair/bar", 3)];
        using PlaybackEngine engine = PlaybackEngine.Load(WriteRecording((0, packets[0]), (14_400, packets[1]), (19_200, packets[2])));
        // The target is 13,400, a thousand samples before record 1, so record 0 lies behind the
        // playhead and record 1 ahead of it.
        const int target = 14_400 - 1_000;

        engine.SeekToSample(target);

        Assert.Equal(target, engine.PositionSamples);
        // The seek opens generation 1 with the cursor at record 1 and nothing sent since.
        Assert.Equal(new PlaybackRelocation(1, 1, 1), engine.ReadRelocation());
        engine.Play();
        WaitFor(() => engine.State == PlaybackState.Stopped);
        Assert.Equal(packets[1..], packets[1..].Select(_ => Receive()));
        Assert.Equal(0, _listener.Available);
        int[] pcm = Pcm();
        // Output starts at interleaved index target × 2, with no volume factor applied.
        Assert.Equal(pcm[(target * 2)..].Select(s => s / 8388608f), ReadOutput()[..(pcm.Length - target * 2)]);
    }

    [Fact]
    public void Stop_ReturnsToZeroUnderNewGenerationAndMuteSilences()
    {
        using PlaybackEngine engine = PlaybackEngine.Load(WriteRecording((0, OscPackets.Message("/rave/onair/bar", 1))));
        engine.IsMuted = true;

        engine.Play();
        // 4,800 samples is a tenth of a second at 48 kHz. Waiting for it ensures the device
        // rendered something before Stop.
        WaitFor(() => engine.PositionSamples >= 4_800);
        engine.Stop();

        Assert.Equal((PlaybackState.Stopped, 0L), (engine.State, engine.PositionSamples));
        // Stop opens a new generation at record 0 with nothing sent.
        Assert.Equal(new PlaybackRelocation(1, 0, 0), engine.ReadRelocation());
        float[] rendered = ReadOutput();
        Assert.True(rendered.Length >= 4_800 * 2);
        // Muting renders zeros, and the meters read zero as well.
        Assert.All(rendered, s => Assert.Equal(0f, s));
        Assert.Equal(new AudioLevels(0f, 0f), engine.DrainAudioLevels());
    }

    [Fact]
    public void FailedSend_FaultsAndPlayRetries()
    {
        // A datagram beyond UDP's 65507-byte limit fails to send on loopback.
        byte[] first = OscPackets.Message("/rave/onair/bar", 1);
        using PlaybackEngine engine = PlaybackEngine.Load(WriteRecording((0, first), (4_800, OscPackets.Message("/rave/onair/track", new string('x', 70_000)))));

        engine.Play();
        WaitFor(() => engine.State == PlaybackState.Faulted);
        Exception fault = engine.Fault!;
        Assert.IsType<SocketException>(fault);
        // Only the first record went out before the second, oversized one failed.
        Assert.Equal(1, engine.OscPacketsSent);
        Assert.Equal(first, Receive());

        // Calling Play after a fault retries, and the send fails again with a new exception
        // object.
        engine.Play();
        WaitFor(() => engine.Fault is { } again && again != fault);
        Assert.Equal(PlaybackState.Faulted, engine.State);
        // A fault opens no new generation. The generation stays 0, and the cursor stays on the
        // failed record 1.
        Assert.Equal(new PlaybackRelocation(0, 0, 1), engine.ReadRelocation());
    }

    [Fact]
    public void Load_RefusesAFileThatIsNotARecording()
    {
        string path = Path.Combine(_folder.FullName, "notes.rave");
        File.WriteAllText(path, "not a recording");

        Assert.Throws<RecordingFormatException>(() => PlaybackEngine.Load(path));
    }

    public void Dispose()
    {
        // Setting a variable to null removes it, so later tests start without these variables.
        CoreAudioCollection.SetEnvironment("MIMELIA_BROADCAST_ADDRESS", null);
        CoreAudioCollection.SetEnvironment("MIMELIA_COREAUDIO_OUTPUT", null);
        _listener.Dispose();
        _folder.Delete(recursive: true);
    }

    /// <summary>Stereo 24-bit samples that differ between channels and from frame to frame.</summary>
    private static int[] Pcm() => Enumerable.Range(0, Frames * 2).Select(i => i * 7919 % 8_000_001 - 4_000_000).ToArray();

    /// <summary>
    /// Each call writes take.rave in this test's folder, with the listener's port, Pcm() as the
    /// audio and the given (sample, packet) records.
    /// </summary>
    private string WriteRecording(params (long Sample, byte[] Packet)[] records) =>
        TestRecordings.Write(Path.Combine(_folder.FullName, "take.rave"), Port, Pcm(), records);

    private byte[] Receive()
    {
        IPEndPoint? from = null;
        return _listener.Receive(ref from);
    }

    /// <summary>
    /// The output file holds raw 32-bit floats, read back in machine byte order.
    /// </summary>
    private float[] ReadOutput() => MemoryMarshal.Cast<byte, float>(File.ReadAllBytes(_output)).ToArray();

    private static void WaitFor(Func<bool> condition)
    {
        // Polls every 5 ms and fails the test after 5 s, so a stuck engine cannot hang the run.
        DateTime deadline = DateTime.UtcNow.AddSeconds(5);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out waiting for the engine");
            Thread.Sleep(5);
        }
    }
}
