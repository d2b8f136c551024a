namespace MimeLia.Osc;

/// <summary>
/// OSC 1.0 type tags; each value is the tag's own character, so a tag prints as
/// <c>(char)token</c>.
/// </summary>
public enum OscToken : byte
{
    None = 0,
    Int32 = (byte)'i',
    Float32 = (byte)'f',
    String = (byte)'s',
    Symbol = (byte)'S',
}
