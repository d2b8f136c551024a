using System.Runtime.InteropServices;
using MimeLia.Recordings;

namespace MimeLia.Player.Audio;

/// <summary>
/// The default CoreAudio output device, rendering interleaved float frames that another thread
/// has queued ahead, and counting the frames rendered as the playhead.
/// </summary>
/// <remarks>
/// Real-time safety: the IO proc copies queued floats into the device's buffer, scaled by
/// <see cref="Gain"/>, and publishes its progress and peaks. It allocates nothing, holds no lock
/// and throws nothing managed. The queue has one writer (<see cref="Write"/>) and one reader (the
/// IO proc); <see cref="Reset"/> is called only while the device is stopped and nothing writes.
/// </remarks>
internal sealed unsafe class CoreAudioOutput : IDisposable
{
    /// <summary>
    /// Frames the queue holds. At 48000 Hz this is about a third of a second decoded ahead.
    /// </summary>
    private const int QueueFrames = 16384;

    /// <summary>
    /// The AudioObjectID resolved at open time. Start, stop and IO-proc teardown all address this
    /// device, even if the system default output changes later.
    /// </summary>
    private readonly uint _device;
    private readonly int _channels;
    /// <summary>Interleaved frames; frame n sits at slot n % QueueFrames.</summary>
    private readonly float[] _queue;
    /// <summary>
    /// Pins this instance for the IO proc's clientData. It must stay allocated until the IO proc
    /// can no longer run.
    /// </summary>
    private GCHandle _selfHandle;
    private nint _procId;
    private bool _running;

    // Frames ever queued and ever rendered. _written is advanced only by the writer after the
    // frames are in place, _read only by the IO proc after it has copied them out.
    private long _written;
    private long _read;
    private long _playhead;  // advanced by the IO proc (Volatile); set by Reset while stopped
    private float _gain = 1f;
    private float _leftPeak;  // raised by the IO proc, taken by DrainLevels (Interlocked)
    private float _rightPeak;

    private CoreAudioOutput(uint device, int channels)
    {
        _device = device;
        _channels = channels;
        _queue = new float[QueueFrames * channels];
    }

    /// <summary>
    /// The frame the next rendered frame belongs to: the position given to <see cref="Reset"/> plus
    /// every frame rendered since. Safe from any thread.
    /// </summary>
    public long Playhead => Volatile.Read(in _playhead);

    /// <summary>Frames queued and not yet rendered.</summary>
    public int QueuedFrames => (int)(Volatile.Read(in _written) - Volatile.Read(in _read));

    /// <summary>Frames the queue has room for.</summary>
    public int FreeFrames => QueueFrames - QueuedFrames;

    /// <summary>The factor every rendered sample is multiplied by; 0 renders silence.</summary>
    public float Gain
    {
        set => Volatile.Write(ref _gain, value);
    }

    /// <summary>
    /// Resolves the default output device, sets its nominal rate to <paramref name="sampleRate"/>
    /// and registers the IO proc, without starting anything.
    /// </summary>
    public static CoreAudioOutput OpenDefault(int sampleRate, int channels)
    {
        // Device id 0 means there is no default output device.
        uint device = CoreAudioNative.GetProperty<uint>(
            CoreAudioNative.SystemObject,
            CoreAudioNative.PropertyDefaultOutputDevice,
            CoreAudioNative.ScopeGlobal);
        if (device == 0)
        {
            throw new InvalidOperationException("macOS reports no default output device.");
        }

        // The device plays at the recording's rate, so frames go out unresampled and the playhead
        // counts recording samples.
        CoreAudioNative.PropertyAddress address = new()
        {
            Selector = CoreAudioNative.PropertyNominalSampleRate,
            Scope = CoreAudioNative.ScopeOutput,
            Element = 0,
        };
        double rate = sampleRate;
        int status = CoreAudioNative.SetPropertyData(device, &address, 0, null, sizeof(double), &rate);
        if (status != 0)
        {
            throw new InvalidOperationException(
                $"Setting output device {device} to {sampleRate} Hz failed with OSStatus {status}.");
        }

        CoreAudioOutput output = new(device, channels);
        output._selfHandle = GCHandle.Alloc(output);
        nint procId;
        status = CoreAudioNative.CreateIoProcId(
            device,
            (nint)(delegate* unmanaged<uint, CoreAudioNative.AudioTimeStamp*, void*, CoreAudioNative.AudioTimeStamp*, void*, CoreAudioNative.AudioTimeStamp*, void*, int>)&IoProc,
            (void*)GCHandle.ToIntPtr(output._selfHandle),
            &procId);
        if (status != 0)
        {
            output._selfHandle.Free();
            throw new InvalidOperationException($"Registering an IO proc on output device {device} failed with OSStatus {status}.");
        }
        output._procId = procId;
        return output;
    }

    /// <summary>Starts rendering; does nothing while already running.</summary>
    public void Start()
    {
        if (_running)
        {
            return;
        }
        int status = CoreAudioNative.DeviceStart(_device, _procId);
        if (status != 0)
        {
            throw new InvalidOperationException($"Starting output device {_device} failed with OSStatus {status}.");
        }
        _running = true;
    }

    /// <summary>
    /// Stops rendering. Once this returns no IO-proc callback is running, so the queue and the
    /// playhead can be reset. Does nothing while stopped.
    /// </summary>
    public void Stop()
    {
        if (!_running)
        {
            return;
        }
        CoreAudioNative.DeviceStop(_device, _procId);
        _running = false;
    }

    /// <summary>
    /// Queues interleaved frames behind those already queued; the caller keeps them within
    /// <see cref="FreeFrames"/>.
    /// </summary>
    public void Write(ReadOnlySpan<float> interleaved)
    {
        int frames = interleaved.Length / _channels;
        long written = _written;
        // The frames may wrap past the end of the queue, so they go in as at most two runs.
        int start = (int)(written % QueueFrames);
        int firstRun = Math.Min(frames, QueueFrames - start);
        interleaved[..(firstRun * _channels)].CopyTo(_queue.AsSpan(start * _channels));
        interleaved[(firstRun * _channels)..].CopyTo(_queue);
        // Published last, so the IO proc never reads a slot before it is filled.
        Volatile.Write(ref _written, written + frames);
    }

    /// <summary>
    /// Drops every queued frame and puts the playhead at <paramref name="playhead"/>. Only while
    /// stopped.
    /// </summary>
    public void Reset(long playhead)
    {
        Volatile.Write(ref _read, Volatile.Read(in _written));
        Volatile.Write(ref _playhead, playhead);
    }

    /// <summary>Each channel's peak rendered since the previous call. Safe from any thread.</summary>
    public AudioLevels DrainLevels() =>
        new(Interlocked.Exchange(ref _leftPeak, 0f), Interlocked.Exchange(ref _rightPeak, 0f));

    public void Dispose()
    {
        if (!_selfHandle.IsAllocated)
        {
            return;
        }
        // Stop first, then destroy the proc, then free the handle. Freeing earlier would leave a
        // running IO proc dereferencing a released GCHandle.
        Stop();
        CoreAudioNative.DestroyIoProcId(_device, _procId);
        _selfHandle.Free();
    }

    // --- audio thread --------------------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static int IoProc(
        uint device,
        CoreAudioNative.AudioTimeStamp* now,
        void* inputData,        // const AudioBufferList* (unused: no input scope)
        CoreAudioNative.AudioTimeStamp* inputTime,
        void* outputData,       // AudioBufferList*
        CoreAudioNative.AudioTimeStamp* outputTime,
        void* clientData)
    {
        // clientData is the pinned _selfHandle registered with the proc.
        var self = (CoreAudioOutput)GCHandle.FromIntPtr((nint)clientData).Target!;
        self.Render(outputData);
        return 0;
    }

    private void Render(void* outputData)
    {
        if (*(uint*)outputData == 0) // mNumberBuffers
        {
            return;
        }
        // Only the first buffer is rendered: interleaved floats, as the device lays them out.
        CoreAudioNative.AudioBuffer* buffer0 =
            (CoreAudioNative.AudioBuffer*)((byte*)outputData + CoreAudioNative.BufferListBuffersOffset);
        int deviceChannels = (int)buffer0->NumberChannels;
        int frames = (int)buffer0->DataByteSize / (deviceChannels * sizeof(float));
        float* data = buffer0->Data;

        long read = _read;
        int rendered = (int)Math.Min(Volatile.Read(in _written) - read, frames);
        float gain = Volatile.Read(in _gain);
        float leftPeak = 0f;
        float rightPeak = 0f;
        for (int f = 0; f < rendered; f++)
        {
            int slot = (int)((read + f) % QueueFrames) * _channels;
            float* frame = data + f * deviceChannels;
            // Recording channels map onto device channels in order; device channels beyond the
            // recording's stay silent.
            for (int c = 0; c < deviceChannels; c++)
            {
                frame[c] = c < _channels ? _queue[slot + c] * gain : 0f;
            }
            leftPeak = Math.Max(leftPeak, Math.Abs(_queue[slot] * gain));
            rightPeak = Math.Max(rightPeak, Math.Abs(_queue[slot + 1] * gain));
        }
        // A queue that runs dry (the end of the recording, or a decoder behind) renders silence
        // for the rest of the buffer, and the playhead does not count those frames.
        new Span<float>(data + rendered * deviceChannels, (frames - rendered) * deviceChannels).Clear();

        Volatile.Write(ref _read, read + rendered);
        Volatile.Write(ref _playhead, _playhead + rendered);
        RaisePeak(ref _leftPeak, leftPeak);
        RaisePeak(ref _rightPeak, rightPeak);
    }

    /// <summary>Lifts a published peak to <paramref name="value"/> if that is higher.</summary>
    private static void RaisePeak(ref float peak, float value)
    {
        float seen = Volatile.Read(in peak);
        // A drain between the read and the exchange makes the exchange fail, and the loop retries
        // against the drained value.
        while (value > seen)
        {
            float prior = Interlocked.CompareExchange(ref peak, value, seen);
            if (prior == seen)
            {
                return;
            }
            seen = prior;
        }
    }
}
