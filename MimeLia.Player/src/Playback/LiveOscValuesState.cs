using MimeLia.OscContract;

namespace MimeLia.Player.Playback;

/// <summary>One row whose value a message has just set, with the group that holds it.</summary>
internal readonly record struct LiveOscValueUpdate(LiveOscValueGroup Group, LiveOscValueRow Row);

/// <summary>
/// The values behind the "Live OSC values" rail: one group per namespace (the address up to and
/// including its last '/'), one row per address, groups and rows in first-seen order.
/// </summary>
internal sealed class LiveOscValuesState
{
    /// <summary>The value of a row whose address has not been sent since the last reset.</summary>
    private const string Unavailable = "—";

    private readonly List<LiveOscValueGroup> _groups = [];
    private readonly Dictionary<string, LiveOscValueGroup> _groupsByNamespace = new(StringComparer.Ordinal);
    /// <summary>Each address's row with its group, so a message finds both in one lookup.</summary>
    private readonly Dictionary<string, LiveOscValueUpdate> _rowsByAddress = new(StringComparer.Ordinal);

    public IReadOnlyList<LiveOscValueGroup> Groups => _groups;

    /// <summary>
    /// Adds a row for <paramref name="address"/>, named by its last segment and showing "—", unless
    /// the address already has one.
    /// </summary>
    public void DiscoverAddress(string address) => EnsureRow(address);

    /// <summary>
    /// Sets the message's row to its formatted arguments, adding the row if seeding missed the
    /// address.
    /// </summary>
    public LiveOscValueUpdate Apply(RaveOscMessage message)
    {
        LiveOscValueUpdate entry = EnsureRow(message.Address);
        entry.Row.UpdateValue(OscPacketFormat.FormatArguments(message));
        return entry;
    }

    /// <summary>Puts every value back to "—" after a seek or stop; the rows stay.</summary>
    public void ResetValues()
    {
        foreach (LiveOscValueGroup group in _groups)
        {
            foreach (LiveOscValueRow row in group.Rows)
                row.UpdateValue(Unavailable);
        }
    }

    /// <summary>Drops every group and row, for a new recording.</summary>
    public void Clear()
    {
        _groups.Clear();
        _groupsByNamespace.Clear();
        _rowsByAddress.Clear();
    }

    private LiveOscValueUpdate EnsureRow(string address)
    {
        if (_rowsByAddress.TryGetValue(address, out LiveOscValueUpdate existing))
            return existing;

        // "/rave/onair/bpm" goes in group "/rave/onair/" as row "bpm".
        int nameStart = address.LastIndexOf('/') + 1;
        string namespaceDisplay = address[..nameStart];
        if (!_groupsByNamespace.TryGetValue(namespaceDisplay, out LiveOscValueGroup? group))
        {
            group = new LiveOscValueGroup(namespaceDisplay);
            _groupsByNamespace.Add(namespaceDisplay, group);
            _groups.Add(group);
        }

        var row = new LiveOscValueRow(address, address[nameStart..], Unavailable);
        group.Add(row);
        var entry = new LiveOscValueUpdate(group, row);
        _rowsByAddress.Add(address, entry);
        return entry;
    }
}
