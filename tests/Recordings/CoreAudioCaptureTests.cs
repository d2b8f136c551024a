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
        File.WriteAllBytes(input, MemoryMarshal.AsBytes<float>(RecordingWriterTests.Samples(48_000, 96_000)).ToArray());
        Environment.SetEnvironmentVariable("MIMELIA_COREAUDIO_INPUT", input);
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

            writer.Start();
            Thread.Sleep(1000);
            writer.AppendOscPacket(OscPackets.Message("/rave/onair/bpm", 128f));
            Thread.Sleep(1000);
            (RaveMetadata metadata, RecordingManifest manifest) = RecordingWriterTests.ReadBack(writer.Stop());

            Assert.Equal(capture.SampleRate, metadata.StreamInfo.SampleRate);
            Assert.True(metadata.StreamInfo.TotalSamples > 0);
            Assert.Equal((capture.SlateOffsetSamples, 1L), (manifest.SlateOffsetSamples, manifest.OscPacketCount));
        }
        finally
        {
            Environment.SetEnvironmentVariable("MIMELIA_COREAUDIO_INPUT", null);
            folder.Delete(recursive: true);
        }
    }
}
