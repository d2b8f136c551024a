/*
 * Feeds FlacMetadataReader hand-built streams, each broken in one way, and checks that the
 * RecordingFormatException message names that fault.
 */
using MimeLia.Recordings;
using Xunit;

namespace MimeLia.Tests.Recordings;

public sealed class FlacMetadataReaderTests
{
    [Theory]
    [InlineData("no marker", "fLaC stream marker is missing")]
    [InlineData("no manifest", "no RAVE manifest")]
    [InlineData("unknown kind", "unknown kind 9")]
    [InlineData("truncated", "truncated")]
    public void Read_RefusesMalformedRecording(string shape, string expected)
    {
        // A STREAMINFO header: type 0 with the last-block bit clear, a 24-bit length of 34, then
        // 34 zero bytes.
        byte[] streamInfo = [0x00, 0x00, 0x00, 34, .. new byte[34]];
        // The top bit 0x80 marks a block as the last. 0x82 is a last APPLICATION block (type 2)
        // whose 6-byte body is the RAVE id, the kind byte 9 and one more byte.
        byte[] bytes = shape switch
        {
            "no marker" => [.. "OggS"u8, .. streamInfo],
            // STREAMINFO alone, flagged last.
            "no manifest" => [.. "fLaC"u8, 0x80, .. streamInfo[1..]],
            // A last APPLICATION block with the RAVE id and kind 9.
            "unknown kind" => [.. "fLaC"u8, .. streamInfo, 0x82, 0x00, 0x00, 6, .. "RAVE"u8, 9, 0],
            // STREAMINFO declares 34 bytes but the file ends after 10.
            _ => [.. "fLaC"u8, .. streamInfo[..14]],
        };

        RecordingFormatException error = Assert.Throws<RecordingFormatException>(
            () => FlacMetadataReader.Read(new MemoryStream(bytes)));
        Assert.Contains(expected, error.Message);
    }
}
