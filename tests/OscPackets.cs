/*
 * Builds OSC 1.0 test packets byte by byte. Message writes the padded address, a type tag string
 * and big-endian arguments. Bundle wraps finished packets, including nested bundles, each behind a
 * length prefix.
 */
using System.Buffers.Binary;
using System.Text;

namespace MimeLia.Tests;

/// <summary>Builds OSC 1.0 packets for tests: int, float and string arguments, and bundles.</summary>
internal static class OscPackets
{
    public static byte[] Message(string address, params object[] args)
    {
        using var bytes = new MemoryStream();
        WritePadded(bytes, Encoding.ASCII.GetBytes(address));
        var tags = new StringBuilder(",");
        foreach (var arg in args)
        {
            // Unsupported argument types fail here, before any argument bytes are written, so the
            // switch below needs no default case.
            tags.Append(arg switch { int => 'i', float => 'f', string => 's', _ => throw new ArgumentException($"{arg}") });
        }

        WritePadded(bytes, Encoding.ASCII.GetBytes(tags.ToString()));
        Span<byte> number = stackalloc byte[4];
        foreach (var arg in args)
        {
            switch (arg)
            {
                case int i: BinaryPrimitives.WriteInt32BigEndian(number, i); bytes.Write(number); break;
                case float f: BinaryPrimitives.WriteSingleBigEndian(number, f); bytes.Write(number); break;
                case string s: WritePadded(bytes, Encoding.UTF8.GetBytes(s)); break;
            }
        }

        return bytes.ToArray();
    }

    public static byte[] Bundle(params byte[][] elements)
    {
        using var bytes = new MemoryStream();
        bytes.Write("#bundle\0"u8);
        Span<byte> word = stackalloc byte[8];
        // An OSC time tag of 1 means "immediately".
        BinaryPrimitives.WriteUInt64BigEndian(word, 1);
        bytes.Write(word);
        foreach (var element in elements)
        {
            // The 8-byte buffer is reused, and only its first four bytes carry the big-endian
            // element length.
            BinaryPrimitives.WriteInt32BigEndian(word, element.Length);
            bytes.Write(word[..4]);
            bytes.Write(element);
        }

        return bytes.ToArray();
    }

    /// <summary>The bytes, a NUL, then zeros up to a multiple of four.</summary>
    private static void WritePadded(Stream stream, byte[] text)
    {
        stream.Write(text);
        // The pad count is never zero, so a NUL always follows the text. For example, "/a" gets
        // two zero bytes to make four, and "four" gets four to make eight.
        stream.Write(new byte[4 - text.Length % 4]);
    }
}
