/*
 * Keeps an Avalonia stack panel of OSC value groups in step with full snapshots and single
 * updates, creating each namespace group and each value row the first time it is seen and
 * afterwards only rewriting the value text. Two ordinal dictionaries cache group panels by
 * namespace and value blocks by full address. Reset clears them together with the host's children
 * so no cached control outlives its panel. Only Reset, which Render also calls, removes groups or
 * rows.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using MimeLia.Player.Playback;

namespace MimeLia.Player;

/// <summary>
/// "Live OSC values" rail: one labelled, monospace group per OSC namespace, one row per
/// <c>data</c> value (<see cref="LiveOscValueRow.DisplayName"/> + <see cref="LiveOscValueRow.DisplayValue"/>).
/// Only changed rows get their text updated.
/// </summary>
internal sealed class LiveOscValuesRailView
{
    private readonly StackPanel _groupsHost;
    private readonly FontFamily _monitorFont;
    private readonly Dictionary<string, StackPanel> _groupPanelsByNamespace = new(StringComparer.Ordinal);
    /// <summary>
    /// Keyed by full address alone, so a row stays in the group where it was first created.
    /// </summary>
    private readonly Dictionary<string, TextBlock> _valueBlocksByAddress = new(StringComparer.Ordinal);

    public LiveOscValuesRailView(StackPanel groupsHost, FontFamily monitorFont)
    {
        ArgumentNullException.ThrowIfNull(groupsHost);
        _groupsHost = groupsHost;
        _monitorFont = monitorFont;
    }

    /// <summary>Clears every row/group.</summary>
    public void Reset()
    {
        _groupsHost.Children.Clear();
        _groupPanelsByNamespace.Clear();
        _valueBlocksByAddress.Clear();
    }

    /// <summary>Clears the rail, then builds every group/row from <paramref name="groups"/>.</summary>
    public void Render(IReadOnlyList<LiveOscValueGroup> groups)
    {
        Reset();
        RefreshValues(groups);
    }

    /// <summary>Refreshes the rows from <paramref name="groups"/>, building any group/row not yet present.</summary>
    public void RefreshValues(IReadOnlyList<LiveOscValueGroup> groups)
    {
        foreach (LiveOscValueGroup group in groups)
        {
            foreach (LiveOscValueRow row in group.Rows)
            {
                TextBlock valueBlock = EnsureRow(group, row);
                // Assigning only on a real change leaves the text of unchanged values untouched.
                if (!string.Equals(valueBlock.Text, row.DisplayValue, StringComparison.Ordinal))
                    valueBlock.Text = row.DisplayValue;
            }
        }
    }

    /// <summary>Adds/updates just <paramref name="update"/>'s row, without rebuilding the rest of the list.</summary>
    public void ApplyUpdate(LiveOscValueUpdate update)
    {
        TextBlock valueBlock = EnsureRow(update.Group, update.Row);
        if (!string.Equals(valueBlock.Text, update.Row.DisplayValue, StringComparison.Ordinal))
            valueBlock.Text = update.Row.DisplayValue;
    }

    private TextBlock EnsureRow(LiveOscValueGroup group, LiveOscValueRow row)
    {
        // When the address is already known, the group argument is ignored and no new group is
        // created.
        if (_valueBlocksByAddress.TryGetValue(row.FullAddress, out TextBlock? existing))
            return existing;

        StackPanel groupPanel = EnsureGroup(group);
        Grid rowGrid = CreateLiveOscValueRow(row, out TextBlock valueBlock);
        groupPanel.Children.Add(rowGrid);
        // Add cannot hit a duplicate key, because the lookup above already missed for this
        // address.
        _valueBlocksByAddress.Add(row.FullAddress, valueBlock);
        return valueBlock;
    }

    private StackPanel EnsureGroup(LiveOscValueGroup group)
    {
        if (_groupPanelsByNamespace.TryGetValue(group.Namespace, out StackPanel? existing))
            return existing;

        StackPanel panel = CreateLiveOscValueGroup(group);
        _groupPanelsByNamespace.Add(group.Namespace, panel);
        // Groups are appended in the order they are first seen, not sorted.
        _groupsHost.Children.Add(panel);
        return panel;
    }

    private StackPanel CreateLiveOscValueGroup(LiveOscValueGroup group)
    {
        StackPanel panel = new()
        {
            Spacing = 4
        };

        // The namespace header is the first child, so every row added later sits below it.
        panel.Children.Add(new TextBlock
        {
            Text = group.Namespace,
            FontFamily = _monitorFont,
            Opacity = 0.72
        });

        return panel;
    }

    private Grid CreateLiveOscValueRow(LiveOscValueRow row, out TextBlock valueBlock)
    {
        Grid grid = new()
        {
            ColumnDefinitions = new ColumnDefinitions("*,12,2*")
        };

        TextBlock name = new()
        {
            Text = row.DisplayName,
            FontFamily = _monitorFont,
            Opacity = 0.72,
            Margin = new Thickness(0, 2),
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        Grid.SetColumn(name, 0);
        grid.Children.Add(name);

        valueBlock = new TextBlock
        {
            Text = row.DisplayValue,
            FontFamily = _monitorFont,
            Margin = new Thickness(0, 2),
            TextTrimming = TextTrimming.CharacterEllipsis,
            TextAlignment = TextAlignment.Right
        };
        // Column 2 skips the spacer, so the right-aligned value sits at the far edge.
        Grid.SetColumn(valueBlock, 2);
        grid.Children.Add(valueBlock);

        return grid;
    }
}
