namespace SpaceEngineers.HighFPSFix;

using System;
using System.Diagnostics;

internal static class Log
{
    // Switches debug messages on. Set at start from the settings or the native side.
    public static bool Diagnostics { get; set; }

    public static void Debug(string message)
    {
        if (Diagnostics)
        {
            // Level 0 is debug; levels go up to 3 for errors, which carry the exception text.
            NativeApi.Log(0, message);
        }
    }

    public static void Info(string message) => NativeApi.Log(1, message);

    public static void Warning(string message) => NativeApi.Log(2, message);

    public static void Error(string message) => NativeApi.Log(3, message);

    public static void Error(string message, Exception exception) =>
        NativeApi.Log(3, message + ": " + exception);
}
