namespace SpaceEngineers.HighFPSFix;

using System;

// The function table handed over by the native side of the plugin (hooking and the log).
// It is read as raw memory, so its size and version must match the layout compiled in.
internal static unsafe partial class NativeApi
{
    /// <summary>
    /// Layout: size and version as two uints, then five function pointers at offsets 8 to 40, 48
    /// bytes in all.
    /// </summary>
    public const uint ExpectedVersion = 2;
    public const uint ExpectedSize = 48;

    private static delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr*, int> s_createHook;
    private static delegate* unmanaged[Cdecl]<int> s_applyQueued;
    private static delegate* unmanaged[Cdecl]<IntPtr, int> s_removeHook;
    private static delegate* unmanaged[Cdecl]<int, char*, void> s_log;
    private static delegate* unmanaged[Cdecl]<int> s_diagnosticsEnabled;

    /// <summary>
    /// Logging is possible only after a successful Bind.
    /// </summary>
    public static bool IsBound => s_log != null;

    public static string Bind(IntPtr table)
    {
        if (table == IntPtr.Zero)
        {
            return "no native API table";
        }

        byte* source = (byte*)table;
        uint size = *(uint*)(source + 0);
        uint version = *(uint*)(source + 4);
        // Size and version are checked before any pointer is read, so a table of another layout is
        // rejected without being used.
        if (size != ExpectedSize)
        {
            return $"native API table size {size}, expected {ExpectedSize}";
        }

        if (version != ExpectedVersion)
        {
            return $"native API version {version}, expected {ExpectedVersion}";
        }

        s_createHook = (delegate* unmanaged[Cdecl]<IntPtr, IntPtr, IntPtr*, int>)*(IntPtr*)(source + 8);
        s_applyQueued = (delegate* unmanaged[Cdecl]<int>)*(IntPtr*)(source + 16);
        s_removeHook = (delegate* unmanaged[Cdecl]<IntPtr, int>)*(IntPtr*)(source + 24);
        s_log = (delegate* unmanaged[Cdecl]<int, char*, void>)*(IntPtr*)(source + 32);
        s_diagnosticsEnabled = (delegate* unmanaged[Cdecl]<int>)*(IntPtr*)(source + 40);
        return null;
    }
}
