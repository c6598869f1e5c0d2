/*
 * COM declaration of a Media Foundation memory buffer. Lock returns a raw pointer that stays valid
 * only until the matching Unlock.
 */
using System.Runtime.InteropServices;

namespace WelsaRix.Core;

[ComImport]
[Guid("045FA593-8799-42B8-BC8D-8968C6453507")]
[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
internal interface IMFMediaBuffer
{
    [PreserveSig]
    public int Lock(out nint ppbBuffer, out int pcbMaxLength, out int pcbCurrentLength);

    [PreserveSig]
    public int Unlock();

    [PreserveSig]
    public int GetCurrentLength(out int pcbCurrentLength);

    /// <summary>
    /// The value must not exceed the maximum length, and it marks how many bytes hold valid data.
    /// </summary>
    [PreserveSig]
    public int SetCurrentLength(int cbCurrentLength);

    [PreserveSig]
    public int GetMaxLength(out int pcbMaxLength);
}
