/*
 * A stand-in for CoreAudio's HAL and libSystem's clock on Linux, so MimeLia's capture and
 * playback run here. Not a rebuild of CoreAudio: it serves only the calls and properties the
 * project asks for, with one default input device and one default output device. Starting a
 * device runs its IO proc on a thread of the stand-in, 512 frames at a time, paced in real time.
 * The input plays the raw interleaved float32 stereo file named by MIMELIA_COREAUDIO_INPUT
 * (silence when unset or past its end); the output appends what the IO proc rendered to the
 * file named by MIMELIA_COREAUDIO_OUTPUT (dropped when unset).
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>

#define FOURCC(a, b, c, d) (((uint32_t)(a) << 24) | ((uint32_t)(b) << 16) | ((uint32_t)(c) << 8) | (uint32_t)(d))

/* OSStatus values, as CoreAudio spells them. */
#define kAudioHardwareUnspecifiedError FOURCC('w', 'h', 'a', 't')
#define kAudioHardwareUnknownPropertyError FOURCC('w', 'h', 'o', '?')
#define kAudioHardwareBadPropertySizeError FOURCC('!', 's', 'i', 'z')
#define kAudioHardwareBadObjectError FOURCC('!', 'o', 'b', 'j')
#define kAudioHardwareIllegalOperationError FOURCC('n', 'o', 'p', 'e')

#define kAudioObjectSystemObject 1
#define kAudioHardwarePropertyDefaultInputDevice FOURCC('d', 'I', 'n', ' ')
#define kAudioHardwarePropertyDefaultOutputDevice FOURCC('d', 'O', 'u', 't')
#define kAudioDevicePropertyDeviceName FOURCC('n', 'a', 'm', 'e')
#define kAudioDevicePropertyNominalSampleRate FOURCC('n', 's', 'r', 't')
#define kAudioDevicePropertyLatency FOURCC('l', 't', 'n', 'c')
#define kAudioDevicePropertySafetyOffset FOURCC('s', 'a', 'f', 't')
#define kAudioDevicePropertyStreamConfiguration FOURCC('s', 'l', 'a', 'y')
#define kAudioDevicePropertyStreams FOURCC('s', 't', 'm', '#')
#define kAudioObjectPropertyScopeGlobal FOURCC('g', 'l', 'o', 'b')
#define kAudioDevicePropertyScopeInput FOURCC('i', 'n', 'p', 't')
#define kAudioDevicePropertyScopeOutput FOURCC('o', 'u', 't', 'p')

/* kAudioTimeStampSampleTimeValid | kAudioTimeStampHostTimeValid | kAudioTimeStampRateScalarValid */
#define kTimeStampFlags 7u

#define FRAMES_PER_BUFFER 512
#define CHANNELS 2

typedef uint32_t AudioObjectID;

typedef struct
{
    uint32_t mSelector;
    uint32_t mScope;
    uint32_t mElement;
} AudioObjectPropertyAddress;

typedef struct
{
    uint32_t mNumberChannels;
    uint32_t mDataByteSize;
    void *mData;
} AudioBuffer;

/* mNumberBuffers is padded to 8 bytes by the pointer inside AudioBuffer. */
typedef struct
{
    uint32_t mNumberBuffers;
    AudioBuffer mBuffers[1];
} AudioBufferList;

typedef struct
{
    int16_t mSubframes;
    int16_t mSubframeDivisor;
    uint32_t mCounter;
    uint32_t mType;
    uint32_t mFlags;
    int16_t mHours;
    int16_t mMinutes;
    int16_t mSeconds;
    int16_t mFrames;
} SMPTETime;

typedef struct
{
    double mSampleTime;
    uint64_t mHostTime;
    double mRateScalar;
    uint64_t mWordClockTime;
    SMPTETime mSMPTETime;
    uint32_t mFlags;
    uint32_t mReserved;
} AudioTimeStamp;

typedef struct
{
    uint32_t numer;
    uint32_t denom;
} mach_timebase_info_data_t;

typedef int (*AudioDeviceIOProc)(AudioObjectID device, const AudioTimeStamp *now,
    const AudioBufferList *inputData, const AudioTimeStamp *inputTime,
    AudioBufferList *outputData, const AudioTimeStamp *outputTime, void *clientData);

/* One device of each direction. Latencies are in frames at the device rate. */
typedef struct
{
    AudioObjectID id;
    AudioObjectID streamId;
    uint32_t scope; /* the scope its streams, latency and safety offset answer in */
    const char *name;
    double nominalRate;
    uint32_t latency;
    uint32_t safetyOffset;
    uint32_t streamLatency;
} Device;

static Device s_devices[2] = {
    { 40, 42, kAudioDevicePropertyScopeInput, "MimeLia Stand-in Input", 48000.0, 32, 16, 48 },
    { 41, 43, kAudioDevicePropertyScopeOutput, "MimeLia Stand-in Output", 48000.0, 24, 8, 40 },
};

/* An AudioDeviceIOProcID points at one of these. */
typedef struct
{
    Device *device;
    AudioDeviceIOProc proc;
    void *clientData;
    pthread_t thread;
    int running;        /* a thread exists that Stop must end */
    volatile int stop;  /* asks the thread to end after its current buffer */
    FILE *file;         /* input source or output sink, NULL for silence / drop; the thread closes it */
} IoProc;

uint64_t mach_absolute_time(void)
{
    struct timespec ts;
    clock_gettime(CLOCK_MONOTONIC, &ts);
    return (uint64_t)ts.tv_sec * 1000000000u + (uint64_t)ts.tv_nsec;
}

int mach_timebase_info(mach_timebase_info_data_t *info)
{
    /* Host ticks are nanoseconds. */
    info->numer = 1;
    info->denom = 1;
    return 0;
}

static Device *find_device(AudioObjectID id)
{
    for (int i = 0; i < 2; i++)
    {
        if (s_devices[i].id == id)
        {
            return &s_devices[i];
        }
    }
    return NULL;
}

static Device *find_stream_device(AudioObjectID id)
{
    for (int i = 0; i < 2; i++)
    {
        if (s_devices[i].streamId == id)
        {
            return &s_devices[i];
        }
    }
    return NULL;
}

/*
 * Resolves one property to the bytes that answer it. Returns 0 and sets *data and *size, or an
 * error status. The stream configuration is written into *list, which the caller provides.
 */
static int lookup(AudioObjectID object, const AudioObjectPropertyAddress *address,
    const void **data, uint32_t *size, AudioBufferList *list)
{
    uint32_t selector = address->mSelector;
    if (object == kAudioObjectSystemObject)
    {
        if (selector == kAudioHardwarePropertyDefaultInputDevice)
        {
            *data = &s_devices[0].id;
            *size = sizeof(AudioObjectID);
            return 0;
        }
        if (selector == kAudioHardwarePropertyDefaultOutputDevice)
        {
            *data = &s_devices[1].id;
            *size = sizeof(AudioObjectID);
            return 0;
        }
        return kAudioHardwareUnknownPropertyError;
    }

    /* A stream answers only its latency, in any scope. */
    Device *device = find_stream_device(object);
    if (device != NULL)
    {
        if (selector == kAudioDevicePropertyLatency)
        {
            *data = &device->streamLatency;
            *size = sizeof(uint32_t);
            return 0;
        }
        return kAudioHardwareUnknownPropertyError;
    }

    device = find_device(object);
    if (device == NULL)
    {
        return kAudioHardwareBadObjectError;
    }
    /* Name and rate are device-wide; the rest belong to the device's own direction. */
    if (selector == kAudioDevicePropertyDeviceName)
    {
        *data = device->name;
        *size = (uint32_t)strlen(device->name) + 1;
        return 0;
    }
    if (selector == kAudioDevicePropertyNominalSampleRate)
    {
        *data = &device->nominalRate;
        *size = sizeof(double);
        return 0;
    }
    int ownScope = address->mScope == device->scope;
    if (selector == kAudioDevicePropertyStreams && (ownScope || address->mScope == kAudioObjectPropertyScopeGlobal))
    {
        *data = &device->streamId;
        *size = sizeof(AudioObjectID);
        return 0;
    }
    if (!ownScope)
    {
        return kAudioHardwareUnknownPropertyError;
    }
    if (selector == kAudioDevicePropertyLatency)
    {
        *data = &device->latency;
        *size = sizeof(uint32_t);
        return 0;
    }
    if (selector == kAudioDevicePropertySafetyOffset)
    {
        *data = &device->safetyOffset;
        *size = sizeof(uint32_t);
        return 0;
    }
    if (selector == kAudioDevicePropertyStreamConfiguration)
    {
        /* One interleaved stereo buffer; the layout query carries no data. */
        memset(list, 0, sizeof(*list));
        list->mNumberBuffers = 1;
        list->mBuffers[0].mNumberChannels = CHANNELS;
        *data = list;
        *size = sizeof(*list);
        return 0;
    }
    return kAudioHardwareUnknownPropertyError;
}

int AudioObjectGetPropertyDataSize(AudioObjectID object, const AudioObjectPropertyAddress *address,
    uint32_t qualifierSize, const void *qualifier, uint32_t *outSize)
{
    const void *data;
    AudioBufferList list;
    (void)qualifierSize;
    (void)qualifier;
    return lookup(object, address, &data, outSize, &list);
}

int AudioObjectGetPropertyData(AudioObjectID object, const AudioObjectPropertyAddress *address,
    uint32_t qualifierSize, const void *qualifier, uint32_t *ioSize, void *outData)
{
    const void *data;
    uint32_t size;
    AudioBufferList list;
    (void)qualifierSize;
    (void)qualifier;
    int status = lookup(object, address, &data, &size, &list);
    if (status != 0)
    {
        return status;
    }
    /* *ioSize comes in as the caller's capacity and goes back as the bytes written. */
    if (*ioSize < size)
    {
        return kAudioHardwareBadPropertySizeError;
    }
    memcpy(outData, data, size);
    *ioSize = size;
    return 0;
}

int AudioObjectSetPropertyData(AudioObjectID object, const AudioObjectPropertyAddress *address,
    uint32_t qualifierSize, const void *qualifier, uint32_t size, const void *data)
{
    (void)qualifierSize;
    (void)qualifier;
    /* Only a device's nominal rate is settable. A running proc keeps the rate it started with. */
    Device *device = find_device(object);
    if (device == NULL)
    {
        return kAudioHardwareBadObjectError;
    }
    if (address->mSelector != kAudioDevicePropertyNominalSampleRate)
    {
        return kAudioHardwareUnknownPropertyError;
    }
    if (size != sizeof(double) || !(*(const double *)data > 0))
    {
        return kAudioHardwareBadPropertySizeError;
    }
    device->nominalRate = *(const double *)data;
    return 0;
}

int AudioDeviceCreateIOProcID(AudioObjectID device, AudioDeviceIOProc proc, void *clientData, IoProc **outId)
{
    Device *found = find_device(device);
    if (found == NULL)
    {
        return kAudioHardwareBadObjectError;
    }
    IoProc *io = calloc(1, sizeof(IoProc));
    io->device = found;
    io->proc = proc;
    io->clientData = clientData;
    *outId = io;
    return 0;
}

static void fill_stamp(AudioTimeStamp *stamp, double sampleTime, uint64_t hostTime)
{
    memset(stamp, 0, sizeof(*stamp));
    stamp->mSampleTime = sampleTime;
    stamp->mHostTime = hostTime;
    stamp->mRateScalar = 1.0;
    stamp->mFlags = kTimeStampFlags;
}

static void sleep_until(uint64_t hostTime)
{
    struct timespec ts = { (time_t)(hostTime / 1000000000u), (long)(hostTime % 1000000000u) };
    while (clock_nanosleep(CLOCK_MONOTONIC, TIMER_ABSTIME, &ts, NULL) != 0)
    {
    }
}

/*
 * The device's IO thread. Buffer k covers sample times [512k, 512k + 512) and its first frame
 * sits at host time start + 512k / rate. An input buffer is handed over once its last frame
 * has arrived; an output buffer is asked for when its first frame is due. Deadlines are
 * absolute, so the pacing doesn't drift.
 */
static void *io_thread(void *arg)
{
    IoProc *io = arg;
    FILE *file = io->file;
    int isInput = io->device->scope == kAudioDevicePropertyScopeInput;
    double rate = io->device->nominalRate;
    float samples[FRAMES_PER_BUFFER * CHANNELS];
    AudioBufferList data = { 1, { { CHANNELS, sizeof(samples), samples } } };
    AudioBufferList empty = { 0, { { 0, 0, NULL } } };
    AudioTimeStamp now, stamp, none;
    memset(&none, 0, sizeof(none));
    uint64_t start = mach_absolute_time();

    for (uint64_t frames = 0; !io->stop; frames += FRAMES_PER_BUFFER)
    {
        uint64_t first = start + (uint64_t)(frames * 1e9 / rate);
        uint64_t due = isInput ? start + (uint64_t)((frames + FRAMES_PER_BUFFER) * 1e9 / rate) : first;
        sleep_until(due);
        if (io->stop)
        {
            break;
        }
        fill_stamp(&stamp, (double)frames, first);
        fill_stamp(&now, (double)(isInput ? frames + FRAMES_PER_BUFFER : frames), mach_absolute_time());
        data.mBuffers[0].mDataByteSize = sizeof(samples);
        if (isInput)
        {
            size_t got = file != NULL ? fread(samples, sizeof(float), FRAMES_PER_BUFFER * CHANNELS, file) : 0;
            memset(samples + got, 0, (FRAMES_PER_BUFFER * CHANNELS - got) * sizeof(float));
            io->proc(io->device->id, &now, &data, &stamp, &empty, &none, io->clientData);
        }
        else
        {
            memset(samples, 0, sizeof(samples));
            io->proc(io->device->id, &now, &empty, &none, &data, &stamp, io->clientData);
            if (file != NULL)
            {
                fwrite(samples, sizeof(float), FRAMES_PER_BUFFER * CHANNELS, file);
                fflush(file);
            }
        }
    }
    if (file != NULL)
    {
        fclose(file);
    }
    return NULL;
}

int AudioDeviceStart(AudioObjectID device, IoProc *io)
{
    /* A NULL proc starts the hardware alone, which here has nothing to run. */
    if (io == NULL || io->running)
    {
        return 0;
    }
    if (io->device->id != device)
    {
        return kAudioHardwareIllegalOperationError;
    }
    int isInput = io->device->scope == kAudioDevicePropertyScopeInput;
    const char *path = getenv(isInput ? "MIMELIA_COREAUDIO_INPUT" : "MIMELIA_COREAUDIO_OUTPUT");
    io->file = NULL;
    if (path != NULL && *path != '\0')
    {
        io->file = fopen(path, isInput ? "rb" : "ab");
        if (io->file == NULL)
        {
            return kAudioHardwareUnspecifiedError;
        }
    }
    io->stop = 0;
    if (pthread_create(&io->thread, NULL, io_thread, io) != 0)
    {
        if (io->file != NULL)
        {
            fclose(io->file);
        }
        return kAudioHardwareUnspecifiedError;
    }
    io->running = 1;
    return 0;
}

int AudioDeviceStop(AudioObjectID device, IoProc *io)
{
    (void)device;
    if (io == NULL || !io->running)
    {
        return 0;
    }
    io->stop = 1;
    io->running = 0;
    if (pthread_equal(pthread_self(), io->thread))
    {
        /* Stopped from inside its own IO proc: the thread ends once the proc returns. */
        pthread_detach(io->thread);
        return 0;
    }
    /* Once joined, no callback of this proc is running or will run. */
    pthread_join(io->thread, NULL);
    return 0;
}

int AudioDeviceDestroyIOProcID(AudioObjectID device, IoProc *io)
{
    AudioDeviceStop(device, io);
    free(io);
    return 0;
}
