/*
 * Builds a .rave file for tests. The given OSC records are appended to an in-memory track, and a
 * fixed manifest describes 48 kHz stereo 24-bit audio with no slate or trim and the given OSC
 * port. FlacFileEncoder writes the audio with the manifest and the track as metadata blocks, and
 * the method returns the path it was given.
 */
using MimeLia.Recordings;

namespace MimeLia.Tests;

/// <summary>Writes a .rave file as RecordingWriter lays one out: manifest block, OSC block, 24-bit audio.</summary>
internal static class TestRecordings
{
    public static string Write(string path, int oscPort, int[] pcm, params (long Sample, byte[] Packet)[] records)
    {
        using MemoryStream osc = new();
        OscTrackWriter track = new(osc);
        foreach ((long sample, byte[] packet) in records)
        {
            track.Append(sample, packet);
        }
        // OscPacketCount is taken from the records passed in, so it always matches the track.
        RecordingManifest manifest = new()
        {
            FormatVersion = 4, CreatedUtc = "2025-01-01T00:00:00Z", SampleRate = 48_000, Channels = 2,
            BitsPerSample = 24, SlateOffsetSamples = 0, TrimOffsetSamples = 0, OscRateHz = 60, OscPort = oscPort,
            AppVersion = "1.0.0", SessionId = "session", OscPacketCount = records.Length, Name = "", Notes = "",
        };
        // Each metadata block body starts with its RaveBlockKind byte, and the manifest block
        // comes before the OSC block.
        FlacFileEncoder.Encode(path, 48_000, 2, 24,
            [(byte[])[(byte)RaveBlockKind.Manifest, .. manifest.ToJsonUtf8()], (byte[])[(byte)RaveBlockKind.OscTrack, .. osc.ToArray()]],
            [pcm]);
        return path;
    }
}
