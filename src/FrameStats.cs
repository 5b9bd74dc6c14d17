namespace SpaceEngineers.HighFPSFix;

using System.Diagnostics;
using System.Globalization;
using VRageRender;

// Frame statistics gathered from the engine's frame notifications: how often scene frames
// are drawn, how often update frames arrive and how many of them were skipped. Every five
// seconds a summary goes to the debug log.
internal static class FrameStats
{
    private const double ReportSeconds = 5;

    private static long s_windowStart;
    private static long s_lastScene;
    private static int s_sceneFrames;
    private static int s_updateFrames;
    private static int s_skippedFrames;
    private static double s_maxSceneGap;

    private static long s_lastUpdateTimestamp;
    private static double s_maxUpdateGap;

    public static void OnUpdateFrame(MyUpdateFrame frame, bool skipped)
    {
        if (skipped)
        {
            s_skippedFrames++;
        }
        else
        {
            s_updateFrames++;
        }

        // A long gap here means no update frames came in for that time.
        long now = frame.UpdateTimestamp.Ticks;
        // The first frame only sets the reference timestamp; no gap is measured without a
        // predecessor.
        if (s_lastUpdateTimestamp != 0)
        {
            // UpdateTimestamp ticks are divided by Stopwatch.Frequency, so they must be Stopwatch
            // ticks.
            double gap = (double)(now - s_lastUpdateTimestamp) / Stopwatch.Frequency;
            if (gap > s_maxUpdateGap)
            {
                s_maxUpdateGap = gap;
            }
        }

        s_lastUpdateTimestamp = now;
    }

    public static void OnSceneFrame()
    {
        long now = Stopwatch.GetTimestamp();
        // The first scene frame only opens the window and is not counted.
        if (s_windowStart == 0)
        {
            s_windowStart = now;
            s_lastScene = now;
            return;
        }

        double gap = (double)(now - s_lastScene) / Stopwatch.Frequency;
        if (gap > s_maxSceneGap)
        {
            s_maxSceneGap = gap;
        }

        s_lastScene = now;
        s_sceneFrames++;

        // A report is due once a frame comes five or more seconds after the window opened; rates
        // divide by the real elapsed time, e.g. 620 frames over 5.12 s is 121.1 fps.
        double seconds = (double)(now - s_windowStart) / Stopwatch.Frequency;
        if (seconds < ReportSeconds)
        {
            return;
        }

        // Counters are reset even when diagnostics are off, so windows stay five seconds long.
        if (Log.Diagnostics)
        {
            Log.Debug(string.Format(
                CultureInfo.InvariantCulture,
                "render {0:F1} fps (max gap {1:F2} ms), update frames {2:F1}/s (max gap {3:F2} ms, skipped {4})",
                s_sceneFrames / seconds,
                s_maxSceneGap * 1000,
                s_updateFrames / seconds,
                s_maxUpdateGap * 1000,
                s_skippedFrames));
        }

        s_windowStart = now;
        s_sceneFrames = 0;
        s_updateFrames = 0;
        s_skippedFrames = 0;
        s_maxSceneGap = 0;
        s_maxUpdateGap = 0;
    }
}
