// Stand-in (net48 only) for the C#/WinRT surface that WindowsGraphicsCaptureBackend,
// WindowsGraphicsCaptureInterop and SoftwareBitmapBridge use: Windows.Foundation,
// Windows.Graphics[.Capture|.DirectX|.DirectX.Direct3D11|.Imaging], Windows.Storage.Streams and
// WinRT. Only the members they call. This host has no Windows Graphics Capture, so
// GraphicsCaptureSession.IsSupported() answers false and everything else throws
// PlatformNotSupportedException.
using System;

namespace Windows.Foundation
{
    public enum AsyncStatus { Started = 0, Completed = 1, Canceled = 2, Error = 3 }

    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public interface IAsyncOperation<TResult>
    {
        AsyncStatus Status { get; }
        Exception? ErrorCode { get; }
        TResult GetResults();
    }
}

namespace Windows.Graphics
{
    public struct SizeInt32
    {
        public int Width;
        public int Height;
    }
}

namespace Windows.Graphics.DirectX
{
    public enum DirectXPixelFormat { B8G8R8A8UIntNormalized = 87 }
}

namespace Windows.Graphics.DirectX.Direct3D11
{
    public interface IDirect3DDevice : IDisposable { }

    public interface IDirect3DSurface : IDisposable { }
}

namespace Windows.Storage.Streams
{
    public interface IBuffer
    {
        uint Capacity { get; }
        uint Length { get; set; }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeBufferExtensions
    {
        public static global::Windows.Storage.Streams.IBuffer AsBuffer(this byte[] source) => throw WinRT.Unsupported.Error();
    }
}

namespace Windows.Graphics.Capture
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX;
    using Windows.Graphics.DirectX.Direct3D11;

    public sealed class GraphicsCaptureItem
    {
        private GraphicsCaptureItem() { }
        public SizeInt32 Size => throw WinRT.Unsupported.Error();
        /// <summary>
        /// Adding a Closed handler throws in this stub, but removing one is accepted and does
        /// nothing; the real event accepts both.
        /// </summary>
        public event TypedEventHandler<GraphicsCaptureItem, object>? Closed { add => throw WinRT.Unsupported.Error(); remove { } }
    }

    public sealed class GraphicsCaptureSession : IDisposable
    {
        private GraphicsCaptureSession() { }
        public static bool IsSupported() => false;
        public bool IsCursorCaptureEnabled { get => throw WinRT.Unsupported.Error(); set => throw WinRT.Unsupported.Error(); }
        public void StartCapture() => throw WinRT.Unsupported.Error();
        /// <summary>
        /// Dispose does nothing here, whereas disposing a real capture session closes it and stops
        /// capture.
        /// </summary>
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFrame : IDisposable
    {
        private Direct3D11CaptureFrame() { }
        public SizeInt32 ContentSize => throw WinRT.Unsupported.Error();
        public IDirect3DSurface Surface => throw WinRT.Unsupported.Error();
        public void Dispose() { }
    }

    public sealed class Direct3D11CaptureFramePool : IDisposable
    {
        private Direct3D11CaptureFramePool() { }
        public static Direct3D11CaptureFramePool CreateFreeThreaded(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw WinRT.Unsupported.Error();
        /// <summary>
        /// Only adding a FrameArrived handler throws in this stub; the real event accepts both
        /// adding and removing.
        /// </summary>
        public event TypedEventHandler<Direct3D11CaptureFramePool, object>? FrameArrived { add => throw WinRT.Unsupported.Error(); remove { } }
        public Direct3D11CaptureFrame? TryGetNextFrame() => throw WinRT.Unsupported.Error();
        public void Recreate(IDirect3DDevice device, DirectXPixelFormat pixelFormat, int numberOfBuffers, SizeInt32 size) => throw WinRT.Unsupported.Error();
        public GraphicsCaptureSession CreateCaptureSession(GraphicsCaptureItem item) => throw WinRT.Unsupported.Error();
        /// <summary>
        /// This Dispose is empty, unlike the real frame pool's, which releases the pool and its
        /// buffers.
        /// </summary>
        public void Dispose() { }
    }
}

namespace Windows.Graphics.Imaging
{
    using Windows.Foundation;
    using Windows.Graphics.DirectX.Direct3D11;
    using Windows.Storage.Streams;

    public sealed class SoftwareBitmap : IDisposable
    {
        private SoftwareBitmap() { }
        public static IAsyncOperation<SoftwareBitmap> CreateCopyFromSurfaceAsync(IDirect3DSurface surface) => throw WinRT.Unsupported.Error();
        public int PixelWidth => throw WinRT.Unsupported.Error();
        public int PixelHeight => throw WinRT.Unsupported.Error();
        public void CopyToBuffer(IBuffer buffer) => throw WinRT.Unsupported.Error();
        public void Dispose() { }
    }
}

namespace WinRT
{
    public interface IWinRTObject
    {
        IObjectReference NativeObject { get; }
    }

    public sealed class IObjectReference
    {
        private IObjectReference() { }
        public IntPtr GetRef() => throw Unsupported.Error();
    }

    public static class MarshalInspectable<T>
    {
        public static T FromAbi(IntPtr ptr) => throw Unsupported.Error();
    }

    public static class MarshalInterface<T>
    {
        public static T FromAbi(IntPtr ptr) => throw Unsupported.Error();
    }

    internal static class Unsupported
    {
        public static Exception Error() => new PlatformNotSupportedException("Windows Runtime (C#/WinRT) is not available on this host.");
    }
}
