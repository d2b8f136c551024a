using System.Globalization;
using MimeLia.Osc;
using MimeLia.OscContract;

namespace MimeLia.Player.Playback;

/// <summary>
/// Reads a decoded message against its field descriptor: the argument kinds it must carry and the
/// sentinels that mark a value unavailable.
/// </summary>
internal static class OscFieldArguments
{
    /// <summary>
    /// Throws <see cref="OscFormatException"/> unless the message carries exactly the field's
    /// arguments, in order and of the listed kinds.
    /// </summary>
    public static void RequireShape(RaveOscFieldDescriptor field, RaveOscMessage message) =>
        RequireShape(field, message, field.Arguments.Count);

    /// <summary>
    /// As <see cref="RequireShape(RaveOscFieldDescriptor, RaveOscMessage)"/>, for a field whose
    /// arguments from <paramref name="headerLength"/> on form a tuple that repeats any number of
    /// times, zero included.
    /// </summary>
    public static void RequireShape(RaveOscFieldDescriptor field, RaveOscMessage message, int headerLength)
    {
        IReadOnlyList<RaveOscArgumentDescriptor> expected = field.Arguments;
        IReadOnlyList<RaveOscArgument> arguments = message.Arguments;
        int tupleLength = expected.Count - headerLength;
        // A fixed field has no tuple, so only its exact count fits; a structure chunk of 7 + 6n
        // arguments fits for any n.
        bool countFits = tupleLength == 0
            ? arguments.Count == expected.Count
            : arguments.Count >= headerLength && (arguments.Count - headerLength) % tupleLength == 0;
        if (!countFits)
        {
            throw new OscFormatException(string.Create(
                CultureInfo.InvariantCulture,
                $"{message.Address} carries {arguments.Count} arguments, which does not fit the contract's {field.Name} field."));
        }

        for (int index = 0; index < arguments.Count; index++)
        {
            // Past the header, argument i lines up with its place in the one listed tuple.
            RaveOscArgumentDescriptor expectedArgument = index < headerLength
                ? expected[index]
                : expected[headerLength + (index - headerLength) % tupleLength];
            if (arguments[index].Type != expectedArgument.Type)
            {
                throw new OscFormatException(string.Create(
                    CultureInfo.InvariantCulture,
                    $"{message.Address} argument {index + 1} ({expectedArgument.Name}) is {arguments[index].Type}, not {expectedArgument.Type}."));
            }
        }
    }

    /// <summary>
    /// True when the value equals the argument's unavailable sentinel. An argument without a
    /// sentinel (beat_pulse, for one) is always available.
    /// </summary>
    public static bool IsUnavailable(RaveOscArgumentDescriptor descriptor, RaveOscArgument value) =>
        descriptor.UnavailableValue is { } sentinel && value.Type switch
        {
            // The sentinels are kept as invariant strings, so "-1" is parsed to compare numbers.
            RaveOscArgumentType.WholeNumber => value.GetWholeNumber() == int.Parse(sentinel, CultureInfo.InvariantCulture),
            RaveOscArgumentType.FractionalNumber => value.GetFractionalNumber() == float.Parse(sentinel, CultureInfo.InvariantCulture),
            _ => string.Equals(value.GetText(), sentinel, StringComparison.Ordinal),
        };
}
