using System;
using System.Diagnostics;
using Sandbox;
using VRage;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// Debug aid: synthetic mouse motion along X added to every device read, and focusing the
    /// game window, so mouse look can be exercised with no hand on the mouse.
    /// </summary>
    internal static class MouseAutomation
    {
        private static readonly Stopwatch s_clock = new Stopwatch();
        private static volatile bool s_running;
        private static double s_countsPerSecond;
        private static bool s_alternate;
        private static double s_lastRead;
        private static double s_fraction;

        public static void Start(double countsPerSecond, bool alternate)
        {
            s_countsPerSecond = countsPerSecond;
            s_alternate = alternate;
            s_clock.Restart();
            s_running = true;
            Log.Info($"Debug: synthetic mouse motion, {countsPerSecond} counts/s along X"
                + (alternate ? ", reversing every second." : "."));
        }

        public static void RequestFocus()
        {
            Log.Info("Debug: asking the game to show and focus its window.");
            MySandboxGame.Static.Invoke(() =>
            {
                MyVRage.Platform.Windows.Window.ShowAndFocus();
                Log.Info("Debug: game window focused.");
            }, Plugin.Name);
        }

        /// <summary>
        /// The whole counts due since the previous read, as real motion would bring; none while the
        /// window is inactive, as a real device reports none then. Called under MouseInput's lock.
        /// </summary>
        internal static int CountsDue()
        {
            if (!s_running)
            {
                return 0;
            }
            double now = s_clock.Elapsed.TotalSeconds;
            double elapsed = now - s_lastRead;
            s_lastRead = now;
            if (!MyVRage.Platform.Windows.Window.IsActive)
            {
                return 0;
            }
            double direction = s_alternate && (long)now % 2 == 1 ? -1.0 : 1.0;
            s_fraction += direction * s_countsPerSecond * elapsed;
            int counts = (int)Math.Truncate(s_fraction);
            s_fraction -= counts;
            return counts;
        }
    }
}
