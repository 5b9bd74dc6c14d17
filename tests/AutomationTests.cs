/*
 * End-to-end tests of the debug automation, each starting the whole program through ProgramRun
 * with an ini text and, in some tests, a world description. They check the log lines it writes
 * when it auto-loads a world, pushes a ship, equips a hand tool, orbits the spectator and quits,
 * and, where present, the exit code. The orbit test also reads the camera columns of the
 * present.csv trace, but only when run.Hooked is true; otherwise it stops after the log check.
 */
namespace SpaceEngineers.HighFPSFix.Tests;

using System;
using System.Linq;
using Xunit;

public class AutomationTests
{
    [Fact]
    public void ASavedWorldIsLoadedByNameAndTheGameQuitsByItself()
    {
        ProgramRun run = ProgramRun.Start("[Debug]\nAutoLoadWorld = Example\nAutoQuitSeconds = 0.5\n");

        Assert.Matches("Debug: loading world .*/stubs/SpaceEngineers/Saves/0/Example", run.Log);
        Assert.Contains("Debug: world ready.", run.Log);
        Assert.Contains("Debug: quitting.", run.Log);
        Assert.Equal(0, run.ExitCode);
    }

    [Fact]
    public void AMissingWorldStopsTheAutomationBeforeTheQuit()
    {
        // With the world missing, the auto-quit never fires, so the run is ended by the 5 s
        // timeout and reports no exit code.
        ProgramRun run = ProgramRun.Start("[Debug]\nAutoLoadWorld = NoSuchWorld\nAutoQuitSeconds = 0.5\n", timeoutSeconds: 5);

        Assert.Contains("Error Debug: world not found: NoSuchWorld", run.Log);
        Assert.DoesNotContain("Debug: loading world", run.Log);
        Assert.DoesNotContain("Debug: quitting.", run.Log);
        Assert.Null(run.ExitCode);
    }

    [Fact]
    public void TheMovableGridWithTheMostBlocksIsPushed()
    {
        const string Ini = "[Debug]\nAutoLoadWorld = $WORLD\nAutoPushSpeed = 5\nAutoQuitSeconds = 0.5\n";
        // The 900-block station has the most blocks but is not movable, and Big and Tie tie at
        // 300, so the expected pick shows the tie going to Big, the one listed first.
        ProgramRun run = ProgramRun.Start(Ini, "character\ngrid Small 10 0 0 -20\nstation Base 900 0 0 -90\ngrid Big 300 0 0 -50\ngrid Tie 300 0 0 -60\n");
        Assert.Contains("Debug: pushing Big (300 blocks) at 5 m/s, 0 deg/s.", run.Log);

        // A world whose only grid is a station leaves nothing to push, and the run warns instead.
        ProgramRun stationOnly = ProgramRun.Start(Ini, "character\nstation Base 900 0 0 -90\n");
        Assert.Contains("Warning Debug: no movable ship to push.", stationOnly.Log);
    }

    [Fact]
    public void AHandToolIsEquippedByItsPhysicalItem()
    {
        ProgramRun run = ProgramRun.Start("[Debug]\nAutoLoadWorld = $WORLD\nAutoEquip = Welder2\nAutoQuitSeconds = 0.5\n");
        Assert.Contains("Debug: equipping MyObjectBuilder_HandItemDefinition/Welder2 (now holding MyHandTool).", run.Log);

        // Steel plate is a physical item with no hand item behind it, so nothing is equipped.
        ProgramRun plate = ProgramRun.Start("[Debug]\nAutoLoadWorld = $WORLD\nAutoEquip = SteelPlate\nAutoQuitSeconds = 0.5\n");
        Assert.Contains("Debug: no hand item for MyObjectBuilder_PhysicalGunObject/SteelPlate", plate.Log);
    }

    [Fact]
    public void TheSpectatorCirclesTheCharacterAtTheRadius()
    {
        ProgramRun run = ProgramRun.Start("[Diagnostics]\nTracePath = $TRACE\n[Debug]\nAutoLoadWorld = $WORLD\nAutoOrbitSeconds = 4\nAutoOrbitRadius = 12\nAutoQuitSeconds = 3\n");
        Assert.Contains("Debug: spectator orbit, radius 12 m, 4 s per turn.", run.Log);
        if (!run.Hooked)
        {
            return;
        }

        // The orbit runs at a fifth of the radius above the centre, the character's feet.
        double[] x = run.Column("present.csv", "cam_x"), y = run.Column("present.csv", "cam_y"), z = run.Column("present.csv", "cam_z");
        // With a 12 m radius the orbit height is 12 / 5 = 2.4 m, so only draws at that height
        // count; draws from before the orbit starts are left out.
        int[] orbit = Enumerable.Range(0, x.Length).Where(i => Math.Abs(y[i] - 2.4) < 1e-3).ToArray();
        Assert.True(orbit.Length > 200, $"{orbit.Length} draws of the orbit");
        // Each orbit draw must lie within 1 cm of 12 m from the vertical axis through x = z = 0.
        Assert.All(orbit, i => Assert.InRange(Math.Sqrt(x[i] * x[i] + z[i] * z[i]), 11.99, 12.01));
        double[] angles = orbit.Select(i => Math.Atan2(z[i], x[i])).ToArray();
        // A spread of angles above pi means the camera went more than half a turn in the run.
        Assert.True(angles.Max() - angles.Min() > Math.PI, "the camera did not go round");
    }
}
