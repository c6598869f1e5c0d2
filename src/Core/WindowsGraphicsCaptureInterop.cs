/*
 * Creates Windows Graphics Capture items for a window or monitor handle, and a WinRT Direct3D
 * device backed by a new hardware D3D11 device. To create an item, it activates the capture item
 * interop factory by runtime class name, calls its window or monitor method, wraps the returned
 * pointer in the WinRT projection, and then releases the raw references it took. To create a
 * device, it goes from the native D3D11 device to its DXGI interface to the WinRT device. The
 * native device and immediate context go back to the caller as raw pointers, and the caller then
 * owns them.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX.Direct3D11;
using WinRT;

namespace WelsaRix.Core;

internal static class WindowsGraphicsCaptureInterop
{
    /// <summary>
    /// The runtime class name is turned into an HSTRING to look up the activation factory, so it
    /// must match the registered class exactly.
    /// </summary>
    private const string GraphicsCaptureItemRuntimeClass = "Windows.Graphics.Capture.GraphicsCaptureItem";
    private const uint D3D11_SDK_VERSION = 7;
    /// <summary>
    /// This flag lets the device work with BGRA surfaces.
    /// </summary>
    private const uint D3D11_CREATE_DEVICE_BGRA_SUPPORT = 0x20;

    private static readonly Guid GraphicsCaptureItemGuid = new("79C3F95B-31F7-4EC2-A464-632EF5D30760");
    private static readonly Guid GraphicsCaptureInteropGuid = new("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356");
    private static readonly Guid IdxgiDeviceGuid = new("54EC77FA-1377-44E6-8C32-88FD5F44C84C");

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int RoGetActivationFactory(nint activatableClassId, ref Guid iid, out nint factory);

    [DllImport("combase.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
    private static extern int WindowsCreateString(string sourceString, int length, out nint hstring);

    [DllImport("combase.dll", ExactSpelling = true)]
    private static extern int WindowsDeleteString(nint hstring);

    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern int D3D11CreateDevice(
        nint pAdapter,
        D3D_DRIVER_TYPE DriverType,
        nint Software,
        uint Flags,
        nint pFeatureLevels,
        uint FeatureLevels,
        uint SDKVersion,
        out nint ppDevice,
        out uint pFeatureLevel,
        out nint ppImmediateContext);

    [DllImport("d3d11.dll", ExactSpelling = true, CallingConvention = CallingConvention.StdCall)]
    private static extern int CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    public static GraphicsCaptureItem CreateItemForWindow(nint hwnd)
    {
        // A zero handle is rejected before any COM activation takes place.
        if (hwnd == nint.Zero)
        {
            throw new ArgumentException("Window handle is required.", nameof(hwnd));
        }

        var interop = GetCaptureItemInterop();
        try
        {
            var guid = GraphicsCaptureItemGuid;
            // The interop method has PreserveSig, so it returns a failure HRESULT instead of
            // throwing. The check below turns that HRESULT into an exception.
            var hr = interop.CreateForWindow(hwnd, ref guid, out var abi);
            // HRESULT failures have the sign bit set, so only negative values throw. Success codes
            // other than zero pass through.
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            if (abi == nint.Zero)
            {
                throw new InvalidOperationException("CreateForWindow returned a null GraphicsCaptureItem ABI pointer.");
            }

            try
            {
                // The projection takes its own reference to the object, so the out reference from
                // CreateForWindow is released in the finally block whether wrapping succeeds or
                // fails.
                return MarshalInspectable<GraphicsCaptureItem>.FromAbi(abi);
            }
            finally
            {
                if (abi != nint.Zero)
                {
                    Marshal.Release(abi);
                }
            }
        }
        finally
        {
            // The runtime-callable wrapper for the factory is released on every path, including
            // after a throw.
            Marshal.ReleaseComObject(interop);
        }
    }

    public static GraphicsCaptureItem CreateItemForMonitor(nint monitor)
    {
        if (monitor == nint.Zero)
        {
            throw new ArgumentException("Monitor handle is required.", nameof(monitor));
        }

        var interop = GetCaptureItemInterop();
        try
        {
            var guid = GraphicsCaptureItemGuid;
            var hr = interop.CreateForMonitor(monitor, ref guid, out var abi);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            if (abi == nint.Zero)
            {
                throw new InvalidOperationException("CreateForMonitor returned a null GraphicsCaptureItem ABI pointer.");
            }

            try
            {
                return MarshalInspectable<GraphicsCaptureItem>.FromAbi(abi);
            }
            finally
            {
                if (abi != nint.Zero)
                {
                    Marshal.Release(abi);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(interop);
        }
    }

    /// <summary>
    /// Methods are called through the vtable slots that follow IUnknown, so their declaration order
    /// must stay as it is.
    /// </summary>
    [ComImport]
    [Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        [PreserveSig]
        int CreateForWindow(nint window, [In] ref Guid iid, out nint result);

        [PreserveSig]
        int CreateForMonitor(nint monitor, [In] ref Guid iid, out nint result);
    }

    private static IGraphicsCaptureItemInterop GetCaptureItemInterop()
    {
        nint hstring = nint.Zero;
        nint factoryAbi = nint.Zero;

        try
        {
            // The length passed is the number of UTF-16 characters in the class name.
            var hr = WindowsCreateString(GraphicsCaptureItemRuntimeClass, GraphicsCaptureItemRuntimeClass.Length, out hstring);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            var factoryIid = GraphicsCaptureInteropGuid;
            hr = RoGetActivationFactory(hstring, ref factoryIid, out factoryAbi);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            // The managed wrapper holds its own reference to the factory, which is why the raw
            // factory pointer can be released in the finally block below.
            return (IGraphicsCaptureItemInterop)Marshal.GetObjectForIUnknown(factoryAbi);
        }
        finally
        {
            // The finally block frees the raw factory pointer and the HSTRING whether activation
            // succeeded, failed partway, or never started. Each one is freed only if it was
            // actually set.
            if (factoryAbi != nint.Zero)
            {
                Marshal.Release(factoryAbi);
            }

            if (hstring != nint.Zero)
            {
                WindowsDeleteString(hstring);
            }
        }
    }

    /// <summary>
    /// On success, the caller must release nativeDevice and immediateContext. On failure, both are
    /// released and come back as zero before the exception is rethrown.
    /// </summary>
    public static IDirect3DDevice CreateDirect3DDevice(out nint nativeDevice, out nint immediateContext)
    {
        nativeDevice = nint.Zero;
        immediateContext = nint.Zero;
        nint dxgiDevice = nint.Zero;
        nint direct3dDeviceAbi = nint.Zero;

        try
        {
            // A zero adapter and a null feature-level array with a count of zero let D3D11 choose
            // the default adapter and its default feature levels. The feature level it picks is
            // discarded.
            var hr = D3D11CreateDevice(
                nint.Zero,
                D3D_DRIVER_TYPE.HARDWARE,
                nint.Zero,
                D3D11_CREATE_DEVICE_BGRA_SUPPORT,
                nint.Zero,
                0,
                D3D11_SDK_VERSION,
                out nativeDevice,
                out _,
                out immediateContext);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            // The WinRT device has to be built from the DXGI view of the native device, not from
            // the D3D11 pointer itself.
            var dxgiIid = IdxgiDeviceGuid;
            hr = Marshal.QueryInterface(nativeDevice, ref dxgiIid, out dxgiDevice);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            hr = CreateDirect3D11DeviceFromDXGIDevice(dxgiDevice, out direct3dDeviceAbi);
            if (hr < 0)
            {
                Marshal.ThrowExceptionForHR(hr);
            }

            // The projection holds its own reference, so the raw ABI pointer and the DXGI
            // interface are still released in the finally block.
            var device = MarshalInterface<IDirect3DDevice>.FromAbi(direct3dDeviceAbi);
            return device ?? throw new InvalidOperationException("Could not obtain WinRT IDirect3DDevice projection.");
        }
        catch
        {
            // This undoes only the outputs that were actually produced, because a failure can
            // happen after D3D11CreateDevice has already filled them in.
            if (immediateContext != nint.Zero)
            {
                Marshal.Release(immediateContext);
                immediateContext = nint.Zero;
            }

            if (nativeDevice != nint.Zero)
            {
                Marshal.Release(nativeDevice);
                nativeDevice = nint.Zero;
            }

            throw;
        }
        finally
        {
            // These intermediate references are never handed to the caller, so they are released
            // whether the method succeeds or fails.
            if (direct3dDeviceAbi != nint.Zero)
            {
                Marshal.Release(direct3dDeviceAbi);
            }

            if (dxgiDevice != nint.Zero)
            {
                Marshal.Release(dxgiDevice);
            }
        }
    }

    /// <summary>
    /// The values count up from UNKNOWN at zero, so HARDWARE is 1. They are passed unchanged to
    /// D3D11CreateDevice.
    /// </summary>
    private enum D3D_DRIVER_TYPE : uint
    {
        UNKNOWN = 0,
        HARDWARE,
        REFERENCE,
        NULL,
        SOFTWARE,
        WARP
    }
}
