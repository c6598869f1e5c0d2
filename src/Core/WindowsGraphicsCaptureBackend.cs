/*
 * Captures a window or monitor through Windows Graphics Capture and hands out frames either as
 * GDI+ bitmaps or as owned D3D11 textures. Initialize builds the capture item, a D3D11 device, a
 * free-threaded frame pool and a session, then blocks until the first frame arrives.
 * OnFrameArrived runs on the pool's thread, keeps only the newest frame in _latestFrame under
 * _frameGate and signals _frameReady. CaptureFrame copies that frame to a bitmap without taking
 * it. TryAcquireGpuFrame takes the frame out and copies its texture into a pooled texture, which
 * goes back through ReturnBgraCopyTexture. Initialize must run before any capture call, and
 * Dispose tears everything down in a fixed order.
 */
using System.Drawing;
using System.Drawing.Imaging;
using Windows.Foundation;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using Windows.Graphics.Imaging;
using System.Runtime.InteropServices;
using ICaptureIDirect3DSurface = Windows.Graphics.DirectX.Direct3D11.IDirect3DSurface;
using Point = System.Drawing.Point;
using Size = System.Drawing.Size;

namespace WelsaRix.Core;

/// <summary>
/// Reports a fixed name and GPU frame support, with FallbackCount always 0 and LastFallbackReason
/// always null.
/// </summary>
public sealed class WindowsGraphicsCaptureBackend : IGpuCaptureBackend, ICaptureBackendDiagnostics
{
    /// <summary>
    /// Four ints in sequential layout, so GetWindowRect and MONITORINFO can fill it in place.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }

    [DllImport("user32.dll")]
    private static extern bool GetWindowRect(nint hwnd, out RECT rect);

    [DllImport("user32.dll", EntryPoint = "GetMonitorInfoW")]
    private static extern bool GetMonitorInfoNative(nint hMonitor, ref MONITORINFO lpmi);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct MONITORINFO
    {
        public uint cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
    }

    private readonly nint _windowHandle;
    private readonly nint _monitorHandle;
    /// <summary>
    /// Guards _latestFrame, _sourceFrameNumber and FrameSize changes shared between the frame pump
    /// thread and callers.
    /// </summary>
    private readonly object _frameGate = new();
    /// <summary>
    /// Guards the idle texture queue and the list of every created copy texture.
    /// </summary>
    private readonly object _gpuCopyGate = new();
    /// <summary>
    /// Idle copy textures ready for reuse; ReturnBgraCopyTexture keeps it at or below
    /// MaxBgraCopyTextures entries.
    /// </summary>
    private readonly Queue<nint> _bgraCopyPool = new();
    /// <summary>
    /// Every copy texture created and not yet released after a size mismatch, queued or handed out;
    /// Dispose releases each one in it.
    /// </summary>
    private readonly List<nint> _bgraCopyAll = new();
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private IDirect3DDevice? _winRtDevice;
    /// <summary>
    /// Newest frame not yet taken by TryAcquireGpuFrame; storing a new one disposes the previous
    /// one, so this field holds at most one frame.
    /// </summary>
    private Direct3D11CaptureFrame? _latestFrame;
    private AutoResetEvent? _frameReady;
    private nint _nativeDevice;
    private nint _nativeContext;
    private const int MaxBgraCopyTextures = 6;
    /// <summary>
    /// Increments once per stored frame and becomes the sequence number of the descriptor that
    /// TryAcquireGpuFrame builds.
    /// </summary>
    private long _sourceFrameNumber;
    private bool _disposed;
    /// <summary>
    /// Written from the item's Closed event and read by waiting callers on other threads.
    /// </summary>
    private volatile bool _sourceClosed;
    private Exception? _framePumpError;
    /// <summary>
    /// Counts every FrameArrived callback, including those where TryGetNextFrame returned nothing,
    /// so timeout messages show whether the pump ever ran.
    /// </summary>
    private long _frameArrivedCount;
    private bool _includeCursorForQueuedFrame;
    private bool _sessionCursorCaptureActive;

    public WindowsGraphicsCaptureBackend(nint windowHandle, nint monitorHandle)
    {
        _windowHandle = windowHandle;
        _monitorHandle = monitorHandle;
    }

    public string Name => "Windows Graphics Capture / D3D11";
    public Size FrameSize { get; private set; }
    public bool SupportsGpuFrames => true;
    public int FallbackCount => 0;
    public string? LastFallbackReason => null;

    public void Initialize(Rectangle captureArea)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WindowsGraphicsCaptureBackend));
        if (!GraphicsCaptureSession.IsSupported())
            throw new PlatformNotSupportedException("Windows Graphics Capture is not supported on this Windows build/device.");

        if (_windowHandle == nint.Zero && _monitorHandle == nint.Zero)
            throw new InvalidOperationException("WGC requires a window or monitor handle.");

        // A window handle wins when both handles are given; the monitor is used only when the
        // window handle is zero.
        _item = _windowHandle != nint.Zero
            ? WindowsGraphicsCaptureInterop.CreateItemForWindow(_windowHandle)
            : WindowsGraphicsCaptureInterop.CreateItemForMonitor(_monitorHandle);
        _winRtDevice = WindowsGraphicsCaptureInterop.CreateDirect3DDevice(
            out _nativeDevice,
            out _nativeContext);
        // FrameSize starts at the item's size; OnFrameArrived later changes it to follow the
        // content size.
        FrameSize = new Size(_item.Size.Width, _item.Size.Height);
        if (FrameSize.Width <= 0 || FrameSize.Height <= 0)
            throw new InvalidOperationException("WGC source returned an invalid size.");

        _frameReady = new AutoResetEvent(false);
        // Three buffers at the item size. The free-threaded pool raises FrameArrived on its own
        // thread, which is why the handler takes _frameGate.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(
            _winRtDevice,
            DirectXPixelFormat.B8G8R8A8UIntNormalized,
            3,
            new Windows.Graphics.SizeInt32 { Width = FrameSize.Width, Height = FrameSize.Height });
        // Both handlers are attached before StartCapture, so the first frame and an early close
        // both reach _frameReady.
        _framePool.FrameArrived += OnFrameArrived;
        _item.Closed += OnItemClosed;
        _session = _framePool.CreateCaptureSession(_item);
        // Capture starts without the system cursor; SetQueuedFrameCursorMode can turn it on later.
        _session.IsCursorCaptureEnabled = false;
        _session.StartCapture();

        // Waits up to 3 seconds in 100 ms slices. After each wake, signaled or timed out, it
        // checks for a frame, a pump error or a closed source, so a failure ends the wait early
        // with its own exception.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(3);
        while (DateTime.UtcNow < deadline)
        {
            _frameReady.WaitOne(TimeSpan.FromMilliseconds(100));
            lock (_frameGate)
            {
                if (_latestFrame is not null) break;
                if (_framePumpError is not null)
                    throw new InvalidOperationException("WGC frame pump failed before first frame: " + _framePumpError.Message, _framePumpError);
                if (_sourceClosed)
                    throw new InvalidOperationException("WGC source closed before the first frame was delivered.");
            }
        }

        // A loop that ran out its deadline without a frame ends here, with the FrameArrived count
        // in the message.
        lock (_frameGate)
        {
            if (_latestFrame is null)
                throw new TimeoutException($"Windows Graphics Capture did not publish its first frame within 3 seconds (FrameArrived={_frameArrivedCount}).");
        }
    }

    /// <summary>
    /// Runs on the pool's thread for each arrival. Any exception is stored in _framePumpError
    /// instead of being thrown, and waiters are signaled so they see it at their next check.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        try
        {
            Interlocked.Increment(ref _frameArrivedCount);
            var frame = sender.TryGetNextFrame();
            if (frame is null)
            {
                // An empty arrival still wakes waiters; they find no frame and keep waiting.
                _frameReady?.Set();
                return;
            }

            lock (_frameGate)
            {
                // Only the newest frame is kept; disposing the previous one gives its buffer back
                // to the three-buffer pool.
                _latestFrame?.Dispose();
                _latestFrame = frame;
                var size = frame.ContentSize;
                // Example: a window resized from 1920x1080 to 1280x720 delivers content size
                // 1280x720. FrameSize becomes 1280x720 and the pool is recreated at that size,
                // while the frame just stored still carries a 1920x1080 surface.
                if (size.Width > 0 && size.Height > 0 && (size.Width != FrameSize.Width || size.Height != FrameSize.Height))
                {
                    FrameSize = new Size(size.Width, size.Height);
                    try
                    {
                        sender.Recreate(
                            _winRtDevice!,
                            DirectXPixelFormat.B8G8R8A8UIntNormalized,
                            3,
                            size);
                    }
                    catch
                    {
                        // Keep the pool alive; the next frame can still carry current content.
                    }
                }
                // Counted only for stored frames, so the sequence skips empty arrivals.
                _sourceFrameNumber++;
            }
            _frameReady?.Set();
        }
        catch (Exception ex)
        {
            _framePumpError = ex;
            _frameReady?.Set();
        }
    }

    /// <summary>
    /// Flags the source as closed and wakes waiters. Initialize and CaptureFrame then throw, and
    /// WaitForGpuFrame returns false, instead of waiting out their timeouts.
    /// </summary>
    private void OnItemClosed(GraphicsCaptureItem sender, object args)
    {
        _sourceClosed = true;
        _frameReady?.Set();
    }

    /// <summary>
    /// Copies the newest frame to a bitmap through SoftwareBitmap and leaves _latestFrame in place,
    /// so repeated calls without a new arrival return the same image.
    /// </summary>
    public Bitmap CaptureFrame(bool includeCursor)
    {
        if (_disposed) throw new ObjectDisposedException(nameof(WindowsGraphicsCaptureBackend));

        if (_latestFrame is null)
        {
            // Same polling as Initialize, with 50 ms slices and a 2 second limit; a pump error or
            // a closed source ends it with an exception.
            var first = DateTime.UtcNow + TimeSpan.FromSeconds(2);
            while (DateTime.UtcNow < first)
            {
                _frameReady?.WaitOne(TimeSpan.FromMilliseconds(50));
                lock (_frameGate)
                {
                    if (_latestFrame is not null) break;
                    if (_framePumpError is not null)
                        throw new InvalidOperationException("WGC frame pump failed: " + _framePumpError.Message, _framePumpError);
                    if (_sourceClosed) throw new InvalidOperationException("WGC capture source was closed.");
                }
            }
        }

        if (_latestFrame is null)
        {
            // The pump has run but no frame is held, for example because TryAcquireGpuFrame took
            // the last one. One more 250 ms wait gives the next arrival a chance before the
            // timeout.
            if (Interlocked.Read(ref _frameArrivedCount) > 0)
            {
                _frameReady?.WaitOne(TimeSpan.FromMilliseconds(250));
                bool available;
                lock (_frameGate)
                {
                    available = _latestFrame is not null;
                    if (!available && _framePumpError is not null)
                        throw new InvalidOperationException("WGC frame pump failed: " + _framePumpError.Message, _framePumpError);
                }
                if (!available)
                    throw new TimeoutException($"WGC pump is alive but no frame lease became available (FrameArrived={_frameArrivedCount}).");
            }
            else
            {
                throw new TimeoutException($"No WGC frame was published within 2 seconds (FrameArrived={_frameArrivedCount}).");
            }
        }

        Bitmap result;
        lock (_frameGate)
        {
            var surface = (_latestFrame ?? throw new InvalidOperationException("WGC frame pool returned no frame.")).Surface;
            // The async copy is polled with 1 ms sleeps inside the lock, so OnFrameArrived cannot
            // dispose this frame while its surface is being read.
            var copyOp = SoftwareBitmap.CreateCopyFromSurfaceAsync(surface);
            while (copyOp.Status == AsyncStatus.Started)
                System.Threading.Thread.Sleep(1);
            // An Error status rethrows the operation's own error when it has one.
            if (copyOp.Status == AsyncStatus.Error)
                throw copyOp.ErrorCode ?? new InvalidOperationException("SoftwareBitmap copy failed.");
            if (copyOp.Status == AsyncStatus.Canceled)
                throw new OperationCanceledException("SoftwareBitmap copy was canceled.");

            using var sw = copyOp.GetResults();
            result = SoftwareBitmapBridge.ToBitmap(sw);
        }

        // When the session already draws the cursor into the frame, painting it here would give two.
        if (includeCursor && !_sessionCursorCaptureActive)
        {
            // The cursor is placed relative to the source's screen origin, so it lands at the
            // matching spot in the captured area.
            using var g = Graphics.FromImage(result);
            var origin = GetSourceOrigin();
            CursorPainter.Draw(g, new Rectangle(origin, result.Size));
        }

        return result;
    }

    /// <summary>
    /// Returns true at once when a frame is held. Returns false when disposed, when the source is
    /// closed, when the pump has failed or when there is no event. Otherwise it waits once,
    /// treating a negative timeout as zero, and reports whether a frame arrived.
    /// </summary>
    public bool WaitForGpuFrame(int timeoutMilliseconds)
    {
        if (_disposed || _sourceClosed) return false;

        lock (_frameGate)
        {
            if (_latestFrame is not null) return true;
        }
        if (_framePumpError is not null) return false;

        var ready = _frameReady;
        if (ready is null) return false;
        ready.WaitOne(Math.Max(0, timeoutMilliseconds));
        lock (_frameGate)
        {
            return _latestFrame is not null;
        }
    }

    /// <summary>
    /// Takes the newest frame out of _latestFrame, so a second call before the next arrival returns
    /// false. Its texture is copied into a pooled texture and wrapped in a GpuFrameDescriptor. Any
    /// failure returns false with frame null, and the taken frame is dropped in both cases.
    /// </summary>
    public bool TryAcquireGpuFrame(out GpuFrameDescriptor? frame)
    {
        frame = null;
        Direct3D11CaptureFrame? acquired;
        long sequence;
        lock (_frameGate)
        {
            if (_latestFrame is null)
                return false;
            acquired = _latestFrame;
            _latestFrame = null;
            sequence = _sourceFrameNumber;
        }

        // Never hand out a pointer inside the WGC frame pool. The captured resource is
        // copied into an owned D3D11 texture first, so the pool can reuse its buffers.
        nint wrappedDxgi = nint.Zero;
        nint ppv = nint.Zero;
        nint resource = nint.Zero;
        nint copy = nint.Zero;
        try
        {
            var winrtObject = acquired.Surface as WinRT.IWinRTObject
                ?? throw new InvalidOperationException("WGC IDirect3DSurface is not a C#/WinRT projected object.");

            // GetRef returns an added reference; finally releases it, like every COM pointer
            // obtained in this method.
            wrappedDxgi = winrtObject.NativeObject.GetRef();
            // This IID is the Guid on IDirect3DDxgiInterfaceAccess, declared at the end of the
            // class.
            var interopIid = new Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1");
            var qi = Marshal.QueryInterface(wrappedDxgi, ref interopIid, out ppv);
            if (qi < 0 || ppv == nint.Zero)
                Marshal.ThrowExceptionForHR(qi);

            // Reads vtable slot 3, the first entry after IUnknown's three, which is GetInterface
            // on that interface.
            var getVtbl = Marshal.ReadIntPtr(Marshal.ReadIntPtr(ppv), IntPtr.Size * 3);
            var getInterface = Marshal.GetDelegateForFunctionPointer<GetDxgiInterfaceDelegate>(getVtbl);
            var texIid = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
            int hr = getInterface(ppv, ref texIid, out resource);
            if (hr < 0 || resource == nint.Zero)
                Marshal.ThrowExceptionForHR(hr);

            // The copy texture takes the captured surface's own size: right after a resize FrameSize
            // is already new while the surface still has the old pool size, and CopyResource copies
            // nothing between textures of different sizes.
            CallGetDesc(resource, out var surfaceDesc);
            var packetSize = new Size((int)surfaceDesc.Width, (int)surfaceDesc.Height);
            // The texture is acquired after the surface size is known, so the pool hands back or
            // creates a texture of exactly that size.
            copy = AcquireBgraCopyTexture(packetSize.Width, packetSize.Height);
            CallCopyResource(_nativeContext, copy, resource);
            var sourceOrigin = GetSourceOrigin();
            var nativeDevice = _nativeDevice;
            var nativeContext = _nativeContext;
            // The descriptor gets its own references on the device, the context and the copy
            // texture, on top of the references this class keeps.
            if (nativeDevice != nint.Zero) Marshal.AddRef(nativeDevice);
            if (nativeContext != nint.Zero) Marshal.AddRef(nativeContext);
            Marshal.AddRef(copy);
            var copyTexture = copy;
            frame = new GpuFrameDescriptor(
                copy,
                nativeDevice,
                nativeContext,
                packetSize,
                (int)DirectXPixelFormat.B8G8R8A8UIntNormalized,
                sequence,
                true,
                () => MaterializeOwnedGpuTexture(copyTexture, packetSize),
                () => ReturnBgraCopyTexture(copyTexture));
            // Zeroing copy stops finally from returning a texture the descriptor now owns.
            copy = nint.Zero;
            return true;
        }
        catch
        {
            return false;
        }
        finally
        {
            // The frame is disposed on success too, because its content now lives in the copy.
            try { acquired?.Dispose(); } catch { }
            if (resource != nint.Zero) Marshal.Release(resource);
            if (ppv != nint.Zero) Marshal.Release(ppv);
            if (wrappedDxgi != nint.Zero) Marshal.Release(wrappedDxgi);
            // A failure after AcquireBgraCopyTexture sends that texture back to the pool.
            if (copy != nint.Zero) ReturnBgraCopyTexture(copy);
        }
    }

    /// <summary>
    /// Reuses a pooled texture of the requested size when one is available; otherwise creates a new
    /// one and tracks it in _bgraCopyAll so Dispose can release it.
    /// </summary>
    private nint AcquireBgraCopyTexture(int width, int height)
    {
        // Example: the queue holds two 1920x1080 textures and 1280x720 is requested. Both are
        // dequeued, released and removed from _bgraCopyAll, and a new 1280x720 texture is created.
        // A matching texture is returned at once, and any textures behind it stay queued.
        lock (_gpuCopyGate)
        {
            while (_bgraCopyPool.Count > 0)
            {
                var pooled = _bgraCopyPool.Dequeue();
                CallGetDesc(pooled, out var pooledDesc);
                if (pooledDesc.Width == width && pooledDesc.Height == height)
                    return pooled;
                // A texture of the size before a resize is released rather than reused.
                _bgraCopyAll.Remove(pooled);
                Marshal.Release(pooled);
            }

            // Default usage, no CPU access, one mip level and one sample, in the same BGRA format
            // as the frame pool, so CopyResource can copy between them.
            var desc = new Texture2DDesc
            {
                Width = (uint)width,
                Height = (uint)height,
                MipLevels = 1,
                ArraySize = 1,
                Format = (int)DirectXPixelFormat.B8G8R8A8UIntNormalized,
                SampleDesc = new SampleDesc { Count = 1, Quality = 0 },
                Usage = 0, // D3D11_USAGE_DEFAULT
                BindFlags = 0x00000008 | 0x00000028, // RENDER_TARGET | SHADER_RESOURCE
                CPUAccessFlags = 0,
                MiscFlags = 0
            };

            // A failing HRESULT throws before anything is added to _bgraCopyAll.
            var hr = CallCreateTexture2D(_nativeDevice, ref desc, out var tex2d);
            if (hr < 0 || tex2d == nint.Zero)
                Marshal.ThrowExceptionForHR(hr);
            _bgraCopyAll.Add(tex2d);
            return tex2d;
        }
    }

    /// <summary>
    /// Reads an owned GPU texture back into a 32bpp bitmap through a staging texture that is
    /// created and released on each call. Throws ObjectDisposedException once Dispose has released
    /// the native device or context.
    /// </summary>
    private Bitmap MaterializeOwnedGpuTexture(nint sourceTexture, Size size)
    {
        if (sourceTexture == nint.Zero) throw new ArgumentException("GPU texture is null.", nameof(sourceTexture));
        if (_nativeDevice == nint.Zero || _nativeContext == nint.Zero)
            throw new ObjectDisposedException(nameof(WindowsGraphicsCaptureBackend));

        nint staging = nint.Zero;
        bool mapped = false;
        try
        {
            // A staging texture with CPU read access is the copy target that Map can read.
            var desc = new Texture2DDesc
            {
                Width = (uint)size.Width,
                Height = (uint)size.Height,
                MipLevels = 1,
                ArraySize = 1,
                Format = (int)DirectXPixelFormat.B8G8R8A8UIntNormalized,
                SampleDesc = new SampleDesc { Count = 1, Quality = 0 },
                Usage = 3, // D3D11_USAGE_STAGING
                BindFlags = 0,
                CPUAccessFlags = 0x00020000, // READ
                MiscFlags = 0
            };

            var hr = CallCreateTexture2D(_nativeDevice, ref desc, out staging);
            if (hr < 0 || staging == nint.Zero)
                Marshal.ThrowExceptionForHR(hr);

            CallCopyResource(_nativeContext, staging, sourceTexture);
            // Subresource 0 is the only one, since MipLevels and ArraySize are both 1.
            hr = CallMap(_nativeContext, staging, 0, 1, 0, out var mappedResource);
            if (hr < 0)
                Marshal.ThrowExceptionForHR(hr);
            mapped = true;
            if (mappedResource.Data == nint.Zero || mappedResource.RowPitch == 0)
                throw new InvalidOperationException("D3D11 staging readback returned an empty mapping.");

            // Format32bppArgb stores bytes as blue, green, red, alpha in memory, the same order as
            // the BGRA texture, so rows copy without conversion.
            var output = new Bitmap(size.Width, size.Height, PixelFormat.Format32bppArgb);
            var rect = new Rectangle(0, 0, size.Width, size.Height);
            var data = output.LockBits(rect, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                // Rows are copied one at a time because the mapped RowPitch can exceed width times
                // 4. For a width of 1280, 5120 bytes are read from offset y times RowPitch and
                // written at y times the bitmap's Stride. checked turns an oversized row or offset
                // into an OverflowException.
                var rowBytes = checked(size.Width * 4);
                var rowBuffer = new byte[rowBytes];
                for (int y = 0; y < size.Height; y++)
                {
                    Marshal.Copy(IntPtr.Add(mappedResource.Data, checked((int)((long)y * mappedResource.RowPitch))), rowBuffer, 0, rowBytes);
                    Marshal.Copy(rowBuffer, 0, IntPtr.Add(data.Scan0, y * data.Stride), rowBytes);
                }
            }
            finally
            {
                output.UnlockBits(data);
            }

            return output;
        }
        finally
        {
            // Unmap runs only after a successful Map, and before the staging texture is released.
            if (mapped)
            {
                try { CallUnmap(_nativeContext, staging, 0); } catch { }
            }
            if (staging != nint.Zero)
                Marshal.Release(staging);
        }
    }

    /// <summary>
    /// Requeues only while not disposed and while fewer than MaxBgraCopyTextures are waiting.
    /// Otherwise the texture is not queued and stays in _bgraCopyAll until Dispose releases it.
    /// </summary>
    private void ReturnBgraCopyTexture(nint texture)
    {
        if (texture == nint.Zero) return;
        lock (_gpuCopyGate)
        {
            if (!_disposed && _bgraCopyPool.Count < MaxBgraCopyTextures)
                _bgraCopyPool.Enqueue(texture);
        }
    }

    /// <summary>
    /// Reads a COM method pointer: an object's first pointer is its vtable, and the entry sits at
    /// index times the pointer size, so index 10 in a 64-bit process is 80 bytes in.
    /// </summary>
    private static nint Fn(nint obj, int index)
    {
        var vtbl = Marshal.ReadIntPtr(obj);
        return Marshal.ReadIntPtr(vtbl, index * IntPtr.Size);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int CreateTexture2DDelegate(nint self, ref Texture2DDesc desc, nint initialData, out nint texture);
    /// <summary>
    /// Field order and widths follow the native texture description, so the struct can be passed by
    /// reference to CreateTexture2D and GetDesc.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Texture2DDesc
    {
        public uint Width;
        public uint Height;
        public uint MipLevels;
        public uint ArraySize;
        public int Format;
        public SampleDesc SampleDesc;
        public uint Usage;
        public uint BindFlags;
        public uint CPUAccessFlags;
        public uint MiscFlags;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct SampleDesc
    {
        public uint Count;
        public uint Quality;
    }

    /// <summary>
    /// Passes a null initial-data pointer, so the texture's contents come only from later copies.
    /// </summary>
    private static int CallCreateTexture2D(nint device, ref Texture2DDesc desc, out nint texture)
    {
        var del = Marshal.GetDelegateForFunctionPointer<CreateTexture2DDelegate>(Fn(device, 5));
        return del(device, ref desc, nint.Zero, out texture);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void GetDescDelegate(nint self, out Texture2DDesc desc);

    /// <summary>
    /// ID3D11Texture2D::GetDesc, slot 10 after IUnknown, ID3D11DeviceChild and ID3D11Resource.
    /// </summary>
    private static void CallGetDesc(nint texture, out Texture2DDesc desc)
    {
        var del = Marshal.GetDelegateForFunctionPointer<GetDescDelegate>(Fn(texture, 10));
        del(texture, out desc);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void CopyResourceDelegate(nint self, nint dst, nint src);

    /// <summary>
    /// The call returns nothing, so a copy that does nothing raises no error; callers make the
    /// sizes match beforehand.
    /// </summary>
    private static void CallCopyResource(nint context, nint dst, nint src)
    {
        var del = Marshal.GetDelegateForFunctionPointer<CopyResourceDelegate>(Fn(context, 47));
        del(context, dst, src);
    }

    /// <summary>
    /// Data points at the first row of the mapped texture, and RowPitch is the byte distance
    /// between rows.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MappedSubresource { public nint Data; public uint RowPitch; public uint DepthPitch; }
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int MapDelegate(nint self, nint resource, uint subresource, uint mapType, uint mapFlags, out MappedSubresource mapped);

    private static int CallMap(nint context, nint resource, uint subresource, uint mapType, uint mapFlags, out MappedSubresource mapped)
    {
        var del = Marshal.GetDelegateForFunctionPointer<MapDelegate>(Fn(context, 14));
        return del(context, resource, subresource, mapType, mapFlags, out mapped);
    }

    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate void UnmapDelegate(nint self, nint resource, uint subresource);

    private static void CallUnmap(nint context, nint resource, uint subresource)
    {
        var del = Marshal.GetDelegateForFunctionPointer<UnmapDelegate>(Fn(context, 15));
        del(context, resource, subresource);
    }

    /// <summary>
    /// Same SoftwareBitmap copy as CaptureFrame but for a given surface; cursor painting follows
    /// the queued-frame flag instead of a parameter.
    /// </summary>
    private Bitmap MaterializeSurface(ICaptureIDirect3DSurface surface, Point origin)
    {
        var copyOp = SoftwareBitmap.CreateCopyFromSurfaceAsync(surface);
        while (copyOp.Status == AsyncStatus.Started)
            System.Threading.Thread.Sleep(1);

        if (copyOp.Status == AsyncStatus.Error)
            throw copyOp.ErrorCode ?? new InvalidOperationException("SoftwareBitmap copy failed.");
        if (copyOp.Status == AsyncStatus.Canceled)
            throw new OperationCanceledException("SoftwareBitmap copy was canceled.");

        using var sw = copyOp.GetResults();
        var result = SoftwareBitmapBridge.ToBitmap(sw);
        // WGC queue path already toggles the GraphicsCaptureSession's cursor flag for
        // whole-display captures. Avoid drawing a second app-side cursor overlay in
        // that case; keep drawing only when WGC could not expose a cursor flag.
        if (_includeCursorForQueuedFrame && !_sessionCursorCaptureActive)
        {
            using var g = Graphics.FromImage(result);
            CursorPainter.Draw(g, new Rectangle(origin, result.Size));
        }
        return result;
    }

    /// <summary>
    /// Records the wanted cursor mode and tries to make the session draw the cursor itself. If
    /// setting the session property throws, _sessionCursorCaptureActive is cleared so app-side
    /// painting takes over. With no session yet, that flag keeps its old value.
    /// </summary>
    public void SetQueuedFrameCursorMode(bool includeCursor)
    {
        _includeCursorForQueuedFrame = includeCursor;
        try
        {
            if (_session is not null)
            {
                _session.IsCursorCaptureEnabled = includeCursor;
                _sessionCursorCaptureActive = includeCursor;
            }
        }
        catch
        {
            _sessionCursorCaptureActive = false;
        }
    }

    /// <summary>
    /// Screen position of the source's top-left corner. Uses the window rectangle when a window
    /// handle is set and GetWindowRect succeeds, otherwise the monitor rectangle, otherwise (0, 0).
    /// </summary>
    private Point GetSourceOrigin()
    {
        if (_windowHandle != nint.Zero && GetWindowRect(_windowHandle, out var rect))
            return new Point(rect.Left, rect.Top);
        if (_monitorHandle != nint.Zero)
        {
            var info = UnsafeMonitorInfo.Create();
            if (GetMonitorInfo(_monitorHandle, ref info, out var origin))
                return origin;
        }
        return Point.Empty;
    }

    /// <summary>
    /// Runs once. Setting _disposed first makes later captures throw and stops
    /// ReturnBgraCopyTexture from requeuing. Handlers are detached before the session and pool are
    /// disposed, so later arrivals and close events no longer reach this object.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        try
        {
            if (_framePool is not null)
                _framePool.FrameArrived -= OnFrameArrived;
        }
        catch { }
        try
        {
            if (_item is not null)
                _item.Closed -= OnItemClosed;
        }
        catch { }
        try { _session?.Dispose(); } catch { }
        // Release the latest frame before disposing the frame pool.
        lock (_frameGate)
        {
            try { _latestFrame?.Dispose(); } catch { }
            _latestFrame = null;
        }
        try { _framePool?.Dispose(); } catch { }
        // Clearing the queue releases nothing by itself; each texture is released once through
        // _bgraCopyAll, which also holds the queued ones.
        lock (_gpuCopyGate)
        {
            _bgraCopyPool.Clear();
            foreach (var tex in _bgraCopyAll)
                try { Marshal.Release(tex); } catch { }
            _bgraCopyAll.Clear();
        }
        try { _winRtDevice?.Dispose(); } catch { }
        try { _item = null; } catch { }
        _frameReady?.Dispose();
        _frameReady = null;
        // The native context and device are released last, after everything created from them.
        if (_nativeContext != nint.Zero) { Marshal.Release(_nativeContext); _nativeContext = nint.Zero; }
        if (_nativeDevice != nint.Zero) { Marshal.Release(_nativeDevice); _nativeDevice = nint.Zero; }
    }

    /// <summary>
    /// Builds a MONITORINFO with cbSize already set, which GetMonitorInfoW requires.
    /// </summary>
    private static class UnsafeMonitorInfo
    {
        public static MONITORINFO Create() => new()
        {
            cbSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<MONITORINFO>()
        };
    }

    /// <summary>
    /// Returns the monitor's top-left from rcMonitor, ignoring the work area; on failure origin is
    /// (0, 0).
    /// </summary>
    private static bool GetMonitorInfo(nint hmon, ref MONITORINFO info, out Point origin)
    {
        var ok = GetMonitorInfoNative(hmon, ref info);
        origin = ok ? new Point(info.rcMonitor.Left, info.rcMonitor.Top) : Point.Empty;
        return ok;
    }

    /// <summary>
    /// Signature of the GetInterface slot that TryAcquireGpuFrame reads from the vtable, with the
    /// interface pointer passed explicitly.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    private delegate int GetDxgiInterfaceDelegate(nint @this, ref Guid iid, out nint result);

    [ComImport]
    [Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface([In] ref Guid iid);
    }
}
