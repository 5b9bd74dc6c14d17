// Stand-in for the plugin's native side: the function table the managed part binds (hooking
// through the MinHook stand-in, the log file), then the managed entry point called as the CLR
// host calls it.
namespace SpaceEngineers;

using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

internal static unsafe class NativeSide
{
    private static readonly string[] s_levels = { "Debug", "Info", "Warning", "Error" };

    // Kept alive for the process, since the table holds pointers to them.
    private static readonly CreateHookFunction s_createHook = CreateHook;
    private static readonly ApplyQueuedFunction s_applyQueued = MinHook.ApplyQueued;
    private static readonly RemoveHookFunction s_removeHook = MinHook.RemoveHook;
    private static readonly LogFunction s_log = Log;
    private static readonly DiagnosticsEnabledFunction s_diagnosticsEnabled = () => 0;

    private static StreamWriter s_logFile;

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CreateHookFunction(IntPtr target, IntPtr detour, IntPtr* original);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int ApplyQueuedFunction();

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int RemoveHookFunction(IntPtr target);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void LogFunction(int level, char* text);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DiagnosticsEnabledFunction();

    public static void StartPlugin(string folder, string ini)
    {
        s_logFile = new StreamWriter(Path.Combine(folder, "SpaceEngineers.HighFPSFix.log"), true) { AutoFlush = true };

        // Size 48, version 2, then the five function pointers.
        IntPtr table = Marshal.AllocHGlobal(48);
        Marshal.WriteInt32(table, 0, 48);
        Marshal.WriteInt32(table, 4, 2);
        Delegate[] functions = { s_createHook, s_applyQueued, s_removeHook, s_log, s_diagnosticsEnabled };
        for (int i = 0; i < functions.Length; i++)
        {
            Marshal.WriteIntPtr(table, 8 + 8 * i, Marshal.GetFunctionPointerForDelegate(functions[i]));
        }

        Assembly plugin = Assembly.LoadFrom(Path.Combine(folder, "SpaceEngineers.HighFPSFix.dll"));
        object result = plugin.GetType("SpaceEngineers.HighFPSFix.Plugin", true).GetMethod("Start")
            .Invoke(null, new object[] { $"api=0x{table.ToInt64():X};dir={folder};ini={ini}" });
        Console.WriteLine("Plugin.Start returned " + Enum.ToObject(plugin.GetType("SpaceEngineers.HighFPSFix.StartResult", true), result));
    }

    private static int CreateHook(IntPtr target, IntPtr detour, IntPtr* original)
    {
        int status = MinHook.CreateHook(target, detour, out IntPtr trampoline);
        *original = trampoline;
        return status;
    }

    private static void Log(int level, char* text)
    {
        string line = $"{DateTime.Now:HH:mm:ss.fff} {s_levels[Math.Max(0, Math.Min(3, level))]} {new string(text)}";
        lock (s_levels)
        {
            s_logFile.WriteLine(line);
            Console.WriteLine(line);
        }
    }
}
