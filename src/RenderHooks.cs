namespace SpaceEngineers.HighFPSFix;

using System;
using System.Reflection;
using SpaceEngineers.HighFPSFix.Interpolation;
using VRageRender;

// The renderer's frame and scene hooks that feed the frame statistics and the interpolator.
internal static class RenderHooks
{
    private static unsafe delegate*<MyUpdateFrame, bool, void> s_processPreFrame;
    private static unsafe delegate*<MyUpdateFrame, bool, void> s_processRenderFrame;
    private static unsafe delegate*<void> s_updateGameScene;

    // All three hooks or none; a failure throws to the caller.
    public static unsafe void Install(Assembly renderer)
    {
        RenderAccess.Bind(renderer);
        SceneInterpolator.Configure(Plugin.Settings);
        Type render = GameReflection.Type(renderer, "VRageRender.MyRender11");
        using var hooks = new HookTransaction();
        s_processPreFrame = (delegate*<MyUpdateFrame, bool, void>)hooks.Install(
            GameReflection.Method(render, "ProcessPreFrame", typeof(MyUpdateFrame), typeof(bool)), Detour(nameof(ProcessPreFrameDetour)));
        s_processRenderFrame = (delegate*<MyUpdateFrame, bool, void>)hooks.Install(
            GameReflection.Method(render, "ProcessRenderFrame", typeof(MyUpdateFrame), typeof(bool)), Detour(nameof(ProcessRenderFrameDetour)));
        s_updateGameScene = (delegate*<void>)hooks.Install(
            GameReflection.Method(render, "UpdateGameScene"), Detour(nameof(UpdateGameSceneDetour)));
        hooks.Commit();
        Log.Info("Render hooks installed (MyRender11.ProcessPreFrame, ProcessRenderFrame, UpdateGameScene).");
    }

    private static MethodInfo Detour(string name) => typeof(RenderHooks).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static);

    // A pre-frame's messages are applied but it is not drawn, so it counts as skipped.
    private static unsafe void ProcessPreFrameDetour(MyUpdateFrame frame, bool returnShared)
    {
        OnUpdateFrame(frame, true);
        s_processPreFrame(frame, returnShared);
    }

    private static unsafe void ProcessRenderFrameDetour(MyUpdateFrame frame, bool draw)
    {
        OnUpdateFrame(frame, false);
        s_processRenderFrame(frame, draw);
    }

    private static unsafe void UpdateGameSceneDetour()
    {
        FrameStats.OnSceneFrame();
        SceneInterpolator.Apply();
        s_updateGameScene();
    }

    // The newest frame is handed in again on every draw until a newer one comes; only its first
    // pass, before the original marks it processed, is a new simulation frame.
    private static void OnUpdateFrame(MyUpdateFrame frame, bool skipped)
    {
        if (!frame.Processed)
        {
            FrameStats.OnUpdateFrame(frame, skipped);
            SceneInterpolator.OnUpdateFrame(frame, skipped);
        }
    }
}
