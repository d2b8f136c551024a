/*
 * Shows and edits the Penrose installation's state through a PenroseControlClient that exists only
 * while the window is shown. ShowControl creates the client and starts the timer. Each tick copies
 * the client's feedback snapshot into the controls, skipping any value already on screen. Operator
 * input goes the other way: cell, resume and NYE buttons and slider changes call the client
 * directly. "Applying" flags keep feedback writes from coming back as commands, and "dragging"
 * flags keep feedback from moving a slider under the pointer. A user close becomes a hide request
 * unless CloseForApplicationShutdown runs first.
 */
using System;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;

namespace MimeLia.Player.PenroseControl;

/// <summary>
/// Operator-hold surface for the installation Penrose. The 20 Hz UI timer
/// adapts the client's latest feedback snapshot to native controls.
/// </summary>
internal sealed partial class PenroseControlWindow : Window
{
    /// <summary>
    /// Presence shown in the chip and text; FeedbackUnavailable takes precedence over the
    /// online/offline check whenever the receive status reports a bind failure.
    /// </summary>
    private enum PenrosePresenceDisplayState : byte
    {
        Offline,
        Online,
        FeedbackUnavailable,
    }

    private const int EffectCellCount = PenroseControlVocabulary.CellCount;
    /// <summary>
    /// Shown in both value labels after a reset, until a feedback sample replaces it.
    /// </summary>
    private const string IndeterminateValue = "—";

    private static readonly TimeSpan s_feedbackRefreshInterval = TimeSpan.FromMilliseconds(50);

    private readonly Action _requestHide;
    private readonly DispatcherTimer _feedbackTimer;
    private readonly Button[] _effectCellButtons = new Button[EffectCellCount];
    private PenroseControlClient? _client;
    /// <summary>
    /// The _displayed* fields cache what the controls currently show, so a tick only touches
    /// controls whose value changed.
    /// </summary>
    private int? _displayedLiveCellIndex;
    private bool _displayedResetLamp;
    /// <summary>
    /// NaN marks that no feedback value is shown, so the next non-NaN sample never compares equal
    /// and is always applied.
    /// </summary>
    private float _displayedBrightness = float.NaN;
    private float _displayedEffectPeriod = float.NaN;
    private PenrosePresenceDisplayState? _displayedPresenceState;
    private string? _displayedReceiveError;
    /// <summary>
    /// Set while feedback writes a slider value, so the matching ValueChanged handler returns
    /// instead of sending that value back as a command.
    /// </summary>
    private bool _applyingBrightnessFeedback;
    private bool _applyingEffectPeriodFeedback;
    /// <summary>
    /// True between pointer press and release or capture loss on a slider; feedback leaves that
    /// slider alone meanwhile.
    /// </summary>
    private bool _brightnessDragging;
    private bool _effectPeriodDragging;
    /// <summary>
    /// Only CloseForApplicationShutdown sets this; without it OnClosing cancels every close.
    /// </summary>
    private bool _allowPermanentClose;

    /// <summary>
    /// The same callback serves as the hide request from OnClosing and as the action of the menu
    /// key binding.
    /// </summary>
    internal PenroseControlWindow(Action toggleWindow)
    {
        ArgumentNullException.ThrowIfNull(toggleWindow);
        _requestHide = toggleWindow;
        InitializeComponent();
        BuildEffectCells();
        AttachSliderHandlers();
        KeyBindings.Add(PenroseControlMenu.CreateKeyBinding(toggleWindow));
        // Ticks return at once while _client is null, so the timer has no effect between sessions.
        _feedbackTimer = new DispatcherTimer(
            s_feedbackRefreshInterval,
            DispatcherPriority.Background,
            OnFeedbackTimerTick);
        Opened += OnOpened;
        Closing += OnClosing;
        Closed += OnClosed;
        // Runs after InitializeComponent because it writes to the named controls.
        ResetFeedbackDisplay();
    }

    /// <summary>
    /// Each show gets a fresh client; calling this twice without a hide in between throws.
    /// </summary>
    internal void ShowControl()
    {
        if (_client != null)
        {
            throw new InvalidOperationException(
                "Penrose Control cannot be shown while its client is already active.");
        }

        // Clears any values left from the previous session before the new client can report
        // anything.
        ResetFeedbackDisplay();
        var client = new PenroseControlClient();
        _client = client;
        try
        {
            Show();
            _feedbackTimer.Start();
            Activate();
        }
        catch
        {
            // If showing fails, the half-started session is undone so a later ShowControl is not
            // blocked by the _client check.
            _client = null;
            client.Dispose();
            throw;
        }
    }

    internal void HideControl()
    {
        // Stops the timer and disposes the client before hiding, so no tick or command runs
        // against a hidden window.
        StopClient();
        Hide();
    }

    internal void CloseForApplicationShutdown()
    {
        // Must be set before Close, or OnClosing would cancel it. OnClosed then calls StopClient
        // again, which does nothing once _client is null.
        _allowPermanentClose = true;
        StopClient();
        Close();
    }

    private void BuildEffectCells()
    {
        for (int index = 0; index < EffectCellCount; index++)
        {
            var button = new Button
            {
                Content = PenroseControlVocabulary.EffectLabels[index],
                Tag = index,
            };
            button.Classes.Add("penroseCell");
            button.Click += OnEffectCellClicked;
            _effectCellButtons[index] = button;
            EffectCellGrid.Children.Add(button);
        }
    }

    private void AttachSliderHandlers()
    {
        BrightnessSlider.ValueChanged += OnBrightnessValueChanged;
        // Tunnel routing lets the window see the press on its way down, before the slider's own
        // parts handle it.
        BrightnessSlider.AddHandler(
            InputElement.PointerPressedEvent,
            OnBrightnessPointerPressed,
            RoutingStrategies.Tunnel);
        BrightnessSlider.AddHandler(
            InputElement.PointerReleasedEvent,
            OnBrightnessPointerReleased,
            RoutingStrategies.Tunnel);
        // Capture loss is handled on both routes so the drag flag clears however the pointer is
        // released.
        BrightnessSlider.AddHandler(
            InputElement.PointerCaptureLostEvent,
            OnBrightnessPointerCaptureLost,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble);

        EffectPeriodSlider.ValueChanged += OnEffectPeriodValueChanged;
        EffectPeriodSlider.AddHandler(
            InputElement.PointerPressedEvent,
            OnEffectPeriodPointerPressed,
            RoutingStrategies.Tunnel);
        EffectPeriodSlider.AddHandler(
            InputElement.PointerReleasedEvent,
            OnEffectPeriodPointerReleased,
            RoutingStrategies.Tunnel);
        EffectPeriodSlider.AddHandler(
            InputElement.PointerCaptureLostEvent,
            OnEffectPeriodPointerCaptureLost,
            RoutingStrategies.Tunnel | RoutingStrategies.Bubble);
    }

    private void OnOpened(object? sender, EventArgs eventArgs)
    {
        WindowStartupLocation = WindowStartupLocation.Manual;
    }

    private void OnClosing(object? sender, WindowClosingEventArgs eventArgs)
    {
        if (_allowPermanentClose)
        {
            return;
        }

        // Cancelling keeps the window instance alive for the next ShowControl; the owner hides it
        // through the callback instead.
        eventArgs.Cancel = true;
        _requestHide();
    }

    private void OnClosed(object? sender, EventArgs eventArgs)
    {
        StopClient();
    }

    private void OnEffectCellClicked(object? sender, RoutedEventArgs eventArgs)
    {
        // A click from anything but a button tagged with an int index is treated as a broken
        // setup.
        if (sender is not Button { Tag: int cellIndex })
        {
            throw new InvalidOperationException(
                "A Penrose effect cell did not carry its catalog index.");
        }

        GetActiveClient().PressCell(cellIndex);
    }

    private void OnResumeClicked(object? sender, RoutedEventArgs eventArgs)
    {
        GetActiveClient().PressResume();
    }

    private void OnNyeClicked(object? sender, RoutedEventArgs eventArgs)
    {
        GetActiveClient().PressNye();
    }

    private void OnBrightnessValueChanged(
        object? sender,
        RangeBaseValueChangedEventArgs eventArgs)
    {
        if (_applyingBrightnessFeedback)
        {
            return;
        }

        float normalizedValue = (float)eventArgs.NewValue;
        // Clearing the cache forces the next feedback sample onto the slider even if it equals the
        // last shown value, so the display resyncs to what the installation reports.
        _displayedBrightness = float.NaN;
        BrightnessValueText.Text = PenroseControlPresentation.FormatBrightnessPercent(normalizedValue);
        GetActiveClient().SetBrightness(normalizedValue);
    }

    private void OnEffectPeriodValueChanged(
        object? sender,
        RangeBaseValueChangedEventArgs eventArgs)
    {
        if (_applyingEffectPeriodFeedback)
        {
            return;
        }

        // Slider positions are detent indices from 0 to Count−1. With 5 detents, a value of 2.5
        // rounds away from zero to 3, and anything outside the range clamps into [0, 4].
        int maximumDetentIndex = PenroseControlPresentation.EffectPeriodDetents.Count - 1;
        int detentIndex = Math.Clamp(
            (int)Math.Round(eventArgs.NewValue, MidpointRounding.AwayFromZero),
            0,
            maximumDetentIndex);
        PenroseEffectPeriodDetent detent = PenroseControlPresentation.EffectPeriodDetents[detentIndex];
        _displayedEffectPeriod = float.NaN;
        EffectPeriodValueText.Text = detent.Label;
        GetActiveClient().SetEffectPeriod(detent.NormalizedValue);
    }

    private void OnBrightnessPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        _brightnessDragging = true;
    }

    private void OnBrightnessPointerReleased(object? sender, PointerReleasedEventArgs eventArgs)
    {
        _brightnessDragging = false;
    }

    private void OnBrightnessPointerCaptureLost(
        object? sender,
        PointerCaptureLostEventArgs eventArgs)
    {
        _brightnessDragging = false;
    }

    private void OnEffectPeriodPointerPressed(object? sender, PointerPressedEventArgs eventArgs)
    {
        _effectPeriodDragging = true;
    }

    private void OnEffectPeriodPointerReleased(
        object? sender,
        PointerReleasedEventArgs eventArgs)
    {
        _effectPeriodDragging = false;
    }

    private void OnEffectPeriodPointerCaptureLost(
        object? sender,
        PointerCaptureLostEventArgs eventArgs)
    {
        _effectPeriodDragging = false;
    }

    private void OnFeedbackTimerTick(object? sender, EventArgs eventArgs)
    {
        PenroseControlClient? client = _client;
        if (client == null)
        {
            return;
        }

        PenroseFeedbackSnapshot feedback = client.Feedback;
        UpdatePresence(feedback, DateTimeOffset.Now);
        // Presence still updates above, so receive health is visible before the first sample.
        if (feedback.LastFeedbackAt == null)
        {
            // Continue showing the observable receive health, but never fabricate
            // an installation state. Every control position remains indeterminate
            // until a feedback sample arrives.
            return;
        }

        UpdateLiveCell(feedback.LiveCellIndex);
        UpdateResetLamp(feedback.ResetLamp);
        UpdateBrightness(feedback.Brightness);
        UpdateEffectPeriod(feedback.EffectPeriod);
    }

    private void UpdatePresence(
        PenroseFeedbackSnapshot feedback,
        DateTimeOffset now)
    {
        PenrosePresenceDisplayState presenceState;
        // A bind failure overrides the timestamp check, since without a bound socket no feedback
        // can arrive.
        if (feedback.ReceiveStatus == PenroseFeedbackReceiveStatus.BindFailed)
        {
            presenceState = PenrosePresenceDisplayState.FeedbackUnavailable;
        }
        else if (PenroseControlPresentation.IsOnline(
            feedback.LastFeedbackAt,
            now))
        {
            presenceState = PenrosePresenceDisplayState.Online;
        }
        else
        {
            presenceState = PenrosePresenceDisplayState.Offline;
        }

        // Classes and text change only on a state change. The error text below is compared
        // separately because it can change while the state stays the same.
        if (_displayedPresenceState != presenceState)
        {
            PresenceChip.Classes.Set(
                "online",
                presenceState == PenrosePresenceDisplayState.Online);
            PresenceChip.Classes.Set(
                "unavailable",
                presenceState == PenrosePresenceDisplayState.FeedbackUnavailable);
            PresenceText.Classes.Set(
                "online",
                presenceState == PenrosePresenceDisplayState.Online);
            PresenceText.Classes.Set(
                "unavailable",
                presenceState == PenrosePresenceDisplayState.FeedbackUnavailable);
            PresenceText.Text = presenceState switch
            {
                PenrosePresenceDisplayState.Online => "PENROSE ONLINE",
                PenrosePresenceDisplayState.Offline => "PENROSE OFFLINE",
                PenrosePresenceDisplayState.FeedbackUnavailable =>
                    "FEEDBACK UNAVAILABLE",
                _ => throw new InvalidOperationException(
                    $"Unknown Penrose presence display state {presenceState}."),
            };
            FeedbackErrorPanel.IsVisible =
                presenceState == PenrosePresenceDisplayState.FeedbackUnavailable;
            _displayedPresenceState = presenceState;
        }

        // Ordinal comparison treats two nulls as equal, so a missing error does not rewrite the
        // text every tick.
        if (!string.Equals(
            _displayedReceiveError,
            feedback.ReceiveError,
            StringComparison.Ordinal))
        {
            FeedbackErrorText.Text = feedback.ReceiveError ?? string.Empty;
            _displayedReceiveError = feedback.ReceiveError;
        }
    }

    private void UpdateLiveCell(int? liveCellIndex)
    {
        if (_displayedLiveCellIndex == liveCellIndex)
        {
            return;
        }

        // The previous highlight is cleared first so at most one cell carries the "live" class.
        if (_displayedLiveCellIndex is int previousIndex)
        {
            _effectCellButtons[previousIndex].Classes.Set("live", false);
        }

        if (liveCellIndex is int currentIndex)
        {
            // The index comes from feedback, so it is range-checked before it indexes the button
            // array.
            if (currentIndex is < 0 or >= EffectCellCount)
            {
                throw new InvalidOperationException(
                    $"Penrose feedback reported out-of-range cell index {currentIndex}.");
            }

            _effectCellButtons[currentIndex].Classes.Set("live", true);
        }

        _displayedLiveCellIndex = liveCellIndex;
    }

    private void UpdateResetLamp(bool resetLamp)
    {
        if (_displayedResetLamp == resetLamp)
        {
            return;
        }

        ResetLamp.Classes.Set("active", resetLamp);
        ResumeButton.Classes.Set("held", resetLamp);
        _displayedResetLamp = resetLamp;
    }

    private void UpdateBrightness(float normalizedValue)
    {
        // Equals also skips a repeat of the same value, which avoids writing the slider every
        // tick.
        if (_brightnessDragging || _displayedBrightness.Equals(normalizedValue))
        {
            return;
        }

        _applyingBrightnessFeedback = true;
        try
        {
            BrightnessSlider.Value = normalizedValue;
        }
        finally
        {
            _applyingBrightnessFeedback = false;
        }

        BrightnessValueText.Text = PenroseControlPresentation.FormatBrightnessPercent(normalizedValue);
        // Stored only after the slider and label are written, so the cache matches what is shown.
        _displayedBrightness = normalizedValue;
    }

    private void UpdateEffectPeriod(float normalizedValue)
    {
        if (_effectPeriodDragging || _displayedEffectPeriod.Equals(normalizedValue))
        {
            return;
        }

        PenroseEffectPeriodDetent detent =
            PenroseControlPresentation.NearestEffectPeriodDetent(normalizedValue);
        // Converts the detent back to a slider index by treating its normalized value as
        // index/(Count−1). With 5 detents, 0.5 × 4 gives position 2.
        float sliderValue = detent.NormalizedValue
            * (PenroseControlPresentation.EffectPeriodDetents.Count - 1);
        _applyingEffectPeriodFeedback = true;
        try
        {
            EffectPeriodSlider.Value = sliderValue;
        }
        finally
        {
            _applyingEffectPeriodFeedback = false;
        }

        EffectPeriodValueText.Text = detent.Label;
        // Caches the raw feedback value rather than the detent's, so change detection compares
        // what the installation reported.
        _displayedEffectPeriod = normalizedValue;
    }

    /// <summary>
    /// Puts every control into its no-feedback state. Used at construction and before each show.
    /// </summary>
    private void ResetFeedbackDisplay()
    {
        UpdateLiveCell(null);
        UpdateResetLamp(false);
        _displayedBrightness = float.NaN;
        _displayedEffectPeriod = float.NaN;
        _displayedPresenceState = null;
        _displayedReceiveError = null;
        _brightnessDragging = false;
        _effectPeriodDragging = false;
        // Without these flags, resetting the sliders would fire ValueChanged, which calls
        // GetActiveClient and throws when no client exists.
        _applyingBrightnessFeedback = true;
        _applyingEffectPeriodFeedback = true;
        try
        {
            BrightnessSlider.Value = 0;
            EffectPeriodSlider.Value = EffectPeriodSlider.Minimum;
        }
        finally
        {
            _applyingBrightnessFeedback = false;
            _applyingEffectPeriodFeedback = false;
        }
        BrightnessValueText.Text = IndeterminateValue;
        EffectPeriodValueText.Text = IndeterminateValue;
        PresenceChip.Classes.Set("online", false);
        PresenceChip.Classes.Set("unavailable", false);
        PresenceText.Classes.Set("online", false);
        PresenceText.Classes.Set("unavailable", false);
        PresenceText.Text = "PENROSE OFFLINE";
        FeedbackErrorPanel.IsVisible = false;
        FeedbackErrorText.Text = string.Empty;
    }

    private PenroseControlClient GetActiveClient()
    {
        // Input handlers only act during a session; reaching one without a client throws rather
        // than dropping the command.
        return _client ?? throw new InvalidOperationException(
            "Penrose controls require a visible window with an active client.");
    }

    private void StopClient()
    {
        // The timer stops before disposal so no tick reads a disposed client. Nulling _client
        // makes repeat calls harmless and lets ShowControl run again.
        _feedbackTimer.Stop();
        _client?.Dispose();
        _client = null;
    }
}
