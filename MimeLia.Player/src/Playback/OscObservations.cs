/*
 * Holds live OSC values as display rows grouped by namespace, and decodes OSC packets into player
 * contract messages, recursing into bundles. Decode hands each message to a callback.
 * CollectAddresses uses it to report addresses not seen before, and FormatArguments renders a
 * message's arguments as one display line.
 */
using System.Text;
using MimeLia.Osc;
using MimeLia.OscContract;

namespace MimeLia.Player.Playback;

internal sealed class LiveOscValueGroup(string namespaceDisplay)
{
    /// <summary>
    /// Rows keep insertion order, and Add does not check for duplicate addresses.
    /// </summary>
    private readonly List<LiveOscValueRow> _rows = [];

    public string Namespace { get; } = namespaceDisplay;
    public IReadOnlyList<LiveOscValueRow> Rows => _rows;

    public void Add(LiveOscValueRow row) => _rows.Add(row);
}

internal sealed class LiveOscValueRow(string fullAddress, string displayName, string displayValue)
{
    public string FullAddress { get; } = fullAddress;
    public string DisplayName { get; } = displayName;
    public string DisplayValue { get; private set; } = displayValue;

    public void UpdateValue(string displayValue)
    {
        // Uses an ordinal comparison, so the value is only assigned when the text actually
        // differs.
        if (!string.Equals(DisplayValue, displayValue, StringComparison.Ordinal))
            DisplayValue = displayValue;
    }
}

internal static class OscPacketFormat
{
    private static ReadOnlySpan<byte> BundleMarker => "#bundle\0"u8;

    public static void Decode(ReadOnlySpan<byte> packet, Action<RaveOscMessage> onMessage)
    {
        // Sixteen bytes covers the eight-byte marker plus the OSC time tag, and the length check
        // also keeps the slice in range. Shorter packets take the message path.
        if (packet.Length >= 16 && packet[..BundleMarker.Length].SequenceEqual(BundleMarker))
        {
            var bundle = new OscBundleReader(packet);
            while (bundle.HasMoreElements)
                Decode(bundle.ReadNextElement(), onMessage);

            return;
        }

        var reader = new OscReader(packet);
        var address = Encoding.ASCII.GetString(reader.ReadAddress());
        var arguments = new List<RaveOscArgument>();
        while (reader.MoveNext()) arguments.Add(ReadContractArgument(ref reader));
        onMessage(new RaveOscMessage(address, arguments));
    }

    /// <summary>
    /// Calls <paramref name="onNewAddress"/> for each message address in the packet, bundles
    /// included, that <paramref name="seenAddresses"/> does not hold yet, and adds it there. The
    /// packet is decoded in full, so a malformed one throws just as <see cref="Decode"/> does.
    /// </summary>
    public static void CollectAddresses(ReadOnlySpan<byte> packet, HashSet<string> seenAddresses, Action<string> onNewAddress) =>
        Decode(packet, message =>
        {
            // HashSet.Add returns false for an address already present, so a set shared across
            // calls reports each address once.
            if (seenAddresses.Add(message.Address)) onNewAddress(message.Address);
        });

    public static string FormatArguments(RaveOscMessage message)
    {
        var values = new StringBuilder();
        foreach (var argument in message.Arguments)
        {
            // A space goes only between arguments, so a message with no arguments yields an empty
            // string.
            if (values.Length > 0) values.Append(' ');
            AppendArgument(argument, values);
        }

        return values.ToString();
    }

    /// <summary>
    /// String and Symbol tags both map to Text.
    /// </summary>
    private static RaveOscArgument ReadContractArgument(ref OscReader reader) => reader.CurrentTag switch
    {
        OscToken.Int32 => RaveOscArgument.WholeNumber(reader.ReadInt32()),
        OscToken.Float32 => RaveOscArgument.FractionalNumber(reader.ReadFloat32()),
        OscToken.String or OscToken.Symbol => RaveOscArgument.Text(reader.ReadStringAlloc()),
        _ => throw new OscFormatException($"OSC tag '{(char)reader.CurrentTag}' is not part of the MimeLia player contract.")
    };

    private static void AppendArgument(RaveOscArgument argument, StringBuilder values)
    {
        switch (argument.Type)
        {
            case RaveOscArgumentType.WholeNumber:
                values.Append(argument.GetWholeNumber());
                break;
            case RaveOscArgumentType.FractionalNumber:
                // F2 with the invariant culture always prints a dot and two decimals, for example
                // 1.5 becomes "1.50".
                values.Append(argument.GetFractionalNumber().ToString("F2", System.Globalization.CultureInfo.InvariantCulture));
                break;
            case RaveOscArgumentType.Text:
                // Text is wrapped in double quotes, so a text argument "a" after whole number 3
                // renders as: 3 "a".
                values.Append('"').Append(argument.GetText()).Append('"');
                break;
            default:
                throw new OscFormatException($"OSC contract argument type '{argument.Type}' cannot be displayed by the player.");
        }
    }
}
