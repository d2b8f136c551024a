using System;
using System.Buffers;
using System.Buffers.Binary;
using System.IO;
using System.Runtime.InteropServices;

namespace MimeLia.Recordings;

/// <summary>
/// P/Invoke bindings to <c>libFLAC</c>.
/// </summary>
internal static partial class FlacNative
{
    /// <summary>
    /// Must match the name the resolver compares against, or the resolver returns zero and libFLAC
    /// is loaded by the runtime's default probing instead.
    /// </summary>
    private const string Lib = "libFLAC";

    // FLAC__MetadataType
    internal const int MetadataTypeApplication = 2;

    // FLAC's stream layout: the "fLaC" marker, then 4-byte metadata block headers whose first byte
    // holds the last-block flag and the block type; an APPLICATION block opens with a 4-byte id.
    internal const int StreamMarkerSize = 4;
    internal const int MetadataBlockHeaderSize = 4;
    internal const byte MetadataLastFlagMask = 0x80;
    internal const byte MetadataTypeMask = 0x7F;
    internal const int MetadataApplicationIdSize = 4;

    /// <summary>
    /// Byte offset of the four ASCII id characters (<c>FLAC__byte id[4]</c>) in a
    /// <c>FLAC__StreamMetadata</c>.
    /// </summary>
    internal const int ApplicationIdOffset = 16;

    // FLAC__StreamDecoderState
    internal const int StreamDecoderStateEndOfStream = 4;

    // FLAC__FrameNumberType
    internal const int FrameNumberTypeSampleNumber = 1;

    [LibraryImport(Lib, EntryPoint = "FLAC__metadata_object_new")]
    internal static partial nint MetadataObjectNew(int type);

    [LibraryImport(Lib, EntryPoint = "FLAC__metadata_object_delete")]
    internal static partial void MetadataObjectDelete(nint meta);

    [LibraryImport(Lib, EntryPoint = "FLAC__metadata_object_application_set_data")]
    internal static unsafe partial int MetadataObjectApplicationSetData(nint meta, byte* data, uint length, int copy);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_new")]
    internal static partial nint StreamEncoderNew();

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_delete")]
    internal static partial void StreamEncoderDelete(nint encoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_set_channels")]
    internal static partial int StreamEncoderSetChannels(nint encoder, uint value);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_set_bits_per_sample")]
    internal static partial int StreamEncoderSetBitsPerSample(nint encoder, uint value);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_set_sample_rate")]
    internal static partial int StreamEncoderSetSampleRate(nint encoder, uint value);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_set_compression_level")]
    internal static partial int StreamEncoderSetCompressionLevel(nint encoder, uint value);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_set_metadata")]
    internal static unsafe partial int StreamEncoderSetMetadata(nint encoder, nint* metadata, uint numBlocks);

    /// <summary>Returns FLAC__StreamEncoderInitStatus, where 0 means OK.</summary>
    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_init_file", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int StreamEncoderInitFile(nint encoder, string filename, nint progressCallback, nint clientData);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_process_interleaved")]
    internal static unsafe partial int StreamEncoderProcessInterleaved(nint encoder, int* buffer, uint samples);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_finish")]
    internal static partial int StreamEncoderFinish(nint encoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_encoder_get_state")]
    internal static partial int StreamEncoderGetState(nint encoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_new")]
    internal static partial nint StreamDecoderNew();

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_delete")]
    internal static partial void StreamDecoderDelete(nint decoder);

    /// <summary>Returns FLAC__StreamDecoderInitStatus, where 0 means OK.</summary>
    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_init_file", StringMarshalling = StringMarshalling.Utf8)]
    internal static partial int StreamDecoderInitFile(
        nint decoder, string filename, nint writeCallback, nint metadataCallback, nint errorCallback, nint clientData);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_process_until_end_of_metadata")]
    internal static partial int StreamDecoderProcessUntilEndOfMetadata(nint decoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_process_single")]
    internal static partial int StreamDecoderProcessSingle(nint decoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_seek_absolute")]
    internal static partial int StreamDecoderSeekAbsolute(nint decoder, ulong sampleNumber);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_get_state")]
    internal static partial int StreamDecoderGetState(nint decoder);

    [LibraryImport(Lib, EntryPoint = "FLAC__stream_decoder_finish")]
    internal static partial int StreamDecoderFinish(nint decoder);

    /// <summary>
    /// Resolves <c>libFLAC</c> from an explicit override, the application directory, or the usual
    /// system install locations.
    /// </summary>
    static FlacNative()
    {
        // The resolver is registered once, before the first P/Invoke call, because every binding
        // in this assembly goes through it.
        NativeLibrary.SetDllImportResolver(typeof(FlacNative).Assembly, (name, _, _) =>
        {
            if (name != Lib)
            {
                // Returning zero hands the name back to the runtime's default search, so other
                // native imports are unaffected.
                return IntPtr.Zero;
            }
            string baseDirectory = AppContext.BaseDirectory;
            // The order sets precedence: the environment override wins, then copies shipped beside
            // the application, then system paths.
            string[] candidates =
            {
                Environment.GetEnvironmentVariable("MIMELIA_LIBFLAC") ?? string.Empty,
                Path.Combine(baseDirectory, "libFLAC.dll"),
                Path.Combine(baseDirectory, "libFLAC.dylib"),
                Path.Combine(baseDirectory, "libFLAC.so"),
                "/opt/homebrew/lib/libFLAC.dylib",
                "/usr/local/lib/libFLAC.dylib",
                "/usr/lib/x86_64-linux-gnu/libFLAC.so.12",
                "libFLAC.so",
                "FLAC.dll",
            };
            foreach (string candidate in candidates)
            {
                // An unset override becomes an empty string and is skipped here, so it never
                // reaches TryLoad.
                if (candidate.Length > 0 && NativeLibrary.TryLoad(candidate, out nint handle))
                {
                    return handle;
                }
            }
            // If no candidate loads, the default search still runs and may fail on the first call.
            return IntPtr.Zero;
        });
    }

    /// <summary>
    /// The field order and types follow libFLAC's frame header as read through native memory;
    /// reordering or resizing a field shifts every later one.
    /// </summary>
    internal struct FlacFrameHeader
    {
        public uint BlockSize;
        public uint SampleRate;
        public uint Channels;
        public int ChannelAssignment;
        public uint BitsPerSample;
        public int NumberType;
        public ulong Number;
        public byte Crc;
    }
}

/// <summary>
/// Finds where an audible signal begins in a PCM stream.
/// </summary>
internal static class OnsetDetector
{
    /// <summary>Amplitude at or above which a sample is counted as audible.</summary>
    internal const float QuietThreshold = 0.003f;

    /// <summary>
    /// Amplitude the signal must reach inside a window to count as deliberate rather than noise.
    /// 0.02 is −34&#160;dBFS, a faint but present signal.
    /// </summary>
    internal const float ConfirmThreshold = 0.02f;

    /// <summary>Silence that must precede a candidate onset.</summary>
    internal const double QuietHoldSeconds = 0.5;

    /// <summary>
    /// How long a candidate may take to reach <see cref="ConfirmThreshold"/> before it is abandoned.
    /// </summary>
    internal const double ConfirmWindowSeconds = 0.2;

    /// <summary>
    /// Scans interleaved stereo IEEE-754 floats for the first confirmed onset. Returns the onset as a
    /// frame index counted from the start of the stream, or <c>-1</c> if the stream ends without one.
    /// </summary>
    internal static long FindOnset(Stream interleavedStereo, int sampleRate)
    {
        ArgumentNullException.ThrowIfNull(interleavedStereo);

        // At 48000 Hz this gives 24000 frames of required silence and a 9600-frame confirm window.
        long quietHoldSamples = (long)(QuietHoldSeconds * sampleRate);
        long windowSamples = (long)(ConfirmWindowSeconds * sampleRate);
        var chunk = new byte[64 * 1024];
        int filled = 0;

        // Silence starts full, so a signal at the very start of the stream counts as following
        // silence.
        long frame = 0, silence = quietHoldSamples, candidate = -1;
        bool leading = true;

        while (true) {
            // Bytes of a split frame left over from the last read sit at the front of the chunk,
            // so new data is read in after them.
            int read = interleavedStereo.Read(chunk, filled, chunk.Length - filled);
            if (read == 0) {
                // A partial frame still in the buffer at end of stream is dropped.
                return -1;
            }

            int count = filled + read;
            int safe  = count - count % (2 * sizeof(float));   // whole interleaved frames only
            for (int i = 0; i < safe; i += 2 * sizeof(float)) {
                float left  = Math.Abs(BitConverter.ToSingle(chunk, i));
                float right = Math.Abs(BitConverter.ToSingle(chunk, i + sizeof(float)));
                float loud  = Math.Max(left, right);

                // Once enough silence has built up, a new candidate may start again after an
                // abandoned one.
                if (silence >= quietHoldSamples) {
                    leading = true;
                }
                if (leading && candidate < 0 && loud >= QuietThreshold) {
                    candidate = frame;
                }
                if (candidate >= 0) {
                    if (loud >= ConfirmThreshold) {
                        return candidate;
                    }
                    // A candidate that stays quiet past the window is dropped, and no new one
                    // opens until the signal has again been silent for the whole hold. This keeps
                    // a slow rise in noise from being taken as an onset.
                    if (frame - candidate > windowSamples) {
                        candidate = -1;
                        leading   = false;
                    }
                }

                // Any audible frame resets the silence run to zero.
                silence = loud < QuietThreshold ? silence + 1 : 0;
                frame++;
            }

            // Fewer than 8 bytes can remain here, so the next read always has room.
            filled = count - safe;
            if (filled > 0) {
                Buffer.BlockCopy(chunk, safe, chunk, 0, filled);
            }
        }
    }
}
