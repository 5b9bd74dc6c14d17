/*
 * Unit tests of the interpolation rules, run directly on PresentationClock, SampleRing, Pose and
 * TransformMath with no game running. Frame times and arrival times go to the clock as Stopwatch
 * ticks through Ticks, and Display turns the clock's chosen frame pair and blend factor back into
 * seconds of simulation. The tests cover when the clock drops its history, how it sets and slews
 * its delay, how the ring stores and finds samples, and when two poses may be blended.
 */
namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Diagnostics;
using SpaceEngineers.HighFPSFix.Interpolation;
using VRageMath;
using Xunit;

public class InterpolationRuleTests
{
    private const double Frame = 1.0 / 60;

    [Fact]
    public void ClockDropsItsHistoryOnAGapOrARepeatedTimestamp()
    {
        var clock = new PresentationClock();
        clock.OnFrame(Ticks(1), Ticks(1));
        // Two frames one interval apart give the clock a pair, so a draw at 1.03 s can be placed.
        clock.OnFrame(Ticks(1 + Frame), Ticks(1 + Frame));
        Assert.True(clock.Evaluate(Ticks(1.03), out _, out _, out _));

        // 1.6 s is about 0.58 s after the last frame; this gap drops the history, leaving one
        // frame and nothing to evaluate.
        clock.OnFrame(Ticks(1.6), Ticks(1.6));
        Assert.False(clock.Evaluate(Ticks(1.61), out _, out _, out _));
        clock.OnFrame(Ticks(1.6 + Frame), Ticks(1.6 + Frame));
        // The same timestamp given twice drops the history again, so the pair built at 1.6 s is
        // lost.
        clock.OnFrame(Ticks(1.6 + Frame), Ticks(1.6 + Frame));
        Assert.False(clock.Evaluate(Ticks(1.65), out _, out _, out _));
    }

    [Fact]
    public void ClockDelaysByTheIntervalAndTheLatencyPercentile()
    {
        var clock = new PresentationClock { ExtraDelaySeconds = 0 };
        for (int i = 0; i < 20; i++)
        {
            // Frame i arrives i + 1 ms after its time, giving latencies of 1 to 20 ms.
            clock.OnFrame(Ticks(i * Frame), Ticks(i * Frame + (i + 1) / 1000.0));
        }

        clock.Evaluate(Ticks(0.4), out _, out _, out _);
        // With no extra delay, the delay is one interval plus 19 ms, the second largest of the
        // twenty latencies.
        Assert.Equal(Frame + 0.019, clock.LastDelay, 6);

        // Stalls of 50 ms or more, and frames not measured, leave the percentile alone.
        clock.OnFrame(Ticks(20 * Frame), Ticks(20 * Frame + 0.06));
        clock.OnFrame(Ticks(21 * Frame), Ticks(21 * Frame + 0.04), measureLatency: false);
        clock.Evaluate(Ticks(0.41), out _, out _, out _);
        Assert.Equal(Frame + 0.019, clock.LastDelay, 6);
    }

    [Fact]
    public void ClockSnapsForwardSlewsOtherwiseAndHoldsAtTheNewestFrame()
    {
        // Frames 1..16 at 0 .. 0.25 s, shown 0.15 s late at first.
        var clock = new PresentationClock { ExtraDelaySeconds = 0.15 };
        for (int i = 0; i < 16; i++)
        {
            clock.OnFrame(Ticks(i * Frame), Ticks(i * Frame));
        }

        // Arrival equals frame time here, so latency adds nothing: the draw at 0.25 s shows 0.25 -
        // 1/60 - 0.15, about 0.083 s.
        Assert.Equal(0.25 - Frame - 0.15, Display(clock, 0.25), 6);

        // 0.15 s behind the target: a jump, not a slew.
        clock.ExtraDelaySeconds = 0;
        // The target moves to 0.26 - 1/60, about 0.243 s, while the clock stood near 0.093 s, so
        // the gap is too large to slew and the clock jumps.
        Assert.Equal(0.26 - Frame, Display(clock, 0.26), 6);
        Assert.Equal(1, clock.SnapCount);

        // 0.05 s ahead of it: the clock still runs forward, slowed by at most 8% of the time passed.
        clock.ExtraDelaySeconds = 0.05;
        // Only 0.002 s passed, and 92% of it, 0.00184 s, is added to the 0.2433 s shown before.
        Assert.Equal(0.26 - Frame + 0.002 * 0.92, Display(clock, 0.262), 6);

        // Even slowed by 8%, the 0.038 s that pass carry the clock near 0.28 s, past 0.25 s, the
        // newest frame, so it holds there and counts one held draw.
        Assert.Equal(0.25, Display(clock, 0.3), 6);
        Assert.Equal(1, clock.HeldDraws);
    }

    [Fact]
    public void RingOverwritesTheSameFrameAndKeepsItsCuts()
    {
        var ring = new SampleRing<int>();
        ring.Push(1, false) = 10;
        ring.Push(2, false) = 20;
        ring.Push(3, false) = 30;
        // Pushing frame 3 again overwrites its slot instead of adding one, so the count stays 3
        // and the value becomes 31.
        ring.Push(3, true) = 31;
        Assert.Equal(3, ring.Count);
        Assert.Equal(31, ring.Latest);

        // The first sample starts a run; the cut seen on the second capture of frame 3 is kept.
        Assert.False(ring.CutBetween(ring.IndexAt(1), ring.IndexAt(2)));
        Assert.True(ring.CutBetween(ring.IndexAt(2), ring.IndexAt(3)));
        Assert.True(ring.CutBetween(ring.IndexAt(1), ring.IndexAt(3)));
        Assert.False(ring.CutBetween(ring.IndexAt(3), ring.IndexAt(3)));

        // The newest sample at or before a frame, and none once every sample is newer.
        ring.Push(5, false) = 50;
        // Frame 4 has no sample, so the lookup falls back to frame 3.
        Assert.Equal(31, ring.At(ring.IndexAt(4)));
        Assert.Equal(50, ring.At(ring.IndexAt(9)));
        ring.Push(6, false) = 60;
        // A fifth distinct frame pushes out frame 1, so nothing is at or before it, while frame 2
        // is still held.
        Assert.Equal(-1, ring.IndexAt(1));
        Assert.Equal(20, ring.At(ring.IndexAt(2)));
    }

    [Fact]
    public void PoseBlendsBetweenExactEndpoints()
    {
        // b is a quarter turn about up, moved from (1, 2, 3) to (3, 2, 1).
        MatrixD a = MatrixD.Identity, b = MatrixD.CreateFromAxisAngle(Vector3D.Up, Math.PI / 2);
        a.Translation = new Vector3D(1, 2, 3);
        b.Translation = new Vector3D(3, 2, 1);
        Pose pa = Pose.From(ref a), pb = Pose.From(ref b);

        Pose.Blend(ref pa, ref pb, 0, out MatrixD start);
        // A factor of 1.5, past the end, still gives b exactly, as 0 gives a.
        Pose.Blend(ref pa, ref pb, 1.5, out MatrixD end);
        Assert.Equal(a, start);
        Assert.Equal(b, end);

        Pose.Blend(ref pa, ref pb, 0.5, out MatrixD middle);
        // Halfway the rotation is an eighth turn, checked on its cosine (M11) and sine (M13)
        // entries, and the translation is the midpoint (2, 2, 2).
        MatrixD expected = MatrixD.CreateFromAxisAngle(Vector3D.Up, Math.PI / 4);
        Assert.Equal(expected.M11, middle.M11, 9);
        Assert.Equal(expected.M13, middle.M13, 9);
        Assert.Equal(new Vector3D(2, 2, 2), middle.Translation);
    }

    [Fact]
    public void DegenerateAndMirroredBasesAreNotBlended()
    {
        MatrixD good = MatrixD.Identity, flat = MatrixD.Identity, mirrored = MatrixD.Identity;
        // A zero M22 leaves the up axis with no length, and M11 = -1 mirrors the basis; neither
        // can be decomposed.
        flat.M22 = 0;
        mirrored.M11 = -1;
        Pose pGood = Pose.From(ref good), pFlat = Pose.From(ref flat), pMirrored = Pose.From(ref mirrored);
        Assert.False(pFlat.Decomposed);
        Assert.False(pMirrored.Decomposed);
        // A pose that did not decompose is never continuous with another, even with a 100 m
        // allowance.
        Assert.False(Pose.Continuous(ref pGood, ref pMirrored, 100));

        // Interpolating them snaps to the nearer endpoint.
        Assert.False(TransformMath.Interpolate(ref good, ref mirrored, 0.4, out MatrixD near));
        Assert.Equal(good, near);
        Assert.False(TransformMath.Interpolate(ref good, ref flat, 0.6, out near));
        Assert.Equal(flat, near);
    }

    [Fact]
    public void ContinuityEndsPastTheDistanceOrAQuarterTurn()
    {
        MatrixD a = MatrixD.Identity;
        MatrixD far = MatrixD.Identity;
        far.Translation = new Vector3D(0, 0, 10.5);
        MatrixD quarter = MatrixD.CreateFromAxisAngle(Vector3D.Up, Math.PI / 2 - 1e-9);
        MatrixD past = MatrixD.CreateFromAxisAngle(Vector3D.Up, Math.PI / 2 + 0.01);
        Pose pa = Pose.From(ref a), pFar = Pose.From(ref far), pQuarter = Pose.From(ref quarter), pPast = Pose.From(ref past);

        // A 10.5 m move passes with an 11 m limit and fails with 10 m.
        Assert.True(Pose.Continuous(ref pa, ref pFar, 11));
        Assert.False(Pose.Continuous(ref pa, ref pFar, 10));
        // Just under a quarter turn is still continuous, and 0.01 rad over it is not, whatever the
        // distance limit.
        Assert.True(Pose.Continuous(ref pa, ref pQuarter, 1));
        Assert.False(Pose.Continuous(ref pa, ref pPast, 1));
        Assert.Equal(Math.PI / 2 + 0.01, TransformMath.RotationAngle(ref a, ref past), 6);
    }

    /// <summary>
    /// Seconds are rounded to the nearest Stopwatch tick, so the same time always gives the same
    /// tick count.
    /// </summary>
    private static long Ticks(double seconds) => (long)Math.Round(seconds * Stopwatch.Frequency);

    // The simulation time shown by a draw at that moment, frame n being at (n - 1) / 60 s.
    private static double Display(PresentationClock clock, double now)
    {
        Assert.True(clock.Evaluate(Ticks(now), out long seqA, out long seqB, out double alpha));
        // For example seqA 15, seqB 16 and alpha 0.4 give (14 + 0.4) / 60 = 0.24 s.
        return (seqA - 1 + alpha * (seqB - seqA)) * Frame;
    }
}
