using System;

namespace MimeLia.Recordings;

/// <summary>
/// Layout constants shared by the container writer and reader; changing one breaks existing files.
/// </summary>
public static class RecordingFormat
{
    /// <summary>
    /// Version of the recording container layout.
    /// </summary>
    public const int FormatVersion = 4;

    /// <summary>
    /// The extension is separate from the FLAC stream inside the file.
    /// </summary>
    public const string FileExtension = ".rave";

    /// <summary>APPLICATION metadata id (<c>RAVE</c>), per <c>FLAC__STREAM_METADATA_APPLICATION_ID_LEN</c>.</summary>
    public static ReadOnlySpan<byte> ApplicationId => "RAVE"u8;

    /// <summary>Kind byte for the audio container's manifest block.</summary>
    public const byte ManifestBlockKind = 1;

    /// <summary>Kind byte for a track's OSC event stream, stored as a generic data block of its own.</summary>
    public const byte OscTrackBlockKind = 2;

    /// <summary>
    /// Largest block a container may declare, kept within a FLAC metadata block's 24-bit length
    /// field; the same ceiling guards the kind-and-length table against a corrupt multi-GB length.
    /// </summary>
    public const int MaxBlockDataBytes = 16_777_207;
}
