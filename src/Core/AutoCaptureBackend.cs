namespace WelsaRix.Core;

/// <summary>
/// Tries its engines in order: at Initialize, and again when the engine in use throws from
/// CaptureFrame during recording. Each step down is counted with its reason. While the engine in
/// use is Windows Graphics Capture, its GPU frames are passed through; there a failure is no step
/// down, as WaitForGpuFrame then just returns false.
/// </summary>
public sealed class AutoCaptureBackend : IGpuCaptureBackend, ICaptureBackendDiagnostics
{
    private readonly IReadOnlyList<Func<ICaptureBackend>> _engines;
    private ICaptureBackend? _current;
    private int _next;
    private Rectangle _area;

    public AutoCaptureBackend(params Func<ICaptureBackend>[] engines) => _engines = engines;

    public string Name => _current is null ? "Auto" : "Auto → " + _current.Name;
    public Size FrameSize => _current?.FrameSize ?? _area.Size;
    public int FallbackCount { get; private set; }
    public string LastFallbackReason { get; private set; } = "";
    public bool SupportsGpuFrames => _current is IGpuCaptureBackend { SupportsGpuFrames: true };

    public void Initialize(Rectangle captureArea)
    {
        _area = captureArea;
        _next = 0;
        StartNextEngine(null);
    }

    public Bitmap CaptureFrame(bool includeCursor)
    {
        while (true)
        {
            try
            {
                return (_current ?? throw new InvalidOperationException("Capture was not initialized.")).CaptureFrame(includeCursor);
            }
            catch (Exception ex)
            {
                StartNextEngine(ex);
            }
        }
    }

    public bool TryAcquireGpuFrame(out GpuFrameDescriptor frame)
    {
        frame = null!;
        return _current is IGpuCaptureBackend gpu && gpu.TryAcquireGpuFrame(out frame);
    }

    public bool WaitForGpuFrame(int timeoutMilliseconds) =>
        _current is IGpuCaptureBackend gpu && gpu.WaitForGpuFrame(timeoutMilliseconds);

    public void SetQueuedFrameCursorMode(bool includeCursor) =>
        (_current as WindowsGraphicsCaptureBackend)?.SetQueuedFrameCursorMode(includeCursor);

    /// <summary>
    /// Drops the engine in use (after a failure) and starts the next one that initializes. Throws
    /// the last failure when none is left.
    /// </summary>
    private void StartNextEngine(Exception? failure)
    {
        if (_current is not null)
        {
            Record(_current.Name, failure);
            _current.Dispose();
            _current = null;
        }
        while (_next < _engines.Count)
        {
            var engine = _engines[_next++]();
            try
            {
                engine.Initialize(_area);
                _current = engine;
                return;
            }
            catch (Exception ex)
            {
                Record(engine.Name, ex);
                failure = ex;
                engine.Dispose();
            }
        }
        throw new InvalidOperationException("No capture engine could capture this source: " + LastFallbackReason, failure);
    }

    private void Record(string engine, Exception? failure)
    {
        FallbackCount++;
        LastFallbackReason = $"{engine}: {failure?.Message}";
    }

    public void Dispose()
    {
        _current?.Dispose();
        _current = null;
    }
}
