/*
 * Keeps the window's monitoring surfaces in step with the playback engine: each UI tick drains the
 * OSC packets the engine has emitted into _playbackMonitor, then pushes live values, the on-air
 * showcase, the player decks, transport readouts and level meters onto their controls. A seek
 * pauses the engine, waits for the engine's relocation generation to change, drains, and only then
 * resumes, so the monitor never runs on a stale position. SeedMonitorRows registers every address
 * in the recording up front so the live rail keeps the recording's order. All of this reads
 * _engine, _oscShowcase, _liveOscValues and the meter clock.
 */
using System.Diagnostics;
using System.Globalization;
using MimeLia.Player.Playback;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using MimeLia.Osc;
using MimeLia.Recordings;

namespace MimeLia.Player;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Avalonia tries the comma-separated families in order and uses the first one installed.
    /// </summary>
    private static readonly FontFamily s_monitorFont = new FontFamily("Menlo,Consolas,monospace");
    /// <summary>
    /// 8 ms gives roughly 125 ticks per second.
    /// </summary>
    private static readonly TimeSpan s_uiTickInterval = TimeSpan.FromMilliseconds(8);

    /// <summary>
    /// Blocks the calling thread for up to a quarter second while it waits, polling every
    /// millisecond, for the engine to publish the seek as a new relocation generation.
    /// </summary>
    private void SeekWithSync(long targetSample)
    {
        // Reading the field once keeps every step below on the same engine.
        var engine = _engine;
        if (engine is null)
        {
            return;
        }

        bool wasPlaying = engine.State is PlaybackState.Playing;
        if (wasPlaying)
        {
            engine.Pause();
        }

        // Captured before the seek so a newer generation proves the engine has published the jump.
        int generation = engine.ReadRelocation().Generation;
        engine.SeekToSample(targetSample);

        // Frequency/4 ticks is 250 ms whatever the timer resolution.
        long deadline = Stopwatch.GetTimestamp() + Stopwatch.Frequency / 4;
        while (engine.ReadRelocation().Generation == generation)
        {
            if (Stopwatch.GetTimestamp() >= deadline)
            {
                // Stalled publisher: leave the track stopped rather than resume on a stale clock.
                return;
            }

            Thread.Sleep(1);
        }

        // Draining before Play lets the monitor reset against the new relocation, not packets from
        // the old position.
        DrainEmittedPackets(engine);

        if (wasPlaying)
        {
            engine.Play();
        }
    }

    /// <summary>
    /// Runs once per timer tick: packets are drained first so the showcase and rail match the
    /// position shown below.
    /// </summary>
    private void OnUiTick(object? sender, EventArgs e)
    {
        var engine = _engine;
        if (engine is null)
        {
            return;
        }

        DrainEmittedPackets(engine);

        long position = engine.PositionSamples;
        int sampleRate = engine.Manifest.SampleRate;
        if (!_scrubbing)
        {
            // The flag brackets the programmatic assignment so a value-change handler can tell it
            // apart from user input.
            _updatingPositionBar = true;
            PositionBar.Value = position;
            _updatingPositionBar = false;
        }

        // When scrubbing, the readout follows the thumb being dragged rather than the held playhead.
        long displayedSample = _scrubbing ? (long)PositionBar.Value : position;
        // Renders as "elapsed / total", both formatted at the manifest's sample rate.
        PositionText.Text = TimeDisplay.Format(displayedSample, sampleRate)
            + " / " + TimeDisplay.Format(engine.TotalSamples, sampleRate);
        PlayPauseButton.Content = engine.State is PlaybackState.Playing ? "Pause" : "Play";
        StatusChipText.Text = engine.State.ToString();
        RateChipText.Text = $"{engine.Manifest.OscRateHz} Hz";
        UpdateLevelMeters(engine);
        // Only a Faulted engine that carries a Fault gets the retry message; otherwise the header
        // reports state, port, rate and the count of packets sent.
        MonitorHeader.Text = engine is { State: PlaybackState.Faulted, Fault: { } fault }
            ? "Faulted — OSC broadcast failed: " + fault.Message + "  ·  press Play to retry"
            : $"{engine.State}  ·  port {engine.Manifest.OscPort}  ·  {engine.Manifest.OscRateHz} Hz  ·  {engine.OscPacketsSent} sent";
    }

    private void DrainEmittedPackets(PlaybackEngine engine)
    {
        // On reset the whole rail is rebuilt from _liveOscValues.Groups, because per-address
        // updates cannot undo a relocation; otherwise only the changed values are applied.
        _playbackMonitor.Drain(engine.OscTrack, engine.ReadRelocation());
        if (_playbackMonitor.WasReset)
        {
            _liveOscValuesRail.RefreshValues(_liveOscValues.Groups);
        }
        else
        {
            foreach (LiveOscValueUpdate update in _playbackMonitor.LiveValueUpdates)
            {
                _liveOscValuesRail.ApplyUpdate(update);
            }
        }

        // Showcase and decks are redrawn only when a reset or a change flag calls for it, keeping
        // quiet ticks cheap.
        if (_playbackMonitor.WasReset || _playbackMonitor.ShowcaseChanged)
        {
            RenderOscShowcase();
        }

        if (_playbackMonitor.WasReset || _playbackMonitor.DecksChanged)
        {
            RenderPlayerDecks();
        }

        if (_playbackMonitor.DecodeError is { } decodeError)
        {
            MonitorHeader.Text = string.Create(
                CultureInfo.InvariantCulture,
                $"Undecodable OSC packet: {decodeError.Message}");
        }
    }

    private void RenderPlayerDecks()
    {
        _playerDecksView.Render(_playerDecks.Decks);
    }

    private void RenderOscShowcase()
    {
        OnAirTrackText.Text = _oscShowcase.TrackDisplay;
        OnAirTrackIdText.Text = _oscShowcase.TrackIdDisplay;
        OnAirPlayersText.Text = _oscShowcase.PlayersLiveDisplay;
        // Only the cell whose position equals BeatInBar lights up; the other three dim.
        RenderBeatCell(BeatCellOne, position: 1);
        RenderBeatCell(BeatCellTwo, position: 2);
        RenderBeatCell(BeatCellThree, position: 3);
        RenderBeatCell(BeatCellFour, position: 4);
        BeatClockPulseBar.Value = _oscShowcase.BeatPulse;
        BeatClockBpmText.Text = _oscShowcase.BpmDisplay;
        BeatClockBarText.Text = _oscShowcase.BarDisplay;
        BeatClockBeatText.Text = _oscShowcase.BeatDisplay;

        var state = _oscShowcase.CurrentMusicalState;
        // Fixed text naming the OSC addresses that feed this panel.
        CurrentMusicalStateDrivenByText.Text =
            "Driven by /rave/onair/phrase_state · /rave/onair/next_phrase_state · /rave/onair/energy_state · /rave/onair/next_energy_state · /rave/onair/drop_state · /rave/onair/fill_state · /rave/onair/loop_state · /rave/onair/timing_grid";
        CurrentPhraseText.Text = state.Phrase.CurrentDisplay;
        NextPhraseText.Text = NextRunLabel(state.Phrase);
        PhraseNextTimingText.Text = state.Phrase.NextTimingDisplay;
        PhraseProgressText.Text = state.Phrase.CountLengthDisplay;
        PhraseProgressBar.Value = state.Phrase.RemainingFraction;
        EnergyStateText.Text = CurrentNextDisplay(state.Energy);
        EnergyNextTimingText.Text = state.Energy.NextTimingDisplay;
        EnergyProgressText.Text = state.Energy.CountLengthDisplay;
        EnergyProgressBar.Value = state.Energy.RemainingFraction;
        RenderCue(state.Drop, DropStateText, DropCountdownText, DropApproachBar, DropDetailText, DropActiveGlow);
        RenderCue(state.Fill, FillStateText, FillCountdownText, FillApproachBar, FillDetailText, FillActiveGlow);
        LoopStateText.Text = state.Loop.StateDisplay;
        LoopLengthText.Text = state.Loop.LengthDisplay;
        LoopSizeText.Text = state.Loop.SizeDisplay;
        RenderGrid(state.Grid);

        BandActivityLowMeter.Value = _oscShowcase.LevelLow;
        BandActivityMidMeter.Value = _oscShowcase.LevelMid;
        BandActivityHighMeter.Value = _oscShowcase.LevelHigh;
        BandActivityLowText.Text = FormatLevel(_oscShowcase.LevelLow);
        BandActivityMidText.Text = FormatLevel(_oscShowcase.LevelMid);
        BandActivityHighText.Text = FormatLevel(_oscShowcase.LevelHigh);
    }

    private void RenderBeatCell(Border cell, int position)
    {
        // Example: with BeatPulse 0.5 the active cell gets 0.45 + 0.275 = 0.725, reaching 1.0 at
        // full pulse; inactive cells sit at 0.16.
        cell.Opacity = _oscShowcase.BeatInBar == position
            ? 0.45 + 0.55 * _oscShowcase.BeatPulse
            : 0.16;
    }

    private void RenderGrid(MusicalGridDisplay grid)
    {
        GridStateText.Text = grid.StateDisplay;
        GridPositionText.Text = grid.PositionDisplay;
        GridMatrix.BeatInBlock = grid.BeatInBlock;
        // When no brush resource is found, the lamp, text and matrix keep their previous brushes.
        if (GridStateBrush(grid.StateDisplay) is { } stateBrush)
        {
            GridStateLamp.Fill = stateBrush;
            GridStateText.Foreground = stateBrush;
            GridMatrix.CellBrush = stateBrush;
        }
    }

    private IBrush? GridStateBrush(string stateDisplay)
    {
        // Any state outside the three known strings falls back to the disabled text brush.
        string resourceKey = stateDisplay switch
        {
            "locked" => "Player.Visualization.BandLowBrush",
            "coasting" => "Player.Visualization.BandMidBrush",
            "disputed" => "Player.Visualization.DropBrush",
            _ => "Player.Text.DisabledBrush",
        };
        // The lookup honors the current theme variant; a resource that is not an IBrush yields
        // null.
        return this.TryFindResource(resourceKey, ActualThemeVariant, out object? value)
            ? value as IBrush
            : null;
    }

    private static void RenderCue(
        MusicalCueDisplay cue,
        TextBlock stateText,
        TextBlock countdownText,
        ProgressBar approachBar,
        TextBlock detailText,
        Border activeGlow)
    {
        stateText.Text = cue.StateDisplay;
        countdownText.Text = cue.CountdownDisplay;
        approachBar.Value = cue.MeterFraction;
        detailText.Text = CueDetailDisplay(cue);
        // The glow shows at a faint 0.16 only while the cue is active.
        activeGlow.Opacity = cue.IsActive ? 0.16 : 0.0;
    }

    private static string CueDetailDisplay(MusicalCueDisplay cue)
    {
        // "—" is the placeholder for no remaining value, in which case only the timing shows;
        // otherwise the result is "timing · remaining".
        return cue.RemainingDisplay == "—"
            ? cue.TimingDisplay
            : string.Create(CultureInfo.InvariantCulture, $"{cue.TimingDisplay} · {cue.RemainingDisplay}");
    }

    private static string NextRunLabel(MusicalRunDisplay run)
    {
        // The arrow prefix is added only when there is a real next value; the placeholder passes
        // through unchanged.
        return run.NextDisplay == "—"
            ? "—"
            : string.Create(CultureInfo.InvariantCulture, $"→ {run.NextDisplay}");
    }

    private static string CurrentNextDisplay(MusicalRunDisplay run)
    {
        // Shows the current value alone, or "current → next" when a next value exists.
        return run.NextDisplay == "—"
            ? run.CurrentDisplay
            : string.Create(CultureInfo.InvariantCulture, $"{run.CurrentDisplay} → {run.NextDisplay}");
    }

    private static string FormatLevel(double level)
    {
        // Example: 1.3 gives "1.00", -0.2 gives "0.00", 0.456 gives "0.46"; invariant culture
        // keeps the decimal point.
        return Math.Clamp(level, 0.0, 1.0).ToString("F2", CultureInfo.InvariantCulture);
    }

    /// <summary>Empties the monitor.</summary>
    private void ResetMonitor()
    {
        _playbackMonitor.Reset();
        _liveOscValuesRail.Reset();
        // Redraws the showcase controls from _oscShowcase once the monitor and rail are cleared.
        RenderOscShowcase();
    }

    /// <summary>
    /// Registers every address the recording emits so the live rail keeps its authored order and
    /// column layout; the rail shows a value only once that address has actually been sent.
    /// </summary>
    [System.Diagnostics.CodeAnalysis.SuppressMessage(
        "Design",
        "CA1031:Do not catch general exception types",
        Justification = "A malformed packet must not hide the remaining surfaces while the timeline loads.")]
    private void SeedMonitorRows(PlaybackEngine engine)
    {
        // One set serves every record; ordinal comparison keeps addresses that differ only in case
        // distinct.
        var addresses = new HashSet<string>(StringComparer.Ordinal);
        foreach (OscTrackRecord record in engine.OscTrack)
        {
            // Each record has its own try, so one bad packet leaves the remaining addresses
            // seeded; the header shows the last error.
            try
            {
                OscPacketFormat.CollectAddresses(record.Packet.Span, addresses, SeedMonitorAddress);
            }
            catch (OscException exception)
            {
                MonitorHeader.Text = string.Create(
                    CultureInfo.InvariantCulture,
                    $"Undecodable OSC packet while seeding rows: {exception.Message}");
            }
            catch (Exception exception)
            {
                // Unexpected failures are logged with type and truncated message before the header
                // reports them.
                RuntimeDiagnostics.Write("player-monitor-seed-failure", new
                {
                    exceptionType = exception.GetType().Name,
                    exceptionMessage = RuntimeDiagnostics.TruncateForLog(exception.Message),
                });

                MonitorHeader.Text = string.Create(
                    CultureInfo.InvariantCulture,
                    $"Monitor seeding failed: {exception.Message}");
            }
        }
    }

    private void SeedMonitorAddress(string address)
    {
        // Called back for each address CollectAddresses reports, adding it to the live values
        // ahead of playback.
        _liveOscValues.DiscoverAddress(address);
    }

    /// <summary>
    /// Advances the per-channel meters by the wall time elapsed since the previous frame so the
    /// fall-back decays at a rate that does not depend on the timer cadence.
    /// </summary>
    private void UpdateLevelMeters(PlaybackEngine engine)
    {
        // Elapsed is read before Restart so it covers exactly the gap since the previous frame,
        // about 0.008 s at the normal tick.
        _meterBallistics.Update(engine.DrainAudioLevels(), (float)_meterClock.Elapsed.TotalSeconds);
        _meterClock.Restart();
        LeftLevelMeter.Value = _meterBallistics.LeftFraction;
        RightLevelMeter.Value = _meterBallistics.RightFraction;
    }

    private void ResetLevelMeters()
    {
        _meterBallistics.Reset();
        // Restarting here keeps the first update after a reset from seeing a long gap.
        _meterClock.Restart();
        LeftLevelMeter.Value = 0.0;
        RightLevelMeter.Value = 0.0;
    }

    private void SetTransportEnabled(bool enabled)
    {
        PlayPauseButton.IsEnabled = enabled;
        StopButton.IsEnabled = enabled;
        MuteToggle.IsEnabled = enabled;
        VolumeSlider.IsEnabled = enabled;
        PositionBar.IsEnabled = enabled;
        SetHotCueAButton.IsEnabled = enabled;
        SetHotCueBButton.IsEnabled = enabled;
        // The hot-cue controls are re-evaluated afterwards.
        RefreshHotCueControls();
    }

    /// <summary>
    /// The jump button shows the slot's cue time at the loaded recording's sample rate, and arms
    /// only while a recording is loaded and the slot holds a cue.
    /// </summary>
    private void RefreshHotCueSlot(HotCueSlot slot, Button jumpButton, bool loaded)
    {
        // Without an engine both slots are clear (LoadRecording clears them before loading), so
        // the label reads "--:--" and the placeholder rate is never divided by.
        int sampleRate = _engine?.Manifest.SampleRate ?? 1;
        // With no engine the fallback rate of 1 stands in for the sample rate.
        jumpButton.Content = _hotCues.JumpLabel(slot, sampleRate);
        // Armed only when loaded and the slot holds a cue.
        jumpButton.IsEnabled = loaded && _hotCues[slot] is not null;
    }
}
