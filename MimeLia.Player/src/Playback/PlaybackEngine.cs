using System.Net;
using MimeLia.Osc;
using MimeLia.Player.Audio;
using MimeLia.Recordings;

namespace MimeLia.Player.Playback;

/// <summary>
/// Plays one recording: its FLAC audio to the default output device and its OSC track, record by
/// record as the playhead reaches each one, to the manifest's OSC port at the broadcast address.
/// </summary>
/// <remarks>
/// The playhead is the output device's count of rendered frames. A pump thread decodes ahead into
/// the device's queue and sends the records the playhead has reached, so neither decoding nor
/// sending happens on the audio thread. The transport calls and each pump pass hold one gate, so a
/// seek or stop never lands in the middle of a decode or a send.
/// </remarks>
internal sealed class PlaybackEngine : IDisposable
{
    /// <summary>Full scale of 24-bit PCM: 8388608 becomes 1.0.</summary>
    private const float PcmFullScale = 8388608f;

    /// <summary>Frames decoded per read; one FLAC frame of the encoder's default block size.</summary>
    private const int DecodeChunkFrames = 4096;

    private readonly FlacFileDecoder _decoder;
    private readonly CoreAudioOutput _output;
    private readonly OscUdpSender _sender;
    private readonly int _channels;
    private readonly int[] _decoded;
    private readonly float[] _converted;
    private readonly Thread _pump;
    /// <summary>Wakes the pump when playback starts or the queue needs filling; set on Dispose.</summary>
    private readonly AutoResetEvent _wake = new(false);
    private readonly Lock _gate = new();
    /// <summary>Guards <see cref="_relocation"/> alone, so readers never wait on a decode.</summary>
    private readonly Lock _relocationGate = new();

    private PlaybackRelocation _relocation;
    /// <summary>The next record to send. Moved by the pump and by relocations, under the gate.</summary>
    private int _cursor;
    private bool _decoderAtEnd;
    private volatile PlaybackState _state;
    private volatile Exception? _fault;
    private long _oscPacketsSent;
    private float _volume = 1f;
    private bool _muted;
    private volatile bool _disposed;

    private PlaybackEngine(
        RecordingManifest manifest,
        FlacStreamInfo streamInfo,
        IReadOnlyList<OscTrackRecord> oscTrack,
        FlacFileDecoder decoder,
        CoreAudioOutput output,
        OscUdpSender sender)
    {
        Manifest = manifest;
        TotalSamples = streamInfo.TotalSamples;
        OscTrack = oscTrack;
        _decoder = decoder;
        _output = output;
        _sender = sender;
        _channels = streamInfo.Channels;
        _decoded = new int[DecodeChunkFrames * _channels];
        _converted = new float[DecodeChunkFrames * _channels];
        // The queue is full before the first Play, so playback starts without a silent gap.
        Fill();
        _pump = new Thread(RunPump) { IsBackground = true, Name = "MimeLia playback pump" };
        _pump.Start();
    }

    public RecordingManifest Manifest { get; }

    /// <summary>The recording's length in samples per channel, from STREAMINFO.</summary>
    public long TotalSamples { get; }

    /// <summary>The recorded OSC packets, in sample order.</summary>
    public IReadOnlyList<OscTrackRecord> OscTrack { get; }

    /// <summary>
    /// The playhead: the last relocation's target plus the frames the output device has rendered
    /// since.
    /// </summary>
    public long PositionSamples => _output.Playhead;

    public PlaybackState State => _state;

    /// <summary>What put the engine in <see cref="PlaybackState.Faulted"/>; Play clears it.</summary>
    public Exception? Fault => _fault;

    /// <summary>OSC datagrams sent since the recording was loaded.</summary>
    public long OscPacketsSent => Interlocked.Read(in _oscPacketsSent);

    /// <summary>Output gain from 0 to 1.</summary>
    public float Volume
    {
        get => _volume;
        set
        {
            _volume = value;
            ApplyGain();
        }
    }

    /// <summary>Silences the output without changing <see cref="Volume"/>.</summary>
    public bool IsMuted
    {
        get => _muted;
        set
        {
            _muted = value;
            ApplyGain();
        }
    }

    /// <summary>
    /// Opens a recording: reads its metadata, manifest and OSC track, opens its audio for decoding,
    /// the default output device and the OSC sender. Throws on any failure, having freed whatever
    /// it took. The engine starts Stopped at sample 0.
    /// </summary>
    public static PlaybackEngine Load(string path)
    {
        RaveMetadata metadata;
        using (FileStream stream = File.OpenRead(path))
        {
            metadata = FlacMetadataReader.Read(stream);
        }
        RecordingManifest manifest = RecordingManifest.FromJsonUtf8(metadata.ManifestJson);
        IReadOnlyList<OscTrackRecord> oscTrack = OscTrackReader.ReadAll(metadata.OscTrackBytes);

        FlacFileDecoder? decoder = null;
        CoreAudioOutput? output = null;
        OscUdpSender? sender = null;
        try
        {
            decoder = FlacFileDecoder.Open(path);
            output = CoreAudioOutput.OpenDefault(metadata.StreamInfo.SampleRate, metadata.StreamInfo.Channels);
            IPAddress address = BroadcastAddress.Resolve();
            // Only the limited broadcast address needs broadcast permission; a configured unicast
            // address is sent to as it is.
            sender = new OscUdpSender(new IPEndPoint(address, manifest.OscPort), address.Equals(IPAddress.Broadcast));
            return new PlaybackEngine(manifest, metadata.StreamInfo, oscTrack, decoder, output, sender);
        }
        catch
        {
            sender?.Dispose();
            output?.Dispose();
            decoder?.Dispose();
            throw;
        }
    }

    /// <summary>Starts or resumes playback; from Faulted, clears the fault and tries again.</summary>
    public void Play()
    {
        lock (_gate)
        {
            if (_state == PlaybackState.Playing)
            {
                return;
            }
            _fault = null;
            _output.Start();
            _state = PlaybackState.Playing;
        }
        _wake.Set();
    }

    /// <summary>Holds the playhead where it is.</summary>
    public void Pause()
    {
        lock (_gate)
        {
            if (_state != PlaybackState.Playing)
            {
                return;
            }
            _output.Stop();
            _state = PlaybackState.Paused;
        }
    }

    /// <summary>Halts playback and returns to sample 0, publishing a new relocation.</summary>
    public void Stop()
    {
        lock (_gate)
        {
            StopCore();
        }
    }

    /// <summary>
    /// Moves the decoder, the playhead and the OSC cursor to <paramref name="sample"/>, then
    /// publishes a new relocation. Playback carries on from there if it was playing.
    /// </summary>
    public void SeekToSample(long sample)
    {
        lock (_gate)
        {
            bool playing = _state == PlaybackState.Playing;
            // The IO proc must be stopped while its queue and playhead are replaced.
            _output.Stop();
            if (!TryRelocate(sample))
            {
                return;
            }
            if (playing)
            {
                _output.Start();
            }
        }
    }

    /// <summary>
    /// The current relocation: its generation and the OSC records sent since it.
    /// </summary>
    public PlaybackRelocation ReadRelocation()
    {
        lock (_relocationGate)
        {
            return _relocation;
        }
    }

    /// <summary>Each channel's peak rendered since the previous call.</summary>
    public AudioLevels DrainAudioLevels() => _output.DrainLevels();

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        _wake.Set();
        _pump.Join();
        // The output goes first: its IO proc reads the queue until the device has stopped.
        _output.Dispose();
        _decoder.Dispose();
        _sender.Dispose();
        _wake.Dispose();
    }

    private void ApplyGain() => _output.Gain = _muted ? 0f : _volume;

    private void RunPump()
    {
        while (!_disposed)
        {
            lock (_gate)
            {
                try
                {
                    if (_state == PlaybackState.Playing)
                    {
                        Broadcast();
                    }
                    Fill();
                }
                catch (Exception exception)
                {
                    Fail(exception);
                }
            }
            // While playing, the pump looks again every millisecond, which is how closely a record
            // follows its sample. Otherwise the queue is full and it sleeps until woken.
            _wake.WaitOne(_state == PlaybackState.Playing ? 1 : Timeout.Infinite);
        }
    }

    /// <summary>
    /// Sends, in order, every record the playhead has reached, then ends playback once every
    /// decoded frame has been rendered. A failed send throws out of here.
    /// </summary>
    private void Broadcast()
    {
        long position = _output.Playhead;
        while (_cursor < OscTrack.Count && OscTrack[_cursor].SampleIndex <= position)
        {
            _sender.Send(OscTrack[_cursor].Packet.Span);
            _cursor++;
            Interlocked.Increment(ref _oscPacketsSent);
            lock (_relocationGate)
            {
                _relocation = _relocation with { SentRecordCount = _cursor };
            }
        }

        // The end of the recording stops as the Stop button does.
        if (_decoderAtEnd && _output.QueuedFrames == 0)
        {
            StopCore();
        }
    }

    /// <summary>Decodes into the output queue until it is full or the recording has ended.</summary>
    private void Fill()
    {
        while (!_decoderAtEnd)
        {
            int frames = Math.Min(_output.FreeFrames, DecodeChunkFrames);
            if (frames == 0)
            {
                return;
            }
            int read = _decoder.Read(_decoded.AsSpan(0, frames * _channels));
            if (read == 0)
            {
                _decoderAtEnd = true;
                return;
            }
            for (int i = 0; i < read * _channels; i++)
            {
                _converted[i] = _decoded[i] / PcmFullScale;
            }
            _output.Write(_converted.AsSpan(0, read * _channels));
        }
    }

    /// <summary>Halts the device and relocates to sample 0. Under the gate.</summary>
    private void StopCore()
    {
        _output.Stop();
        _state = PlaybackState.Stopped;
        TryRelocate(0);
    }

    /// <summary>
    /// Moves the decoder, the queue and playhead, and the OSC cursor to <paramref name="sample"/>,
    /// then publishes the next generation. Under the gate, with the device stopped. A decoder that
    /// cannot get there faults the engine, and false is returned.
    /// </summary>
    private bool TryRelocate(long sample)
    {
        try
        {
            _decoder.Seek(sample);
            _decoderAtEnd = false;
            _output.Reset(sample);
            // Refilled now rather than by the pump, so a resumed playback starts without a gap.
            Fill();
        }
        catch (Exception exception)
        {
            Fail(exception);
            return false;
        }

        // The first record at or after the target; records are in sample order.
        int cursor = 0;
        while (cursor < OscTrack.Count && OscTrack[cursor].SampleIndex < sample)
        {
            cursor++;
        }
        _cursor = cursor;
        lock (_relocationGate)
        {
            _relocation = new PlaybackRelocation(_relocation.Generation + 1, cursor, cursor);
        }
        return true;
    }

    /// <summary>Halts playback and holds <paramref name="exception"/> as the fault. Under the gate.</summary>
    private void Fail(Exception exception)
    {
        _output.Stop();
        _fault = exception;
        _state = PlaybackState.Faulted;
    }
}
