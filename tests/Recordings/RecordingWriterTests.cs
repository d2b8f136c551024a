/*
 * Drives RecordingWriter with a scripted capture source whose audio all arrives when capture
 * starts and whose clock the test sets, so trim points and packet times are exact. It also covers
 * Salvage of a leftover PCM and OSC pair and its refusal of names the writer did not make.
 * ReadBack and Samples are shared with the CoreAudio capture test, and each test works in its own
 * temporary folder.
 */
using System.Runtime.InteropServices;
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Recordings;

public sealed class RecordingWriterTests : IDisposable
{
    /// <summary>
    /// Rate of the scripted capture and of the tone in Samples; the expected sample counts are
    /// built from it.
    /// </summary>
    private const int Rate = 48_000;
    private static readonly RecordingWriterOptions s_options = new()
    {
        OscRateHz = 60,
        OscPort = 7000,
        AppVersion = "1.0.0",
        SessionId = "session",
    };

    /// <summary>
    /// xUnit creates a new instance for each test, so every test writes into its own folder,
    /// removed by Dispose.
    /// </summary>
    private readonly DirectoryInfo _folder = Directory.CreateTempSubdirectory("mimelia-rec-");

    public void Dispose() => _folder.Delete(recursive: true);

    [Fact]
    public void Stop_WritesTrimmedRecordingWithRebasedPackets()
    {
        // 3 s of silence, then a tone: onset 144000, trim 144000 - 2 s pre-roll = 48000.
        ScriptedCapture capture = new(Samples(3 * Rate, Rate));
        byte[] early = OscPackets.Message("/rave/onair/bpm", 120f);
        byte[] atTrim = OscPackets.Message("/rave/onair/bpm", 124f);
        byte[] inTone = OscPackets.Message("/rave/onair/track", "intro");
        using RecordingWriter writer = new(capture, _folder.FullName, s_options);

        writer.Start();
        // Each packet is stamped with the capture clock when appended. The one at 24000 lies
        // before the trim point and is dropped. The one exactly at 48000 is kept at 0, and the one
        // at 150000 becomes 150000 - 48000 = 102000.
        foreach ((long position, byte[] packet) in new[] { (24_000L, early), (48_000L, atTrim), (150_000L, inTone) })
        {
            capture.Position = position;
            writer.AppendOscPacket(packet);
        }
        // Stop must finish the file and leave no .recording-* working files behind, as the last
        // assertion checks.
        string path = writer.Stop();

        (RaveMetadata metadata, RecordingManifest manifest) = ReadBack(path);
        // The 4 s written (3 s of silence plus 1 s of tone) less the 48000 trimmed frames leaves
        // 144000 frames of 2-channel 24-bit audio.
        Assert.Equal(new FlacStreamInfo(Rate, 2, 24, 4 * Rate - 48_000), metadata.StreamInfo);
        // Only the two kept packets are counted, and the slate offset of 96 comes from the capture
        // source.
        Assert.Equal(
            (48_000L, 2L, 60, 7000, Rate, 96),
            (manifest.TrimOffsetSamples, manifest.OscPacketCount, manifest.OscRateHz, manifest.OscPort,
                manifest.SampleRate, manifest.SlateOffsetSamples));
        IReadOnlyList<OscTrackRecord> track = OscTrackReader.ReadAll(metadata.OscTrackBytes);
        Assert.Equal([0L, 102_000L], track.Select(r => r.SampleIndex));
        // The packet bytes are stored unchanged; only their sample index is rebased.
        Assert.Equal([atTrim, inTone], track.Select(r => r.Packet.ToArray()));
        Assert.Empty(Directory.GetFiles(_folder.FullName, ".recording-*"));
    }

    [Fact]
    public void Salvage_TurnsKeptPairIntoRecording()
    {
        // The pair is named the way the writer names its working files, and the recording made
        // from it keeps the timestamp part of the name.
        string pcm = Path.Combine(_folder.FullName, ".recording-20240102-030405.pcm.salvage");
        string osc = Path.Combine(_folder.FullName, ".recording-20240102-030405.osc.salvage");
        // 1 s of silence and then 0.5 s of tone, so 72000 frames with the onset at 48000.
        File.WriteAllBytes(pcm, MemoryMarshal.AsBytes<float>(Samples(Rate, Rate / 2)).ToArray());
        using (FileStream stream = File.Create(osc))
        {
            // One OSC record at sample 100, written in the track format the writer uses.
            new OscTrackWriter(stream).Append(100, OscPackets.Message("/rave/onair/bpm", 128f));
        }

        string path = RecordingWriter.Salvage(pcm, osc, _folder.FullName, Rate, 0, s_options);

        Assert.Equal("recording-20240102-030405-v4.rave", Path.GetFileName(path));
        (RaveMetadata metadata, RecordingManifest manifest) = ReadBack(path);
        // The onset at 1 s lies inside the pre-roll, so nothing is trimmed.
        Assert.Equal(3 * Rate / 2, metadata.StreamInfo.TotalSamples);
        // No trim, and the single OSC record is counted.
        Assert.Equal((0L, 1L), (manifest.TrimOffsetSamples, manifest.OscPacketCount));
    }

    [Theory]
    [InlineData("take.pcm.salvage")]
    [InlineData(".recording-yesterday.pcm.salvage")]
    public void Salvage_RefusesFileNotNamedByWriter(string name)
    {
        // Neither file exists, so the ArgumentException can only come from the name check. The
        // first name lacks the .recording- prefix, and the second has no timestamp in the writer's
        // form.
        Assert.Throws<ArgumentException>(() => RecordingWriter.Salvage(
            Path.Combine(_folder.FullName, name), "x.osc.salvage", _folder.FullName, Rate, 0, s_options));
    }

    /// <summary>Reads a recording back the way the Player opens one: metadata, then its manifest.</summary>
    internal static (RaveMetadata Metadata, RecordingManifest Manifest) ReadBack(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // The manifest is JSON carried inside the FLAC metadata, so it is decoded only after the
        // blocks are read.
        RaveMetadata metadata = FlacMetadataReader.Read(stream);
        return (metadata, RecordingManifest.FromJsonUtf8(metadata.ManifestJson));
    }

    /// <summary>Interleaved stereo: silence, then a 440 Hz cosine at half scale (loud from its first frame).</summary>
    internal static float[] Samples(int silentFrames, int toneFrames)
    {
        // Two floats per frame, left then right. The array starts zeroed, so only the tone frames
        // need writing.
        float[] samples = new float[(silentFrames + toneFrames) * 2];
        for (int frame = 0; frame < toneFrames; frame++)
        {
            // The phase starts at 0 on the first tone frame, where the cosine gives 0.5, so the
            // onset is that frame itself.
            float value = 0.5f * MathF.Cos(2 * MathF.PI * 440 * frame / Rate);
            samples[(silentFrames + frame) * 2] = value;
            samples[(silentFrames + frame) * 2 + 1] = value;
        }
        return samples;
    }

    /// <summary>Delivers its samples in 512-frame blocks on start; its clock reads whatever the test sets.</summary>
    private sealed class ScriptedCapture(float[] samples) : ICaptureSource
    {
        /// <summary>
        /// Set by the test before each append and returned by SamplePositionNow.
        /// </summary>
        public long Position;

        public string DeviceName => "scripted";
        public int SampleRate => Rate;
        public int SlateOffsetSamples => 96;

        /// <summary>
        /// Hands over every sample before StartCapture returns, 1024 floats (512 frames) at a time;
        /// the last block can be shorter.
        /// </summary>
        public void StartCapture(CaptureBlockHandler handler)
        {
            for (int offset = 0; offset < samples.Length; offset += 1024)
            {
                // offset counts floats, so offset / 2 is the first frame of the block.
                handler(offset / 2, samples.AsSpan(offset, Math.Min(1024, samples.Length - offset)));
            }
        }

        public void StopCapture()
        {
        }

        public long SamplePositionNow() => Position;

        /// <summary>
        /// No gaps are ever reported.
        /// </summary>
        public IReadOnlyList<RecordingDiscontinuity> GetDiscontinuities() => [];
    }
}
