/*
 * Records the screen in two threads that share a stopwatch. Start checks the output folder and
 * free space, opens the capture backend, audio and encoder, resets the counters and starts the
 * clock and both threads. CaptureLoop reads the stopwatch, captures the frame for the current slot
 * and offers it to the queue without waiting, and EncodeLoop writes what it takes from the queue.
 * Pause, Resume and every stop path stop or start the stopwatch, so timestamps and Elapsed count
 * only recorded time. StopAsync runs FinishRecording on a pool thread: it joins capture, completes
 * and drains the queue, closes the encoder and backend, then renames or muxes the output.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using WelsaRix.Models;

namespace WelsaRix.Core;

/// <summary>
/// Runs one recording at a time: a capture thread takes a frame per 1/FramesPerSecond of recorded
/// time and hands it through a bounded queue to an encoder thread; a frame that finds the queue
/// full is dropped and counted. Events are raised on worker threads.
/// </summary>
public sealed class RecorderEngine : IDisposable
{
    /// <summary>
    /// Time is kept in 100-nanosecond ticks; at 30 fps one frame slot is 333,333 ticks.
    /// </summary>
    private const long TicksPerSecond = 10_000_000;

    /// <summary>
    /// Serializes Start, Pause, Resume, the stop requests, Fault and the final return to Idle.
    /// </summary>
    private readonly object _gate = new();
    /// <summary>
    /// Stopped while paused and as soon as any stop is requested, so frame indices, auto stop and
    /// the reported length exclude that time.
    /// </summary>
    private readonly Stopwatch _clock = new();
    private RecorderSettings _settings = new();
    private ICaptureBackend? _backend;
    private IVideoEncoder? _encoder;
    private AudioRecorder? _audio;
    private BlockingCollection<QueuedFrame>? _queue;
    private Thread? _captureThread;
    private Thread? _encoderThread;
    /// <summary>
    /// The one stop in progress; it is cleared in FinishRecording's finally block so that the next
    /// Start sees Idle.
    /// </summary>
    private Task? _stopTask;
    /// <summary>
    /// The exception that faulted the recording; it is set only while Recording or Paused.
    /// </summary>
    private Exception? _fault;
    /// <summary>
    /// Read by the capture thread on every pass without taking the lock.
    /// </summary>
    private volatile bool _stopCapture;
    private volatile bool _paused;
    /// <summary>
    /// Switched from 0 to 1 with Interlocked.Exchange, so AutoStopRequested fires at most once per
    /// recording.
    /// </summary>
    private int _autoStopRaised;
    private string _baseName = "";
    private Size _frameSize;
    private long _capturedFrames;
    private long _encodedFrames;
    private long _droppedFrames;
    private long _gpuFramesQueued;
    private long _gpuNv12ConvertedFrames;
    private long _cpuFramesMaterializedFromGpu;
    private long _captureTicksTotal;
    private long _captureTicksMax;

    public RecorderState State { get; private set; } = RecorderState.Idle;
    public event EventHandler<RecorderState>? StateChanged;
    public event EventHandler? AutoStopRequested;
    public event EventHandler<Exception>? Faulted;

    public TimeSpan Elapsed => _clock.Elapsed;
    public long CapturedFrames => Interlocked.Read(ref _capturedFrames);
    public long EncodedFrames => Interlocked.Read(ref _encodedFrames);
    public long DroppedFrames => Interlocked.Read(ref _droppedFrames);
    /// <summary>
    /// SafeCount is used because FinishRecording can dispose the queue between the null check and
    /// Count.
    /// </summary>
    public int EncoderQueueDepth => _queue is { } q ? SafeCount(q) : 0;
    public long GpuFramesQueued => Interlocked.Read(ref _gpuFramesQueued);
    public long GpuNv12ConvertedFrames => Interlocked.Read(ref _gpuNv12ConvertedFrames);
    public long CpuFramesMaterializedFromGpu => Interlocked.Read(ref _cpuFramesMaterializedFromGpu);
    /// <summary>
    /// For example, 1,500,000 ticks over 100 frames is 15,000 ticks, or 1.5 ms, per frame.
    /// </summary>
    public double AverageCaptureMilliseconds => CapturedFrames == 0 ? 0 : Interlocked.Read(ref _captureTicksTotal) / (double)CapturedFrames / TimeSpan.TicksPerMillisecond;
    public double MaximumCaptureMilliseconds => Interlocked.Read(ref _captureTicksMax) / (double)TimeSpan.TicksPerMillisecond;
    public int CaptureFallbackCount => (_backend as ICaptureBackendDiagnostics)?.FallbackCount ?? 0;
    public string CaptureBackendName { get; private set; } = "";
    public string EncoderName { get; private set; } = "";
    public bool SystemAudioActive => _audio?.SystemActive ?? false;
    public bool MicrophoneActive => _audio?.MicrophoneActive ?? false;
    public string CurrentFile { get; private set; } = "";
    public bool LastFinalizeSucceeded { get; private set; }
    public string LastFinalizeMessage { get; private set; } = "";
    public string LastStopReason { get; private set; } = "";

    /// <summary>
    /// The screen rectangle the settings capture. Throws when it is empty.
    /// </summary>
    public static Rectangle ResolveCaptureArea(RecorderSettings settings)
    {
        // Window mode uses the window's live bounds and falls back to the stored rectangle when
        // those bounds are empty.
        var area = settings.CaptureMode switch
        {
            CaptureMode.VirtualDesktop => SystemInformation.VirtualScreen,
            CaptureMode.Window => CaptureNativeMethods.GetWindowBounds((nint)settings.CaptureWindowHandle) is { Width: > 0, Height: > 0 } window
                ? window
                : settings.CaptureRectangle,
            _ => settings.CaptureRectangle
        };
        if (area.Width <= 0 || area.Height <= 0)
            throw new InvalidOperationException($"The capture area of {settings.CaptureMode} is empty. Choose the source again.");
        return area;
    }

    public void Start(RecorderSettings settings)
    {
        lock (_gate)
        {
            // Stopping and Faulted also count as running; only FinishRecording returns the state
            // to Idle.
            if (State != RecorderState.Idle)
                throw new InvalidOperationException("A recording is already running.");
            var folder = settings.OutputDirectory;
            try { Directory.CreateDirectory(folder); }
            catch (Exception ex) { throw new InvalidOperationException($"The output folder \"{folder}\" cannot be created: {ex.Message}", ex); }
            // FreeDiskMb gives long.MaxValue for a path without a root, so this check passes
            // there.
            var freeMb = FreeDiskMb(folder);
            if (freeMb < settings.MinimumFreeDiskMb)
                throw new InvalidOperationException($"Only {freeMb:N0} MB are free on the output drive, below the minimum of {settings.MinimumFreeDiskMb:N0} MB.");

            var area = ResolveCaptureArea(settings);
            var backend = CaptureBackendFactory.Create(settings);
            // Anything that throws from here on releases the audio and the backend before the
            // exception goes on to the caller.
            try
            {
                try { backend.Initialize(area); }
                catch (Exception ex) { throw new InvalidOperationException("The capture source could not start: " + ex.Message, ex); }
                _baseName = UniqueBaseName(folder, DateTime.Now);
                // Audio counts only while the clock runs; a source that cannot start is reported at stop.
                _audio = AudioRecorder.Start(settings, _baseName, _clock);
                // Audio starts first because the Media Foundation H.264 encoder reads
                // _audio.HasSources to decide whether to carry audio.
                _encoder = CreateEncoder(settings, backend, _baseName);
            }
            catch
            {
                _audio?.Discard();
                _audio = null;
                backend.Dispose();
                throw;
            }

            _settings = settings;
            _backend = backend;
            // Kept for the MP4 mux, which runs after the backend has been disposed.
            _frameSize = backend.FrameSize;
            (backend as AutoCaptureBackend)?.SetQueuedFrameCursorMode(settings.ShowCursor);
            (backend as WindowsGraphicsCaptureBackend)?.SetQueuedFrameCursorMode(settings.ShowCursor);
            CaptureBackendName = backend.Name;
            EncoderName = _encoder.Name;
            CurrentFile = _encoder.OutputPath;
            LastStopReason = "";
            LastFinalizeMessage = "";
            LastFinalizeSucceeded = false;
            _fault = null;
            _stopCapture = false;
            _paused = false;
            _autoStopRaised = 0;
            // No worker thread is running yet, so plain writes reset the counters.
            _capturedFrames = _encodedFrames = _droppedFrames = 0;
            _gpuFramesQueued = _gpuNv12ConvertedFrames = _cpuFramesMaterializedFromGpu = 0;
            _captureTicksTotal = _captureTicksMax = 0;
            // The capacity is at least 1, so a zero or negative setting still gives a bounded
            // queue that can hold one frame.
            _queue = new BlockingCollection<QueuedFrame>(Math.Max(1, settings.EncoderQueueCapacity));
            _encoderThread = new Thread(EncodeLoop) { IsBackground = true, Name = "WelsaRix encoder" };
            _captureThread = new Thread(CaptureLoop) { IsBackground = true, Name = "WelsaRix capture" };
            // The clock restarts from zero right before the threads start, so slot 0 is due at
            // once.
            _clock.Reset();
            SetState(RecorderState.Recording);
            _clock.Start();
            _encoderThread.Start();
            _captureThread.Start();
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            // Calls in any other state, repeated calls included, do nothing.
            if (State != RecorderState.Recording) return;
            _paused = true;
            _clock.Stop();
            SetState(RecorderState.Paused);
        }
    }

    public void Resume()
    {
        lock (_gate)
        {
            if (State != RecorderState.Paused) return;
            _paused = false;
            _clock.Start();
            SetState(RecorderState.Recording);
        }
    }

    /// <summary>
    /// Stops capture at once, before the stop itself runs; the clock stands from here.
    /// </summary>
    public void RequestStopNow(string reason)
    {
        lock (_gate)
        {
            // Leaves State unchanged; StopAsync still has to run to finish the files. The capture
            // thread exits at its next loop check.
            if (State is RecorderState.Idle or RecorderState.Stopping) return;
            LastStopReason = reason;
            _stopCapture = true;
            _clock.Stop();
        }
    }

    /// <summary>
    /// Stops capture, drains the queue, finishes the encoder and makes the final file. A second
    /// call while stopping gets the same task.
    /// </summary>
    public Task StopAsync(string reason)
    {
        lock (_gate)
        {
            if (_stopTask is not null) return _stopTask;
            if (State == RecorderState.Idle) return Task.CompletedTask;
            LastStopReason = reason;
            _stopCapture = true;
            _clock.Stop();
            SetState(RecorderState.Stopping);
            // The thread joins block, so finishing runs on a pool thread and not on the caller's
            // thread.
            return _stopTask = Task.Run(FinishRecording);
        }
    }

    private void FinishRecording()
    {
        try
        {
            // Capture must end before CompleteAdding, because TryAdd on a completed collection
            // throws. The encoder thread then drains the remaining items and exits.
            _captureThread!.Join();
            _queue!.CompleteAdding();
            _encoderThread!.Join();
            var encoder = _encoder!;
            // MJPEG has no timestamps: the last picture lasts up to the stop time, so the video
            // and the audio cut to it keep the whole recording. A broken encoder writes no more.
            if (_fault is null) (encoder as MjpegAviEncoder)?.RepeatLastFrameUntil(Elapsed.Ticks);
            _audio?.Finish(encoder);
            string? failure = null;
            // A failure here is recorded instead of thrown, so the backend is still disposed and
            // the final message is still built.
            try { encoder.Dispose(); }
            catch (Exception ex) { failure = "The encoder could not finish the file: " + ex.Message; }
            _backend!.Dispose();
            MakeFinalFile(encoder, failure);
        }
        catch (Exception ex)
        {
            LastFinalizeSucceeded = false;
            LastFinalizeMessage = "Finalizing failed: " + ex.Message + " The temporary files were kept: " + CurrentFile;
        }
        finally
        {
            // Runs on every path; the return to Idle happens under the lock so that a new Start
            // can begin only after cleanup.
            _audio?.Dispose();
            _audio = null;
            _queue?.Dispose();
            _queue = null;
            lock (_gate)
            {
                _stopTask = null;
                SetState(RecorderState.Idle);
            }
        }
    }

    private void MakeFinalFile(IVideoEncoder encoder, string? failure)
    {
        // Read before the rename or the mux, from the encoder's own count.
        var frames = encoder.FramesWritten;
        var length = Elapsed.ToString(@"hh\:mm\:ss");
        var faultNote = _fault is null ? "" : $" Recording stopped early: {_fault.Message}";
        // The .avi.partial becomes .avi; if File.Move throws, the catch in FinishRecording reports
        // it and the partial file stays.
        if (failure is null && encoder is MjpegAviEncoder)
        {
            var final = _baseName + ".avi";
            File.Move(encoder.OutputPath, final);
            CurrentFile = final;
        }
        // The raw .h264 is packed into an .mp4, with the audio track only when MuxAudioIntoMp4 is
        // set; if that fails, the .h264 is kept and named in the message.
        if (failure is null && encoder is NvencH264Encoder nvenc)
        {
            var mux = NvencMp4Muxer.Mux(nvenc.OutputPath, _baseName + ".mp4", nvenc.EncodedSamples, _frameSize,
                Math.Max(1, _settings.FramesPerSecond), _settings.MuxAudioIntoMp4 ? _audio?.TrackPath : null, _settings.AacBitrateKbps);
            if (mux.Success) CurrentFile = mux.Mp4File;
            else failure = $"{mux.Message} The H.264 stream was kept: {nvenc.OutputPath}.";
            // The audio is marked as in the video only when audio bytes actually went into the
            // MP4.
            if (mux.Success && mux.AudioPcmBytes > 0) _audio?.MarkTrackInVideo();
        }
        if (failure is null)
        {
            LastFinalizeSucceeded = true;
            LastFinalizeMessage = $"Saved {frames:N0} frames ({length}) to {CurrentFile}.{faultNote}";
        }
        else
        {
            LastFinalizeSucceeded = false;
            var kept = encoder is MjpegAviEncoder ? "The partial file was kept for recovery" : "The unfinished file was kept";
            LastFinalizeMessage = $"{failure}{faultNote} {kept}: {encoder.OutputPath}";
        }
        // CleanUp learns whether the video was finished, and any note it returns is added to the
        // message.
        if (_audio?.CleanUp(failure is null) is { Length: > 0 } audioNote)
            LastFinalizeMessage += " " + audioNote;
    }

    private void CaptureLoop()
    {
        // Math.Max guards against a zero rate; at 30 fps this is 333,333 ticks.
        var frameTicks = TicksPerSecond / Math.Max(1, _settings.FramesPerSecond);
        long next = 0;
        var nextDiskCheck = 0L;
        try
        {
            while (!_stopCapture)
            {
                // The stopwatch is stopped while paused, so no slots pass; the loop only sleeps in
                // 10 ms steps.
                if (_paused) { Thread.Sleep(10); continue; }
                var now = _clock.Elapsed.Ticks;
                // Returning ends the capture thread; the state stays as it is until StopAsync
                // runs.
                if (CheckAutoStop(now, ref nextDiskCheck)) return;
                // The start of the first slot not yet captured.
                var due = next * frameTicks;
                if (now < due)
                {
                    // Sleeps until that slot begins, at least 1 ms; for example, 200,000 ticks
                    // early gives 20 ms.
                    Thread.Sleep((int)Math.Max(1, (due - now) / TimeSpan.TicksPerMillisecond));
                    continue;
                }
                // Taken from the current time, so late capture skips the slots that have passed:
                // at 30 fps and 1,100,000 ticks the index is 3 even when next was 2.
                var index = now / frameTicks;
                CaptureOne(index, frameTicks);
                next = index + 1;
            }
        }
        catch (Exception ex)
        {
            Fault(ex);
        }
    }

    private void CaptureOne(long index, long frameTicks)
    {
        var started = Stopwatch.GetTimestamp();
        QueuedFrame item;
        // The timestamp is the slot start and the duration is one slot; Frame is filled in below.
        var packet = new VideoFramePacket(index, index * frameTicks, frameTicks, null);
        if (_backend is IGpuCaptureBackend { SupportsGpuFrames: true } gpu)
        {
            // A GPU source only publishes a frame when the picture changed; a slot without one is
            // skipped and the previous frame stays on screen.
            if (!gpu.WaitForGpuFrame((int)(frameTicks / TimeSpan.TicksPerMillisecond)) || !gpu.TryAcquireGpuFrame(out var frame))
                return;
            if (_encoder is IGpuVideoEncoder { SupportsD3D11TextureInput: true })
            {
                // The texture goes to the encoder thread as it is; the QueuedFrame owns it and
                // disposes it after encoding or when the frame is dropped.
                item = new QueuedFrame(packet, frame);
            }
            else
            {
                // The read-back uses the backend's D3D11 immediate context, which is single-threaded,
                // so it runs here on the capture thread like the acquire, and the texture goes back at once.
                using (frame) item = new QueuedFrame(packet with { Frame = frame.MaterializeCpuCopy() }, null);
                Interlocked.Increment(ref _cpuFramesMaterializedFromGpu);
            }
        }
        else
        {
            item = new QueuedFrame(packet with { Frame = _backend!.CaptureFrame(_settings.ShowCursor) }, null);
        }
        // Converts Stopwatch ticks to TimeSpan ticks, the unit of the capture-time properties.
        var ticks = (Stopwatch.GetTimestamp() - started) * TimeSpan.TicksPerSecond / Stopwatch.Frequency;
        Interlocked.Add(ref _captureTicksTotal, ticks);
        // The read and exchange are not one atomic step; only the capture thread writes the
        // maximum while a recording runs.
        if (ticks > Interlocked.Read(ref _captureTicksMax)) Interlocked.Exchange(ref _captureTicksMax, ticks);
        Interlocked.Increment(ref _capturedFrames);
        // Re-read for every frame, so a name the backend changes during recording shows up.
        CaptureBackendName = _backend!.Name;
        // TryAdd does not wait: on a full queue the frame is disposed and counted as dropped, and
        // capture moves on.
        if (!_queue!.TryAdd(item))
        {
            item.Dispose();
            Interlocked.Increment(ref _droppedFrames);
        }
        else if (item.GpuFrame is not null)
        {
            Interlocked.Increment(ref _gpuFramesQueued);
        }
    }

    private void EncodeLoop()
    {
        // After the first failure, the remaining items are only disposed.
        var broken = false;
        foreach (var item in _queue!.GetConsumingEnumerable())
        {
            try
            {
                if (broken) continue;
                if (item.GpuFrame is { } gpuFrame)
                {
                    // Only an encoder that takes D3D11 textures is handed GPU frames (see CaptureOne).
                    var gpuEncoder = (IGpuVideoEncoder)_encoder!;
                    gpuEncoder.WriteGpuFrame(item.Packet, gpuFrame);
                    // NVENC's own count is copied over instead of incremented.
                    if (gpuEncoder is NvencH264Encoder nvenc)
                        Interlocked.Exchange(ref _gpuNv12ConvertedFrames, nvenc.Nv12GpuConvertedFrames);
                }
                else
                {
                    _encoder!.WriteFrame(item.Packet);
                }
                Interlocked.Increment(ref _encodedFrames);
            }
            catch (Exception ex)
            {
                // The queue keeps draining so capture never blocks; what was written stays.
                broken = true;
                Fault(ex);
            }
            finally
            {
                // Every item is disposed, whether it was written, skipped or failed.
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// Auto stop by time, or by free space on the output drive (checked once a second): stops
    /// capture, says why, and raises AutoStopRequested once.
    /// </summary>
    private bool CheckAutoStop(long nowTicks, ref long nextDiskCheck)
    {
        string? reason = null;
        // Zero or less turns the time limit off; the limit is measured in recorded time, so pauses
        // do not count toward it.
        if (_settings.AutoStopMinutes > 0 && nowTicks >= TimeSpan.FromMinutes(_settings.AutoStopMinutes).Ticks)
        {
            reason = $"Auto stop after {_settings.AutoStopMinutes} minute(s)";
        }
        else if (nowTicks >= nextDiskCheck)
        {
            // The drive is queried at most once per recorded second.
            nextDiskCheck = nowTicks + TicksPerSecond;
            var freeMb = FreeDiskMb(_settings.OutputDirectory);
            if (freeMb < _settings.MinimumFreeDiskMb)
                reason = $"Auto stop: free disk space fell to {freeMb:N0} MB, below {_settings.MinimumFreeDiskMb:N0} MB";
        }
        if (reason is null) return false;
        // Stopping the clock here fixes Elapsed, and with it the MJPEG padding, at the moment of
        // the auto stop.
        lock (_gate)
        {
            LastStopReason = reason;
            _clock.Stop();
        }
        if (Interlocked.Exchange(ref _autoStopRaised, 1) == 0)
            AutoStopRequested?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void Fault(Exception ex)
    {
        lock (_gate)
        {
            // A fault while Stopping, Idle or already Faulted is ignored: _fault stays unchanged
            // and no event is raised.
            if (State is not (RecorderState.Recording or RecorderState.Paused)) return;
            _fault = ex;
            _stopCapture = true;
            _clock.Stop();
            LastStopReason = "Faulted: " + ex.Message;
            SetState(RecorderState.Faulted);
        }
        // Raised outside the lock.
        Faulted?.Invoke(this, ex);
    }

    private IVideoEncoder CreateEncoder(RecorderSettings settings, ICaptureBackend backend, string baseName)
    {
        var size = backend.FrameSize;
        var fps = Math.Max(1, settings.FramesPerSecond);
        return settings.VideoEncoder switch
        {
            VideoEncoderKind.BuiltInMjpeg => new MjpegAviEncoder(baseName + ".avi.partial", size, fps, settings.JpegQuality),
            VideoEncoderKind.MediaFoundationH264 => new MediaFoundationH264Encoder(baseName + ".mp4", size, fps, settings.H264BitrateMbps,
                settings.MuxAudioIntoMp4 && _audio is { HasSources: true }, settings.AacBitrateKbps),
            VideoEncoderKind.NvidiaH264 => backend is IGpuCaptureBackend { SupportsGpuFrames: true }
                ? new NvencH264Encoder(baseName + ".h264", size.Width, size.Height, fps, settings.H264BitrateMbps, settings.NvencPreset,
                    settings.NvencRateControl, settings.NvencH264Profile, settings.NvencUsageMode, settings.NvencMaxBitrateMbps,
                    settings.NvencConstQp, settings.NvencGopSeconds, settings.EncoderQueueCapacity)
                : throw new InvalidOperationException("Direct NVENC needs GPU frames from Windows Graphics Capture: choose Monitor or Window capture with the Auto or Windows Graphics Capture engine, or another encoder."),
            _ => throw new InvalidOperationException($"The encoder {settings.VideoEncoder} is not available in this build.")
        };
    }

    private void SetState(RecorderState state)
    {
        State = state;
        // Each caller holds _gate, so StateChanged handlers run with the lock held.
        StateChanged?.Invoke(this, state);
    }

    private static string UniqueBaseName(string folder, DateTime started)
    {
        // The stem uses the start time to the second; when any file in the folder starts with the
        // name plus a dot, _2, _3 and so on are tried in turn.
        var stem = Path.Combine(folder, $"MTREC_{started:yyyyMMdd_HHmmss}");
        var name = stem;
        for (var n = 2; Directory.EnumerateFiles(folder, Path.GetFileName(name) + ".*").Any(); n++)
            name = $"{stem}_{n}";
        return name;
    }

    private static long FreeDiskMb(string folder)
    {
        var root = Path.GetPathRoot(Path.GetFullPath(folder));
        // The result is in whole megabytes, rounded down.
        return string.IsNullOrEmpty(root) ? long.MaxValue : new DriveInfo(root).AvailableFreeSpace / (1024 * 1024);
    }

    private static int SafeCount(BlockingCollection<QueuedFrame> queue)
    {
        try { return queue.Count; }
        catch (ObjectDisposedException) { return 0; }
    }

    public void Dispose()
    {
        // Blocks until finishing ends, and any exception from it is swallowed.
        if (State != RecorderState.Idle)
        {
            try { StopAsync("Recorder closed").GetAwaiter().GetResult(); }
            catch { }
        }
    }

    /// <summary>
    /// Owns the CPU bitmap and the GPU frame and disposes whichever of them is present.
    /// </summary>
    private sealed record QueuedFrame(VideoFramePacket Packet, GpuFrameDescriptor? GpuFrame) : IDisposable
    {
        public void Dispose()
        {
            Packet.Frame?.Dispose();
            GpuFrame?.Dispose();
        }
    }
}
