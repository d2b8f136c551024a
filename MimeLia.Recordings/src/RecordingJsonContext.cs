using System.Text.Json.Serialization;

namespace MimeLia.Recordings;

/// <summary>
/// Source-generated JSON metadata for the manifest.
/// </summary>
[JsonSerializable(typeof(RecordingManifest))]
internal sealed partial class RecordingJsonContext : JsonSerializerContext
{
}
