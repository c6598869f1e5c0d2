/*
 * COM declaration of Media Foundation's IMFMediaType, which describes a media format as attributes
 * plus queries that depend on the type. Interop does not place inherited interface members into
 * this interface's vtable, so every IMFAttributes member is declared again with new, in the same
 * order, before the five methods of the media type itself. Leaving out or reordering any of them
 * would shift the slots, and GetMajorType would then call an attribute method. All methods return
 * raw HRESULTs.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace WelsaRix.Core;

[ComImport]
[Guid("44AE0FA8-EA31-4109-8D2E-4CAE4997C555")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaType : IMFAttributes
{
    /// <summary>
    /// Slot layout starts right after IUnknown, exactly as in IMFAttributes.
    /// </summary>
    [PreserveSig]
    public new int GetItem([In] ref Guid guidKey, nint pValue);

    [PreserveSig]
    public new int GetItemType([In] ref Guid guidKey, out int pType);

    [PreserveSig]
    public new int CompareItem([In] ref Guid guidKey, nint Value, out int pbResult);

    [PreserveSig]
    public new int Compare(IMFAttributes pTheirs, int MatchType, out int pbResult);

    /// <summary>
    /// As in IMFAttributes, an unsigned value arrives as a signed int.
    /// </summary>
    [PreserveSig]
    public new int GetUINT32([In] ref Guid guidKey, out int punValue);

    [PreserveSig]
    public new int GetUINT64([In] ref Guid guidKey, out long punValue);

    [PreserveSig]
    public new int GetDouble([In] ref Guid guidKey, out double pfValue);

    [PreserveSig]
    public new int GetGUID([In] ref Guid guidKey, out Guid pguidValue);

    [PreserveSig]
    public new int GetStringLength([In] ref Guid guidKey, out int pcchLength);

    [PreserveSig]
    public new int GetString(
        [In] ref Guid guidKey,
        [Out][MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszValue,
        int cchBufSize,
        out int pcchLength);

    [PreserveSig]
    public new int GetAllocatedString([In] ref Guid guidKey, out nint ppwszValue, out int pcchLength);

    [PreserveSig]
    public new int GetBlobSize([In] ref Guid guidKey, out int pcbBlobSize);

    [PreserveSig]
    public new int GetBlob([In] ref Guid guidKey, nint pBuf, int cbBufSize, out int pcbBlobSize);

    [PreserveSig]
    public new int GetAllocatedBlob([In] ref Guid guidKey, out nint ppBuf, out int pcbSize);

    [PreserveSig]
    public new int GetUnknown(
        [In] ref Guid guidKey,
        [In] ref Guid riid,
        [MarshalAs(UnmanagedType.IUnknown)] out object ppv);

    [PreserveSig]
    public new int SetItem([In] ref Guid guidKey, nint Value);

    [PreserveSig]
    public new int DeleteItem([In] ref Guid guidKey);

    [PreserveSig]
    public new int DeleteAllItems();

    [PreserveSig]
    public new int SetUINT32([In] ref Guid guidKey, int unValue);

    [PreserveSig]
    public new int SetUINT64([In] ref Guid guidKey, long unValue);

    [PreserveSig]
    public new int SetDouble([In] ref Guid guidKey, double fValue);

    [PreserveSig]
    public new int SetGUID([In] ref Guid guidKey, [In] ref Guid guidValue);

    [PreserveSig]
    public new int SetString([In] ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);

    [PreserveSig]
    public new int SetBlob([In] ref Guid guidKey, nint pBuf, int cbBufSize);

    [PreserveSig]
    public new int SetUnknown([In] ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);

    [PreserveSig]
    public new int LockStore();

    [PreserveSig]
    public new int UnlockStore();

    [PreserveSig]
    public new int GetCount(out int pcItems);

    [PreserveSig]
    public new int GetItemByIndex(int unIndex, out Guid pguidKey, nint pValue);

    [PreserveSig]
    public new int CopyAllItems(IMFAttributes pDest);

    /// <summary>
    /// Reports the major type GUID, such as audio or video.
    /// </summary>
    [PreserveSig]
    public int GetMajorType(out Guid pguidMajorType);

    /// <summary>
    /// The result is a BOOL held in an int, and any nonzero value means compressed.
    /// </summary>
    [PreserveSig]
    public int IsCompressedFormat(out int pfCompressed);

    /// <summary>
    /// Returns S_FALSE (1) when the two types only partly match, and pdwFlags says which parts
    /// match. Checking only for a negative HRESULT would therefore treat a partial match as equal.
    /// </summary>
    [PreserveSig]
    public int IsEqual(IMFMediaType pIMediaType, out int pdwFlags);

    /// <summary>
    /// Memory allocated here must be released with FreeRepresentation, passing the same GUID.
    /// </summary>
    [PreserveSig]
    public int GetRepresentation(Guid guidRepresentation, out nint ppvRepresentation);

    /// <summary>
    /// Takes the GUID and pointer that GetRepresentation produced.
    /// </summary>
    [PreserveSig]
    public int FreeRepresentation(Guid guidRepresentation, nint pvRepresentation);
}
