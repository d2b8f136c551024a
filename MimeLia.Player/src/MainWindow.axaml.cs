/*
 * Loads a recording into a PlaybackEngine and connects it to the window's header chips, monitor
 * panels, transport buttons, volume and mute controls, position bar and two hot cues. A recording
 * arrives from the startup options once the window opens, or from the file picker. Each load
 * disposes the previous engine, resets the monitor and hot cues, and starts the UI timer again
 * only if the new load succeeds. The position bar is shared by code and the operator: code-driven
 * writes set _updatingPositionBar, and a pointer press sets _scrubbing, so ValueChanged does not
 * seek in either case. A scrub seeks once, on release or capture loss, and hot-cue jumps go
 * through the same SeekWithSync path.
 */
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using MimeLia.Osc;
using MimeLia.OscContract;
using MimeLia.Player.Audio;
using MimeLia.Player.Playback;
using MimeLia.Player.PenroseControl;
using MimeLia.Recordings;
using System.Diagnostics;
using System.IO;

namespace MimeLia.Player;

/// <summary>
/// The player's UI.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Runs OnUiTick. It is started only after a successful load, and it is stopped before every
    /// load and when the window closes.
    /// </summary>
    private readonly DispatcherTimer _uiTimer;
    private readonly LevelMeterBallistics _meterBallistics = new();
    private readonly Stopwatch _meterClock = Stopwatch.StartNew();
    private readonly LiveOscValuesState _liveOscValues = new();
    private readonly OscShowcaseState _oscShowcase = new();
    private readonly PlayerDecksState _playerDecks = new();
    private readonly PlaybackMonitorState _playbackMonitor;
    private readonly LiveOscValuesRailView _liveOscValuesRail;
    private readonly PlayerDecksView _playerDecksView;
    private readonly HotCues _hotCues = new();
    private readonly AvaloniaList<double> _hotCueTicks = new();
    private PlaybackEngine? _engine;
    /// <summary>
    /// Guard set around code-driven writes to PositionBar.Value, so that OnPositionBarChanged does
    /// not turn them into seeks.
    /// </summary>
    private bool _updatingPositionBar;
    /// <summary>
    /// True from a pointer press on the bar until CommitScrub runs on release or capture loss.
    /// While it is set, moving the thumb does not seek.
    /// </summary>
    private bool _scrubbing;
    private readonly PlayerStartupOptions _startupOptions;

    public MainWindow() : this(PlayerStartupOptions.None) { }

    public MainWindow(PlayerStartupOptions startupOptions)
    {
        _startupOptions = startupOptions;
        InitializeComponent();
        Title = PlayerIdentity.DisplayName;
        DeckTitleText.Text = PlayerIdentity.DisplayName;
        _playbackMonitor = new PlaybackMonitorState(_liveOscValues, _oscShowcase, _playerDecks);
        _liveOscValuesRail = new LiveOscValuesRailView(LiveOscValuesGroups, s_monitorFont);
        _playerDecksView = new PlayerDecksView(PlayerDecksPanel, s_monitorFont);

        PositionBar.ValueChanged += OnPositionBarChanged;
        // The ticks are hot-cue sample positions, on the same scale as the bar's value (0 to
        // TotalSamples - 1).
        PositionBar.Ticks = _hotCueTicks; // AvaloniaList<double> : IList<double>
        // Tunnel routing lets the window see the press before the bar's own handlers run. This
        // sets _scrubbing before the thumb moves and raises ValueChanged.
        PositionBar.AddHandler(InputElement.PointerPressedEvent, OnPositionBarPointerPressed,
            RoutingStrategies.Tunnel);
        PositionBar.AddHandler(InputElement.PointerReleasedEvent, OnPositionBarPointerReleased,
            RoutingStrategies.Tunnel);
        // Losing capture also ends a scrub. Without this, a drag that never gets a release would
        // leave _scrubbing true and block every later bar seek.
        PositionBar.AddHandler(InputElement.PointerCaptureLostEvent, OnPositionBarCaptureLost,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);

        // Created stopped, at Background priority. LoadRecording starts it.
        _uiTimer = new DispatcherTimer(s_uiTickInterval, DispatcherPriority.Background, OnUiTick);
        RenderOscShowcase();
        RenderPlayerDecks();

        // Startup options load/seek/play once the window opens.
        Opened += (_, _) => ApplyStartupOptions();
        // The timer is stopped before the engine is disposed, in the same order LoadRecording
        // uses.
        Closed += (_, _) =>
        {
            _uiTimer.Stop();
            _engine?.Dispose();
        };
    }

    internal void InstallPenroseControlShortcut(Action toggleWindow) =>
        KeyBindings.Add(PenroseControlMenu.CreateKeyBinding(toggleWindow));

    /// <summary>
    /// Does nothing without a recording path. Otherwise it loads the recording, then applies the
    /// seek and then the start state, in that order, to the new engine.
    /// </summary>
    private void ApplyStartupOptions()
    {
        if (_startupOptions.RecordingPath is not { } path) return;

        LoadRecording(path);
        // A recording that failed to load shows the error strip; nothing to apply.
        if (_engine is not { } engine) return;

        var target = _startupOptions.Position.ResolveSampleIndex(
            engine.TotalSamples, engine.Manifest.SampleRate);
        // A target of 0 needs no seek, because LoadRecording has already put the bar and the
        // engine at the start.
        if (target > 0)
        {
            engine.SeekToSample(target);
            // The engine has already been seeked directly, so the guard stops the bar update from
            // seeking a second time through SeekWithSync.
            _updatingPositionBar = true;
            PositionBar.Value = target;
            _updatingPositionBar = false;
        }

        switch (_startupOptions.StartState)
        {
            case PlaybackState.Playing:
                engine.Play();
                break;
            // Play then pause rather than teaching the engine a "ready" state.
            case PlaybackState.Paused:
                engine.Play();
                engine.Pause();
                break;
            default: // Stopped: loaded and waiting, which is just the loaded state.
                break;
        }
    }

    private async void OnOpenClicked(object? sender, RoutedEventArgs e)
    {
        var options = new FilePickerOpenOptions
        {
            Title = "Open recording",
            AllowMultiple = false,
            FileTypeFilter =
            [
                new FilePickerFileType("MimeLia recording") { Patterns = ["*.rave"] },
            ],
        };

        var files = await StorageProvider.OpenFilePickerAsync(options);
        // A cancelled picker returns no files. A file with no local path is also ignored, leaving
        // the current recording in place.
        if (files.Count != 1 || files[0].TryGetLocalPath() is not { } path) return;

        LoadRecording(path);
    }

    private void LoadRecording(string path)
    {
        // Stops the timer and clears _engine before loading. If Load throws, every handler then
        // sees no engine and returns early, and ApplyStartupOptions stops after LoadRecording.
        _uiTimer.Stop();
        _engine?.Dispose();
        _engine = null;
        ResetMonitor();
        // Cue positions are sample indices into the old recording, so they are dropped.
        _hotCues.Clear();

        PlaybackEngine engine;
        try
        {
            engine = PlaybackEngine.Load(path);
        }
        catch (Exception ex)
        {
            // A fixable error, not a wall: the operator picks another file.
            RecordingText.Text = Path.GetFileName(path);
            DeckTitleText.Text = "Load failed";
            StatusText.Text = $"Could not open the recording:\n{ex.Message}";
            StatusText.IsVisible = true;
            MonitorPanel.IsVisible = false;
            OscEndpointChipText.Text = "LAN UDP --";
            StatusChipText.Text = "Faulted";
            RateChipText.Text = "-- Hz";
            // Disables the transport so the controls stay inert until a later load succeeds.
            SetTransportEnabled(false);
            return;
        }

        _engine = engine;
        var manifest = engine.Manifest;
        DeckTitleText.Text = Path.GetFileNameWithoutExtension(path);
        // The sample rate is shown in kHz with one decimal, for example 48000 becomes "48.0 kHz".
        RecordingText.Text = $"{Path.GetFileName(path)} — {TimeDisplay.Format(engine.TotalSamples, manifest.SampleRate)}, " +
                             $"{manifest.SampleRate / 1000.0:F1} kHz, OSC port {manifest.OscPort}, " +
                             $"{manifest.OscPacketCount} packets";

        StatusText.IsVisible = false;
        MonitorPanel.IsVisible = true;
        OscEndpointChipText.Text = $"LAN UDP {manifest.OscPort}";
        StatusChipText.Text = "Stopped";
        RateChipText.Text = $"{manifest.OscRateHz} Hz";
        SeedMonitorRows(engine);
        _liveOscValuesRail.Render(_liveOscValues.Groups);

        // Maximum is TotalSamples - 1, so every bar value is a valid sample index. The guard keeps
        // the reset to 0 from seeking.
        _updatingPositionBar = true;
        PositionBar.Maximum = engine.TotalSamples - 1;
        PositionBar.Value = 0;
        _updatingPositionBar = false;
        // Syncs the controls from the engine. The resulting change events write the same values
        // back.
        VolumeSlider.Value = engine.Volume;
        MuteToggle.IsChecked = engine.IsMuted;

        ResetLevelMeters();
        SetTransportEnabled(true);
        _uiTimer.Start();
    }

    private async void OnCopyOscInfoClicked(object? sender, RoutedEventArgs e)
    {
        IClipboard? clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        if (clipboard is null) return;
        // With no recording loaded, the default broadcast port is copied instead.
        var port = _engine?.Manifest.OscPort ?? RaveOscPorts.DefaultBroadcast;
        await clipboard.SetTextAsync(
            $"MimeLia Player OSC: listen for LAN UDP broadcast on port {port}; values are under /rave/*.");
    }

    // Transport click handlers.
    private void OnPlayPauseClicked(object? sender, RoutedEventArgs e)
    {
        // Play is used for every state other than Playing, so it resumes from Paused and starts
        // from Stopped.
        if (_engine is not { } engine) return;
        if (engine.State == PlaybackState.Playing) engine.Pause();
        else engine.Play();
    }

    private void OnStopClicked(object? sender, RoutedEventArgs e) => _engine?.Stop();

    private void OnVolumeChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // The slider's double is narrowed to the engine's float volume.
        if (_engine is not null) _engine.Volume = (float)e.NewValue;
    }

    private void OnMuteChanged(object? sender, RoutedEventArgs e)
    {
        // IsChecked is a nullable bool, and only true mutes.
        if (_engine is not null) _engine.IsMuted = MuteToggle.IsChecked == true;
    }

    /// <summary>
    /// Seeks immediately for keyboard or other non-pointer changes. Code-driven writes and drags in
    /// progress are left to their own paths.
    /// </summary>
    private void OnPositionBarChanged(object? sender, RangeBaseValueChangedEventArgs e)
    {
        // Programmatic updates and scrubs in progress must not seek; a scrub seeks on release.
        if (!_updatingPositionBar && !_scrubbing) SeekWithSync((long)e.NewValue);
    }

    private void OnPositionBarPointerPressed(object? sender, PointerPressedEventArgs e) =>
        _scrubbing = true;

    private void OnPositionBarPointerReleased(object? sender, PointerReleasedEventArgs e) =>
        CommitScrub();

    private void OnPositionBarCaptureLost(object? sender, PointerCaptureLostEventArgs e) =>
        CommitScrub();

    private void OnSetHotCueAClicked(object? sender, RoutedEventArgs e) => SetHotCue(HotCueSlot.A);
    private void OnSetHotCueBClicked(object? sender, RoutedEventArgs e) => SetHotCue(HotCueSlot.B);

    private void OnJumpHotCueAClicked(object? sender, RoutedEventArgs e) =>
        JumpToHotCue(HotCueSlot.A);

    private void OnJumpHotCueBClicked(object? sender, RoutedEventArgs e) =>
        JumpToHotCue(HotCueSlot.B);

    private void SetHotCue(HotCueSlot slot)
    {
        if (_engine is not { } engine) return;
        // Records the engine's current sample position into the slot.
        _hotCues.Set(slot, engine.PositionSamples);
        RefreshHotCueControls();
    }

    /// <summary>
    /// Jump through the same SeekWithSync the scrub bar uses: a jump is a seek
    /// the operator invoked, and it behaves like one.
    /// </summary>
    private void JumpToHotCue(HotCueSlot slot)
    {
        // An empty slot (null) does nothing.
        if (_hotCues[slot] is { } positionSamples) SeekWithSync(positionSamples);
    }

    /// <summary>Cue buttons arm only on a loaded recording; the rail tracks the slots.</summary>
    private void RefreshHotCueControls()
    {
        // Takes "loaded" from SetHotCueAButton's enabled state, not from _engine, so jump buttons
        // follow the transport's enablement.
        var loaded = SetHotCueAButton.IsEnabled;
        RefreshHotCueSlot(HotCueSlot.A, JumpHotCueAButton, loaded);
        RefreshHotCueSlot(HotCueSlot.B, JumpHotCueBButton, loaded);

        // The ticks are rebuilt from scratch, A then B, so a cleared or moved cue leaves no stale
        // mark on the bar.
        _hotCueTicks.Clear();
        if (_hotCues[HotCueSlot.A] is { } a) _hotCueTicks.Add(a);
        if (_hotCues[HotCueSlot.B] is { } b) _hotCueTicks.Add(b);
    }

    /// <summary>Ends a scrub and seeks to where the thumb was left.</summary>
    private void CommitScrub()
    {
        // Release and capture loss can both arrive for one drag. This guard makes the second call
        // a no-op, so each scrub seeks once.
        if (!_scrubbing) return;
        _scrubbing = false;
        SeekWithSync((long)PositionBar.Value);
    }
}
