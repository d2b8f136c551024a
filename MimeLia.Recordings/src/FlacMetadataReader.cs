/*
 * Parses a FLAC file's metadata section without decoding audio, reading from the stream's current
 * position, which must be the file's first byte. Read walks the block headers, keeps STREAMINFO,
 * and passes each RAVE APPLICATION payload to ConsumeRaveBlock. ConsumeRaveBlock keeps a single
 * manifest and appends OSC-track pieces in file order. ReadRavePayloads walks the same headers but
 * returns each RAVE payload whole, minus its id. Both loops stop after the block flagged last, so
 * the stream ends at the first audio frame. ReadExactly turns an early end of stream into
 * RecordingFormatException, and Skip steps over blocks nobody reads.
 */
using System.Buffers.Binary;

namespace MimeLia.Recordings;

/// <summary>
/// Read side of the container's on-disk form: parses a recording's metadata
/// straight out of the file, and collects the RAVE APPLICATION block payloads without
/// decoding any audio frames — works on recordings mid-capture as well as complete ones.
/// </summary>
internal static class FlacMetadataReader
{
    /// <summary>
    /// FLAC metadata block type codes; any other type is skipped unread.
    /// </summary>
    private const byte BlockTypeStreamInfo = 0x00;
    private const byte BlockTypeApplication = 0x02;
    /// <summary>
    /// FLAC fixes STREAMINFO at 34 bytes, so ReadStreamInfo rejects any other length instead of
    /// guessing.
    /// </summary>
    private const int StreamInfoLength = 34;

    /// <summary>
    /// Reads STREAMINFO and the complete OSC track, leaving the stream at the first
    /// audio frame. Throws on non-FLAC input (no fLaC marker), a missing STREAMINFO,
    /// a missing manifest block, an APPLICATION block whose 4-byte id matches RAVE with
    /// an undefined kind, or a truncated metadata section.
    /// </summary>
    internal static RaveMetadata Read(Stream stream)
    {
        Span<byte> marker = stackalloc byte[FlacNative.StreamMarkerSize];
        ReadExactly(stream, marker, "the fLaC stream marker");
        // The first four bytes must be the ASCII marker; anything else fails before any header is
        // read.
        if (!marker.SequenceEqual("fLaC"u8))
        {
            throw new RecordingFormatException("Not a FLAC file: the fLaC stream marker is missing.");
        }

        FlacStreamInfo? streamInfo = null;
        byte[]? manifestUtf8 = null;
        using MemoryStream oscBytes = new();
        Span<byte> blockHeader = stackalloc byte[FlacNative.MetadataBlockHeaderSize];
        bool isLast = false;
        // Only the last-block flag ends the loop, so a metadata section without it runs into the
        // audio frames or the end of file and usually ends in a truncation error.
        while (!isLast)
        {
            ReadExactly(stream, blockHeader, "a metadata block header");
            isLast = (blockHeader[0] & FlacNative.MetadataLastFlagMask) != 0;
            byte type = (byte)(blockHeader[0] & FlacNative.MetadataTypeMask);
            // The block length is a 24-bit big-endian value, e.g. header bytes 1-3 of 00 01 02
            // give 258.
            int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];

            switch (type)
            {
                // A second STREAMINFO block is not rejected; it replaces the first.
                case BlockTypeStreamInfo:
                    streamInfo = ReadStreamInfo(stream, length);
                    break;
                // An APPLICATION block shorter than the 4-byte id fails this guard and falls
                // through to default, which skips it.
                case BlockTypeApplication when length >= FlacNative.MetadataApplicationIdSize:
                {
                    byte[] payload = new byte[length];
                    ReadExactly(stream, payload, "an APPLICATION block payload");
                    if (!payload.AsSpan(0, FlacNative.MetadataApplicationIdSize).SequenceEqual(RecordingFormat.ApplicationId))
                    {
                        // The payload has already been read, so breaking moves straight to the
                        // next header without a Skip.
                        break; // someone else's APPLICATION block — skip it
                    }
                    ConsumeRaveBlock(payload, ref manifestUtf8, oscBytes);
                    break;
                }
                default:
                    Skip(stream, length);
                    break;
            }
        }

        if (streamInfo is null)
        {
            throw new RecordingFormatException("FLAC metadata has no STREAMINFO block.");
        }
        if (manifestUtf8 is null)
        {
            throw new RecordingFormatException(
                "Not a recording: the file carries no RAVE manifest APPLICATION block.");
        }
        // Every OSC-track piece ends up in one array, joined in the order the blocks appear.
        return new RaveMetadata(streamInfo.Value, manifestUtf8, oscBytes.ToArray());
    }

    /// <summary>
    /// Payloads of every RAVE APPLICATION block in the file, in file order.
    /// </summary>
    internal static List<byte[]> ReadRavePayloads(Stream stream)
    {
        Span<byte> marker = stackalloc byte[FlacNative.StreamMarkerSize];
        ReadExactly(stream, marker, "the fLaC stream marker");
        if (!marker.SequenceEqual("fLaC"u8))
        {
            throw new RecordingFormatException("Not a FLAC file: the fLaC stream marker is missing.");
        }

        List<byte[]> rave = [];
        Span<byte> blockHeader = stackalloc byte[FlacNative.MetadataBlockHeaderSize];
        bool isLast = false;
        while (!isLast)
        {
            ReadExactly(stream, blockHeader, "a metadata block header");
            isLast = (blockHeader[0] & FlacNative.MetadataLastFlagMask) != 0;
            byte type = (byte)(blockHeader[0] & FlacNative.MetadataTypeMask);
            int length = (blockHeader[1] << 16) | (blockHeader[2] << 8) | blockHeader[3];
            // Short APPLICATION blocks and all other types go to the else branch and are skipped.
            if (type == BlockTypeApplication && length >= FlacNative.MetadataApplicationIdSize)
            {
                byte[] payload = new byte[length];
                ReadExactly(stream, payload, "an APPLICATION block payload");
                if (payload.AsSpan(0, FlacNative.MetadataApplicationIdSize).SequenceEqual(RecordingFormat.ApplicationId))
                {
                    // 4-byte id stripped.
                    rave.Add(payload[FlacNative.MetadataApplicationIdSize..]);
                }
            }
            else
            {
                Skip(stream, length);
            }
        }
        return rave;
    }

    private static void ConsumeRaveBlock(byte[] payload, ref byte[]? manifestUtf8, MemoryStream oscBytes)
    {
        // A RAVE payload of exactly 4 bytes passes Read's length guard but has no kind byte, so it
        // is rejected here.
        if (payload.Length <= FlacNative.MetadataApplicationIdSize)
        {
            throw new RecordingFormatException("A RAVE APPLICATION block is too short to carry a kind byte.");
        }
        byte kind = payload[FlacNative.MetadataApplicationIdSize];
        // Both the id and the kind byte are dropped, so a 10-byte payload leaves 5 data bytes.
        byte[] data = payload[(FlacNative.MetadataApplicationIdSize + 1)..];
        switch (kind)
        {
            case (byte)RaveBlockKind.Manifest:
                if (manifestUtf8 is not null)
                {
                    // Only the manifest must be unique; OSC-track blocks may repeat and are
                    // concatenated.
                    throw new RecordingFormatException("The recording carries more than one manifest block.");
                }
                manifestUtf8 = data;
                break;
            case (byte)RaveBlockKind.OscTrack:
                oscBytes.Write(data);
                break;
            default:
                throw new RecordingFormatException(
                    $"A RAVE APPLICATION block carries unknown kind {kind}; this format version defines kinds " +
                    $"{(byte)RaveBlockKind.Manifest} (manifest) and {(byte)RaveBlockKind.OscTrack} (OSC track).");
        }
    }

    private static FlacStreamInfo ReadStreamInfo(Stream stream, int length)
    {
        if (length != StreamInfoLength)
        {
            throw new RecordingFormatException($"STREAMINFO block is {length} bytes where {StreamInfoLength} were expected.");
        }
        Span<byte> block = stackalloc byte[StreamInfoLength];
        ReadExactly(stream, block, "the STREAMINFO block");

        // Bit layout: bits 80-99 sample rate (20), 100-102 channels - 1
        // (3), 103-107 bits per sample - 1 (5), 108-143 total samples (36).
        int sampleRate = (block[10] << 12) | (block[11] << 4) | (block[12] >> 4);
        // Byte 12 is shared by three fields; for 44100 Hz stereo it is 0x42: high nibble 4 ends
        // the rate (0x0A, 0xC4, 4 gives 44100), and (0x42 >> 1) & 7 = 1 gives 2 channels.
        int channels = ((block[12] >> 1) & 0x07) + 1;
        // With byte 12 low bit 0 and byte 13 = 0xF0, this gives 15 + 1 = 16 bits.
        int bits = (((block[12] & 0x01) << 4) | (block[13] >> 4)) + 1;
        // The low nibble of byte 13 supplies bits 32-35, and bytes 14-17 supply the low 32 bits.
        long totalSamples = ((long)(block[13] & 0x0F) << 32) | BinaryPrimitives.ReadUInt32BigEndian(block[14..]);
        return new FlacStreamInfo(sampleRate, channels, bits, totalSamples);
    }

    /// <summary>
    /// Only EndOfStreamException is converted; other I/O exceptions propagate unchanged.
    /// </summary>
    private static void ReadExactly(Stream stream, Span<byte> destination, string what)
    {
        try
        {
            stream.ReadExactly(destination);
        }
        catch (EndOfStreamException exception)
        {
            throw new RecordingFormatException($"FLAC metadata is truncated while reading {what}.", exception);
        }
    }

    private static void Skip(Stream stream, int length)
    {
        if (stream.CanSeek)
        {
            stream.Seek(length, SeekOrigin.Current);
            return;
        }
        // Non-seekable streams are read through in 512-byte steps, so a 1300-byte block takes 512,
        // 512, then 276, with no heap buffer.
        Span<byte> scratch = stackalloc byte[512];
        int remaining = length;
        while (remaining > 0)
        {
            int step = Math.Min(remaining, scratch.Length);
            ReadExactly(stream, scratch[..step], "a skipped metadata block");
            remaining -= step;
        }
    }
}
