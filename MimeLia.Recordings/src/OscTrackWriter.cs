using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;

namespace MimeLia.Recordings;

/// <summary>
/// Append-only writer for a track's OSC event stream.
/// </summary>
public sealed class OscTrackWriter
{
    /// <summary>
    /// This rises only after both the header and the packet have been written, so a throwing Write
    /// leaves it unchanged.
    /// </summary>
    public long PacketCount { get; private set; }

    private readonly Stream _stream;
    /// <summary>
    /// Record header: 8-byte little-endian sample index, then a 4-byte little-endian packet length.
    /// The buffer is reused on every call.
    /// </summary>
    private readonly byte[] _header = new byte[12];

    public OscTrackWriter(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        _stream = stream;
    }

    /// <summary>
    /// Records one packet. The bytes are written immediately, so the caller may reuse the buffer
    /// afterwards.
    /// </summary>
    public void Append(long sampleIndex, ReadOnlySpan<byte> packet)
    {
        BinaryPrimitives.WriteInt64LittleEndian(_header, sampleIndex);
        BinaryPrimitives.WriteInt32LittleEndian(_header.AsSpan(8), packet.Length);
        _stream.Write(_header);
        _stream.Write(packet);
        PacketCount++;
    }
}

/// <summary>
/// Reads the length-prefixed packet records back out of a track's OSC event stream.
/// </summary>
public static class OscTrackReader
{
    public static IReadOnlyList<OscTrackRecord> ReadAll(ReadOnlyMemory<byte> data)
    {
        var records = new List<OscTrackRecord>();
        int offset = 0;
        ReadOnlySpan<byte> span = data.Span;

        // Empty data yields an empty list, and data that ends exactly on a record boundary is
        // accepted.
        while (offset < span.Length) {
            if (span.Length - offset < 12) {
                throw new RecordingFormatException(
                    $"OSC track is truncated: {span.Length - offset} trailing bytes where a "
                    + "12-byte record header was expected.");
            }

            long sampleIndex = BinaryPrimitives.ReadInt64LittleEndian(span.Slice(offset));
            int length = BinaryPrimitives.ReadInt32LittleEndian(span.Slice(offset + 8));
            offset += 12;

            // The length is compared against the bytes remaining, not added to the offset, so a
            // huge length cannot overflow the sum.
            if (length < 0 || length > span.Length - offset) {
                throw new RecordingFormatException(
                    $"OSC track record at sample {sampleIndex} declares {length} packet bytes but "
                    + $"{span.Length - offset} remain.");
            }

            // Each record slices the caller's memory instead of copying it, so the data must stay
            // unchanged while records are in use.
            records.Add(new OscTrackRecord(sampleIndex, data.Slice(offset, length)));
            offset += length;
        }

        return records;
    }
}
