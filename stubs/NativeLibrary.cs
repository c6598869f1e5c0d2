// Stand-in (net48 only) for System.Runtime.InteropServices.NativeLibrary, which .NET Framework 4.8
// lacks: the three members NvencNative calls, over kernel32's LoadLibrary, GetProcAddress and
// FreeLibrary. TryLoad answers false wherever the library cannot be loaded, as here with no
// NVIDIA driver (and no kernel32 at all under Mono on Linux).
namespace System.Runtime.InteropServices;

internal static class NativeLibrary
{
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string fileName);

    [DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool FreeLibrary(IntPtr module);

    public static bool TryLoad(string libraryPath, out IntPtr handle)
    {
        try { handle = LoadLibraryW(libraryPath); }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException) { handle = IntPtr.Zero; }
        return handle != IntPtr.Zero;
    }

    public static IntPtr GetExport(IntPtr handle, string name)
    {
        var address = GetProcAddress(handle, name);
        return address != IntPtr.Zero ? address : throw new EntryPointNotFoundException($"Export '{name}' was not found.");
    }

    public static void Free(IntPtr handle) => FreeLibrary(handle);
}
