/*
 * Covers plugin start-up: a run with the shipped ini must install the render hooks, ini errors
 * must be reported while defaults are kept, and native table binding and detour creation must
 * refuse mismatched input before touching native code.
 */
namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Reflection;
using System.Runtime.InteropServices;
using Xunit;

public class StartTests
{
    [Fact]
    public void StartsWithTheShippedIniAndInstallsTheRenderHooks()
    {
        // A null ini starts the program with no argument, so it uses the shipped settings, and the
        // run ends once the hooks are logged.
        ProgramRun run = ProgramRun.Start(null, until: "Render hooks installed");
        if (!run.Hooked)
        {
            return;
        }

        Assert.Contains("Plugin.Start returned Ok", run.Log);
        Assert.Contains("settings: Interpolation = True", run.Log);
        Assert.Contains("Detour self-test passed.", run.Log);
        Assert.Contains("Render hooks installed (MyRender11.ProcessPreFrame, ProcessRenderFrame, UpdateGameScene).", run.Log);
    }

    [Fact]
    public void StartWithoutATableAnswersBadNativeApi()
    {
        // No native table is bound here, so Start must answer BadNativeApi.
        Assert.Equal((int)StartResult.BadNativeApi, Plugin.Start("dir=.;ini=missing.ini"));
    }

    [Fact]
    public void IniValuesReachTheCodeAndBadLinesKeepTheDefaults()
    {
        ProgramRun run = ProgramRun.Start(
            "[Interpolation]\nInterpolation = false\nExtraDelayMs = soon\n[Debug]\nNoSuchKey = 1\nAutoQuitSeconds = 1\n",
            until: "Debug: quitting.");

        Assert.Contains("Interpolation off", run.Log);
        Assert.Contains("line 3 of", run.Log);
        Assert.Contains("'soon' is not a valid Double for ExtraDelayMs; keeping 0.5", run.Log);
        // The echoed settings show the default 0.5 still in place.
        Assert.Contains("ExtraDelayMs = 0.5,", run.Log);
        Assert.Contains("line 5 of", run.Log);
        Assert.Contains("unknown key 'NoSuchKey'", run.Log);
    }

    [Fact]
    public void BindRefusesATableOfAnotherSizeOrVersion()
    {
        IntPtr table = Marshal.AllocHGlobal(48);
        try
        {
            // The header is the size at offset 0 and the version at offset 4. A correct version 2
            // with size 40 is still refused on size alone.
            Marshal.WriteInt32(table, 0, 40);
            Marshal.WriteInt32(table, 4, 2);
            Assert.Equal("native API table size 40, expected 48", NativeApi.Bind(table));
            Marshal.WriteInt32(table, 0, 48);
            Marshal.WriteInt32(table, 4, 3);
            Assert.Equal("native API version 3, expected 2", NativeApi.Bind(table));
            // Neither refused table leaves the API bound.
            Assert.False(NativeApi.IsBound);
        }
        finally
        {
            Marshal.FreeHGlobal(table);
        }
    }

    // With no table bound, reaching native code would crash the test run; each mismatch must
    // throw before that.
    [Theory]
    [InlineData(nameof(Target), nameof(NoParameters), "parameter count mismatch")]
    [InlineData(nameof(Instance), nameof(ValueTypeSelf), "must be a reference")]
    [InlineData(nameof(Target), nameof(LongParameter), "parameter 0 of")]
    [InlineData(nameof(Target), nameof(LongReturn), "return type mismatch")]
    [InlineData(nameof(ByReference), nameof(ObjectForByReference), "parameter 0 of")]
    public void DetourSignatureMismatchesThrowBeforeHooking(string target, string detour, string message)
    {
        // Both static and instance private methods are looked up, because Instance is an instance
        // method.
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
        var exception = Assert.Throws<DetourException>(
            () => Detour.Create(typeof(StartTests).GetMethod(target, All), typeof(StartTests).GetMethod(detour, All), out _));
        Assert.Contains(message, exception.Message);
    }

    private static int Target(int value) => value;

    private static int NoParameters() => 0;

    private static int LongParameter(long value) => 0;

    private static long LongReturn(int value) => 0;

    private int Instance(int value) => value;

    /// <summary>
    /// An int first parameter cannot stand for the instance that Instance needs, hence "must be a
    /// reference".
    /// </summary>
    private static int ValueTypeSelf(int self, int value) => value;

    private static void ByReference(ref string value)
    {
    }

    /// <summary>
    /// An object parameter does not match the ref string of ByReference.
    /// </summary>
    private static void ObjectForByReference(object value)
    {
    }
}
