using System.Runtime.InteropServices;

namespace MimeLia.Recordings;

/// <summary>
/// P/Invoke surface over CoreAudio and libSystem: the HAL functions, property selectors,
/// and AudioBufferList layout constants the lossless capture path needs.
/// </summary>
internal static partial class CoreAudioNative
{
    private const string Lib = "/System/Library/Frameworks/CoreAudio.framework/CoreAudio";
    private const string SystemLib = "/usr/lib/libSystem.dylib";

    // AudioObject property selectors and scopes are four-char codes encoded high byte first.
    internal const uint SystemObject = 1; // kAudioObjectSystemObject
    internal const uint PropertyDefaultInputDevice = 0x64496E20;  // 'dIn ' kAudioHardwarePropertyDefaultInputDevice
    internal const uint PropertyDefaultOutputDevice = 0x644F7574;  // 'dOut' kAudioHardwarePropertyDefaultOutputDevice
    internal const uint PropertyDeviceName = 0x6E616D65;  // 'name' kAudioDevicePropertyDeviceName
    internal const uint PropertyNominalSampleRate = 0x6E737274;  // 'nsrt' kAudioDevicePropertyNominalSampleRate
    internal const uint PropertyLatency = 0x6C746E63;  // 'ltnc' kAudioDevicePropertyLatency
    internal const uint PropertySafetyOffset = 0x73616674;  // 'saft' kAudioDevicePropertySafetyOffset
    internal const uint PropertyStreamConfiguration = 0x736C6179;  // 'slay' kAudioDevicePropertyStreamConfiguration
    internal const uint PropertyStreams = 0x73746D23;  // 'stm#' kAudioDevicePropertyStreams (array of AudioStreamIDs)
    /// <summary>
    /// The global scope is used for device-wide properties such as name and nominal rate. Latency
    /// and safety offset are queried in the input scope.
    /// </summary>
    internal const uint ScopeGlobal = 0x676c6f62;  // 'glob' kAudioObjectPropertyScopeGlobal
    internal const uint ScopeInput = 0x696e7074;  // 'inpt' kAudioDevicePropertyScopeInput
    internal const uint ScopeOutput = 0x6f757470;  // 'outp' kAudioDevicePropertyScopeOutput

    // AudioBufferList: { UInt32 mNumberBuffers; AudioBuffer mBuffers[N]; } with
    // AudioBuffer: { UInt32 mNumberChannels; UInt32 mDataByteSize; void* mData; }
    // (16 bytes, 8-aligned on arm64/x64).
    // Capture's tap reads only buffer 0, which macOS orders first; a device layout with
    // more than one input stream relative to the selected channels is rejected at startup.
    internal const int BufferListBuffersOffset = 8;

    /// <summary>
    /// Returns an OSStatus, where 0 means success. ioSize is passed in as the buffer capacity and
    /// comes back as the bytes written.
    /// </summary>
    [LibraryImport(Lib, EntryPoint = "AudioObjectGetPropertyData")]
    internal static unsafe partial int GetPropertyData(
        uint objectId, PropertyAddress* address, uint qualifierSize, void* qualifier,
        uint* ioSize, void* outData);

    [LibraryImport(Lib, EntryPoint = "AudioObjectGetPropertyDataSize")]
    internal static unsafe partial int GetPropertyDataSize(
        uint objectId, PropertyAddress* address, uint qualifierSize, void* qualifier, uint* outSize);

    [LibraryImport(Lib, EntryPoint = "AudioObjectSetPropertyData")]
    internal static unsafe partial int SetPropertyData(
        uint objectId, PropertyAddress* address, uint qualifierSize, void* qualifier,
        uint size, void* data);

    [LibraryImport(Lib, EntryPoint = "AudioDeviceCreateIOProcID")]
    internal static unsafe partial int CreateIoProcId(uint device, nint ioProc, void* clientData, nint* outProcId);

    [LibraryImport(Lib, EntryPoint = "AudioDeviceStart")]
    internal static partial int DeviceStart(uint device, nint procId);

    [LibraryImport(Lib, EntryPoint = "AudioDeviceStop")]
    internal static partial int DeviceStop(uint device, nint procId);

    [LibraryImport(Lib, EntryPoint = "AudioDeviceDestroyIOProcID")]
    internal static partial int DestroyIoProcId(uint device, nint procId);

    /// <summary>
    /// Returns host ticks in the same timebase as AudioTimeStamp.HostTime, which is what lets
    /// SamplePositionNow extrapolate.
    /// </summary>
    [LibraryImport(SystemLib, EntryPoint = "mach_absolute_time")]
    internal static partial ulong MachAbsoluteTime();

    [LibraryImport(SystemLib, EntryPoint = "mach_timebase_info")]
    internal static unsafe partial int MachTimebaseInfoGet(MachTimebaseInfo* info);

    /// <summary>
    /// Reads one fixed-size property of an object, with no qualifier, and throws
    /// on a nonzero OSStatus.
    /// </summary>
    internal static unsafe T GetProperty<T>(uint objectId, uint selector, uint scope) where T : unmanaged
    {
        // Element 0 is the main element, so these reads cover the whole object rather than one
        // channel.
        PropertyAddress address = new()
        {
            Selector = selector,
            Scope = scope,
            Element = 0, // kAudioObjectPropertyElementMain / kAudioObjectPropertyElementMaster
        };
        T value = default;
        // The property's size must match T exactly. For example, the default input device is a
        // UInt32 and the nominal rate is a Float64.
        uint size = (uint)sizeof(T);
        int status = GetPropertyData(objectId, &address, 0, null, &size, &value);
        if (status != 0)
        {
            throw new InvalidOperationException(
                $"CoreAudio property 0x{selector:X8} query on object {objectId} failed with OSStatus {status}.");
        }
        return value;
    }

    /// <summary>
    /// Field order and widths must match CoreAudio's AudioBuffer. The IO proc reads this struct
    /// straight from native memory.
    /// </summary>
    internal struct AudioBuffer
    {
        public uint NumberChannels;  // mNumberChannels
        public uint DataByteSize;    // mDataByteSize
        public unsafe float* Data;   // mData
    }

    /// <summary>
    /// Field order must match the native AudioTimeStamp, because the IO proc dereferences a pointer
    /// to it. Only SampleTime, HostTime and RateScalar are read.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct AudioTimeStamp
    {
        public double SampleTime;       // mSampleTime
        public ulong HostTime;          // mHostTime
        public double RateScalar;       // mRateScalar
        public ulong WordClockTime;     // mWordClockTime
        public SmpteTime Smpte;         // mSMPTETime
        public uint Flags;              // mFlags
        public uint Reserved;           // mReserved
    }

    /// <summary>
    /// Filled by mach_timebase_info. Numer/Denom converts ticks to nanoseconds.
    /// </summary>
    internal struct MachTimebaseInfo
    {
        public uint Numer;
        public uint Denom;
    }

    internal struct PropertyAddress
    {
        public uint Selector;
        public uint Scope;
        public uint Element;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct SmpteTime
    {
        public short Subframes;          // mSubframes
        public short SubframeDivisor;    // mSubframeDivisor
        public uint Counter;             // mCounter
        public uint Type;                // mType
        public uint Flags;               // mFlags
        public short Hours;              // mHours
        public short Minutes;            // mMinutes
        public short Seconds;            // mSeconds
        public short Frames;             // mFrames
    }
}
