using System.Buffers.Binary;

namespace MimeLia.Osc;

/// <summary>
/// Walks the elements of an OSC bundle: the "#bundle" marker, an 8-byte time tag, then elements
/// each prefixed by a big-endian 32-bit size.
/// </summary>
public ref struct OscBundleReader
{
    private const int HeaderSize = 16;

    private readonly ReadOnlySpan<byte> _bundle;
    private int _offset;

    public OscBundleReader(ReadOnlySpan<byte> bundle)
    {
        if (bundle.Length < HeaderSize || !bundle[..8].SequenceEqual("#bundle\0"u8))
        {
            throw new OscFormatException("OSC bundle has no #bundle header and time tag.");
        }

        _bundle = bundle;
        TimeTag = BinaryPrimitives.ReadUInt64BigEndian(bundle[8..]);
        _offset = HeaderSize;
    }

    public ulong TimeTag { get; }

    public bool HasMoreElements => _offset < _bundle.Length;

    public ReadOnlySpan<byte> ReadNextElement()
    {
        if (_bundle.Length - _offset < sizeof(int))
        {
            throw new OscFormatException("OSC bundle element size is truncated.");
        }

        int size = BinaryPrimitives.ReadInt32BigEndian(_bundle[_offset..]);
        _offset += sizeof(int);
        // Compared against what remains, so a huge size cannot overflow the sum.
        if (size < 0 || size > _bundle.Length - _offset)
        {
            throw new OscFormatException($"OSC bundle element of {size} bytes runs past the packet.");
        }

        ReadOnlySpan<byte> element = _bundle.Slice(_offset, size);
        _offset += size;
        return element;
    }
}
