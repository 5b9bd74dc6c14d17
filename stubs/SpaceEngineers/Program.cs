// Stand-in for the game's executable: the plugin's native side starts the plugin, then the game
// starts its platform, renderer, render thread and main menu, and runs its update loop on the
// main thread until it is asked to exit.
namespace SpaceEngineers;

using System;
using System.IO;
using System.Runtime.CompilerServices;
using Sandbox;
using Sandbox.Game.Screens;
using Sandbox.Graphics.GUI;
using VRage;
using VRage.Platform.Windows;
using VRageRender;

internal static class Program
{
    private static int Main(string[] args)
    {
        string folder = Path.GetDirectoryName(typeof(Program).Assembly.Location);
        string ini = args.Length > 0 ? Path.GetFullPath(args[0]) : Path.Combine(folder, "SpaceEngineers.HighFPSFix.ini");
        NativeSide.StartPlugin(folder, ini);
        RunGame();
        // Ends the process with the plugin's background threads still waiting, as the game does.
        Environment.Exit(0);
        return 0;
    }

    // Kept out of Main so that VRage.Render11 loads only when the game starts its renderer.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void RunGame()
    {
        MyVRage.Init(new MyVRagePlatform());
        MySandboxGame.Static = new MySandboxGame();
        MyRenderProxy.Initialize(new MyDX11Render(), MySandboxGame.Static.Timer);
        MyScreenManager.AddScreen(new MyGuiScreenMainMenu());
        MySandboxGame.IsGameReady = true;
        MySandboxGame.Static.Run();
    }

    private sealed class MyGuiScreenMainMenu : MyGuiScreenMainMenuBase
    {
    }
}
