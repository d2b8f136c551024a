namespace MimeLia.Osc;

/// <summary>Thrown when OSC bytes cannot be read or written.</summary>
public class OscException : Exception
{
    public OscException(string message) : base(message)
    {
    }
}

/// <summary>
/// Thrown for malformed input: a string or address without its terminator, a truncated argument,
/// or a bundle element whose size runs past the packet.
/// </summary>
public sealed class OscFormatException : OscException
{
    public OscFormatException(string message) : base(message)
    {
    }
}
