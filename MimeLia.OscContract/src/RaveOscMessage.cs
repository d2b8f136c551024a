/*
 * Pairs an OSC address with its ordered argument list; both are assigned as passed, with no
 * checks, and exposed as read-only properties.
 */
namespace MimeLia.OscContract;

public sealed class RaveOscMessage
{
    public RaveOscMessage(string address, IReadOnlyList<RaveOscArgument> arguments)
    {
        Address = address;
        Arguments = arguments;
    }

    public string Address { get; }
    public IReadOnlyList<RaveOscArgument> Arguments { get; }
}
