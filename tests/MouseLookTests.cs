/*
 * Checks the mouse-look lead at two levels: whole runs of the program, read back through their log
 * and CSV traces, and direct calls into the axis model, the lead, tick matching, the look math and
 * the mouse hook. MouseLead's state is static and shared, so the lead test resets and seeds it
 * before driving frames through the Frame helper. The hook test swaps the device pointer so every
 * read returns known counts.
 */
namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text.RegularExpressions;
using SpaceEngineers.HighFPSFix.MouseLook;
using VRage.Input;
using VRageMath;
using Xunit;

public class MouseLookTests
{
    /// <summary>
    /// ProgramRun.Start replaces $TRACE and $WORLD with the run's own folders; AutoMouseSpeed and
    /// AutoQuitSeconds drive the run and end it.
    /// </summary>
    private const string Look = "[Diagnostics]\nDiagnostics = true\nTracePath = $TRACE\n[Debug]\nAutoLoadWorld = $WORLD\nAutoEquip = Welder2\nAutoFocus = true\nAutoMouseSpeed = 300\nAutoQuitSeconds = 6\n";

    // The stand-in character turns by 0.002 rad a count, to the right for positive X.
    private const double RadiansPerCount = -0.002;

    [Fact]
    public void MouseLookLearnsTheScaleAndLeadsTheCameraAndItsOwners()
    {
        ProgramRun run = ProgramRun.Start(Look);
        if (!run.Hooked)
        {
            return;
        }

        Assert.Contains("Mouse look hooks installed", run.Log);
        Assert.Contains("Focused screen: MyGuiScreenGamePlay", run.Log);
        Assert.Equal(1, run.Column("mouse.csv", "yaw_attached").Last());
        // The learned scale must match the character's turn rate to four decimal places.
        Assert.Equal(RadiansPerCount, run.Column("mouse.csv", "yaw_scale").Last(), 4);
        Assert.True(run.Column("present.csv", "lead_yaw").Count(yaw => yaw != 0) > 100);
        Match report = Regex.Match(run.Log, @"\(([\d.]+) owner applies/draw\)");
        // The report number is parsed with the invariant culture so that '.' is always the decimal
        // point; the log is shown if it fails.
        Assert.True(report.Success && double.Parse(report.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture) > 0, run.Log);

        // Without focus no counts are read, so no scale can be learned.
        ProgramRun unfocused = ProgramRun.Start(Look.Replace("AutoFocus = true", "AutoFocus = false"));
        Assert.DoesNotContain("game window focused", unfocused.Log);
        Assert.All(unfocused.Column("mouse.csv", "counts_x"), counts => Assert.Equal(0, counts));
        Assert.All(unfocused.Column("mouse.csv", "yaw_scale"), scale => Assert.Equal(0, scale));

        // With applying off, the scale is still measured, but every present-time lead stays zero.
        ProgramRun measuring = ProgramRun.Start(Look.Replace("[Debug]", "[Debug]\nMouseLookApply = false"));
        Assert.Equal(RadiansPerCount, measuring.Column("mouse.csv", "yaw_scale").Last(), 4);
        Assert.All(measuring.Column("present.csv", "lead_yaw"), yaw => Assert.Equal(0, yaw));
    }

    [Fact]
    public void AxisAdoptsAScaleFromTwoAgreeingCandidatesAndThenMatchesIt()
    {
        var axis = new MouseLead.Axis();
        // These steps give candidates of 0.002 and then 0.003 a count; they are 50% apart, so
        // neither is adopted.
        axis.Observe(10, 0, 0.02, false);
        axis.Observe(10, 10, 0.03, false);
        Assert.Equal(0, axis.Scale);
        // 0.00303 agrees with 0.003, and the scale becomes their mean, (0.003 + 0.00303) / 2 =
        // 0.003015.
        axis.Observe(10, 10, 0.0303, false);
        Assert.Equal(0.003015, axis.Scale, 9);
        Assert.True(axis.Attached);

        // A prediction of 4 × 0.003015 = 0.01206 against 0.0121 observed is counted as exact.
        axis.Observe(4, 10, 0.0121, false);
        Assert.Equal(1, axis.Exact);
        // A step with no counts is no evidence at all.
        axis.Observe(0, 4, 1.0, false);
        // Steps stays at 4 because the zero-count step is not counted.
        Assert.Equal(4, axis.Steps);
    }

    [Fact]
    public void AxisDetachesOnThreeStrongMissesOrCountsWithAStillViewAwayFromTheLimit()
    {
        var axis = new MouseLead.Axis { Scale = 0.002, Attached = true };
        // At 0.002 a count, 10 counts predict 0.02. The observed 0.05, 0.08 and 0.11 are strong
        // misses, and only the third detaches.
        axis.Observe(10, 10, 0.05, false);
        axis.Observe(10, 10, 0.08, false);
        Assert.True(axis.Attached);
        axis.Observe(10, 10, 0.11, false);
        Assert.False(axis.Attached);
        Assert.Equal(3, axis.Misses);

        axis = new MouseLead.Axis { Scale = 0.002, Attached = true };
        // A still view at the limit is expected and is tallied as Limited, not as a miss.
        axis.Observe(5, 5, 0, true);
        Assert.True(axis.Attached);
        Assert.Equal(1, axis.Limited);
        // A single count with a still view does not detach; five counts with a still view away
        // from the limit do, and the scale is kept.
        axis.Observe(1, 5, 0, false);
        Assert.True(axis.Attached);
        axis.Observe(5, 5, 0, false);
        Assert.False(axis.Attached);
        Assert.Equal(0.002, axis.Scale);
    }

    [Fact]
    public void AxisWeightRampsOverFiftyMilliseconds()
    {
        var axis = new MouseLead.Axis { Scale = 0.002, Attached = true };
        // Weight moves by elapsed / 0.05 s: 0.025 s gives 0.5, and the next 0.05 s clamps it at 1.
        axis.Ramp(true, 0.025);
        Assert.Equal(0.5, axis.Weight, 9);
        axis.Ramp(true, 0.05);
        Assert.Equal(1, axis.Weight);
        // Detaching does not zero the weight; it ramps down instead: 1 − 0.0125 / 0.05 = 0.75.
        axis.Detach();
        axis.Ramp(true, 0.0125);
        Assert.Equal(0.75, axis.Weight, 9);
    }

    [Fact]
    public void LeadCoversTheCountsReadPastTheBlendedTickAndHoldsAfterFirstPerson()
    {
        // The static state may hold values from other tests, so it is cleared and the yaw axis is
        // set attached at full weight.
        MouseLead.Reset();
        MouseLead.Yaw.Forget();
        MouseLead.Pitch.Forget();
        MouseLead.Yaw.Scale = 0.002;
        MouseLead.Yaw.Attached = true;
        MouseLead.Yaw.Weight = 1;
        Frame(1, 100, true);
        Frame(2, 110, true);

        // Halfway between the ticks, 105 counts are shown; a read of 112 leads by 7.
        Assert.True(MouseLead.Lead(1, 2, 0.5, 112, 0, 0.01, out double yaw, out double pitch, out Vector3D up, out _));
        // 7 counts × 0.002 = 0.014.
        Assert.Equal(0.014, yaw, 9);
        Assert.Equal(0, pitch);
        Assert.Equal(Vector3D.Up, up);

        // Out of first person, fresh reads no longer steer: the lead holds at 110, ramping out.
        Frame(3, 120, false);
        Assert.True(MouseLead.Lead(1, 2, 0.5, 150, 0, 0.01, out yaw, out _, out _, out _));
        // The read of 150 is ignored: the lead is 5 counts past the blended 105, at weight 1 −
        // 0.01 / 0.05 = 0.8.
        Assert.Equal(0.002 * 5 * 0.8, yaw, 9);
    }

    [Fact]
    public void MatchSkipsOlderReadingsAndHoldsANewerOne()
    {
        // Capture is private, so it is called through reflection to queue readings at timestamps
        // 10, 20 and 30.
        MethodInfo capture = typeof(TickCapture).GetMethod("Capture", BindingFlags.NonPublic | BindingFlags.Static);
        foreach (long timestamp in new long[] { 10, 20, 30 })
        {
            capture.Invoke(null, new object[] { timestamp });
        }

        Assert.True(TickCapture.Match(20, out TickInfo tick));
        Assert.Equal(20, tick.Timestamp);
        // 25 has no exact reading and fails, but the newer reading at 30 is kept for the next
        // match.
        Assert.False(TickCapture.Match(25, out _));
        Assert.True(TickCapture.Match(30, out tick));
        Assert.Equal(30, tick.Timestamp);
        Assert.False(TickCapture.Match(40, out _));
    }

    [Fact]
    public void LookMathMeasuresTheLeadRotationBackAndKeepsThePivot()
    {
        var pivot = new Vector3D(1, 2, 3);
        MatrixD world = MatrixD.CreateWorld(pivot, new Vector3D(0.3, 0.2, -1), Vector3D.Up);
        MatrixD rotation = LookMath.LeadRotation(world.Right, Vector3D.Up, 0.1, 0.05);
        MatrixD turned = LookMath.RotateAbout(ref world, ref rotation, pivot);

        // Measuring the turned basis against the original should return the requested yaw and
        // pitch, and rotating about the pivot must leave the translation where it was.
        LookMath.MeasureTurn(world.Right, turned.Right, world.Forward, turned.Forward, Vector3D.Up, out double yaw, out double pitch);
        Assert.Equal(0.1, yaw, 9);
        Assert.Equal(0.05, pitch, 9);
        Assert.Equal(0, Vector3D.DistanceSquared(pivot, turned.Translation), 12);
    }

    [Fact]
    public void CountsReadByPollsReachTheGamesNextReadOnce()
    {
        // The device: three counts right and one up on every read. Mono's reflection cannot set a
        // function pointer field, so a dynamic method stores it.
        var store = new DynamicMethod("store", typeof(void), new[] { typeof(IntPtr) }, typeof(MouseInput), true);
        ILGenerator il = store.GetILGenerator();
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Stsfld, typeof(MouseInput).GetField("s_getMouseState", BindingFlags.NonPublic | BindingFlags.Static));
        il.Emit(OpCodes.Ret);
        // The function pointer of Device is written into the hook's device field, so every device
        // read returns X = 3, Y = −1.
        store.Invoke(null, new object[] { typeof(MouseLookTests).GetMethod(nameof(Device), BindingFlags.NonPublic | BindingFlags.Static).MethodHandle.GetFunctionPointer() });
        MethodInfo gameRead = typeof(MouseInput).GetMethod("GetMouseStateDetour", BindingFlags.NonPublic | BindingFlags.Static);
        var arguments = new object[] { new object(), null };

        // The game's own read passes an object as self, and the state comes back through the out
        // slot in arguments[1].
        gameRead.Invoke(null, arguments);
        Assert.Equal(3, ((MyMouseState)arguments[1]).X);
        MouseInput.Poll(out _, out _);
        // Poll totals are cumulative: the game read's 3 plus two polls of 3 gives 9, and −1 × 3
        // gives −3.
        MouseInput.Poll(out long x, out long y);
        Assert.Equal((9L, -3L), (x, y));
        gameRead.Invoke(null, arguments);
        // The game's next read gets its own 3 plus the 6 the polls consumed, and Delivered totals
        // 3 + 9 = 12 and −4.
        Assert.Equal(9, ((MyMouseState)arguments[1]).X);
        MouseInput.Delivered(out x, out y);
        Assert.Equal((12L, -4L), (x, y));
    }

    private static void Device(object self, out MyMouseState state) => state = new MyMouseState { X = 3, Y = -1 };

    /// <summary>
    /// Each frame's timestamp equals its sequence number, so Lead can address ticks 1 and 2 by
    /// number.
    /// </summary>
    private static void Frame(long seq, long countsX, bool firstPerson) =>
        MouseLead.OnFrame(seq, true, new TickInfo { Timestamp = seq, CountsX = countsX, FirstPerson = firstPerson, Up = Vector3D.Up },
            false, false, default, default);
}
