/*
 * Caps the render thread's frame rate by putting a WaitForTargetFrameRate into its private
 * m_waiter field. The waiter is built on the thread's own m_timer at MaxFrameRate.
 */
namespace SpaceEngineers.HighFPSFix;

using System.Reflection;
using System.Threading;
using VRage.Library.Utils;
using VRageRender;
using VRageRender.ExternalApp;

// Caps the render thread by replacing the waiter it waits on before every frame.
internal static class RenderRate
{
    public static void Apply(Settings settings)
    {
        // Zero or a negative value leaves the game's own waiter in place.
        if (settings.MaxFrameRate <= 0)
        {
            return;
        }

        MyRenderThread thread;
        // Blocks the caller, polling every 10 ms, until the render thread exists. There is no
        // timeout.
        while ((thread = MyRenderProxy.RenderThread) == null)
        {
            Thread.Sleep(10);
        }

        FieldInfo timer = GameReflection.Field(typeof(MyRenderThread), "m_timer");
        GameReflection.Field(typeof(MyRenderThread), "m_waiter").SetValue(
            thread, new WaitForTargetFrameRate((MyGameTimer)timer.GetValue(thread), settings.MaxFrameRate));
        Log.Info($"Render rate capped at {settings.MaxFrameRate} fps.");
    }
}
