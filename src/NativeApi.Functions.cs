namespace SpaceEngineers.HighFPSFix;

using System;

// Calls through the bound table.
internal static unsafe partial class NativeApi
{
    public static bool DiagnosticsEnabled => s_diagnosticsEnabled != null && s_diagnosticsEnabled() != 0;

    public static int CreateHook(IntPtr target, IntPtr detour, out IntPtr original)
    {
        IntPtr trampoline = IntPtr.Zero;
        int status = s_createHook(target, detour, &trampoline);
        original = trampoline;
        return status;
    }

    public static int ApplyQueued() => s_applyQueued();

    public static int RemoveHook(IntPtr target) => s_removeHook(target);

    // The text goes over as UTF-16; nothing is logged while the table is unbound.
    public static void Log(int level, string message)
    {
        if (!IsBound)
        {
            return;
        }

        fixed (char* text = message ?? "")
        {
            s_log(level, text);
        }
    }
}
