/*
 * Drives a scripted debug session from the settings. A background thread waits for the game and
 * its main menu, then queues a world load on the game thread. After the load it can set up a
 * spectator orbit and a pushed ship, equip a hand item, request focus and start mouse automation,
 * and after a delay it quits. Changes to the session, camera and grid go through
 * MySandboxGame.Static.Invoke callbacks, while the waiting and sleeping stay on the automation
 * thread. StartMotion's two callbacks share the chosen grid, orbit center and step counter through
 * captured locals.
 */
namespace SpaceEngineers.HighFPSFix;

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Sandbox;
using Sandbox.Definitions;
using Sandbox.Engine.Utils;
using Sandbox.Game.Entities;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Screens;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;
using SpaceEngineers.HighFPSFix.Interpolation;
using SpaceEngineers.HighFPSFix.MouseLook;
using VRage;
using VRage.Game;
using VRage.Game.Entity;
using VRageMath;

// Development aids, off by default and switched on by keys in the ini.
internal static class DebugAutomation
{
    public static void Start(Settings settings)
    {
        // With neither a world to load nor a quit timer, no thread is started. Orbit, push, equip
        // and mouse settings alone do nothing, because they are only acted on after a world load.
        if (string.IsNullOrEmpty(settings.AutoLoadWorld) && settings.AutoQuitSeconds <= 0)
        {
            return;
        }

        // A background thread keeps the long waits off the startup path and does not keep the
        // process alive on exit.
        new Thread(() => Run(settings)) { IsBackground = true, Name = "SpaceEngineers.HighFPSFix automation" }.Start();
    }

    private static void Run(Settings settings)
    {
        try
        {
            // The result of this wait is ignored, so after five minutes the steps go on
            // regardless. A null MySandboxGame.Static would then throw into the catch below.
            WaitUntil(() => MySandboxGame.IsGameReady && MySandboxGame.Static != null, TimeSpan.FromMinutes(5));
            if (!WaitUntil(() => MyScreenManager.GetScreenWithFocus() is MyGuiScreenMainMenuBase, TimeSpan.FromMinutes(2)))
            {
                Log.Warning("Debug: the main menu did not come up; loading anyway.");
            }

            Thread.Sleep(1000);

            if (!string.IsNullOrEmpty(settings.AutoLoadWorld))
            {
                string world = FindWorld(settings.AutoLoadWorld);
                if (world == null)
                {
                    Log.Error("Debug: world not found: " + settings.AutoLoadWorld);
                    return;
                }

                Log.Info("Debug: loading world " + world);
                // The load is only queued on the game thread; this thread then polls for
                // MySession.Static.Ready instead of waiting on the call.
                MySandboxGame.Static.Invoke(
                    () => MySessionLoader.LoadSingleplayerSession(world), Plugin.Name);
                // Even on timeout the steps below still run, so they must cope with a missing
                // session; StartMotion and Equip both read the session through null checks.
                if (!WaitUntil(() => MySession.Static != null && MySession.Static.Ready, TimeSpan.FromMinutes(5)))
                {
                    Log.Warning("Debug: the world did not finish loading in time.");
                }
                else
                {
                    Log.Info("Debug: world ready.");
                }

                // Motion is set up when any one of orbit period, push speed or push spin is
                // nonzero, so spin with zero speed still pushes.
                if (settings.AutoOrbitSeconds > 0 || settings.AutoPushSpeed != 0 || settings.AutoPushSpin != 0)
                {
                    StartMotion(settings);
                }

                if (!string.IsNullOrEmpty(settings.AutoEquip))
                {
                    Equip(settings.AutoEquip);
                }

                if (settings.AutoFocus)
                {
                    MouseAutomation.RequestFocus();
                }

                if (settings.AutoMouseSpeed > 0)
                {
                    MouseAutomation.Start(settings.AutoMouseSpeed, settings.AutoMouseAlternate);
                }
            }

            if (settings.AutoQuitSeconds > 0)
            {
                // The quit delay counts from this point, which is after the world load and its
                // setup when a world was given, not from process start.
                Thread.Sleep(TimeSpan.FromSeconds(settings.AutoQuitSeconds));
                Log.Info("Debug: quitting.");

                SceneInterpolator.Shutdown();

                // Ask the game to exit, wait a little, then end the process.
                MySandboxGame.ExitThreadSafe();
                // If the process is still alive twenty seconds after the exit request, Kill ends
                // it at once without further managed cleanup.
                Thread.Sleep(TimeSpan.FromSeconds(20));
                Log.Warning("Debug: the game did not exit within 20 s; ending the process.");
                Process.GetCurrentProcess().Kill();
            }
        }
        catch (Exception exception)
        {
            // Any exception in the sequence ends the automation with a logged error while the game
            // keeps running.
            Log.Error("Debug automation failed", exception);
        }
    }

    // The camera goes to the spectator camera aimed at the grid, and the grid gets a
    // constant linear and angular speed, so moving objects are shown with no input at all.
    private static void StartMotion(Settings settings)
    {
        // The period is in seconds per full turn; zero or less turns the orbit off.
        double period = settings.AutoOrbitSeconds;
        double radius = settings.AutoOrbitRadius;
        bool push = settings.AutoPushSpeed != 0 || settings.AutoPushSpin != 0;

        // Both Invoke callbacks capture these locals: the first sets grid and center, the second
        // reads and updates them on each call, and step counts orbit calls.
        MyCubeGrid grid = null;
        Vector3D center = Vector3D.Zero;
        long step = 0;

        MySandboxGame.Static.Invoke(() =>
        {
            MySession session = MySession.Static;
            // Without a pushed grid, the orbit centers on the controlled entity, or on the world
            // origin when there is none.
            center = session?.ControlledEntity?.Entity?.PositionComp?.GetPosition() ?? Vector3D.Zero;

            if (push)
            {
                grid = FindLargestMovableGrid();
                if (grid != null)
                {
                    center = grid.PositionComp.GetPosition();
                    SceneInterpolator.TraceObjectId = grid.Render.GetRenderObjectID();
                    Log.Info($"Debug: pushing {grid.DisplayName} ({grid.BlocksCount} blocks) at {settings.AutoPushSpeed} m/s, {settings.AutoPushSpin} deg/s.");
                }
                else
                {
                    Log.Warning("Debug: no movable ship to push.");
                }
            }

            if (period > 0)
            {
                // The spectator starts offset by radius along X and 0.2·radius up; with radius 50
                // that is (50, 10, 0) from the center.
                session?.SetCameraController(
                    MyCameraControllerEnum.Spectator,
                    null,
                    center + new Vector3D(radius, radius * 0.2, 0));
                Log.Info($"Debug: spectator orbit, radius {radius} m, {period} s per turn.");
            }
        }, Plugin.Name);

        // This body is written to run many times. Step advances once per call and the angle
        // formula assumes 60 calls per second, while velocities are set again on every call.
        MySandboxGame.Static.Invoke(() =>
        {
            // Reapplying the velocities each call holds the configured speed and spin along the
            // grid's current forward and up axes. A closed or physics-less grid is left alone, and
            // the orbit keeps the last center.
            if (grid != null && grid.Physics != null && !grid.MarkedForClose)
            {
                MatrixD world = grid.WorldMatrix;
                grid.Physics.LinearVelocity = (Vector3)(world.Forward * settings.AutoPushSpeed);
                // Spin is given in degrees per second and converted to radians, so 90 deg/s
                // becomes about 1.571 rad/s about the grid's up axis.
                grid.Physics.AngularVelocity = (Vector3)(world.Up * (settings.AutoPushSpin * Math.PI / 180.0));
                center = grid.PositionComp.GetPosition();
            }

            MySpectatorCameraController camera = MySpectatorCameraController.Static;
            // Without an orbit period, or while no spectator controller exists, only the push part
            // runs.
            if (period <= 0 || camera == null)
            {
                return;
            }

            // One full turn takes 60·period calls. With period 10, step 150 gives 2π·150/600 =
            // π/2, which puts the camera at +Z of the center.
            double angle = 2 * Math.PI * step / (60.0 * period);
            step++;

            camera.Position = center + new Vector3D(Math.Cos(angle) * radius, radius * 0.2, Math.Sin(angle) * radius);
            camera.SetTarget(center, Vector3D.Up);
        }, Plugin.Name, -1, int.MaxValue);
    }

    // Picks the grid with the most blocks among those that can move.
    private static MyCubeGrid FindLargestMovableGrid()
    {
        // Static grids and grids without physics are skipped. On equal block counts the first one
        // enumerated is kept, and null is returned when none qualify.
        MyCubeGrid best = null;
        foreach (MyEntity entity in MyEntities.GetEntities())
        {
            if (entity is MyCubeGrid grid && grid.Physics != null && !grid.Physics.IsStatic)
            {
                if (best == null || grid.BlocksCount > best.BlocksCount)
                {
                    best = grid;
                }
            }
        }

        return best;
    }

    // A physical gun item of the main content, e.g. "Welder2" or "AngleGrinder".
    private static void Equip(string physicalItem)
    {
        MySandboxGame.Static.Invoke(() =>
        {
            MyCharacter character = MySession.Static?.LocalCharacter;
            if (character == null)
            {
                Log.Warning("Debug: no character to equip.");
                return;
            }

            // The name is prefixed with the PhysicalGunObject type, so "Welder2" becomes
            // MyObjectBuilder_PhysicalGunObject/Welder2.
            if (!MyDefinitionId.TryParse("MyObjectBuilder_PhysicalGunObject/" + physicalItem, out MyDefinitionId id))
            {
                Log.Warning("Debug: bad item " + physicalItem);
                return;
            }

            MyHandItemDefinition hand = MyDefinitionManager.Static.TryGetHandItemForPhysicalItem(id);
            if (hand == null)
            {
                Log.Warning($"Debug: no hand item for {id}");
                return;
            }

            character.SwitchToWeapon(hand.Id);
            // The current weapon is read right after SwitchToWeapon; if there is none at that
            // moment the log says "nothing yet".
            Log.Info($"Debug: equipping {hand.Id} (now holding {(character.CurrentWeapon as MyEntity)?.GetType().Name ?? "nothing yet"}).");
        }, Plugin.Name);
    }

    /// <summary>
    /// A rooted path is used as is if the folder exists. Otherwise the name is tried as a subfolder
    /// of each folder under AppData\SpaceEngineers\Saves, and the first match in GetDirectories
    /// order wins. Null is returned when nothing is found.
    /// </summary>
    private static string FindWorld(string world)
    {
        if (Path.IsPathRooted(world))
        {
            return Directory.Exists(world) ? world : null;
        }

        string saves = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SpaceEngineers", "Saves");
        if (!Directory.Exists(saves))
        {
            return null;
        }

        return Directory.GetDirectories(saves)
            .Select(folder => Path.Combine(folder, world))
            .FirstOrDefault(Directory.Exists);
    }

    /// <summary>
    /// Polls every 100 ms until the condition holds, returning false once the timeout passes. An
    /// exception from the condition counts as not yet true, so reading objects that do not exist
    /// yet does not end the wait.
    /// </summary>
    private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
    {
        DateTime deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                if (condition())
                {
                    return true;
                }
            }
            catch (Exception)
            {
            }

            Thread.Sleep(100);
        }

        return false;
    }
}
