/*
 * Declares the COM bindings through which managed code drives the Media Foundation sink writer and
 * the samples it consumes. The runtime calls each method by its slot in the native vtable, so the
 * order of declarations, not their names, decides which native method runs. Each method keeps
 * PreserveSig and returns the raw HRESULT as an int, so callers must check the result themselves
 * because no exception is raised. A writer is set up with AddStream and SetInputMediaType, started
 * with BeginWriting, fed samples through WriteSample and closed with its finalize call. Each
 * sample carries buffers plus a time and a duration.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;

namespace WelsaRix.Core
{
    /// <summary>
    /// The Guid must equal the native interface ID, or casting a native sample object to this
    /// interface fails.
    /// </summary>
    [ComImport, Guid("C40A00F2-B93A-4D80-AE8C-5A1C634F58E4"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSample : IMFAttributes
    {
        /// <summary>
        /// The inherited attribute methods are declared again with new because a ComImport
        /// interface's vtable holds only the methods it declares itself. Dropping or reordering any
        /// of them would shift every sample method below onto the wrong native slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetItem([In] ref Guid guidKey, IntPtr pValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetItemType([In] ref Guid guidKey, out int pType);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int CompareItem([In] ref Guid guidKey, IntPtr Value, out int pbResult);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int Compare(IMFAttributes pTheirs, int MatchType, out int pbResult);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetUINT32([In] ref Guid guidKey, out int punValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetUINT64([In] ref Guid guidKey, out long punValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetDouble([In] ref Guid guidKey, out double pfValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetGUID([In] ref Guid guidKey, out Guid pguidValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetStringLength([In] ref Guid guidKey, out int pcchLength);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetString([In] ref Guid guidKey, [Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pwszValue, int cchBufSize, out int pcchLength);
        /// <summary>
        /// The native side allocates the returned memory, and the caller frees it with
        /// CoTaskMemFree; the same holds for GetAllocatedBlob.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetAllocatedString([In] ref Guid guidKey, out IntPtr ppwszValue, out int pcchLength);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetBlobSize([In] ref Guid guidKey, out int pcbBlobSize);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetBlob([In] ref Guid guidKey, IntPtr pBuf, int cbBufSize, out int pcbBlobSize);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetAllocatedBlob([In] ref Guid guidKey, out IntPtr ppBuf, out int pcbSize);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetUnknown([In] ref Guid guidKey, [In] ref Guid riid, [MarshalAs(UnmanagedType.IUnknown)] out object ppv);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetItem([In] ref Guid guidKey, IntPtr Value);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int DeleteItem([In] ref Guid guidKey);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int DeleteAllItems();
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetUINT32([In] ref Guid guidKey, int unValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetUINT64([In] ref Guid guidKey, long unValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetDouble([In] ref Guid guidKey, double fValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetGUID([In] ref Guid guidKey, [In] ref Guid guidValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetString([In] ref Guid guidKey, [MarshalAs(UnmanagedType.LPWStr)] string wszValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetBlob([In] ref Guid guidKey, IntPtr pBuf, int cbBufSize);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int SetUnknown([In] ref Guid guidKey, [MarshalAs(UnmanagedType.IUnknown)] object pUnknown);
        /// <summary>
        /// LockStore and UnlockStore are used in pairs around a series of attribute calls that must
        /// not interleave with other threads.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] new int LockStore();
        [MethodImpl(MethodImplOptions.PreserveSig)] new int UnlockStore();
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetCount(out int pcItems);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int GetItemByIndex(int unIndex, out Guid pguidKey, IntPtr pValue);
        [MethodImpl(MethodImplOptions.PreserveSig)] new int CopyAllItems(IMFAttributes pDest);
        /// <summary>
        /// The sample's own methods start here, directly after the last attribute slot.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleFlags(out int pdwSampleFlags);
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleFlags(int dwSampleFlags);
        /// <summary>
        /// Times and durations count 100-nanosecond units. At 30 fps one frame lasts 10,000,000 /
        /// 30 ≈ 333,333 units, so frame 3 starts at about 1,000,000.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleTime(out long phnsSampleTime);
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleTime(long hnsSampleTime);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetSampleDuration(out long phnsSampleDuration);
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetSampleDuration(long hnsSampleDuration);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferCount(out int pdwBufferCount);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetBufferByIndex(int dwIndex, out IMFMediaBuffer ppBuffer);
        /// <summary>
        /// Merges several buffers into one, or hands back the single buffer when there is only one.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int ConvertToContiguousBuffer(out IMFMediaBuffer ppBuffer);
        [MethodImpl(MethodImplOptions.PreserveSig)] int AddBuffer(IMFMediaBuffer pBuffer);
        [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveBufferByIndex(int dwIndex);
        [MethodImpl(MethodImplOptions.PreserveSig)] int RemoveAllBuffers();
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetTotalLength(out int pcbTotalLength);
        [MethodImpl(MethodImplOptions.PreserveSig)] int CopyToBuffer(IMFMediaBuffer pBuffer);
    }

    /// <summary>
    /// The sink writer's native interface ID; it does not inherit, so its slots begin right after
    /// IUnknown's.
    /// </summary>
    [ComImport, Guid("3137F1CD-FE5E-4805-A5D8-FB477448CB3D"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IMFSinkWriter
    {
        /// <summary>
        /// The returned index identifies the stream in every later per-stream call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int AddStream(IMFMediaType pTargetMediaType, out int pdwStreamIndex);
        /// <summary>
        /// When the input type differs from the target type given to AddStream, the writer places
        /// an encoder between them.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int SetInputMediaType(int dwStreamIndex, IMFMediaType pInputMediaType, IMFAttributes pEncodingParameters);
        /// <summary>
        /// Streams and their types must be configured before this call.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int BeginWriting();
        [MethodImpl(MethodImplOptions.PreserveSig)] int WriteSample(int dwStreamIndex, IMFSample pSample);
        /// <summary>
        /// Marks a gap at the given time on a stream that has no sample to write there.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int SendStreamTick(int dwStreamIndex, long llTimestamp);
        [MethodImpl(MethodImplOptions.PreserveSig)] int PlaceMarker(int dwStreamIndex, IntPtr pvContext);
        [MethodImpl(MethodImplOptions.PreserveSig)] int NotifyEndOfSegment(int dwStreamIndex);
        [MethodImpl(MethodImplOptions.PreserveSig)] int Flush(int dwStreamIndex);
        /// <summary>
        /// The trailing underscore does not affect binding, since the slot position selects the
        /// native method. After it succeeds, the writer cannot accept more samples.
        /// </summary>
        [MethodImpl(MethodImplOptions.PreserveSig)] int Finalize_();
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetServiceForStream(int dwStreamIndex, [In] ref Guid guidService, [In] ref Guid riid, [Out, MarshalAs(UnmanagedType.IUnknown)] out object ppvObject);
        [MethodImpl(MethodImplOptions.PreserveSig)] int GetStatistics(int dwStreamIndex, IntPtr pStats);
    }
}
