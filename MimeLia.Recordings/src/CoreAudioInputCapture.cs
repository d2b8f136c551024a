using System.Buffers.Binary;
using System.Runtime.InteropServices;

namespace MimeLia.Recordings;

/// <summary>
/// A lossless, continuously clocked stereo tap of the macOS default audio input.
///
/// CoreAudio owns the device's hardware sample clock, and every input buffer arrives stamped with
/// that clock's sample time. This class copies the two operator-selected input channels verbatim
/// (32-bit float to 32-bit float, no gain, no dither, no resample) into contiguous buffers through
/// an assignable <see cref="CaptureBlockHandler"/>, and anchors the clock
/// so the capture engine can read "now" in the same timebase any moment afterwards.
/// </summary>
/// <remarks>
/// Real-time safety: the IO proc runs on CoreAudio's high-priority audio thread. It copies plain
/// floats, computes peaks, and forwards the block through the installed
/// <see cref="CaptureBlockHandler"/>. It performs no allocation on the pass-through path, holds no
/// lock, and throws nothing managed.
/// </remarks>
public sealed unsafe partial class CoreAudioInputCapture : ICaptureSource, IDisposable
{
    // IO-proc-local working state. Touched only on the audio thread after ioProc starts, so these
    // need no synchronization with one another; readers elsewhere use the Volatile/Interlocked
    // publications described on the members below.
    private readonly float[] _stereoScratch = new float[16384]; // 8192 frames of interleaved stereo
    /// <summary>
    /// The AudioObjectID resolved at open time. Start, stop and IO-proc teardown all address this
    /// device, even if the system default input changes later.
    /// </summary>
    private readonly uint _device;
    private readonly int _leftChannelIndex;
    private readonly int _rightChannelIndex;
    /// <summary>
    /// Seconds per mach_absolute_time tick. With a timebase of 1/1, one tick is 1e-9 s.
    /// </summary>
    private readonly double _machTicksToSeconds; // host ticks -> seconds via mach_timebase_info

    // Discontinuity log. The IO proc publishes by writing the data slots BEFORE incrementing
    // _discontinuityCount (volatile), so a reader that observes the count sees fully written
    // entries. A single IO proc guarantees there is at most one writer.
    private const int MaxDiscontinuities = 128;
    /// <summary>
    /// Recording-frame position at which each gap was detected. Valid only for entries below
    /// _discontinuityCount.
    /// </summary>
    private readonly long[] _discontinuityIndex = new long[MaxDiscontinuities];
    private readonly long[] _discontinuitySkipped = new long[MaxDiscontinuities];

    /// <summary>
    /// Pins this instance for the IO proc's clientData. It must stay allocated until the IO proc
    /// can no longer run.
    /// </summary>
    private GCHandle _selfHandle;
    private nint _procId;
    private CaptureBlockHandler? _handler;
    private bool _started;
    private bool _disposed;
    /// <summary>
    /// Published with Interlocked.Exchange only after every chunk of a buffer has gone to the
    /// handler. TotalFrames therefore never counts frames not yet delivered.
    /// </summary>
    private long _totalFrames; // written only by the IO proc
    private float _leftPeak;   // written only by the IO proc (Volatile)
    private float _rightPeak;  // written only by the IO proc (Volatile)
    /// <summary>
    /// Keeps counting past MaxDiscontinuities. Readers clamp it with Math.Min.
    /// </summary>
    private int _discontinuityCount;

    // First sample time ever observed; 0-index origin. NaN until the first buffer arrives.
    // Written once, by the IO proc, before any reader can observe running capture.
    private double _originSampleTime = double.NaN;

    // The next sample time this capture session expects relative to the earlier buffers. NaN until the
    // first buffer arrives.
    private double _expectedNextSampleTime = double.NaN;

    // Timing anchor for SamplePositionNow, published as a seqlock: the IO proc bumps _anchorVersion
    // to an odd number, writes the triple, and bumps it back to even. The writer is the audio thread;
    // readers are other threads.
    private long _anchorVersion;
    /// <summary>
    /// These three fields form one unit, guarded by _anchorVersion. Read them only inside the
    /// seqlock retry loop.
    /// </summary>
    private double _anchorSampleTime;
    private ulong _anchorHostTime;
    private double _anchorRateScalar;

    private CoreAudioInputCapture(
        uint device,
        string deviceName,
        int sampleRate,
        int inputChannels,
        int slateOffsetSamples,
        int leftChannelIndex,
        int rightChannelIndex,
        double machTicksToSeconds)
    {
        _device = device;
        DeviceName = deviceName;
        SampleRate = sampleRate;
        InputChannelCount = inputChannels;
        SlateOffsetSamples = slateOffsetSamples;
        _leftChannelIndex = leftChannelIndex;
        _rightChannelIndex = rightChannelIndex;
        _machTicksToSeconds = machTicksToSeconds;
    }

    /// <summary>The current default input device's display name.</summary>
    public string DeviceName { get; }

    /// <summary>The device's nominal sample rate in Hz (truncated to an int; rates are whole here).</summary>
    public int SampleRate { get; }

    /// <summary>The device's total input channel count across all of its streams (informational).</summary>
    public int InputChannelCount { get; }

    /// <summary>Device latency plus safety offset plus the first input stream's latency, in samples.</summary>
    public int SlateOffsetSamples { get; }

    /// <summary>Frames captured so far (0-indexed against the device sample clock). Safe from any thread.</summary>
    public long TotalFrames => Interlocked.Read(in _totalFrames);

    /// <summary>Largest absolute left-channel sample in the most recent input buffer. Safe from any thread.</summary>
    public float LeftPeak => Volatile.Read(in _leftPeak);

    /// <summary>Largest absolute right-channel sample in the most recent input buffer. Safe from any thread.</summary>
    public float RightPeak => Volatile.Read(in _rightPeak);

    /// <summary>
    /// Resolves the current default input device and reads everything needed to register an IO proc,
    /// without starting anything (so a bad channel index fails fast instead of mid-record).
    /// </summary>
    public static CoreAudioInputCapture OpenDefaultInput(int leftChannelIndex, int rightChannelIndex)
    {
        // Device id 0 means there is no default input device. That case is rejected below.
        uint device = CoreAudioNative.GetProperty<uint>(
            CoreAudioNative.SystemObject,
            CoreAudioNative.PropertyDefaultInputDevice,
            CoreAudioNative.ScopeGlobal);
        if (device == 0)
        {
            throw new InvalidOperationException("macOS reports no default input device.");
        }

        string name = GetDeviceName(device);
        double sampleRate = CoreAudioNative.GetProperty<double>(
            device,
            CoreAudioNative.PropertyNominalSampleRate,
            CoreAudioNative.ScopeGlobal);
        (int inputChannels, int firstBufferChannels) = GetInputStreamLayout(device);

        // Only buffer 0 of the IO proc's AudioBufferList is read, so both indices must fall inside
        // its channel count. For example, with a 2-channel first buffer, index 2 throws here
        // rather than on the audio thread.
        int highestChannel = Math.Max(leftChannelIndex, rightChannelIndex);
        if (highestChannel >= firstBufferChannels)
        {
            throw new InvalidOperationException(
                $"Input device '{name}' carries {firstBufferChannels} channels in its first interleaved buffer " +
                $"({inputChannels} total across all input streams); channel index {highestChannel} is not capturable.");
        }

        // All three latencies are in frames at the device rate. For example, 32 + 16 + 48 gives a
        // 96-sample slate offset.
        uint deviceLatency = CoreAudioNative.GetProperty<uint>(
            device, CoreAudioNative.PropertyLatency, CoreAudioNative.ScopeInput);
        uint safetyOffset = CoreAudioNative.GetProperty<uint>(
            device, CoreAudioNative.PropertySafetyOffset, CoreAudioNative.ScopeInput);
        uint streamLatency = GetFirstInputStreamLatency(device);

        CoreAudioNative.MachTimebaseInfo timebase;
        CoreAudioNative.MachTimebaseInfoGet(&timebase);
        // Numer/Denom gives nanoseconds per tick, and dividing by 1e9 converts that to seconds per
        // tick. A timebase of 125/3 gives about 4.17e-8 s per tick.
        double machTicksToSeconds = ((double)timebase.Numer / timebase.Denom) / 1e9;

        return new CoreAudioInputCapture(
            device,
            name,
            (int)sampleRate,
            inputChannels,
            (int)(deviceLatency + safetyOffset + streamLatency),
            leftChannelIndex,
            rightChannelIndex,
            machTicksToSeconds);
    }

    /// <summary>
    /// Installs <paramref name="handler"/>, registers the IO proc with the device and starts it.
    /// Blocks then arrive on CoreAudio's audio thread until <see cref="StopCapture"/>.
    /// </summary>
    public void StartCapture(CaptureBlockHandler handler)
    {
        // The handler is in place before the device starts, so the first buffer already reaches it.
        _handler = handler;
        _selfHandle = GCHandle.Alloc(this);
        nint procId;
        int status = CoreAudioNative.CreateIoProcId(
            _device,
            (nint)(delegate* unmanaged<uint, CoreAudioNative.AudioTimeStamp*, void*, CoreAudioNative.AudioTimeStamp*, void*, CoreAudioNative.AudioTimeStamp*, void*, int>)&IoProc,
            (void*)GCHandle.ToIntPtr(_selfHandle),
            &procId);
        if (status != 0)
        {
            _selfHandle.Free();
            throw new InvalidOperationException($"IO proc registration failed with OSStatus {status}.");
        }
        _procId = procId;

        status = CoreAudioNative.DeviceStart(_device, _procId);
        if (status != 0)
        {
            // The proc never ran, so it can be unregistered and the handle released at once.
            CoreAudioNative.DestroyIoProcId(_device, _procId);
            _selfHandle.Free();
            throw new InvalidOperationException($"Device start failed with OSStatus {status}.");
        }
        _started = true;
    }

    /// <summary>
    /// Stops the device and unregisters the IO proc. Because this waits for an in-flight IO-proc
    /// callback to finish, no audio callback is running once it returns. Safe to call when capture
    /// never started, and idempotent.
    /// </summary>
    public void StopCapture()
    {
        // _started is the only guard, so repeated calls and calls before any start return here
        // without touching CoreAudio.
        if (!_started)
        {
            return;
        }

        // Stop first, then destroy the proc, then free the handle. Freeing earlier would leave a
        // running IO proc dereferencing a released GCHandle.
        CoreAudioNative.DeviceStop(_device, _procId);
        CoreAudioNative.DestroyIoProcId(_device, _procId);
        _selfHandle.Free();
        _started = false;
    }

    /// <summary>
    /// Read of "now" in the capture timebase: project the device sample clock
    /// forward from the most recent IO buffer by elapsed host time. Lock-free (seqlock read),
    /// so safe from any thread.
    /// </summary>
    /// <returns>
    /// Frames since capture start, per the device sample clock, extrapolated forward by
    /// host-time elapsed since the last buffer. 0 before the first buffer
    /// arrives (no anchor yet).
    /// </returns>
    public long SamplePositionNow()
    {
        double anchorSample;
        ulong anchorHostTime;
        double rateScalar;
        long version;
        do
        {
            // Version 0 means no anchor has ever been published, because the writer only moves the
            // version upward.
            version = Interlocked.Read(in _anchorVersion);
            if (version == 0)
            {
                return 0; // no buffers yet
            }
            // These plain reads can tear against a concurrent write. The version recheck below
            // discards any such result.
            anchorSample = _anchorSampleTime;
            anchorHostTime = _anchorHostTime;
            rateScalar = _anchorRateScalar;
        }
        // Retry while a write is mid-flight (odd) or the anchor changed underneath the reads.
        while ((version & 1) != 0 || version != Interlocked.Read(in _anchorVersion));

        // The subtraction is unsigned. The host clock is monotonic, so it does not wrap for host
        // times read after the anchor.
        double hostSeconds = (CoreAudioNative.MachAbsoluteTime() - anchorHostTime) * _machTicksToSeconds;
        // Project forward with the rate scalar rather than by 1:1: the device's *actual* clock rate
        // drifts from nominal. The scalar is actual over nominal host ticks per sample, so it divides.
        return (long)(anchorSample + (hostSeconds * SampleRate / rateScalar) - _originSampleTime);
    }

    /// <summary>
    /// Discontinuity positions recorded so far, in recording frames, plus the
    /// skipped-frame count of each gap. Safe to call from any thread after
    /// <see cref="StopCapture"/>.
    /// </summary>
    public IReadOnlyList<RecordingDiscontinuity> GetDiscontinuities()
    {
        // The count can exceed the array size once the cap is passed. Clamp it so only the written
        // slots are read.
        int count = Math.Min(Volatile.Read(in _discontinuityCount), MaxDiscontinuities);
        RecordingDiscontinuity[] discontinuities = new RecordingDiscontinuity[count];
        for (int i = 0; i < count; i++)
        {
            // Entries are copied into a fresh array, so the result does not change as later gaps
            // arrive.
            discontinuities[i] = new RecordingDiscontinuity(_discontinuityIndex[i], _discontinuitySkipped[i]);
        }
        return discontinuities;
    }

    /// <inheritdoc />
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // StopCapture is idempotent, so disposing after an explicit stop is harmless.
        StopCapture();
        _disposed = true;
    }

    // --- audio thread --------------------------------------------------------------------------

    [UnmanagedCallersOnly]
    private static unsafe int IoProc(
        uint device,            // AudioObjectID
        CoreAudioNative.AudioTimeStamp* now,               // current time
        void* inputData,        // const AudioBufferList*
        CoreAudioNative.AudioTimeStamp* inputTime,         // input (hardware) timestamp
        void* outputData,       // AudioBufferList* (unused: no output scope)
        CoreAudioNative.AudioTimeStamp* outputTime,        // output timestamp (unused)
        void* clientData)
    {
        // clientData is the pinned _selfHandle registered with the proc. It is valid while
        // _started holds.
        var self = (CoreAudioInputCapture)GCHandle.FromIntPtr((nint)clientData).Target!;
        self.HandleBuffers(inputData, inputTime);
        // The IO proc always reports noErr. Skipped or rejected buffers are signalled only through
        // the discontinuity log.
        return 0;
    }

    private void HandleBuffers(void* inputData, CoreAudioNative.AudioTimeStamp* inputTime)
    {
        // An empty buffer list carries no frames. Returning here leaves the origin, expected time
        // and anchor untouched.
        if (*(uint*)inputData == 0) // mNumberBuffers
        {
            return;
        }
        // AudioBufferList layout is fixed across supported macOS releases: mNumberBuffers @ 0
        // (pad to 8), then AudioBuffer [ mNumberChannels, mDataByteSize, mData ].
        CoreAudioNative.AudioBuffer* buffer0 = (CoreAudioNative.AudioBuffer*)((byte*)inputData + CoreAudioNative.BufferListBuffersOffset);
        int channels = (int)buffer0->NumberChannels;
        // Interleaved floats, so bytes / (channels * 4) gives frames. For example, 4096 bytes
        // across 2 channels is 512 frames.
        int frames = (int)buffer0->DataByteSize / (channels * sizeof(float));
        float* data = buffer0->Data;
        double bufferSampleTime = inputTime->SampleTime;

        // A buffer rejected here advances no clock state. If audio resumes, the next buffer is
        // therefore logged as a gap.
        if (channels <= Math.Max(_leftChannelIndex, _rightChannelIndex))
        {
            return; // defensive: device reconfigured out from under us
        }

        // First observation of device clock time: anchor the 0-index origin here.
        if (double.IsNaN(_originSampleTime))
        {
            // The origin is set once. Every later sample time is reported relative to it, so the
            // first captured frame is index 0.
            _originSampleTime = bufferSampleTime;
        }
        else if (!double.IsNaN(_expectedNextSampleTime) && Math.Abs(bufferSampleTime - _expectedNextSampleTime) > 0.5)
        {
            // At least one frame is missing wholesale (device restart / overload).
            int index = _discontinuityCount;
            // The data slots are written before the count is published. A reader seeing count n
            // therefore sees n complete entries.
            if (index < MaxDiscontinuities)
            {
                _discontinuityIndex[index] = _totalFrames;
                // A negative value is possible if the clock moved backwards, because the
                // difference is signed.
                _discontinuitySkipped[index] = (long)(bufferSampleTime - _expectedNextSampleTime);
            }
            else
            {
                // Past the cap: fold this gap into the last retained entry's skipped count so the
                // total is still conserved (total = frames kept + Σ skipped).
                _discontinuitySkipped[MaxDiscontinuities - 1] += (long)(bufferSampleTime - _expectedNextSampleTime);
            }
            Volatile.Write(ref _discontinuityCount, index + 1);
        }

        // Set before the capture loop so the next buffer's gap check uses this buffer's end,
        // whether or not the handler is installed.
        _expectedNextSampleTime = bufferSampleTime + frames;

        // Publish the timing anchor (seqlock): odd version while the triple is inconsistent.
        // Three sequential 8-byte stores, not one atomic quad-word write — a
        // reader between the first and last store would pair next-buffer values from one field with
        // stale values from another. The seqlock gives readers a retry instead.
        Interlocked.Increment(ref _anchorVersion);
        // The anchor is the buffer's first-frame time, not its end. SamplePositionNow extrapolates
        // from this point.
        _anchorSampleTime = bufferSampleTime;
        _anchorHostTime = inputTime->HostTime;
        _anchorRateScalar = inputTime->RateScalar;
        Interlocked.Increment(ref _anchorVersion);

        // Capture: select just the two operator-assigned channels and compact them into the
        // scratch interleaved stereo (L,R,L,R). Done in chunks sized to the scratch buffer
        // because it is not sized for a whole input buffer.
        long blockFirstFrame = _totalFrames;
        // Locals let the hot loop avoid repeated field loads through the instance.
        int left = _leftChannelIndex;
        int right = _rightChannelIndex;
        int framesDone = 0;
        // Peaks restart at zero for every buffer, so LeftPeak and RightPeak reflect only the
        // latest buffer.
        float leftPeak = 0f;
        float rightPeak = 0f;
        while (framesDone < frames)
        {
            // The scratch holds 8192 stereo frames. A 10000-frame buffer is sent as 8192 frames,
            // then 1808 frames, at first frames blockFirstFrame and blockFirstFrame + 8192.
            int chunk = Math.Min(frames - framesDone, _stereoScratch.Length / 2);
            for (int f = 0; f < chunk; f++)
            {
                // The frame stride is the device's full channel count in buffer 0, not 2.
                float* frame = data + ((framesDone + f) * channels);
                float l = frame[left];
                float r = frame[right];
                _stereoScratch[f * 2] = l;
                _stereoScratch[f * 2 + 1] = r;
                float lAbs = Math.Abs(l);
                if (lAbs > leftPeak) leftPeak = lAbs;
                float rAbs = Math.Abs(r);
                if (rAbs > rightPeak) rightPeak = rAbs;
            }
            // The span aliases the reused scratch. A handler that keeps data beyond the call must
            // copy it.
            _handler?.Invoke(blockFirstFrame + framesDone, _stereoScratch.AsSpan(0, chunk * 2));
            framesDone += chunk;
        }

        // Peaks are published before the frame count, each as a separate write. No reader gets
        // them as one atomic pair.
        Volatile.Write(ref _leftPeak, leftPeak);
        Volatile.Write(ref _rightPeak, rightPeak);
        Interlocked.Exchange(ref _totalFrames, blockFirstFrame + frames);
    }

    // --- CoreAudio queries ---------------------------------------------------------------------

    private static string GetDeviceName(uint device)
    {
        CoreAudioNative.PropertyAddress address = new()
        {
            Selector = CoreAudioNative.PropertyDeviceName,
            Scope = CoreAudioNative.ScopeGlobal,
            Element = 0,
        };
        // The name is read into a fixed 256-byte stack buffer with no size query first.
        Span<byte> buffer = stackalloc byte[256];
        uint dataSize = (uint)buffer.Length;
        int status;
        fixed (byte* bufferPointer = buffer)
        {
            status = CoreAudioNative.GetPropertyData(device, &address, 0, null, &dataSize, bufferPointer);
        }
        // A nonzero OSStatus throws. Opening a device therefore fails if its name cannot be read.
        if (status != 0)
        {
            throw new InvalidOperationException($"Device name query failed with OSStatus {status}.");
        }
        fixed (byte* bufferPointer = buffer)
        {
            // The string is read up to the first NUL in the buffer.
            return Marshal.PtrToStringUTF8((nint)bufferPointer) ?? "?";
        }
    }

    /// <summary>
    /// Reads the device's input stream configuration: the channels of all its input buffers
    /// together, and those of buffer 0, the only one the IO proc reads.
    /// </summary>
    private static (int InputChannels, int FirstBufferChannels) GetInputStreamLayout(uint device)
    {
        // The AudioBufferList grows with the stream count, so its size is asked for first.
        byte[] buffer = GetInputPropertyBytes(device, CoreAudioNative.PropertyStreamConfiguration, "Input stream configuration");
        fixed (byte* list = buffer)
        {
            // Same layout the IO proc walks: mNumberBuffers @ 0, then 16-byte AudioBuffers from
            // BufferListBuffersOffset. Only their channel counts are read; mData is empty here.
            uint bufferCount = *(uint*)list;
            CoreAudioNative.AudioBuffer* buffers = (CoreAudioNative.AudioBuffer*)(list + CoreAudioNative.BufferListBuffersOffset);
            int inputChannels = 0;
            for (uint i = 0; i < bufferCount; i++)
            {
                inputChannels += (int)buffers[i].NumberChannels;
            }
            // No buffers means no capturable channel, which OpenDefaultInput's index check rejects.
            int firstBufferChannels = bufferCount > 0 ? (int)buffers[0].NumberChannels : 0;
            return (inputChannels, firstBufferChannels);
        }
    }

    /// <summary>
    /// Latency in frames of the device's first input stream, the one carrying buffer 0.
    /// </summary>
    private static uint GetFirstInputStreamLatency(uint device)
    {
        byte[] streams = GetInputPropertyBytes(device, CoreAudioNative.PropertyStreams, "Input streams");
        // The slate offset counts this latency, so a device without an input stream cannot be
        // opened rather than silently losing it.
        if (streams.Length < sizeof(uint))
        {
            throw new InvalidOperationException($"Input device {device} reports no input stream.");
        }
        // A stream's latency is a property of the stream object itself, read in the global scope.
        return CoreAudioNative.GetProperty<uint>(
            MemoryMarshal.Read<uint>(streams), CoreAudioNative.PropertyLatency, CoreAudioNative.ScopeGlobal);
    }

    /// <summary>
    /// Reads a variable-size input-scope property of the device: its size first, then its bytes.
    /// A nonzero OSStatus from either query throws, naming <paramref name="what"/>.
    /// </summary>
    private static byte[] GetInputPropertyBytes(uint device, uint selector, string what)
    {
        CoreAudioNative.PropertyAddress address = new()
        {
            Selector = selector,
            Scope = CoreAudioNative.ScopeInput,
            Element = 0,
        };
        uint dataSize;
        int status = CoreAudioNative.GetPropertyDataSize(device, &address, 0, null, &dataSize);
        if (status != 0)
        {
            throw new InvalidOperationException($"{what} size query failed with OSStatus {status}.");
        }
        byte[] data = new byte[dataSize];
        fixed (byte* bytes = data)
        {
            status = CoreAudioNative.GetPropertyData(device, &address, 0, null, &dataSize, bytes);
        }
        if (status != 0)
        {
            throw new InvalidOperationException($"{what} query failed with OSStatus {status}.");
        }
        return data;
    }
}
