using System.Buffers.Binary;
using System.Text;

namespace MimeLia.Osc;

/// <summary>
/// Writes one OSC 1.0 message into a caller's buffer: the address, then the type-tag string and
/// arguments, each padded to four bytes. Arguments are kept apart until <see cref="Finish"/>,
/// which places the tag string between the address and them.
/// </summary>
public ref struct OscWriter
{
    private const int MaxArguments = 8;

    private readonly Span<byte> _buffer;
    private int _addressEnd;
    private int _argumentBytes;
    private int _tagCount;
    private ulong _tags;

    public OscWriter(Span<byte> buffer)
    {
        _buffer = buffer;
    }

    public void WriteAddress(ReadOnlySpan<char> address)
    {
        int length = Encoding.ASCII.GetByteCount(address);
        int padded = (length + 4) & ~3;
        Require(padded);
        Encoding.ASCII.GetBytes(address, _buffer);
        _buffer[length..padded].Clear();
        _addressEnd = padded;
    }

    public void WriteFloat32(float value)
    {
        if (_tagCount == MaxArguments)
        {
            throw new OscException($"An OSC message written here holds at most {MaxArguments} arguments.");
        }

        // Arguments are staged at the end of the buffer and moved into place by Finish.
        Require(_addressEnd + TagStringSize(_tagCount + 1) + _argumentBytes + sizeof(float));
        // The staged arguments move four bytes towards the front to make room at the end.
        Span<byte> staged = _buffer[(_buffer.Length - _argumentBytes - sizeof(float))..];
        staged.Slice(sizeof(float), _argumentBytes).CopyTo(staged);
        BinaryPrimitives.WriteSingleBigEndian(staged[_argumentBytes..], value);
        _argumentBytes += sizeof(float);
        _tags |= (ulong)OscToken.Float32 << (8 * _tagCount++);
    }

    /// <summary>Lays out the tag string and arguments and returns the message's length.</summary>
    public int Finish()
    {
        int tagSize = TagStringSize(_tagCount);
        Span<byte> tagString = _buffer.Slice(_addressEnd, tagSize);
        tagString.Clear();
        tagString[0] = (byte)',';
        for (int index = 0; index < _tagCount; index++)
        {
            tagString[1 + index] = (byte)(_tags >> (8 * index));
        }

        _buffer.Slice(_buffer.Length - _argumentBytes, _argumentBytes).CopyTo(_buffer[(_addressEnd + tagSize)..]);
        return _addressEnd + tagSize + _argumentBytes;
    }

    /// <summary>The comma, one byte per tag and the terminator, padded to four.</summary>
    private static int TagStringSize(int tagCount) => (tagCount + 2 + 3) & ~3;

    private readonly void Require(int bytes)
    {
        if (bytes > _buffer.Length)
        {
            throw new OscException($"OSC message needs {bytes} bytes; the buffer holds {_buffer.Length}.");
        }
    }
}
