namespace MimeLia.Recordings;

/// <summary>
/// The kind byte that opens a RAVE APPLICATION block's data, after the 4-byte id.
/// </summary>
public enum RaveBlockKind : byte
{
    Manifest = RecordingFormat.ManifestBlockKind,
    OscTrack = RecordingFormat.OscTrackBlockKind,
}
