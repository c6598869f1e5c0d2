using System.Runtime.InteropServices;

namespace WelsaRix.Core;

/// <summary>
/// Turns a GPU frame NVENC cannot take directly into NV12 with the D3D11 video processor, so the
/// frame never leaves the graphics card. NV12 targets are pooled because NVENC registers each
/// texture once and caches it by pointer: reusing the same textures keeps that cache hitting.
/// The QueryInterface'd video device and context keep the device and context alive while the
/// converter lives.
/// </summary>
public sealed class D3D11VideoProcessorConverter : IDisposable
{
    private const int DxgiFormatNv12 = 103;
    private const uint BindRenderTarget = 0x20;
    /// <summary>
    /// D3D11_VPIV_DIMENSION_TEXTURE2D and D3D11_VPOV_DIMENSION_TEXTURE2D are both 1.
    /// </summary>
    private const uint ViewDimensionTexture2D = 1;
    private static readonly Guid VideoDeviceIid = new("10EC4D5B-975A-4689-B9E4-D0AAC30FE333");
    private static readonly Guid VideoContextIid = new("61F21C45-3C0E-4A74-9CEA-67100D9AD5E4");

    private readonly nint _device;
    private readonly nint _context;
    private readonly int _width;
    private readonly int _height;
    private readonly Queue<nint> _free = new();
    /// <summary>
    /// Every pooled NV12 texture with its cached output view; each holds one reference owned here.
    /// </summary>
    private readonly Dictionary<nint, nint> _outputViews = new();
    private nint _videoDevice;
    private nint _videoContext;
    private nint _enumerator;
    private nint _processor;
    private bool _disposed;

    public D3D11VideoProcessorConverter(nint device, nint context, int width, int height)
    {
        _device = device;
        _context = context;
        _width = width;
        _height = height;
        try
        {
            var iid = VideoDeviceIid;
            Check(Marshal.QueryInterface(device, ref iid, out _videoDevice), "QueryInterface(ID3D11VideoDevice)");
            iid = VideoContextIid;
            Check(Marshal.QueryInterface(context, ref iid, out _videoContext), "QueryInterface(ID3D11VideoContext)");
            // Progressive, same size in and out; the frame rates are only a hint to the driver.
            var content = new ContentDesc
            {
                InputRateNumerator = 60, InputRateDenominator = 1, InputWidth = (uint)width, InputHeight = (uint)height,
                OutputRateNumerator = 60, OutputRateDenominator = 1, OutputWidth = (uint)width, OutputHeight = (uint)height
            };
            Check(Fn<CreateEnumeratorDelegate>(_videoDevice, 10)(_videoDevice, ref content, out _enumerator), "CreateVideoProcessorEnumerator");
            Check(Fn<CreateProcessorDelegate>(_videoDevice, 4)(_videoDevice, _enumerator, 0, out _processor), "CreateVideoProcessor");
        }
        catch
        {
            Dispose();
            throw;
        }
    }

    public long Nv12PoolHits { get; private set; }
    public long Nv12PoolMisses { get; private set; }

    /// <summary>
    /// The lease holds its own references on texture, device and context, so its Dispose balances
    /// them; the pool keeps its own reference and gets the texture back through the release callback.
    /// </summary>
    public GpuFrameDescriptor ConvertToNv12(GpuFrameDescriptor source)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(D3D11VideoProcessorConverter));
        var (texture, outputView) = RentTarget();
        nint inputView = nint.Zero;
        try
        {
            var inputDesc = new InputViewDesc { ViewDimension = ViewDimensionTexture2D };
            Check(Fn<CreateInputViewDelegate>(_videoDevice, 8)(_videoDevice, source.D3D11Texture, _enumerator, ref inputDesc, out inputView), "CreateVideoProcessorInputView");
            var stream = new StreamDesc { Enable = 1, InputSurface = inputView };
            Check(Fn<BltDelegate>(_videoContext, 53)(_videoContext, _processor, outputView, 0, 1, ref stream), "VideoProcessorBlt");
        }
        catch
        {
            Return(texture);
            throw;
        }
        finally
        {
            if (inputView != nint.Zero) Marshal.Release(inputView);
        }

        Marshal.AddRef(texture);
        Marshal.AddRef(_device);
        Marshal.AddRef(_context);
        return new GpuFrameDescriptor(texture, _device, _context, new Size(_width, _height), DxgiFormatNv12,
            source.SourceFrameNumber, true, null, () => Return(texture));
    }

    private (nint Texture, nint OutputView) RentTarget()
    {
        if (_free.Count > 0)
        {
            Nv12PoolHits++;
            var pooled = _free.Dequeue();
            return (pooled, _outputViews[pooled]);
        }

        var desc = new Texture2DDesc
        {
            Width = (uint)_width,
            Height = (uint)_height,
            MipLevels = 1,
            ArraySize = 1,
            Format = DxgiFormatNv12,
            SampleCount = 1,
            BindFlags = BindRenderTarget
        };
        Check(Fn<CreateTexture2DDelegate>(_device, 5)(_device, ref desc, nint.Zero, out var texture), "CreateTexture2D(NV12)");
        var outputDesc = new OutputViewDesc { ViewDimension = ViewDimensionTexture2D };
        var hr = Fn<CreateOutputViewDelegate>(_videoDevice, 9)(_videoDevice, texture, _enumerator, ref outputDesc, out var view);
        if (hr < 0) Marshal.Release(texture);
        Check(hr, "CreateVideoProcessorOutputView");
        _outputViews.Add(texture, view);
        Nv12PoolMisses++;
        return (texture, view);
    }

    /// <summary>
    /// A texture returned after Dispose is not pooled again; its last reference is the lease's.
    /// </summary>
    private void Return(nint texture)
    {
        if (!_disposed) _free.Enqueue(texture);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        foreach (var pair in _outputViews)
        {
            Marshal.Release(pair.Value);
            Marshal.Release(pair.Key);
        }
        _outputViews.Clear();
        _free.Clear();
        Release(ref _processor);
        Release(ref _enumerator);
        Release(ref _videoContext);
        Release(ref _videoDevice);
    }

    private static void Release(ref nint pointer)
    {
        if (pointer != nint.Zero) Marshal.Release(pointer);
        pointer = nint.Zero;
    }

    private static void Check(int hr, string operation)
    {
        if (hr < 0) throw new COMException($"{operation} failed with HRESULT 0x{hr:X8}.", hr);
    }

    /// <summary>
    /// Reads entry slot from the COM object's vtable, counted in pointer-sized slots.
    /// </summary>
    private static T Fn<T>(nint obj, int slot) where T : Delegate =>
        Marshal.GetDelegateForFunctionPointer<T>(Marshal.ReadIntPtr(Marshal.ReadIntPtr(obj), slot * IntPtr.Size));

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DDelegate(nint self, ref Texture2DDesc desc, nint initialData, out nint texture);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateProcessorDelegate(nint self, nint enumerator, uint rateConversionIndex, out nint processor);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateInputViewDelegate(nint self, nint resource, nint enumerator, ref InputViewDesc desc, out nint view);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateOutputViewDelegate(nint self, nint resource, nint enumerator, ref OutputViewDesc desc, out nint view);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateEnumeratorDelegate(nint self, ref ContentDesc desc, out nint enumerator);
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int BltDelegate(nint self, nint processor, nint outputView, uint outputFrame, uint streamCount, ref StreamDesc stream);

    [StructLayout(LayoutKind.Sequential)]
    private struct Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public int Format;
        public uint SampleCount;
        public uint SampleQuality;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }

    /// <summary>
    /// D3D11_VIDEO_PROCESSOR_CONTENT_DESC. Zero frame format and usage mean progressive and
    /// normal playback.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct ContentDesc
    {
        public uint InputFrameFormat;
        public uint InputRateNumerator;
        public uint InputRateDenominator;
        public uint InputWidth;
        public uint InputHeight;
        public uint OutputRateNumerator;
        public uint OutputRateDenominator;
        public uint OutputWidth;
        public uint OutputHeight;
        public uint Usage;
    }

    /// <summary>
    /// D3D11_VIDEO_PROCESSOR_INPUT_VIEW_DESC; mip 0, slice 0.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct InputViewDesc
    {
        public uint FourCC;
        public uint ViewDimension;
        public uint MipSlice;
        public uint ArraySlice;
    }

    /// <summary>
    /// D3D11_VIDEO_PROCESSOR_OUTPUT_VIEW_DESC; the union is sized by its largest member, the
    /// three-field array form.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct OutputViewDesc
    {
        public uint ViewDimension;
        public uint MipSlice;
        public uint FirstArraySlice;
        public uint ArraySize;
    }

    /// <summary>
    /// D3D11_VIDEO_PROCESSOR_STREAM: one progressive frame, no past, future or stereo surfaces.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct StreamDesc
    {
        public int Enable;
        public uint OutputIndex;
        public uint InputFrameOrField;
        public uint PastFrames;
        public uint FutureFrames;
        public nint PastSurfaces;
        public nint InputSurface;
        public nint FutureSurfaces;
        public nint PastSurfacesRight;
        public nint InputSurfaceRight;
        public nint FutureSurfacesRight;
    }
}
