using System;

namespace MimeLia.Recordings
{
    /// <summary>
    /// A committed OSC packet together with the stream sample index it belongs to.
    /// </summary>
    public readonly record struct OscTrackRecord(long SampleIndex, ReadOnlyMemory<byte> Packet);
}
