using System;
using VRage.Library.Utils;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    internal static partial class TickCapture
    {
        /// <summary>
        /// Captures before the original commits the frame, so the reading is queued before the
        /// render thread can see that frame.
        /// </summary>
        private static unsafe void AfterUpdateDetour(object self, MyTimeSpan? updateTimestamp, bool gate)
        {
            if (updateTimestamp.HasValue)
            {
                try
                {
                    Capture(updateTimestamp.Value.Ticks);
                }
                catch (Exception e)
                {
                    Log.Error("Capturing the mouse reading failed", e);
                }
            }
            s_afterUpdate(self, updateTimestamp, gate);
        }
    }
}
