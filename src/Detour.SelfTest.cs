namespace SpaceEngineers.HighFPSFix;

using System.Runtime.CompilerServices;

internal static partial class Detour
{
    // Runs the original (value + 1) and multiplies by 10, so 4 gives 50 only through the hook.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int SelfTestDetour(int value) => s_selfTestOriginal(value) * 10;
}
