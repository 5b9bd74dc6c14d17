/*
 * Starts the managed part once per process. Start parses a semicolon-separated key=value argument,
 * binds the native function table from its hex address, loads settings and runs the detour
 * self-test, then hands off to a background thread. That thread waits for VRage.Render11, installs
 * render hooks, applies the render rate and optional mouse look, and then starts the debug
 * automation. Settings and Directory are set in Start before the thread is created, and the thread
 * reads Settings.
 */
namespace SpaceEngineers.HighFPSFix;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using SpaceEngineers.HighFPSFix.Interpolation;
using SpaceEngineers.HighFPSFix.MouseLook;

// Entry point of the managed part. The native side passes the address of its function
// table, the plugin directory and the ini path as one string.
public static class Plugin
{
    public const string Name = "SpaceEngineers.HighFPSFix";

    /// <summary>
    /// Set to 1 by the first Start call through Interlocked.Exchange and never reset.
    /// </summary>
    private static int s_started;

    internal static Settings Settings { get; private set; }

    internal static string Directory { get; private set; }

    public static int Start(string argument)
    {
        // Only one instance may exist per process.
        if (Interlocked.Exchange(ref s_started, 1) != 0)
        {
            // A repeated call reports Ok without doing anything, so the caller cannot tell it from
            // the first start.
            return (int)StartResult.Ok;
        }

        Dictionary<string, string> parameters = ParseArguments(argument);
        // The api value is read as hex after dropping its first two characters, so "0x1A2B" gives
        // 0x1A2B. Without an api key, Bind gets zero and reports an error.
        if (NativeApi.Bind(parameters.TryGetValue("api", out string api)
            ? new IntPtr(long.Parse(api.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture))
            : IntPtr.Zero) != null)
        {
            return (int)StartResult.BadNativeApi;
        }

        // Logging is usable from here on, because a successful Bind has set the native log
        // function.
        try
        {
            Directory = parameters.TryGetValue("dir", out string dir) ? dir : "";
            Settings = Settings.Load(parameters.TryGetValue("ini", out string ini) ? ini : "");
            // Debug messages are on when either the ini or the native side asks for them.
            Log.Diagnostics = Settings.Diagnostics || NativeApi.DiagnosticsEnabled;

            Log.Info($"Managed part running on .NET {Environment.Version}; {Settings}");

            // When the self-test fails, no game hooks are attempted at all.
            string hookProblem = Detour.SelfTest();
            if (hookProblem != null)
            {
                Log.Error("Hooking does not work in this process (" + hookProblem + "); the game runs unmodified.");
                return (int)StartResult.HookingUnavailable;
            }

            Log.Info("Detour self-test passed.");

            // VRage.Render11 is not loaded yet when the entry point runs, so a background
            // thread waits for it and installs the hooks then.
            new Thread(StartupThread) { IsBackground = true, Name = "SpaceEngineers.HighFPSFix startup" }.Start();
            return (int)StartResult.Ok;
        }
        catch (Exception exception)
        {
            Log.Error("Managed start failed", exception);
            return (int)StartResult.Failed;
        }
    }

    private static void StartupThread()
    {
        try
        {
            Assembly renderer = WaitForAssembly("VRage.Render11", TimeSpan.FromMinutes(5));
            if (renderer == null)
            {
                Log.Error("VRage.Render11 was never loaded; the game runs unmodified.");
                return;
            }

            // Mouse look is tried only with render hooks on. Its failure is logged without undoing
            // the render hooks or stopping the debug automation.
            if (Settings.RenderHooks)
            {
                RenderHooks.Install(renderer);
                RenderRate.Apply(Settings);
                if (SceneInterpolator.MouseLookWanted)
                {
                    try
                    {
                        MouseLookSetup.Install();
                    }
                    catch (Exception exception)
                    {
                        Log.Error("Mouse look is off; the camera turns once per simulation step", exception);
                    }
                }
            }
            else
            {
                Log.Warning("[Debug] RenderHooks = false: no hooks, the game renders as usual.");
            }

            // Debug automation starts whether or not render hooks are enabled, but not when the
            // renderer never loaded or an earlier step threw.
            DebugAutomation.Start(Settings);
        }
        catch (Exception exception)
        {
            Log.Error("Startup failed; features that were not installed stay off", exception);
        }
    }

    /// <summary>
    /// Polls every 10 ms and returns null once the timeout passes.
    /// </summary>
    private static Assembly WaitForAssembly(string name, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            Assembly assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
            if (assembly != null)
            {
                return assembly;
            }

            Thread.Sleep(10);
        }

        return null;
    }

    /// <summary>
    /// Keys are case-insensitive and trimmed, and parts without '=' or with an empty key are
    /// skipped. A value keeps any further '=', and a later duplicate key overwrites an earlier one;
    /// "api=0x10;dir=C:\x" yields api and dir.
    /// </summary>
    private static Dictionary<string, string> ParseArguments(string argument)
    {
        var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (string part in (argument ?? "").Split(';'))
        {
            int separator = part.IndexOf('=');
            if (separator > 0)
            {
                result[part.Substring(0, separator).Trim()] = part.Substring(separator + 1).Trim();
            }
        }

        return result;
    }
}
