// Stand-in (net48 only) for the IntPtr members that C# exposes on nint only on .NET 7 and later
// (nint.Zero, nint.Size), written as C# 14 extension members over nint.
internal static class NativeIntegerMembers
{
    extension(nint)
    {
        public static nint Zero => 0;
        public static int Size => System.IntPtr.Size;
    }
}
