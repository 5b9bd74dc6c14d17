/*
 * Integration tests that run the program with tracing or diagnostics on and check the
 * interpolation from the outside. They read the present.csv trace, with its per-draw object and
 * camera positions, blend factor and newest shown frame, and the periodic render and interpolation
 * reports in the log. Where run.Hooked is false, the trace checks are skipped.
 */
namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class InterpolationTests
{
    /// <summary>
    /// The ship is pushed at 20 m/s for a 3 s run, with every draw traced.
    /// </summary>
    private const string Push = "[Diagnostics]\nTracePath = $TRACE\n[Debug]\nAutoLoadWorld = $WORLD\nAutoPushSpeed = 20\nAutoQuitSeconds = 3\n";

    [Fact]
    public void APushedShipIsDrawnBetweenItsSimulationPositions()
    {
        ProgramRun run = ProgramRun.Start(Push);
        if (!run.Hooked)
        {
            return;
        }

        (int draws, int moves, int frames) = ShipMotion(run);
        double[] alpha = run.Column("present.csv", "alpha");
        // With interpolation, the ship should move on most draws after the push, more than 80% of
        // them, not just on new frames.
        Assert.True(moves > 0.8 * draws, $"the ship moved on {moves} of {draws} draws");
        // More than 30% of draws must fall strictly between two simulation frames.
        Assert.True(alpha.Count(a => a > 0 && a < 1) > 0.3 * alpha.Length, "few draws between simulation frames");

        ProgramRun plain = ProgramRun.Start(Push.Replace("[Debug]", "[Interpolation]\nInterpolateObjects = false\n[Debug]"));
        (draws, moves, frames) = ShipMotion(plain);
        // With object interpolation off, the ship only moves when a new frame is shown; the count
        // is allowed a slack of two over the new frames.
        Assert.True(moves <= frames + 2 && moves > 0.3 * draws, $"the ship moved on {moves} of {draws} draws, {frames} new frames");
    }

    [Fact]
    public void TheOrbitingCameraMovesBetweenSimulationFrames()
    {
        ProgramRun run = ProgramRun.Start("[Diagnostics]\nTracePath = $TRACE\n[Debug]\nAutoLoadWorld = $WORLD\nAutoOrbitSeconds = 4\nAutoQuitSeconds = 3\n");
        if (!run.Hooked)
        {
            return;
        }

        double[] seq = run.Column("present.csv", "seq_b"), x = run.Column("present.csv", "cam_x");
        // Counts draws that show the same newest frame as the draw before yet moved the camera,
        // which only interpolation can do.
        int between = Enumerable.Range(1, seq.Length - 1).Count(i => seq[i] == seq[i - 1] && x[i] != x[i - 1]);
        Assert.True(between > 100, $"the camera moved on {between} draws between simulation frames");
    }

    [Fact]
    public void CharacterBonesAreTrackedAndApplied()
    {
        // The run is started with until set to part of the interpolation report line that the
        // assertions below parse.
        ProgramRun run = ProgramRun.Start("[Diagnostics]\nDiagnostics = true\n[Debug]\nAutoLoadWorld = $WORLD\n", until: "applies/draw), apply");
        if (!run.Hooked)
        {
            return;
        }

        Match report = Regex.Match(run.Log, @"characters (\d+) \(([\d.]+) applies/draw\)");
        Assert.True(report.Success, "no interpolation report");
        Assert.Equal("1", report.Groups[1].Value);
        // The rate is parsed with the invariant culture so that its decimal point is read as a
        // point.
        Assert.True(double.Parse(report.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture) > 0.5);
    }

    [Fact]
    public void MaxFrameRateCapsTheDrawsAndZeroKeepsTheGamesCap()
    {
        ProgramRun capped = ProgramRun.Start("[Render]\nMaxFrameRate = 30\n[Diagnostics]\nDiagnostics = true\n", until: "update frames");
        if (!capped.Hooked)
        {
            return;
        }

        // Render fps, then update frames a second, of which those skipped (pre-frames) over the
        // five seconds are counted apart.
        Assert.Contains("Render rate capped at 30 fps.", capped.Log);
        double[] rates = capped.Numbers("render ")[0];
        // Capped at 30 fps, the render rate must come out between 20 and 33.
        Assert.InRange(rates[0], 20, 33);
        // Shown update frames a second plus the skipped ones spread over the five seconds should
        // come near 60 whatever the render rate.
        Assert.InRange(rates[2] + rates[4] / 5, 50, 65);

        ProgramRun free = ProgramRun.Start("[Diagnostics]\nDiagnostics = true\n", until: "update frames");
        rates = free.Numbers("render ")[0];
        Assert.DoesNotContain("Render rate capped", free.Log);
        // With no MaxFrameRate set, the render runs at up to the game's own cap of 120 fps, so 90
        // to 125 is expected.
        Assert.InRange(rates[0], 90, 125);
        Assert.InRange(rates[2] + rates[4] / 5, 50, 65);
    }

    [Fact]
    public void ReportsReachTheLogEveryFiveSecondsOnlyWithDiagnostics()
    {
        ProgramRun run = ProgramRun.Start("[Diagnostics]\nDiagnostics = true\n[Debug]\nAutoLoadWorld = $WORLD\nAutoQuitSeconds = 10\n");
        if (!run.Hooked)
        {
            return;
        }

        string[] stats = Lines(run, "Debug render "), reports = Lines(run, "Debug interpolation: ");
        Assert.True(stats.Length >= 2 && reports.Length >= 2, run.Log);
        // Consecutive reports must be 4.9 to 5.5 s apart, by the timestamps at the head of their
        // lines.
        Assert.InRange((Time(stats[1]) - Time(stats[0])).TotalSeconds, 4.9, 5.5);
        Assert.InRange((Time(reports[1]) - Time(reports[0])).TotalSeconds, 4.9, 5.5);

        // A 6 s run is longer than one report period, so it would show a report if reports were
        // written without Diagnostics; the quitting line proves the run lasted that long.
        ProgramRun quiet = ProgramRun.Start("[Debug]\nAutoLoadWorld = $WORLD\nAutoQuitSeconds = 6\n");
        Assert.Contains("Debug: quitting.", quiet.Log);
        Assert.Empty(Lines(quiet, "Debug render "));
        Assert.Empty(Lines(quiet, "Debug interpolation: "));
    }

    // Draws after the push began, how many of them moved the ship, and how many new simulation
    // frames they showed.
    private static (int Draws, int Moves, int Frames) ShipMotion(ProgramRun run)
    {
        double[] x = run.Column("present.csv", "obj_x"), seq = run.Column("present.csv", "seq_b");
        // The first draw with a nonzero x marks the push; adding 1 lets each counted draw compare
        // with the one before it, and a value of 0 means FindIndex found none.
        int start = Array.FindIndex(x, value => value != 0) + 1;
        // At least 100 draws must follow the push for the counts to mean anything.
        Assert.True(start > 0 && start < x.Length - 100, "the ship was not pushed");
        int[] draws = Enumerable.Range(start, x.Length - start).ToArray();
        return (draws.Length, draws.Count(i => x[i] != x[i - 1]), draws.Count(i => seq[i] != seq[i - 1]));
    }

    private static string[] Lines(ProgramRun run, string text) => run.Log.Split('\n').Where(line => line.Contains(text)).ToArray();

    /// <summary>
    /// The first 12 characters are read as a time of day, for example 00:01:05.250.
    /// </summary>
    private static TimeSpan Time(string line) => TimeSpan.Parse(line.Substring(0, 12), System.Globalization.CultureInfo.InvariantCulture);
}
