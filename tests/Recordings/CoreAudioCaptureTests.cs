/*
 * Records from the default CoreAudio input from start to end. The test writes a raw float sample
 * file and points the native capture at it through an environment variable. It then runs a
 * RecordingWriter over the live capture with one OSC packet and reads the recording back. It
 * belongs to the CoreAudio collection because that variable is process-wide.
 */
using System.Runtime.InteropServices;
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Recordings;

/// <summary>Records through the CoreAudio stand-in (stubs/coreaudio/install.sh must have run).</summary>
[Collection("CoreAudio")]
public sealed class CoreAudioCaptureTests
{
    [Fact]
    public void DefaultInput_RecordsThroughWriter()
    {
        DirectoryInfo folder = Directory.CreateTempSubdirectory("mimelia-capture-");
        string input = Path.Combine(folder.FullName, "input.f32");
        // 120000 silent frames (2.5 s at 48 kHz) followed by 48000 tone frames, written as raw
        // 32-bit floats.
        File.WriteAllBytes(input, MemoryMarshal.AsBytes<float>(RecordingWriterTests.Samples(120_000, 48_000)).ToArray());
        CoreAudioCollection.SetEnvironment("MIMELIA_COREAUDIO_INPUT", input);
        try
        {
            using CoreAudioInputCapture capture = CoreAudioInputCapture.OpenDefaultInput(0, 1);
            using RecordingWriter writer = new(capture, Path.Combine(folder.FullName, "out"), new RecordingWriterOptions
            {
                OscRateHz = 60,
                OscPort = 7000,
                AppVersion = "1.0.0",
                SessionId = "session",
            });

            // 2.5 s of silence, then the tone: the onset at 120000 keeps 2 s of pre-roll, so 24000
            // frames are trimmed.
            writer.Start();
            // The first sleep lets capture run past the onset at 2.5 s before the packet is
            // appended, and the second lets more audio arrive before Stop.
            Thread.Sleep(2800);
            writer.AppendOscPacket(OscPackets.Message("/rave/onair/bpm", 128f));
            Thread.Sleep(500);
            (RaveMetadata metadata, RecordingManifest manifest) = RecordingWriterTests.ReadBack(writer.Stop());

            Assert.Equal(capture.SampleRate, metadata.StreamInfo.SampleRate);
            // Only a lower bound is checked, because the length follows how long capture ran. More
            // than 96000 samples means at least the 2 s of pre-roll survived the trim.
            Assert.True(metadata.StreamInfo.TotalSamples > 96_000);
            Assert.Equal(
                (capture.SlateOffsetSamples, 24_000L, 1L),
                (manifest.SlateOffsetSamples, manifest.TrimOffsetSamples, manifest.OscPacketCount));
        }
        finally
        {
            // The variable is cleared in both the runtime and the C library even when an assertion
            // fails, so later CoreAudio tests do not read this file.
            CoreAudioCollection.SetEnvironment("MIMELIA_COREAUDIO_INPUT", null);
            folder.Delete(recursive: true);
        }
    }
}
