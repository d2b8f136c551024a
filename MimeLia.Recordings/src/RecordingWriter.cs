using System.Globalization;
using System.Runtime.InteropServices;

namespace MimeLia.Recordings;

/// <summary>Raw capture callback: absolute first sample index of the block plus interleaved float32 stereo; valid only for the duration of the call.</summary>
public delegate void CaptureBlockHandler(long sampleIndex, ReadOnlySpan<float> samples);

/// <summary>Minimal capture contract the writer drains.</summary>
public interface ICaptureSource
{
    string DeviceName { get; }
    int SampleRate { get; }

    /// <summary>Slate offset: samples from the device buffer start to the detector's slate frame.</summary>
    int SlateOffsetSamples { get; }

    /// <summary>Begins delivering blocks to <paramref name="handler"/> on the capture thread.</summary>
    void StartCapture(CaptureBlockHandler handler);

    void StopCapture();

    /// <summary>Absolute device-clock sample position of the next block to arrive — the sample line OSC packets are stamped against.</summary>
    long SamplePositionNow();

    /// <summary>Device position discontinuities so far (blocks skipped between deliveries); valid after StopCapture.</summary>
    IReadOnlyList<RecordingDiscontinuity> GetDiscontinuities();
}

/// <summary>
/// Recording writer: drains the capture callback into a raw 32-bit-float PCM + OSC temp pair
/// and, on <see cref="Stop"/>, finalizes one .rave container — manifest block, OSC container
/// block, FLAC audio — then deletes the temps. Temps carry a dot-prefixed <c>.recording-</c>
/// name so the library scanner (which skips dot-files) never sees them as recordings. Any
/// finalize failure preserves the audio as salvage files.
/// </summary>
public sealed class RecordingWriter : IDisposable
{
    // .recording- prefixes keep every temp and salvage file dot-hidden from the library scanner.
    private const string TempFilePrefix = ".recording-";
    private const string TempFileSuffix = ".tmp";
    private const string SalvageFileSuffix = ".salvage";

    // Ring depth: eight seconds at 48 kHz of headroom for a stalled drain before blocks are dropped.
    private const int RingFrames = 8 * 48_000;
    private const double PreRollSeconds = 2.0;
    private const int EncodeChunkFrames = 65_536;

    private readonly ICaptureSource _capture;
    private readonly RecordingWriterOptions _options;
    private readonly string _outputDirectory;
    private readonly string _pcmTempPath;
    private readonly string _oscTempPath;
    private readonly string _createdUtc;

    // SPSC ring of interleaved float32 stereo: capture thread is the sole writer of _ringWrite, drain thread of _ringRead.
    private readonly float[] _ring = new float[RingFrames * 2];
    private long _ringWrite;
    private long _ringRead;
    private long _ringOverrunFrames;
    private long _ringOverrunFirstFrame = -1;

    private readonly FileStream _pcmStream;
    private readonly FileStream _oscStream;
    private readonly OscTrackWriter _oscTrack;
    private readonly Lock _oscLock = new();
    private Thread? _drainThread;
    private volatile bool _draining;

    private bool _started;
    private bool _stopped;
    private bool _disposed;

    public bool IsRecording => _started && !_stopped;

    public RecordingWriter(ICaptureSource capture, string outputDirectory, RecordingWriterOptions options)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentException.ThrowIfNullOrEmpty(outputDirectory);
        ArgumentNullException.ThrowIfNull(options);

        _capture = capture;
        _options = options;
        _outputDirectory = outputDirectory;

        Directory.CreateDirectory(outputDirectory);
        // The stored creation time is in UTC. File stamps use local time.
        _createdUtc = DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

        // Final stamp is captured at Stop() (local time); temps carry a capture-time stamp instead.
        var tempStamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        _pcmTempPath = Path.Combine(outputDirectory, $"{TempFilePrefix}{tempStamp}.pcm{TempFileSuffix}");
        _oscTempPath = Path.Combine(outputDirectory, $"{TempFilePrefix}{tempStamp}.osc{TempFileSuffix}");
        // FileMode.Create truncates an existing temp with the same second-resolution stamp.
        _pcmStream = new FileStream(_pcmTempPath, FileMode.Create, FileAccess.ReadWrite);
        _oscStream = new FileStream(_oscTempPath, FileMode.Create, FileAccess.ReadWrite);
        _oscTrack = new OscTrackWriter(_oscStream);
    }

    /// <summary>Deletes dot-hidden <c>.recording-*.tmp</c> leftovers.</summary>
    public static IReadOnlyList<string> CleanStaleTemporaries(string outputDirectory)
    {
        ArgumentException.ThrowIfNullOrEmpty(outputDirectory);
        if (!Directory.Exists(outputDirectory))
        {
            return [];
        }

        List<string> deleted = [];
        // The pattern matches only the .tmp suffix, so .salvage files survive cleanup.
        foreach (var file in Directory.EnumerateFiles(outputDirectory, $"{TempFilePrefix}*{TempFileSuffix}"))
        {
            File.Delete(file);
            deleted.Add(file);
        }

        return deleted;
    }

    public void Start()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (_started)
        {
            throw new InvalidOperationException("Recording already started.");
        }

        _started = true;
        _draining = true;
        _drainThread = new Thread(DrainLoop) { Name = "RecordingWriter.Drain", IsBackground = true };
        _drainThread.Start();
        _capture.StartCapture(OnCaptureBlock);
    }

    /// <summary>Appends one OSC packet stamped with the capture source's device sample position; a no-op unless recording (packets outside a window are discarded).</summary>
    public void AppendOscPacket(ReadOnlySpan<byte> packet)
    {
        if (!IsRecording)
        {
            return;
        }

        // Stop takes the same lock to set _stopped, so an append either completes before the stop
        // or sees IsRecording false.
        lock (_oscLock)
        {
            // Re-check under the finalize lock: Stop may have landed since the unlocked check,
            // and finalize must not race the OSC read or produce a track the reader rejects.
            if (!IsRecording)
            {
                return;
            }

            // Stamp right before the append: every packet already stamped is appended, so the
            // 0x02 block stays sample-index-ordered without a reorder buffer.
            _oscTrack.Append(_capture.SamplePositionNow(), packet);
        }
    }

    /// <summary>Stops capture, drains the ring, finalizes the .rave container, deletes the temps, and returns its path.</summary>
    public string Stop()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!_started || _stopped)
        {
            throw new InvalidOperationException("Recording is not in progress.");
        }

        // Taking the OSC lock fences in-flight appends, then flips IsRecording off so the pcm and
        // OSC streams freeze together.
        lock (_oscLock)
        {
            _stopped = true;
        }

        // Stops capture before ending the drain, so no further blocks arrive after the final
        // DrainRing.
        _capture.StopCapture();
        _draining = false;
        _drainThread?.Join();
        // A final drain on this thread catches blocks written after the drain thread's last pass.
        DrainRing();
        _pcmStream.Flush();
        _oscStream.Flush();

        string outputPath;
        try
        {
            outputPath = Finalize();
        }
        catch (Exception ex)
        {
            // The temp PCM + OSC are real capture data: keep them as .salvage files for a future recovery pass.
            _pcmStream.Dispose();
            _oscStream.Dispose();
            // Always throws, so no path falls through with the salvage files already moved.
            File.Move(_pcmTempPath, Path.ChangeExtension(_pcmTempPath, SalvageFileSuffix), overwrite: true);
            File.Move(_oscTempPath, Path.ChangeExtension(_oscTempPath, SalvageFileSuffix), overwrite: true);
            if (ex is RecordingFormatException)
            {
                throw;
            }

            throw new RecordingFormatException("Recording finalize failed; captured audio kept as .salvage files.", ex);
        }

        // The streams are disposed before deletion, because open handles can block File.Delete.
        _pcmStream.Dispose();
        _oscStream.Dispose();
        File.Delete(_pcmTempPath);
        File.Delete(_oscTempPath);
        return outputPath;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        if (_started && !_stopped)
        {
            // No silent Stop(): tear down and leave the in-progress audio in the dot-hidden temps.
            // Taking the OSC lock, as Stop does, fences in-flight appends before the streams close.
            lock (_oscLock)
            {
                _stopped = true;
            }

            _capture.StopCapture();
            _draining = false;
            _drainThread?.Join();
        }

        _pcmStream.Dispose();
        _oscStream.Dispose();
    }

    // RT-safe by contract: bounded copy into the ring, no allocation, no blocking, no I/O.
    private void OnCaptureBlock(long sampleIndex, ReadOnlySpan<float> samples)
    {
        var write = Volatile.Read(ref _ringWrite);
        var read = Volatile.Read(ref _ringRead);
        // write − read is the number of floats in flight and never exceeds the ring length, so the
        // int cast is bounded by _ring.Length.
        var freeFloats = _ring.Length - (int)(write - read);
        if (samples.Length > freeFloats)
        {
            // Drain stalled (callback runs on the audio thread: no blocking allowed) — drop whole
            // trailing frames, never a mid-frame slice, and record one discontinuity for the manifest.
            var keep = freeFloats - freeFloats % 2;
            Interlocked.Add(ref _ringOverrunFrames, (samples.Length - keep) / 2);
            // Only the first overrun position is recorded, as a frame index into the raw PCM
            // stream. Later overruns just add to the frame count and collapse into one
            // discontinuity.
            Interlocked.CompareExchange(ref _ringOverrunFirstFrame, write / 2, -1);
            samples = samples[..keep];
        }

        // When the block wraps, the first copy fills up to the ring's end and the second continues
        // from index 0. Without a wrap, the second copy is empty.
        var start = (int)(write % _ring.Length);
        var first = Math.Min(samples.Length, _ring.Length - start);
        samples[..first].CopyTo(_ring.AsSpan(start));
        samples[first..].CopyTo(_ring);
        // Publishes the new write position only after the copy, so the drain never reads floats
        // that are not yet written.
        Volatile.Write(ref _ringWrite, write + samples.Length);
    }

    private void DrainLoop()
    {
        while (_draining)
        {
            DrainRing();
            // At 50 ms per pass, the drain has the 8-second ring as headroom before an I/O stall
            // forces frame drops.
            Thread.Sleep(50);
        }
    }

    private void DrainRing()
    {
        var write = Volatile.Read(ref _ringWrite);
        var read = Volatile.Read(ref _ringRead);
        while (read < write)
        {
            var start = (int)(read % _ring.Length);
            // Each pass writes one contiguous run up to the ring's end, so a wrapped region takes
            // two passes.
            var floats = (int)Math.Min(write - read, _ring.Length - start);
            var bytes = MemoryMarshal.AsBytes(_ring.AsSpan(start, floats));
            _pcmStream.Write(bytes);
            read += floats;
        }

        // Publishes the read position only after the bytes reach the stream, so capture cannot
        // overwrite floats still being written out.
        Volatile.Write(ref _ringRead, read);
    }

    private string Finalize()
    {
        var rawDiscontinuities = new List<RecordingDiscontinuity>(_capture.GetDiscontinuities());
        var overrunFrames = Interlocked.Read(ref _ringOverrunFrames);
        if (overrunFrames > 0)
        {
            rawDiscontinuities.Add(new RecordingDiscontinuity(Interlocked.Read(ref _ringOverrunFirstFrame), overrunFrames));
        }

        var stamp = DateTimeOffset.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
        return FinalizeCore(
            _pcmStream, _oscStream, _outputDirectory, stamp, _capture.SampleRate,
            _capture.SlateOffsetSamples, _createdUtc, rawDiscontinuities, _options);
    }

    /// <summary>
    /// Finalizes a kept <c>.recording-*.pcm.salvage</c>/<c>.osc.salvage</c> pair into a .rave
    /// container via the same onset-trim pipeline as a normal stop. The stamp is parsed from the
    /// salvage filename; no discontinuities are carried, since the writer's in-memory overrun
    /// record is gone.
    /// </summary>
    public static string Salvage(string pcmSalvagePath, string oscSalvagePath, string outputDirectory, int sampleRate, int slateOffsetSamples, RecordingWriterOptions options)
    {
        ArgumentException.ThrowIfNullOrEmpty(pcmSalvagePath);
        ArgumentException.ThrowIfNullOrEmpty(oscSalvagePath);
        ArgumentException.ThrowIfNullOrEmpty(outputDirectory);
        ArgumentNullException.ThrowIfNull(options);

        var pairName = Path.GetFileName(pcmSalvagePath);
        if (!pairName.StartsWith(TempFilePrefix, StringComparison.Ordinal)
            || !pairName.EndsWith(".pcm" + SalvageFileSuffix, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Not a writer salvage file (expected '{TempFilePrefix}<stamp>.pcm{SalvageFileSuffix}'): {pcmSalvagePath}", nameof(pcmSalvagePath));
        }

        // Strips the prefix and the ".pcm.salvage" suffix, leaving the yyyyMMdd-HHmmss stamp that
        // was written at capture time.
        var stamp = pairName[TempFilePrefix.Length..^(".pcm" + SalvageFileSuffix).Length];
        // AssumeLocal matches the writer, which stamps temps from local time (DateTimeOffset.Now).
        if (!DateTime.TryParseExact(stamp, "yyyyMMdd-HHmmss", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out var local))
        {
            throw new ArgumentException($"Salvage filename carries no parseable recording stamp: {pcmSalvagePath}", nameof(pcmSalvagePath));
        }

        var createdUtc = new DateTimeOffset(local).ToUniversalTime().ToString("O", CultureInfo.InvariantCulture);
        using var pcm = new FileStream(pcmSalvagePath, FileMode.Open, FileAccess.Read);
        using var osc = new FileStream(oscSalvagePath, FileMode.Open, FileAccess.Read);
        // Discontinuities are passed as empty, so the salvaged manifest lists none.
        return FinalizeCore(pcm, osc, outputDirectory, stamp, sampleRate, slateOffsetSamples, createdUtc, [], options);
    }

    // Shared tail for Finalize and Salvage. Trim math: onset frame found in the stream, then up
    // to PreRollSeconds of audio before it kept; blocks, OSC and discontinuities are all rebased
    // by the same trim offset.
    private static string FinalizeCore(
        Stream pcmStream,
        Stream oscStream,
        string outputDirectory,
        string stamp,
        int sampleRate,
        int slateOffsetSamples,
        string createdUtc,
        IReadOnlyList<RecordingDiscontinuity> rawDiscontinuities,
        RecordingWriterOptions options)
    {
        pcmStream.Position = 0;
        var onsetFrame = OnsetDetector.FindOnset(pcmStream, sampleRate);
        // A negative onset means none was found, and nothing is trimmed. Otherwise the pre-roll is
        // kept. At 48 kHz, onset 300,000 gives trim 300,000 − 96,000 = 204,000, while onset 50,000
        // clamps to 0.
        var trimFrames = onsetFrame < 0
            ? 0L
            : Math.Max(0L, onsetFrame - (long)(PreRollSeconds * sampleRate));

        var discontinuities = new List<RecordingDiscontinuity>();
        foreach (var rawDiscontinuity in rawDiscontinuities)
        {
            // Discontinuities that fall inside the trimmed lead-in collapse to index 0 rather than
            // going negative. Their skipped counts are kept unchanged.
            discontinuities.Add(new RecordingDiscontinuity(Math.Max(0L, rawDiscontinuity.SampleIndex - trimFrames), rawDiscontinuity.SkippedSamples));
        }

        var blocks = BuildOscBlockPayloads(oscStream, trimFrames, out var oscPacketCount);
        var manifest = new RecordingManifest
        {
            FormatVersion = RecordingFormat.FormatVersion,
            CreatedUtc = createdUtc,
            SampleRate = sampleRate,
            Channels = 2,
            BitsPerSample = 24,
            SlateOffsetSamples = slateOffsetSamples,
            TrimOffsetSamples = trimFrames,
            OscRateHz = options.OscRateHz,
            OscPort = options.OscPort,
            AppVersion = options.AppVersion,
            SessionId = options.SessionId,
            OscPacketCount = oscPacketCount,
            Discontinuities = discontinuities,
            Name = options.Name,
            Notes = options.Notes,
        };
        var manifestBytes = manifest.ToJsonUtf8();

        var blockPayloads = new List<ReadOnlyMemory<byte>>();
        var manifestBlock = new byte[1 + manifestBytes.Length];
        manifestBlock[0] = RecordingFormat.ManifestBlockKind;
        manifestBytes.CopyTo(manifestBlock.AsSpan(1));
        blockPayloads.Add(manifestBlock);
        blockPayloads.AddRange(blocks);

        // The final name has no leading dot, so the library scanner picks it up, unlike the temps.
        var outputPath = Path.Combine(outputDirectory, $"recording-{stamp}-v{RecordingFormat.FormatVersion}{RecordingFormat.FileExtension}");
        // Stamps have one-second resolution, so two stops in the same second with the same
        // directory collide here instead of overwriting.
        if (File.Exists(outputPath))
        {
            throw new IOException($"Refusing to overwrite an existing recording: {outputPath}");
        }

        // Header blocks go in order: the 0x01 manifest first, then the 0x02 OSC blocks in sample
        // order. PCM chunks are read lazily from the trim point during encoding.
        FlacFileEncoder.Encode(outputPath, sampleRate, 2, 24, blockPayloads, EnumeratePcmChunks(pcmStream, trimFrames));
        return outputPath;
    }

    private static IEnumerable<ReadOnlyMemory<int>> EnumeratePcmChunks(Stream pcmStream, long trimFrames)
    {
        // Seeks by bytes: one frame is 2 floats × 4 bytes, so a trim of 48,000 frames starts at
        // byte 384,000.
        pcmStream.Position = trimFrames * 2 * sizeof(float);
        var floatBuffer = new byte[EncodeChunkFrames * 8];
        var intBuffer = new int[EncodeChunkFrames * 2];
        while (true)
        {
            var filled = 0;
            int read;
            while (filled < floatBuffer.Length && (read = pcmStream.Read(floatBuffer, filled, floatBuffer.Length - filled)) > 0)
            {
                filled += read;
            }

            // Encodes only whole stereo frames of 8 bytes (two floats). A torn trailing frame,
            // such as 13 bytes left at EOF, is dropped, so samples never shift between channels.
            var whole = filled - filled % 8;
            if (whole <= 0)
            {
                yield break;
            }

            var floats = MemoryMarshal.Cast<byte, float>(floatBuffer.AsSpan(0, whole));
            for (var i = 0; i < floats.Length; i++)
            {
                // Clamps to full scale, then scales to the signed 24-bit peak. For example, 0.5f
                // gives 4194304 and 1.3f clamps to 8388607. Math.Round defaults to
                // round-half-to-even, so x.5 products go to the even neighbour.
                intBuffer[i] = (int)Math.Round(Math.Clamp(floats[i], -1f, 1f) * 8_388_607f);
            }

            yield return intBuffer.AsMemory(0, floats.Length);
        }
    }

    // OSC stream frames are (long SampleIndex, uint32 Length, packet); rebase to trimmed positions
    // and repack into 0x02 block payloads, budgeted under the 16 MiB container block cap.
    private static List<ReadOnlyMemory<byte>> BuildOscBlockPayloads(Stream oscStream, long trimFrames, out long packetCount)
    {
        oscStream.Position = 0;
        // The whole OSC track is loaded into memory before it is parsed.
        var trackBytes = new byte[oscStream.Length];
        oscStream.ReadExactly(trackBytes);
        var trackRecords = OscTrackReader.ReadAll(trackBytes);

        // The budget is 16 MiB minus 8 bytes. It is compared against current.Length, which already
        // includes the leading 0x02 tag byte.
        const long blockPayloadBudgetBytes = 16 * 1024 * 1024 - 8;
        var payloads = new List<ReadOnlyMemory<byte>>();
        var current = new MemoryStream();
        current.WriteByte(RecordingFormat.OscTrackBlockKind);
        var scratch = new MemoryStream();
        var scratchTrack = new OscTrackWriter(scratch);
        packetCount = 0;

        foreach (var record in trackRecords)
        {
            var rebased = record.SampleIndex - trimFrames;
            // Packets stamped before the trim point are dropped and left out of packetCount, so
            // the manifest count matches what is written.
            if (rebased < 0)
            {
                continue;
            }

            scratch.SetLength(0);
            scratchTrack.Append(rebased, record.Packet.Span);
            // A record that would push the block past the budget starts a fresh 0x02 block, so
            // records are never split across blocks.
            if (current.Length + scratch.Length > blockPayloadBudgetBytes)
            {
                payloads.Add(current.ToArray());
                current = new MemoryStream();
                current.WriteByte(RecordingFormat.OscTrackBlockKind);
            }

            scratch.Position = 0;
            scratch.CopyTo(current);
            packetCount++;
        }

        // Length 1 is the tag byte alone. With no surviving packets, no empty OSC block is
        // emitted.
        if (current.Length > 1)
        {
            payloads.Add(current.ToArray());
        }

        return payloads;
    }
}
