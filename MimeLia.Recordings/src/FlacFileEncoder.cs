using System.Buffers.Binary;

namespace MimeLia.Recordings;

/// <summary>
/// Writes a recording as FLAC, carrying the manifest and OSC track in RAVE
/// APPLICATION metadata blocks.
/// </summary>
/// <remarks>
/// The FLAC compression level is <see cref="CompressionLevel"/>.
/// </remarks>
public static class FlacFileEncoder
{
    public const int CompressionLevel = 8;

    /// <summary>
    /// Writes <paramref name="outputPath"/> as FLAC: each payload becomes one RAVE APPLICATION
    /// block, in order, then the interleaved chunks (samples already scaled to
    /// <paramref name="bitsPerSample"/>) are encoded as they are enumerated. Throws
    /// <see cref="RecordingFormatException"/> when libFLAC refuses the setup, the file or a chunk.
    /// </summary>
    public static unsafe void Encode(
        string outputPath,
        int sampleRate,
        int channels,
        int bitsPerSample,
        IReadOnlyList<ReadOnlyMemory<byte>> blockPayloads,
        IEnumerable<ReadOnlyMemory<int>> pcmChunks)
    {
        // Zero slots are blocks not yet created, so the finally frees only what libFLAC handed out.
        nint[] blocks = new nint[blockPayloads.Count];
        nint encoder = 0;
        try
        {
            for (int i = 0; i < blocks.Length; i++)
            {
                blocks[i] = CreateApplicationBlock(blockPayloads[i]);
            }

            encoder = FlacNative.StreamEncoderNew();
            if (encoder == 0)
            {
                throw new RecordingFormatException("libFLAC could not allocate a stream encoder.");
            }
            Require(FlacNative.StreamEncoderSetChannels(encoder, (uint)channels), "the channel count");
            Require(FlacNative.StreamEncoderSetBitsPerSample(encoder, (uint)bitsPerSample), "the bits per sample");
            Require(FlacNative.StreamEncoderSetSampleRate(encoder, (uint)sampleRate), "the sample rate");
            Require(FlacNative.StreamEncoderSetCompressionLevel(encoder, CompressionLevel), "the compression level");
            fixed (nint* metadata = blocks)
            {
                // libFLAC copies the pointer array but not the blocks, which must outlive finish.
                Require(FlacNative.StreamEncoderSetMetadata(encoder, metadata, (uint)blocks.Length), "the metadata blocks");
            }

            // Status 0 is FLAC__STREAM_ENCODER_INIT_STATUS_OK; anything else names why the file
            // could not be started.
            int initStatus = FlacNative.StreamEncoderInitFile(encoder, outputPath, 0, 0);
            if (initStatus != 0)
            {
                throw new RecordingFormatException(
                    $"libFLAC stream encoder could not start '{outputPath}' (init status {initStatus}).");
            }

            foreach (ReadOnlyMemory<int> chunk in pcmChunks)
            {
                fixed (int* samples = chunk.Span)
                {
                    // libFLAC counts interleaved input in frames: one sample per channel.
                    Require(
                        FlacNative.StreamEncoderProcessInterleaved(encoder, samples, (uint)(chunk.Length / channels)),
                        "an audio chunk");
                }
            }

            // Finish flushes the last frame and rewrites STREAMINFO with the final totals.
            Require(FlacNative.StreamEncoderFinish(encoder), "finishing the stream");
        }
        finally
        {
            // The encoder goes first: it holds pointers to the blocks until it is deleted.
            if (encoder != 0)
            {
                FlacNative.StreamEncoderDelete(encoder);
            }
            foreach (nint block in blocks)
            {
                if (block != 0)
                {
                    FlacNative.MetadataObjectDelete(block);
                }
            }
        }
    }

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
        nint block = FlacNative.MetadataObjectNew(FlacNative.MetadataTypeApplication);
        if (block == 0)
        {
            throw new RecordingFormatException("libFLAC could not allocate an APPLICATION metadata object.");
        }
        RecordingFormat.ApplicationId.CopyTo(
            new Span<byte>((byte*)block + FlacNative.ApplicationIdOffset, FlacNative.MetadataApplicationIdSize));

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
