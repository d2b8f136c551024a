using System.Runtime.InteropServices;

namespace MimeLia.Recordings;

/// <summary>
/// Decodes a FLAC file's audio through libFLAC: interleaved samples in order from the current
/// position, which <see cref="Seek"/> moves to any sample.
/// </summary>
/// <remarks>
/// Not thread-safe: one thread at a time reads or seeks.
/// </remarks>
internal sealed unsafe class FlacFileDecoder : IDisposable
{
    private nint _decoder;
    /// <summary>
    /// Pins this instance for the libFLAC callbacks' client data until the decoder is deleted.
    /// </summary>
    private GCHandle _selfHandle;
    /// <summary>
    /// The last decoded frame, interleaved; <see cref="Read"/> hands it out from
    /// <see cref="_pendingOffset"/> until <see cref="_pendingFrames"/> reaches zero.
    /// </summary>
    private int[] _pending = [];
    private int _pendingOffset;
    private int _pendingFrames;
    private int _channels;
    /// <summary>
    /// The sample the next decoded frame should start at. A frame that starts earlier has its
    /// leading samples dropped, so reads continue exactly where the last one ended or a seek landed.
    /// </summary>
    private long _nextSample;

    private FlacFileDecoder()
    {
    }

    /// <summary>
    /// Opens <paramref name="path"/> for decoding from sample 0. Throws
    /// <see cref="RecordingFormatException"/> when libFLAC cannot start on it.
    /// </summary>
    public static FlacFileDecoder Open(string path)
    {
        FlacFileDecoder self = new();
        self._decoder = FlacNative.StreamDecoderNew();
        if (self._decoder == 0)
        {
            throw new RecordingFormatException("libFLAC could not allocate a stream decoder.");
        }
        self._selfHandle = GCHandle.Alloc(self);

        // The metadata callback is left out (libFLAC accepts null): STREAMINFO and the RAVE blocks
        // are read by FlacMetadataReader, and each frame header carries what decoding needs.
        int status = FlacNative.StreamDecoderInitFile(
            self._decoder,
            path,
            (nint)(delegate* unmanaged<nint, FlacNative.FlacFrameHeader*, int**, nint, int>)&OnWrite,
            0,
            (nint)(delegate* unmanaged<nint, int, nint, void>)&OnError,
            GCHandle.ToIntPtr(self._selfHandle));
        if (status != 0)
        {
            self.Dispose();
            throw new RecordingFormatException($"libFLAC stream decoder could not open '{path}' (init status {status}).");
        }
        return self;
    }

    /// <summary>
    /// Fills <paramref name="interleaved"/> with whole frames from the current position and
    /// returns how many; 0 once the stream has ended. May return fewer frames than fit.
    /// </summary>
    public int Read(Span<int> interleaved)
    {
        while (_pendingFrames == 0)
        {
            if (FlacNative.StreamDecoderGetState(_decoder) == FlacNative.StreamDecoderStateEndOfStream)
            {
                return 0;
            }
            // One call decodes one metadata block or one audio frame; the write callback fills
            // _pending for a frame.
            if (FlacNative.StreamDecoderProcessSingle(_decoder) == 0)
            {
                throw new RecordingFormatException(
                    $"libFLAC stream decoder failed (state {FlacNative.StreamDecoderGetState(_decoder)}).");
            }
        }

        int frames = Math.Min(_pendingFrames, interleaved.Length / _channels);
        _pending.AsSpan(_pendingOffset, frames * _channels).CopyTo(interleaved);
        _pendingOffset += frames * _channels;
        _pendingFrames -= frames;
        return frames;
    }

    /// <summary>Moves the position to <paramref name="sample"/> (a frame index).</summary>
    public void Seek(long sample)
    {
        // Cleared before seeking: libFLAC hands the frame holding the target to the write callback
        // during seek_absolute itself.
        _pendingFrames = 0;
        _nextSample = sample;
        if (FlacNative.StreamDecoderSeekAbsolute(_decoder, (ulong)sample) == 0)
        {
            throw new RecordingFormatException(
                $"libFLAC could not seek to sample {sample} (state {FlacNative.StreamDecoderGetState(_decoder)}).");
        }
    }

    public void Dispose()
    {
        if (_decoder != 0)
        {
            // Finish closes the file; delete frees the decoder. Only then can no callback reach
            // the handle.
            FlacNative.StreamDecoderFinish(_decoder);
            FlacNative.StreamDecoderDelete(_decoder);
            _decoder = 0;
        }
        if (_selfHandle.IsAllocated)
        {
            _selfHandle.Free();
        }
    }

    [UnmanagedCallersOnly]
    private static int OnWrite(nint decoder, FlacNative.FlacFrameHeader* frame, int** buffer, nint clientData)
    {
        var self = (FlacFileDecoder)GCHandle.FromIntPtr(clientData).Target!;
        // FLAC__Frame opens with its header. libFLAC numbers frames by sample for the client, so
        // the frame's first sample is read straight from it; otherwise the frame is taken to start
        // where the last one ended.
        int blockSize = (int)frame->BlockSize;
        int channels = (int)frame->Channels;
        long firstSample = frame->NumberType == FlacNative.FrameNumberTypeSampleNumber
            ? (long)frame->Number
            : self._nextSample;
        int skip = (int)Math.Clamp(self._nextSample - firstSample, 0, blockSize);

        int frames = blockSize - skip;
        if (self._pending.Length < frames * channels)
        {
            self._pending = new int[frames * channels];
        }
        // libFLAC hands one array per channel; the reader wants them interleaved.
        for (int c = 0; c < channels; c++)
        {
            int* source = buffer[c] + skip;
            for (int f = 0; f < frames; f++)
            {
                self._pending[f * channels + c] = source[f];
            }
        }
        self._channels = channels;
        self._pendingOffset = 0;
        self._pendingFrames = frames;
        self._nextSample = firstSample + blockSize;
        return 0; // FLAC__STREAM_DECODER_WRITE_STATUS_CONTINUE
    }

    [UnmanagedCallersOnly]
    private static void OnError(nint decoder, int status, nint clientData)
    {
        // libFLAC resynchronises by itself after a damaged frame; a stream it cannot continue
        // makes process_single fail, which Read reports.
    }
}
