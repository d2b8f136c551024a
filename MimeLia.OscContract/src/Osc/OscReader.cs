using System.Buffers.Binary;
using System.Text;

namespace MimeLia.Osc;

/// <summary>
/// Reads one OSC 1.0 message in place: the address, then the type-tag string, then each argument
/// as <see cref="MoveNext"/> steps to its tag. Numbers are big-endian; strings are NUL-terminated
/// and padded to a multiple of four bytes.
/// </summary>
public ref struct OscReader
{
    private readonly ReadOnlySpan<byte> _message;
    private int _tagIndex;
    private int _tagEnd;
    private int _argumentOffset;
    private bool _addressRead;

    public OscReader(ReadOnlySpan<byte> message)
    {
        _message = message;
    }

    /// <summary>The type tag of the argument <see cref="MoveNext"/> last stepped to.</summary>
    public OscToken CurrentTag { get; private set; }

    /// <summary>
    /// The address bytes without their terminator. Reading the address also locates the type-tag
    /// string; a message with no tag string carries no arguments.
    /// </summary>
    public ReadOnlySpan<byte> ReadAddress()
    {
        int offset = 0;
        ReadOnlySpan<byte> address = ReadPaddedString(_message, ref offset, "address");
        if (offset < _message.Length && _message[offset] == (byte)',')
        {
            int tagStart = offset;
            ReadOnlySpan<byte> tagString = ReadPaddedString(_message, ref offset, "type-tag string");
            // The comma is skipped: the first tag sits right after it.
            _tagIndex = tagStart + 1;
            _tagEnd = tagStart + tagString.Length;
        }
        else
        {
            _tagIndex = _tagEnd = offset;
        }

        _argumentOffset = offset;
        _addressRead = true;
        return address;
    }

    /// <summary>Steps to the next argument's tag; false after the last.</summary>
    public bool MoveNext()
    {
        if (!_addressRead)
        {
            ReadAddress();
        }

        if (_tagIndex >= _tagEnd)
        {
            CurrentTag = OscToken.None;
            return false;
        }

        CurrentTag = (OscToken)_message[_tagIndex++];
        return true;
    }

    public int ReadInt32() => BinaryPrimitives.ReadInt32BigEndian(Take(sizeof(int)));

    public float ReadFloat32() => BinaryPrimitives.ReadSingleBigEndian(Take(sizeof(float)));

    public string ReadStringAlloc()
    {
        ReadOnlySpan<byte> text = ReadPaddedString(_message, ref _argumentOffset, "string argument");
        return Encoding.UTF8.GetString(text);
    }

    private ReadOnlySpan<byte> Take(int length)
    {
        if (_message.Length - _argumentOffset < length)
        {
            throw new OscFormatException($"OSC argument '{(char)CurrentTag}' is truncated.");
        }

        ReadOnlySpan<byte> bytes = _message.Slice(_argumentOffset, length);
        _argumentOffset += length;
        return bytes;
    }

    /// <summary>
    /// Reads a NUL-terminated string at <paramref name="offset"/> and moves past its padding, so
    /// "/a" (2 bytes) takes 4 and "/abc" (4 bytes) takes 8.
    /// </summary>
    private static ReadOnlySpan<byte> ReadPaddedString(ReadOnlySpan<byte> data, scoped ref int offset, string what)
    {
        int length = offset < data.Length ? data[offset..].IndexOf((byte)0) : -1;
        if (length < 0)
        {
            throw new OscFormatException($"OSC {what} has no terminator.");
        }

        ReadOnlySpan<byte> text = data.Slice(offset, length);
        offset = Math.Min(data.Length, offset + ((length + 4) & ~3));
        return text;
    }
}
