/*
 * Describes a recording's metadata and converts it to and from UTF-8 JSON through a
 * source-generated serializer context. A manifest built in memory serializes directly.
 * FromJsonUtf8 parses the bytes, then rejects a literal JSON null and any format version other
 * than the current one. Every rejection, including malformed JSON, surfaces as
 * RecordingFormatException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace MimeLia.Recordings
{
    /// <summary>Timeline discontinuity marker persisted in the manifest.</summary>
    public sealed record RecordingDiscontinuity(long SampleIndex, long SkippedSamples);

    /// <summary>
    /// Manifest content of a recording. Discontinuities default to an empty list.
    /// </summary>
    public sealed record RecordingManifest
    {
        /// <summary>
        /// Members marked required must be present in parsed JSON; System.Text.Json reports an
        /// absent one as a JsonException, which FromJsonUtf8 converts.
        /// </summary>
        public required int FormatVersion { get; init; }
        public required string CreatedUtc { get; init; }
        public required int SampleRate { get; init; }
        public required int Channels { get; init; }
        public required int BitsPerSample { get; init; }
        public required int SlateOffsetSamples { get; init; }
        public required long TrimOffsetSamples { get; init; }
        public required int OscRateHz { get; init; }
        public required int OscPort { get; init; }
        public required string AppVersion { get; init; }
        public required string SessionId { get; init; }
        public required long OscPacketCount { get; init; }
        public IReadOnlyList<RecordingDiscontinuity> Discontinuities { get; init; } = [];
        /// <summary>
        /// Name and Notes are optional, so they can be null when the JSON omits them.
        /// </summary>
        public string Name { get; init; }
        public string Notes { get; init; }

        /// <summary>Serializes the manifest to UTF-8 JSON bytes.</summary>
        public byte[] ToJsonUtf8() => JsonSerializer.SerializeToUtf8Bytes(this, RecordingJsonContext.Default.RecordingManifest);

        /// <summary>
        /// Validates in order: parse, then null, then version, so callers only ever receive a
        /// supported manifest.
        /// </summary>
        public static RecordingManifest FromJsonUtf8(ReadOnlySpan<byte> utf8Json)
        {
            RecordingManifest m;
            try
            {
                m = JsonSerializer.Deserialize(utf8Json, RecordingJsonContext.Default.RecordingManifest);
            }
            catch (JsonException ex)
            {
                throw new RecordingFormatException("Recording manifest JSON is malformed.", ex);
            }
            // The JSON text null deserializes without error but yields no object.
            if (m is null)
            {
                throw new RecordingFormatException("Recording manifest JSON is null.");
            }
            // An exact match is required, so both older and newer versions are refused.
            if (m.FormatVersion != RecordingFormat.FormatVersion)
            {
                throw new RecordingFormatException(
                    $"Recording format version {m.FormatVersion} is not supported; this build reads " +
                    $"version {RecordingFormat.FormatVersion} only and recordings are never migrated (ADR-0010).");
            }
            return m;
        }
    }
}
