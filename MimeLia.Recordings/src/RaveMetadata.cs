namespace MimeLia.Recordings;

/// <summary>
/// Describes the audio stream parameters extracted from a FLAC file's STREAMINFO block.
/// </summary>
internal readonly record struct FlacStreamInfo(
    int    SampleRate,
    int    Channels,
    int    BitsPerSample,
    long   TotalSamples);

/// <summary>
/// The stream parameters of a FLAC file, together with the .rave metadata
/// blocks it carried.
/// </summary>
internal readonly record struct RaveMetadata(
    FlacStreamInfo StreamInfo,
    byte[]         ManifestJson,
    byte[]         OscTrackBytes);
