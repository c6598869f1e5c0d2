/*
 * Managed COM declaration of Media Foundation's IMFAttributes, a store of typed values keyed by
 * GUIDs. Every method is PreserveSig, so each one returns the raw HRESULT and throws no
 * exceptions; callers must check for negative values themselves. COM interop calls members by
 * their slot position, so the member order has to match the native vtable; reordering or inserting
 * members would call the wrong native function.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WelsaRix.Core;

[ComImport]
[Guid("2CD2D921-C447-44A7-A13C-4ADABFC247E3")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFAttributes
{
    /// <summary>
    /// pValue points to a PROPVARIANT that receives a copy of the value; passing zero only tests
    /// whether the key exists.
    /// </summary>
    [PreserveSig]
    public int GetItem([In] ref Guid guidKey, nint pValue);

    [PreserveSig]
    public int GetItemType([In] ref Guid guidKey, out int pType);

    [PreserveSig]
    public int CompareItem([In] ref Guid guidKey, nint Value, out int pbResult);

    [PreserveSig]
    public int Compare(IMFAttributes pTheirs, int MatchType, out int pbResult);

    /// <summary>
    /// The native value is unsigned but is declared here as int, so 0x80000000 reads back as
    /// -2147483648; cast to uint to get the real value.
    /// </summary>
    [PreserveSig]
    public int GetUINT32([In] ref Guid guidKey, out int punValue);

    [PreserveSig]
    public int GetUINT64([In] ref Guid guidKey, out long punValue);

    [PreserveSig]
    public int GetDouble([In] ref Guid guidKey, out double pfValue);

    [PreserveSig]
    public int GetGUID([In] ref Guid guidKey, out Guid pguidValue);

    [PreserveSig]
    public int GetStringLength([In] ref Guid guidKey, out int pcchLength);

    /// <summary>
    /// cchBufSize counts characters including the terminating null, so the buffer needs
    /// GetStringLength plus one.
    /// </summary>
    [PreserveSig]
    public int GetString([In] ref Guid guidKey, [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszValue, int cchBufSize, out int pcchLength);

    /// <summary>
    /// The returned string is allocated with CoTaskMemAlloc and must be freed with
    /// Marshal.FreeCoTaskMem.
    /// </summary>
    [PreserveSig]
    public int GetAllocatedString([In] ref Guid guidKey, out nint ppwszValue, out int pcchLength);

    [PreserveSig]
    public int GetBlobSize([In] ref Guid guidKey, out int pcbBlobSize);

    [PreserveSig]
    public int GetBlob([In] ref Guid guidKey, nint pBuf, int cbBufSize, out int pcbBlobSize);

    /// <summary>
    /// As with GetAllocatedString, the blob must be freed with Marshal.FreeCoTaskMem.
    /// </summary>
    [PreserveSig]
    public int GetAllocatedBlob([In] ref Guid guidKey, out nint ppBuf, out int pcbSize);

    [PreserveSig]
    public int GetUnknown([In] ref Guid guidKey, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    [PreserveSig]
    public int SetItem([In] ref Guid guidKey, nint Value);

    [PreserveSig]
    public int DeleteItem([In] ref Guid guidKey);

    [PreserveSig]
    public int DeleteAllItems();

    [PreserveSig]
    public int SetUINT32([In] ref Guid guidKey, int unValue);

    [PreserveSig]
    public int SetUINT64([In] ref Guid guidKey, long unValue);

    [PreserveSig]
    public int SetDouble([In] ref Guid guidKey, double fValue);

    [PreserveSig]
    public int SetGUID([In] ref Guid guidKey, [In] ref Guid guidValue);

    [PreserveSig]
    public int SetString([In] ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

    [PreserveSig]
    public int SetBlob([In] ref Guid guidKey, nint pBuf, int cbBufSize);

    [PreserveSig]
    public int SetUnknown([In] ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

    /// <summary>
    /// Blocks other threads from reaching the store until UnlockStore runs, so every call needs a
    /// matching unlock.
    /// </summary>
    [PreserveSig]
    public int LockStore();

    [PreserveSig]
    public int UnlockStore();

    [PreserveSig]
    public int GetCount(out int pcItems);

    /// <summary>
    /// unIndex ranges from zero to GetCount minus one.
    /// </summary>
    [PreserveSig]
    public int GetItemByIndex(int unIndex, out Guid pguidKey, nint pValue);

    [PreserveSig]
    public int CopyAllItems(IMFAttributes pDest);
}
