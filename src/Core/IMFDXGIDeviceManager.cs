/*
 * COM declaration of Media Foundation's DXGI device manager, which shares one Direct3D device
 * between components. A caller opens a device handle, locks it to get the device, unlocks it, and
 * then closes the handle. Every method returns a raw HRESULT.
 */
using System;
using System.Runtime.InteropServices;

namespace WelsaRix.Core;

[ComImport]
[Guid("EB533D5D-2DB6-40F8-97A9-494692014F07")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFDXGIDeviceManager
{
    [PreserveSig]
    public int CloseDeviceHandle(nint hDevice);

    [PreserveSig]
    public int GetVideoService(nint hDevice, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppService);

    [PreserveSig]
    public int LockDevice(nint hDevice, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppUnkDevice, int fBlock);

    [PreserveSig]
    public int OpenDeviceHandle(out nint phDevice);

    /// <summary>
    /// resetToken must match the token that was returned when the manager was created.
    /// </summary>
    [PreserveSig]
    public int ResetDevice([MarshalAs(UnmanagedType.IUnknown)] object pUnkDevice, uint resetToken);

    [PreserveSig]
    public int TestDevice(nint hDevice);

    [PreserveSig]
    public int UnlockDevice(nint hDevice, int fSaveState);
}
