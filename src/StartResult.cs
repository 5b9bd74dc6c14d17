namespace SpaceEngineers.HighFPSFix;

// What Plugin.Start answers the native side.
public enum StartResult
{
    Ok = 0,
    Failed,
    BadNativeApi,
    HookingUnavailable,
}
