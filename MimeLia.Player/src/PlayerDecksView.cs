using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MimeLia.OscContract;
using MimeLia.Player.Playback;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace MimeLia.Player;

/// <summary>
/// Builds and refreshes the player's per-player surface: one cell per physical player, in fixed player-number
/// order. A cell is shown only while the show commands it.
/// </summary>
internal sealed class PlayerDecksView
{
    /// <summary>
    /// A present player shares the free width equally with the other present players; an absent one
    /// collapses to zero pixels.
    /// </summary>
    private static readonly GridLength s_presentColumnWidth = GridLength.Star;
    private static readonly GridLength s_absentColumnWidth = new(0, GridUnitType.Pixel);

    private readonly PlayerDeckView[] _deckViews;
    private readonly Grid _host;

    public PlayerDecksView(Grid host, FontFamily monitorFont)
    {
        ArgumentNullException.ThrowIfNull(host);

        _host = host;
        // Six slots: slot 0 is player 1. Render requires exactly this many decks.
        int slotCount = RaveOscAddresses.Player.MaxDeviceNumber - RaveOscAddresses.Player.MinDeviceNumber + 1;
        _deckViews = new PlayerDeckView[slotCount];
        for (int slot = 0; slot < slotCount; slot++)
        {
            _deckViews[slot] = new PlayerDeckView(RaveOscAddresses.Player.MinDeviceNumber + slot, monitorFont);
            // Cells start hidden in zero-width columns. Render reads this visibility as the
            // previous state, so the first frame widens each present cell's column.
            _deckViews[slot].Root.IsVisible = false;
            host.ColumnDefinitions.Add(new ColumnDefinition { Width = s_absentColumnWidth });
            Grid.SetColumn(_deckViews[slot].Root, slot);
            host.Children.Add(_deckViews[slot].Root);
        }
    }

    /// <summary>The per-player surfaces in player-number order.</summary>
    public IReadOnlyList<PlayerDeckView> DeckViews => _deckViews;

    /// <summary>
    /// Shows the cells the show commands and refreshes them from the decoded decks. Cells the show does not
    /// command stay hidden.
    /// </summary>
    public void Render(IReadOnlyList<PlayerDeckState> decks)
    {
        ArgumentNullException.ThrowIfNull(decks);
        if (decks.Count != _deckViews.Length)
        {
            throw new ArgumentException(
                $"The per-player surface renders exactly {_deckViews.Length} decks, one per physical player.",
                nameof(decks));
        }

        for (int slot = 0; slot < _deckViews.Length; slot++)
        {
            PlayerDeckState deck = decks[slot];
            bool present = IsPresent(deck);
            // Read before visibility is overwritten, so the column width is only touched when
            // presence flips.
            bool wasPresent = _deckViews[slot].Root.IsVisible;

            _deckViews[slot].Root.IsVisible = present;
            if (present != wasPresent)
            {
                _host.ColumnDefinitions[slot].Width = present ? s_presentColumnWidth : s_absentColumnWidth;
            }

            // A cell that has just gone absent still takes this frame's state once. After that,
            // hidden cells are skipped.
            if (present || wasPresent)
            {
                _deckViews[slot].Update(deck);
            }
        }
    }

    /// <summary>
    /// A player cell is commanded by the show as soon as any part of its state is defined, or as soon as
    /// the cell has a structure or a cursor of its own.
    /// </summary>
    private static bool IsPresent(PlayerDeckState deck) =>
        deck.Clock != PlayerClock.Unavailable ||
        deck.Transport != PlayerTransport.Unavailable ||
        deck.Loop != PlayerLoop.Unavailable ||
        deck.TimingGrid != PlayerTimingGrid.Unavailable ||
        !ReferenceEquals(deck.Structure, PlayerStructure.None) ||
        deck.Cursor != PlayerStructureCursor.None;
}
