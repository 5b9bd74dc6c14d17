using System;
using System.Reflection;
using VRage.Input;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// The only path to the mouse device: the game's own reads and the render thread's polls both
    /// read it here, and the game is handed every count read since its last read, so a count read
    /// by a poll is neither lost nor doubled.
    /// </summary>
    internal static class MouseInput
    {
        private static readonly object s_lock = new object();
        private static unsafe delegate*<object, out MyMouseState, void> s_getMouseState;
        /// <summary>The device object of the game's last read, for polls.</summary>
        private static object s_device;
        private static long s_readX, s_readY;
        private static long s_deliveredX, s_deliveredY;

        public static int Polls, PollFailures, GameReads;

        public static unsafe void Prepare(HookTransaction hooks, Assembly platform)
        {
            Type input = GameReflection.Type(platform, "VRage.Platform.Windows.Input.MyDirectInput");
            s_getMouseState = (delegate*<object, out MyMouseState, void>)hooks.Install(
                GameReflection.Method(input, "GetMouseState", typeof(MyMouseState).MakeByRefType()),
                typeof(MouseInput).GetMethod(nameof(GetMouseStateDetour), BindingFlags.NonPublic | BindingFlags.Static)!);
        }

        /// <summary>Totals handed to the game so far.</summary>
        public static void Delivered(out long x, out long y)
        {
            lock (s_lock)
            {
                x = s_deliveredX;
                y = s_deliveredY;
            }
        }

        /// <summary>Render thread: reads the device now and returns the totals read so far.</summary>
        public static void Poll(out long x, out long y)
        {
            lock (s_lock)
            {
                Polls++;
                try
                {
                    if (s_device == null)
                    {
                        PollFailures++;
                    }
                    else
                    {
                        Read(s_device, out _);
                    }
                }
                catch (Exception)
                {
                    PollFailures++;
                }
                x = s_readX;
                y = s_readY;
            }
        }

        private static void GetMouseStateDetour(object self, out MyMouseState state)
        {
            lock (s_lock)
            {
                s_device = self;
                GameReads++;
                Read(self, out state);
                state.X = (int)(s_readX - s_deliveredX);
                state.Y = (int)(s_readY - s_deliveredY);
                s_deliveredX = s_readX;
                s_deliveredY = s_readY;
            }
        }

        private static unsafe void Read(object device, out MyMouseState state)
        {
            s_getMouseState(device, out state);
            state.X += MouseAutomation.CountsDue();
            s_readX += state.X;
            s_readY += state.Y;
        }
    }
}
