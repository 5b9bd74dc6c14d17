namespace SpaceEngineers.HighFPSFix;

using System;
using System.Collections.Generic;
using System.Reflection;

// Creates a set of managed->native hooks and turns them on as one batch.
//
// Each hook is created first, and only then are they all enabled together. If anything
// fails before that, Dispose removes whatever was created.
internal sealed class HookTransaction : IDisposable
{
    private readonly List<IntPtr> m_targets = new List<IntPtr>();
    /// <summary>
    /// After a successful commit the hooks stay in place and Dispose leaves them alone.
    /// </summary>
    private bool m_committed;

    public IntPtr Install(MethodBase target, MethodBase detour)
    {
        // A hook that fails to be created throws before being added, so the list holds only
        // created hooks.
        IntPtr original = Detour.Create(target, detour, out IntPtr targetCode);
        m_targets.Add(targetCode);
        return original;
    }

    public void Commit()
    {
        // Enables every queued hook in one call; on failure m_committed stays false and Dispose
        // removes them all.
        int status = NativeApi.ApplyQueued();
        if (status != 0)
        {
            throw new DetourException($"enabling the hooks failed (MinHook status {status})");
        }

        m_committed = true;
    }

    public void Dispose()
    {
        if (m_committed)
        {
            return;
        }

        foreach (IntPtr target in m_targets)
        {
            NativeApi.RemoveHook(target);
        }

        m_targets.Clear();
    }
}
