/*
 * Sends one-float OSC intent messages over UDP and listens on a separate feedback endpoint, where
 * each packet goes through a dispatcher whose handlers update cached lamp, brightness and
 * effect-period state. The constructor registers the handlers before it binds the receiver. A bind
 * failure is recorded in the status and error fields instead of being thrown, so the client can
 * still send but never listens. Receive callbacks and the Feedback getter share one lock, so a
 * snapshot never mixes fields from a packet that is still being applied. Dispose stops receiving
 * first, and later sends throw ObjectDisposedException.
 */
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MimeLia.Osc;

namespace MimeLia.Player.PenroseControl;

/// <summary>
/// Sends Penrose intent messages and retains the latest valid stock feedback packets.
/// </summary>
internal sealed class PenroseControlClient : IDisposable
{
    /// <summary>
    /// Stack buffer size for one outgoing message. The longest vocabulary address has 11
    /// characters, so the address, type tag and one float fit well within it.
    /// </summary>
    private const int IntentPacketCapacity = 64;

    private readonly OscUdpSender _sender;
    /// <summary>
    /// Null when binding the feedback endpoint failed.
    /// </summary>
    private readonly OscUdpSocket? _receiver;
    private readonly OscDispatcher _dispatcher = new();
    /// <summary>
    /// Status and error are set only in the constructor, so they never change after it returns.
    /// </summary>
    private readonly PenroseFeedbackReceiveStatus _receiveStatus;
    private readonly string? _receiveError;
    /// <summary>
    /// Guards the mutable feedback fields below; OnPacketReceived and Feedback both take it.
    /// </summary>
    private readonly Lock _feedbackLock = new();
    /// <summary>
    /// Zero-based index of the cell last reported pressed; null until a press arrives, or after
    /// that same cell reports release.
    /// </summary>
    private int? _liveCellIndex;
    private bool _resetLamp;
    private float _brightness;
    private float _effectPeriod;
    private DateTimeOffset? _lastFeedbackAt;
    /// <summary>
    /// Counts payloads rejected by the handlers and packets on which the dispatcher throws
    /// OscException.
    /// </summary>
    private long _malformedMessageCount;
    private bool _disposed;

    /// <summary>
    /// Sends to the runtime-resolved broadcast address on the intent port and listens on all
    /// interfaces on the feedback port.
    /// </summary>
    public PenroseControlClient() : this(
        new IPEndPoint(BroadcastAddress.Resolve(), PenroseControlVocabulary.IntentPort),
        new IPEndPoint(IPAddress.Any, PenroseControlVocabulary.FeedbackPort))
    {
    }

    internal PenroseControlClient(IPEndPoint intentDestination, IPEndPoint feedbackBindEndPoint)
    {
        ArgumentNullException.ThrowIfNull(intentDestination);
        ArgumentNullException.ThrowIfNull(feedbackBindEndPoint);

        bool allowBroadcast = intentDestination.Address.Equals(IPAddress.Broadcast);
        _sender = new OscUdpSender(intentDestination, allowBroadcast);
        // Handlers are in place before the receiver starts, so no packet reaches an empty
        // dispatcher.
        RegisterFeedbackHandlers();

        try
        {
            _receiver = new OscUdpSocket(feedbackBindEndPoint);
        }
        catch (SocketException exception)
        {
            _receiver = null;
            // The failure is reported through Feedback instead of an exception, and sending still
            // works.
            _receiveStatus = PenroseFeedbackReceiveStatus.BindFailed;
            _receiveError = $"Unable to bind Penrose feedback at {feedbackBindEndPoint}: {exception.Message}";
            return;
        }

        // Subscribes before Start so the first packets are not missed.
        _receiver.PacketReceived += OnPacketReceived;
        _receiveStatus = PenroseFeedbackReceiveStatus.Listening;
        _receiver.Start();
    }

    /// <summary>
    /// Reports the endpoint the receiver actually bound; null after a failed bind.
    /// </summary>
    public IPEndPoint? FeedbackLocalEndPoint => _receiver?.LocalEndPoint;

    public PenroseFeedbackSnapshot Feedback
    {
        get
        {
            using var _ = _feedbackLock.EnterScope();
            return new PenroseFeedbackSnapshot(
                _receiveStatus,
                _liveCellIndex,
                _resetLamp,
                _brightness,
                _effectPeriod,
                _receiveError,
                _lastFeedbackAt,
                _malformedMessageCount);
        }
    }

    public void PressCell(int cellIndex)
    {
        // Only a press is sent; no release message follows.
        SendIntent(PenroseControlVocabulary.CellAddress(cellIndex), PenroseControlVocabulary.PressValue);
    }

    public void PressResume()
    {
        SendIntent(PenroseControlVocabulary.ResetAddress, PenroseControlVocabulary.PressValue);
    }

    public void PressNye()
    {
        SendIntent(PenroseControlVocabulary.NyeAddress, PenroseControlVocabulary.PressValue);
    }

    public void SetBrightness(float value)
    {
        // Out-of-range values throw before anything is sent.
        ValidateNormalized(value);
        SendIntent(PenroseControlVocabulary.BrightnessAddress, value);
    }

    public void SetEffectPeriod(float value)
    {
        ValidateNormalized(value);
        SendIntent(PenroseControlVocabulary.EffectPeriodAddress, value);
    }

    private static void ValidateNormalized(float value)
    {
        // The IsFinite check is needed because NaN fails both range comparisons and would
        // otherwise pass.
        if (!float.IsFinite(value)
            || value < PenroseControlVocabulary.MinimumNormalizedValue
            || value > PenroseControlVocabulary.MaximumNormalizedValue)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                value,
                "Penrose control values must be finite and between zero and one inclusive.");
        }
    }

    private void RegisterFeedbackHandlers()
    {
        _dispatcher.Register(
            PenroseControlVocabulary.ResetAddress,
            (_, ref reader, _) => ApplyResetFeedback(ref reader));
        _dispatcher.Register(
            PenroseControlVocabulary.BrightnessAddress,
            (_, ref reader, _) => ApplyBrightnessFeedback(ref reader));
        _dispatcher.Register(
            PenroseControlVocabulary.EffectPeriodAddress,
            (_, ref reader, _) => ApplyEffectPeriodFeedback(ref reader));

        // Registers one handler per cell address; cell 0 maps to "/1/push1".
        for (var cellIndex = 0; cellIndex < PenroseControlVocabulary.CellCount; cellIndex++)
        {
            // A C# for-loop variable is shared by every closure, so without this copy every
            // handler would see CellCount.
            var capturedCellIndex = cellIndex;
            var address = PenroseControlVocabulary.CellAddress(cellIndex);
            _dispatcher.Register(
                address,
                (_, ref reader, _) => ApplyCellFeedback(capturedCellIndex, ref reader));
        }
    }

    private void ApplyCellFeedback(int cellIndex, ref OscReader reader)
    {
        if (!TryReadButtonFeedback(ref reader, out bool pressed))
        {
            _malformedMessageCount++;
            return;
        }

        // A release clears the live cell only if it matches, so pressing 3, pressing 5 and then
        // releasing 3 leaves 5 live.
        if (pressed)
        {
            _liveCellIndex = cellIndex;
        }
        else if (_liveCellIndex == cellIndex)
        {
            _liveCellIndex = null;
        }

        // Only valid feedback updates the timestamp that decides whether the device counts as
        // online.
        _lastFeedbackAt = DateTimeOffset.UtcNow;
    }

    private void ApplyResetFeedback(ref OscReader reader)
    {
        if (!TryReadButtonFeedback(ref reader, out bool pressed))
        {
            _malformedMessageCount++;
            return;
        }

        _resetLamp = pressed;
        _lastFeedbackAt = DateTimeOffset.UtcNow;
    }

    private void ApplyBrightnessFeedback(ref OscReader reader)
    {
        if (!TryReadNormalizedFeedback(ref reader, out float value))
        {
            _malformedMessageCount++;
            return;
        }

        _brightness = value;
        _lastFeedbackAt = DateTimeOffset.UtcNow;
    }

    private void ApplyEffectPeriodFeedback(ref OscReader reader)
    {
        if (!TryReadNormalizedFeedback(ref reader, out float value))
        {
            _malformedMessageCount++;
            return;
        }

        _effectPeriod = value;
        _lastFeedbackAt = DateTimeOffset.UtcNow;
    }

    /// <summary>
    /// Numbers outside 0 to 1 are rejected after parsing; for example, 1.5 is counted as malformed.
    /// </summary>
    private static bool TryReadNormalizedFeedback(ref OscReader reader, out float value)
    {
        if (TryReadNumericFeedback(ref reader, out value))
        {
            return value >= PenroseControlVocabulary.MinimumNormalizedValue
                && value <= PenroseControlVocabulary.MaximumNormalizedValue;
        }

        return false;
    }

    /// <summary>
    /// Accepts exactly one argument, either float or int, and converts an int to float, so 1
    /// becomes 1.0f. A second argument or any other type fails.
    /// </summary>
    private static bool TryReadNumericFeedback(ref OscReader reader, out float value)
    {
        value = 0.0f;
        if (!reader.MoveNext())
        {
            return false;
        }

        switch (reader.CurrentTag)
        {
            case OscToken.Float32:
                value = reader.ReadFloat32();
                break;
            case OscToken.Int32:
                value = reader.ReadInt32();
                break;
            default:
                return false;
        }

        // MoveNext returning false here proves that no extra argument follows.
        return float.IsFinite(value) && !reader.MoveNext();
    }

    /// <summary>
    /// Accepts only 0 or 1; a value such as 0.5 fails.
    /// </summary>
    private static bool TryReadButtonFeedback(ref OscReader reader, out bool pressed)
    {
        pressed = false;
        if (!TryReadNumericFeedback(ref reader, out float value)
            || value is not PenroseControlVocabulary.MinimumNormalizedValue
                and not PenroseControlVocabulary.MaximumNormalizedValue)
        {
            return false;
        }

        // PressValue equals the maximum, so 1 means pressed and 0 means released.
        pressed = value == PenroseControlVocabulary.PressValue;
        return true;
    }

    private void OnPacketReceived(ReadOnlySpan<byte> packet, SocketAddress sender)
    {
        // Dispatching under the lock keeps handler writes from interleaving with Feedback reads.
        using var _ = _feedbackLock.EnterScope();
        try
        {
            _dispatcher.Dispatch(packet);
        }
        catch (OscException)
        {
            _malformedMessageCount++;
        }
    }

    private void SendIntent(string address, float value)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        // Finish returns the number of bytes written, so only that prefix of the buffer is sent.
        Span<byte> packet = stackalloc byte[IntentPacketCapacity];
        var writer = new OscWriter(packet);
        writer.WriteAddress(address.AsSpan());
        writer.WriteFloat32(value);
        _sender.Send(packet[..writer.Finish()]);
    }

    public void Dispose()
    {
        // Repeated calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        try
        {
            _receiver?.Dispose();
        }
        finally
        {
            _dispatcher.Dispose();
            _sender.Dispose();
        }
    }
}
