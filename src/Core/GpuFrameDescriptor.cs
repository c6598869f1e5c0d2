using System.Runtime.InteropServices;

namespace WelsaRix.Core;

/// <summary>
/// A frame held on the graphics card: a D3D11 texture with the device and context it lives on.
/// When it owns its references, Dispose releases them once; the release callback then hands the
/// texture back to whoever pooled it.
/// </summary>
public sealed class GpuFrameDescriptor : IDisposable
{
    private readonly Func<Bitmap>? _materializer;
    private Action? _release;
    private bool _disposed;

    public GpuFrameDescriptor(nint d3d11Texture, nint d3d11Device, nint d3d11Context, Size size, int dxgiFormat, long sourceFrameNumber, bool ownsReferences)
        : this(d3d11Texture, d3d11Device, d3d11Context, size, dxgiFormat, sourceFrameNumber, ownsReferences, null, null)
    {
    }

    public GpuFrameDescriptor(nint d3d11Texture, nint d3d11Device, nint d3d11Context, Size size, int dxgiFormat, long sourceFrameNumber, bool ownsReferences, Func<Bitmap>? materializer, Action? release)
    {
        D3D11Texture = d3d11Texture;
        D3D11Device = d3d11Device;
        D3D11Context = d3d11Context;
        Size = size;
        DxgiFormat = dxgiFormat;
        SourceFrameNumber = sourceFrameNumber;
        OwnsReferences = ownsReferences;
        _materializer = materializer;
        _release = release;
    }

    public nint D3D11Texture { get; }
    public nint D3D11Device { get; }
    public nint D3D11Context { get; }
    public Size Size { get; }
    public int DxgiFormat { get; }
    public long SourceFrameNumber { get; }
    public bool OwnsReferences { get; }

    /// <summary>
    /// A CPU copy of the texture, for encoders that take Bitmaps.
    /// </summary>
    public Bitmap MaterializeCpuCopy()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(GpuFrameDescriptor));
        return (_materializer ?? throw new NotSupportedException("This GPU frame has no CPU read-back path."))();
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (OwnsReferences)
        {
            if (D3D11Texture != nint.Zero) Marshal.Release(D3D11Texture);
            if (D3D11Context != nint.Zero) Marshal.Release(D3D11Context);
            if (D3D11Device != nint.Zero) Marshal.Release(D3D11Device);
        }
        var release = _release;
        _release = null;
        release?.Invoke();
    }
}
