/*
 * Polls every 50 ms, for up to five minutes, until the platform assembly is loaded and the game
 * instance exists. It then queues hook installation onto the update thread and blocks on an event
 * until that work finishes. An exception raised there is captured in a shared variable and
 * rethrown on the calling thread. Both hook sets commit together in one transaction, and mouse
 * look is enabled only after that succeeds.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using Sandbox;
using SpaceEngineers.HighFPSFix.Interpolation;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// Installs the mouse look hooks once the game is up.
    /// </summary>
    internal static class MouseLookSetup
    {
        /// <summary>Waits for the game's update loop, then installs the hooks on its thread.</summary>
        public static void Install()
        {
            if (!WaitUntil(() => FindAssembly("VRage.Platform.Windows") != null && MySandboxGame.Static != null,
                TimeSpan.FromMinutes(5)))
            {
                throw new DetourException("the game never started its update loop");
            }

            // Resolving methods and installing detours runs on the update thread.
            Assembly platform = FindAssembly("VRage.Platform.Windows")!;
            // Both of these are shared with the update-thread callback; the caller reads failure
            // only after done is set.
            Exception? failure = null;
            var done = new ManualResetEventSlim();
            MySandboxGame.Static.Invoke(() =>
            {
                try
                {
                    // MouseInput and TickCapture register into the same transaction, so both are
                    // installed by one Commit.
                    using var hooks = new HookTransaction();
                    MouseInput.Prepare(hooks, platform);
                    TickCapture.Prepare(hooks);
                    hooks.Commit();
                }
                catch (Exception e)
                {
                    failure = e;
                }
                finally
                {
                    // Setting this in finally wakes the waiting caller even when preparation
                    // throws.
                    done.Set();
                }
            }, Plugin.Name);
            if (!done.Wait(TimeSpan.FromMinutes(5)))
            {
                throw new DetourException("the update thread did not run the installation within 5 minutes");
            }
            if (failure != null)
            {
                throw failure;
            }

            SceneInterpolator.EnableMouseLook();
            Log.Info("Mouse look hooks installed (MyDirectInput.GetMouseState, MySharedData.AfterUpdate).");
        }

        private static Assembly? FindAssembly(string name)
        {
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name);
        }

        /// <summary>
        /// Returns false once the deadline passes. With 50 ms sleeps, five minutes allows roughly
        /// 6000 checks.
        /// </summary>
        private static bool WaitUntil(Func<bool> condition, TimeSpan timeout)
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (DateTime.UtcNow < deadline)
            {
                if (condition())
                {
                    return true;
                }
                Thread.Sleep(50);
            }
            return false;
        }
    }
}
