using System.Buffers.Binary;

namespace MimeLia.Recordings;

/// <summary>
/// Writes a recording as FLAC, carrying the manifest and OSC track in RAVE
/// APPLICATION metadata blocks (ADR 0002).
/// </summary>
/// <remarks>
/// The FLAC compression level is <see cref="CompressionLevel"/>.
/// </remarks>
public static class FlacFileEncoder
{
    public const int CompressionLevel = 8;

    private static unsafe nint CreateApplicationBlock(ReadOnlyMemory<byte> payload)
    {
        // The block length field is 24 bits, so no single block can exceed 16777215 bytes.
        // Payloads above this limit are rejected before libFLAC sees them.
        if (payload.Length > 16777208)
        {
            // Catches the OSC side growing past the single-APPLICATION-block cap (~16.7 MB).
            throw new RecordingFormatException(
                $"APPLICATION block payload of {payload.Length} bytes exceeds the FLAC metadata block capacity.");
        }
        // Type 2 is APPLICATION in the FLAC block-type numbering. A null return means libFLAC
        // could not allocate the object.
        nint block = FlacNative.MetadataObjectNew(2); // FLAC__METADATA_TYPE_APPLICATION
        if (block == 0)
        {
            throw new RecordingFormatException("libFLAC could not allocate an APPLICATION metadata object.");
        }
        RecordingFormat.ApplicationId.CopyTo(
            new Span<byte>((byte*)block + 16, 4));

        ReadOnlySpan<byte> payloadBytes = payload.Span;
        fixed (byte* bytes = payloadBytes)
        {
            // The final argument 1 asks libFLAC to copy the bytes, so the pinned payload can be
            // released after this call.
            if (FlacNative.MetadataObjectApplicationSetData(block, bytes, (uint)payload.Length, 1) == 0)
            {
                // On failure the half-built object is freed here, because the caller never
                // receives it.
                FlacNative.MetadataObjectDelete(block);
                throw new RecordingFormatException("libFLAC rejected APPLICATION block data (allocation failure).");
            }
        }
        return block;
    }

    private static void Require(int flacBool, string operation)
    {
        // libFLAC reports success as a nonzero FLAC__bool, so 0 means failure.
        if (flacBool == 0)
        {
            throw new RecordingFormatException($"libFLAC stream encoder rejected {operation}.");
        }
    }
}
