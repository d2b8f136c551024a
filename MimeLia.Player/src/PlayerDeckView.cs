using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using MimeLia.Player.Playback;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;

namespace MimeLia.Player;

/// <summary>
/// One player cell of the per-player surface: the player's clock, transport chips, loop window, timing grid,
/// and phrase structure with its playhead. The current phrase reads at full weight while the rest recede.
/// </summary>
internal sealed class PlayerDeckView
{
    /// <summary>
    /// Every undefined field shows this: negative numbers, negative loop or cursor values, and an
    /// empty grid state or track id.
    /// </summary>
    private const string Unavailable = "—";

    /// <summary>
    /// The current phrase draws at full weight; the rest of the structure recedes to 40%.
    /// </summary>
    public const double CurrentPhraseOpacity = 1.0;
    /// <summary>
    /// Every row is created at this weight. The highlight moves full weight between two rows and
    /// never restyles the whole list.
    /// </summary>
    public const double IdlePhraseOpacity = 0.4;

    /// <summary>Chip opacities for the tri-state transport values.</summary>
    private const double TransportActiveOpacity = 1.0;
    /// <summary>
    /// Inactive chips stay readable, and unavailable ones stay fainter than inactive ones. A 0 and
    /// a missing value must never look alike.
    /// </summary>
    private const double TransportInactiveOpacity = 0.28;
    private const double TransportUnavailableOpacity = 0.10;

    private readonly FontFamily _monitorFont;
    private readonly Border _root;
    private readonly TextBlock _trackBlock;
    private readonly TextBlock _sourceBlock;
    private readonly TextBlock _bpmBlock;
    private readonly TextBlock _barBlock;
    private readonly TextBlock _beatBlock;
    private readonly TextBlock _beatInBarBlock;
    private readonly ProgressBar _pulseBar;
    private readonly TextBlock _playingChip;
    private readonly TextBlock _cuedChip;
    private readonly TextBlock _onAirChip;
    private readonly TextBlock _masterChip;
    private readonly TextBlock _syncedChip;
    private readonly TextBlock _loopStateBlock;
    private readonly TextBlock _loopLengthBlock;
    private readonly TextBlock _loopSizeBlock;
    private readonly TextBlock _gridStateBlock;
    private readonly TextBlock _gridPositionBlock;
    private readonly TextBlock _cursorDetailBlock;
    private readonly StackPanel _phrasesPanel;

    /// <summary>Scratch buffer for composed values.</summary>
    private readonly StringBuilder _scratch = new(48);
    /// <summary>
    /// Mirrors _phrasesPanel.Children in the same order. Row i is phrase i + 1.
    /// </summary>
    private readonly List<TextBlock> _phraseRows = [];

    /// <summary>Generation the structure was last rendered at; a redefined structure forces a rebuild.</summary>
    private int _renderedGeneration = -1;

    /// <summary>Phrase count the structure was last rendered with; forces a rebuild alongside the generation.</summary>
    private int _renderedPhraseCount = -1;

    /// <summary>Row index of the currently highlighted phrase, or -1 when no phrase is current.</summary>
    private int _highlightedIndex = -1;

    /// <summary>
    /// Creates the retained text blocks and assembles the card.
    /// </summary>
    public PlayerDeckView(int deviceNumber, FontFamily monitorFont)
    {
        _monitorFont = monitorFont;
        _trackBlock = Label();
        _sourceBlock = Label();
        _bpmBlock = Numeric(18);
        _barBlock = Numeric(14);
        _beatBlock = Numeric(14);
        _beatInBarBlock = Numeric(14);
        _pulseBar = new ProgressBar { Minimum = 0, Maximum = 1, Value = 0, Height = 3, MinHeight = 3 };
        _playingChip = Chip("PLAY");
        _cuedChip = Chip("CUE");
        _onAirChip = Chip("AIR");
        _masterChip = Chip("MSTR");
        _syncedChip = Chip("SYNC");
        _loopStateBlock = Mono();
        _loopLengthBlock = Mono();
        _loopSizeBlock = Mono();
        _gridStateBlock = Mono();
        _gridPositionBlock = Mono();
        _cursorDetailBlock = Mono();
        _phrasesPanel = new StackPanel { Spacing = 1 };
        _root = BuildCard(deviceNumber);
    }

    /// <summary>
    /// The assembled card: the caller hides it until the show commands this cell, then calls
    /// <see cref="Update"/> every frame while it is present.
    /// </summary>
    public Control Root => _root;

    /// <summary>The structure's rendered phrase rows, top to bottom.</summary>
    public IReadOnlyList<TextBlock> Phrases => _phraseRows;

    /// <summary>The BPM value block.</summary>
    public TextBlock BpmBlock => _bpmBlock;

    /// <summary>
    /// Refreshes the surface from the player's state every frame. A field that is not yet defined renders as
    /// the surface's unavailable placeholder; blank never means zero. Writes are guarded on text equality, so
    /// the render pass never force-invalidates.
    /// </summary>
    public void Update(PlayerDeckState deck)
    {
        PlayerClock clock = deck.Clock;
        SetBpm(_bpmBlock, clock.Bpm);
        SetNumber(_barBlock, clock.Bar);
        SetNumber(_beatBlock, clock.Beat);
        SetNumber(_beatInBarBlock, clock.BeatInBar);

        // The bar's range is 0 to 1, so the pulse is read as a fraction of the beat.
        _pulseBar.Value = clock.BeatPulse;

        PlayerTransport transport = deck.Transport;
        SetTriState(_playingChip, transport.Playing);
        SetTriState(_cuedChip, transport.Cued);
        SetTriState(_onAirChip, transport.OnAir);
        SetTriState(_masterChip, transport.Master);
        SetTriState(_syncedChip, transport.Synced);

        UpdateLoop(deck.Loop);
        UpdateGrid(deck.TimingGrid);
        // Structure runs before cursor: a rebuild resets the highlight, and the cursor then
        // reapplies it to the new rows in the same frame.
        UpdateStructure(deck.Structure);
        UpdateCursor(deck.Cursor);
    }

    /// <summary>
    /// The loop window draws as its state word, its length in beats, and its exact size.
    /// </summary>
    private void UpdateLoop(PlayerLoop loop)
    {
        SetText(_loopStateBlock, LoopStateLabel(loop));
        SetFloat2(_loopLengthBlock, loop.LengthBeats);
        // A negative part means the size is undefined. Otherwise numerator 1 and denominator 4
        // read "1/4".
        if (loop.SizeNumerator < 0 || loop.SizeDenominator < 0)
        {
            SetText(_loopSizeBlock, Unavailable);
            return;
        }

        // Composed in the shared scratch builder so Flush can skip the allocation when the text
        // has not changed.
        _scratch.Clear().Append(loop.SizeNumerator).Append('/').Append(loop.SizeDenominator);
        Flush(_loopSizeBlock);
    }

    /// <summary>
    /// The timing grid as its state word and its bar and beat position.
    /// </summary>
    private void UpdateGrid(PlayerTimingGrid grid)
    {
        SetText(_gridStateBlock, grid.State.Length == 0 ? Unavailable : grid.State);
        if (grid.Bar < 0 || grid.Beat < 0)
        {
            SetText(_gridPositionBlock, Unavailable);
            return;
        }

        // For example, bar 12 and beat 3 read "bar 12 · beat 3".
        _scratch.Clear().Append("bar ").Append(grid.Bar).Append(" · beat ").Append(grid.Beat);
        Flush(_gridPositionBlock);
    }

    /// <summary>
    /// The structure's header values, then its phrase rows: rebuilt only when the structure's generation
    /// or phrase count has changed since the last render.
    /// </summary>
    private void UpdateStructure(PlayerStructure structure)
    {
        SetText(_trackBlock, structure.TrackId.Length == 0 ? Unavailable : structure.TrackId);
        SetText(_sourceBlock, structure.Source);

        // The count is checked as well as the generation. A phrase list that grows or shrinks
        // under the same generation still rebuilds.
        if (_renderedGeneration == structure.Generation && _renderedPhraseCount == structure.Phrases.Count)
        {
            return;
        }

        _phrasesPanel.Children.Clear();
        _phraseRows.Clear();
        // The new rows all start at the idle weight. The old index would point at a row that no
        // longer exists.
        _highlightedIndex = -1;

        IReadOnlyList<PlayerPhrase> phrases = structure.Phrases;
        for (int index = 0; index < phrases.Count; index++)
        {
            TextBlock row = PhraseRow(index + 1, phrases[index]);
            _phraseRows.Add(row);
            _phrasesPanel.Children.Add(row);
        }

        _renderedGeneration = structure.Generation;
        _renderedPhraseCount = phrases.Count;
    }

    /// <summary>
    /// The playhead, drawn every frame: the current phrase's row at full weight and the rest of the structure
    /// at the idle weight, plus the beat within the phrase and the beats remaining until the next phrase.
    /// </summary>
    private void UpdateCursor(PlayerStructureCursor cursor)
    {
        // Highlight first: when the cursor names a phrase the loaded structure does not carry, no row is
        // current and the structure draws at the idle weight throughout.
        int nextHighlighted = cursor.CurrentPhrase >= 1 && cursor.CurrentPhrase <= _phraseRows.Count
            ? cursor.CurrentPhrase - 1
            : -1;
        // Opacity is only written when the current phrase changes, never on every frame.
        if (nextHighlighted != _highlightedIndex)
        {
            // The previous index can exceed the row count, so it is bounds-checked before the old
            // row is dimmed.
            if (_highlightedIndex >= 0 && _highlightedIndex < _phraseRows.Count)
            {
                _phraseRows[_highlightedIndex].Opacity = IdlePhraseOpacity;
            }

            if (nextHighlighted >= 0)
            {
                // CurrentPhrase is 1-based: phrase 3 lights row index 2.
                _phraseRows[nextHighlighted].Opacity = CurrentPhraseOpacity;
            }

            _highlightedIndex = nextHighlighted;
        }

        // If either value is undefined, the whole line shows the placeholder. Half a line is never
        // shown.
        if (cursor.BeatInPhrase < 0 || cursor.BeatsToNextPhrase < 0)
        {
            SetText(_cursorDetailBlock, Unavailable);
            return;
        }

        // One detail line: the beat within the phrase and the beats the next phrase waits.
        _scratch.Clear().Append("beat ").Append(cursor.BeatInPhrase).Append(" · ")
            .Append(cursor.BeatsToNextPhrase).Append(" to next");
        Flush(_cursorDetailBlock);
    }

    /// <summary>
    /// The loop window's state word: "rolling" when active is 1, "set" when set is 1, otherwise "off".
    /// </summary>
    private static string LoopStateLabel(PlayerLoop loop)
    {
        // Either flag being negative means the loop state is unknown.
        if (loop.Active < 0 || loop.Set < 0)
        {
            return Unavailable;
        }

        // Active wins over set: Active = 1 with Set = 1 reads "rolling".
        return loop.Active == 1 ? "rolling" :
            loop.Set == 1 ? "set" : "off";
    }

    /// <summary>
    /// Renders an integer field, showing the surface's unavailable placeholder for negative values.
    /// </summary>
    private static void SetNumber(TextBlock block, int value)
    {
        // Zero is a real value and prints "0". Only negatives are placeholders.
        if (value < 0)
        {
            SetSpan(block, Unavailable);
            return;
        }

        // Sixteen characters hold any non-negative int, which is at most ten digits.
        Span<char> buffer = stackalloc char[16];
        value.TryFormat(buffer, out int written, default, CultureInfo.InvariantCulture);
        SetSpan(block, buffer[..written]);
    }

    /// <summary>
    /// Renders the BPM field as two-decimal text, showing the surface's unavailable placeholder until a
    /// real value arrives.
    /// </summary>
    private static void SetBpm(TextBlock block, float bpm)
    {
        // Zero prints "0.00". For example, 128 prints "128.00", with a dot whatever the culture.
        if (bpm < 0.0f)
        {
            SetSpan(block, Unavailable);
            return;
        }

        Span<char> buffer = stackalloc char[24];
        bpm.TryFormat(buffer, out int written, "F2", CultureInfo.InvariantCulture);
        SetSpan(block, buffer[..written]);
    }

    /// <summary>
    /// Renders a non-negative two-decimal measure (the loop's length in beats), showing the surface's
    /// unavailable placeholder for negative values.
    /// </summary>
    private static void SetFloat2(TextBlock block, float value)
    {
        if (value < 0.0f)
        {
            SetSpan(block, Unavailable);
            return;
        }

        Span<char> buffer = stackalloc char[24];
        value.TryFormat(buffer, out int written, "F2", CultureInfo.InvariantCulture);
        SetSpan(block, buffer[..written]);
    }

    /// <summary>
    /// Renders a tri-state value as its chip's brightness: 1 shows the chip fully, 0 dims it, and any other
    /// value leaves it at the unavailable weight.
    /// </summary>
    private static void SetTriState(TextBlock chip, int state) =>
        chip.Opacity = state switch
        {
            0 => TransportInactiveOpacity,
            1 => TransportActiveOpacity,
            _ => TransportUnavailableOpacity,
        };

    private static void SetText(TextBlock block, string text)
    {
        // Assigning equal text still triggers a Text change and re-measure, so identical strings
        // are skipped.
        if (!string.Equals(block.Text, text, StringComparison.Ordinal))
        {
            block.Text = text;
        }
    }

    private static void SetSpan(TextBlock block, ReadOnlySpan<char> span)
    {
        // Compares the span with the current text in place, so a repeated value allocates no
        // string.
        if (!MemoryExtensions.SequenceEqual(block.Text.AsSpan(), span))
        {
            block.Text = new string(span);
        }
    }

    /// <summary>
    /// Commits the formatted value to the block. Numeric values repeat far more often than they change, so
    /// equal text is skipped before allocating. Callers format into the shared scratch builder first.
    /// </summary>
    private void Flush(TextBlock block)
    {
        string? current = block.Text;
        // A length mismatch skips the character loop. Only equal-length text is compared character
        // by character before ToString allocates.
        if (current is not null && current.Length == _scratch.Length)
        {
            bool unchanged = true;
            for (int index = 0; index < _scratch.Length; index++)
            {
                if (current[index] != _scratch[index])
                {
                    unchanged = false;
                    break;
                }
            }

            if (unchanged)
            {
                return;
            }
        }

        block.Text = _scratch.ToString();
    }

    /// <summary>
    /// One structure row: the phrase's ordinal, family, and beat range, with a drop or fill marker.
    /// </summary>
    private TextBlock PhraseRow(int ordinal, PlayerPhrase phrase)
    {
        // A drop marker wins over a fill marker. A start beat of zero or less means that marker is
        // absent.
        string marker = phrase.DropLandingBeat > 0 ? " ▼" : phrase.FillStartBeat > 0 ? " ◇" : string.Empty;
        // Invariant culture keeps the numbers free of locale digit grouping. Ordinal 3 spanning
        // beats 65 to 96 with a drop reads "3. {type}  65–96 ▼".
        string text = string.Create(
            CultureInfo.InvariantCulture,
            $"{ordinal}. {phrase.Type}  {phrase.StartBeat}–{phrase.EndBeat}{marker}");
        return new TextBlock
        {
            Text = text,
            FontFamily = _monitorFont,
            FontSize = 11,
            Opacity = IdlePhraseOpacity,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
    }

    private TextBlock Label() => new()
    {
        FontFamily = _monitorFont,
        FontSize = 11,
        Opacity = 0.72,
        Text = Unavailable,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private TextBlock Mono() => new()
    {
        FontFamily = _monitorFont,
        FontSize = 11,
        Text = Unavailable,
        TextTrimming = TextTrimming.CharacterEllipsis,
    };

    private TextBlock Numeric(double fontSize) => new()
    {
        FontFamily = _monitorFont,
        FontSize = fontSize,
        FontWeight = FontWeight.SemiBold,
        Text = Unavailable,
    };

    private TextBlock Chip(string label) => new()
    {
        Text = label,
        FontFamily = _monitorFont,
        FontSize = 10,
        FontWeight = FontWeight.Bold,
        Opacity = TransportUnavailableOpacity,
    };

    /// <summary>
    /// The cell's chrome and its scrolling phrase panel.
    /// </summary>
    private Border BuildCard(int deviceNumber)
    {
        TextBlock header = new()
        {
            Text = string.Create(CultureInfo.InvariantCulture, $"PLAYER {deviceNumber}"),
            FontFamily = _monitorFont,
            FontSize = 12,
            FontWeight = FontWeight.Bold,
            VerticalAlignment = VerticalAlignment.Center,
        };

        StackPanel headerBand = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        headerBand.Children.Add(header);
        headerBand.Children.Add(_trackBlock);
        headerBand.Children.Add(_sourceBlock);

        StackPanel clockGroup = new() { Orientation = Orientation.Horizontal, Spacing = 12 };
        clockGroup.Children.Add(LabeledColumn("BPM", _bpmBlock));
        clockGroup.Children.Add(LabeledColumn("BAR", _barBlock));
        clockGroup.Children.Add(LabeledColumn("BEAT", _beatBlock));
        clockGroup.Children.Add(LabeledColumn("IN BAR", _beatInBarBlock));

        StackPanel transportRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        transportRow.Children.Add(_playingChip);
        transportRow.Children.Add(_cuedChip);
        transportRow.Children.Add(_onAirChip);
        transportRow.Children.Add(_masterChip);
        transportRow.Children.Add(_syncedChip);

        StackPanel loopRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        loopRow.Children.Add(Caption("LOOP"));
        loopRow.Children.Add(_loopStateBlock);
        loopRow.Children.Add(_loopLengthBlock);
        loopRow.Children.Add(_loopSizeBlock);

        StackPanel gridRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        gridRow.Children.Add(Caption("GRID"));
        gridRow.Children.Add(_gridStateBlock);
        gridRow.Children.Add(_gridPositionBlock);

        StackPanel structureRow = new() { Orientation = Orientation.Horizontal, Spacing = 8 };
        structureRow.Children.Add(Caption("STRUCTURE"));
        structureRow.Children.Add(_cursorDetailBlock);

        // With horizontal scrolling disabled, rows get the viewport width, so long rows trim with
        // an ellipsis and do not widen the panel.
        ScrollViewer scrollHost = new()
        {
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            Content = _phrasesPanel,
        };

        // The leading rows size to their content.
        Grid bodyHost = new() { RowSpacing = 6 };
        Control[] leadingRows = [headerBand, clockGroup, _pulseBar, transportRow, loopRow, gridRow, structureRow];
        for (int row = 0; row < leadingRows.Length; row++)
        {
            bodyHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            Grid.SetRow(leadingRows[row], row);
            bodyHost.Children.Add(leadingRows[row]);
        }

        // The phrase list takes the remaining height, so the ScrollViewer has a bound and scrolls
        // long structures.
        bodyHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        Grid.SetRow(scrollHost, leadingRows.Length);
        bodyHost.Children.Add(scrollHost);

        // MaxWidth caps the card inside a wide star column. ClipToBounds keeps the content inside
        // the rounded corners.
        return new Border
        {
            MaxWidth = 560,
            Margin = new Thickness(6, 0),
            Padding = new Thickness(12, 10),
            CornerRadius = new CornerRadius(12),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(51, 136, 136, 136)),
            ClipToBounds = true,
            Child = bodyHost,
        };
    }

    /// <summary>A caption above a numeric value.</summary>
    private StackPanel LabeledColumn(string caption, Control value)
    {
        StackPanel column = new() { Spacing = 0 };
        column.Children.Add(Caption(caption));
        column.Children.Add(value);
        return column;
    }

    private TextBlock Caption(string text) => new()
    {
        Text = text,
        FontFamily = _monitorFont,
        FontSize = 9,
        Opacity = 0.55,
        VerticalAlignment = VerticalAlignment.Center,
    };
}
