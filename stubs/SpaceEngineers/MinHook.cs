// Stand-in for MinHook, the native hooking library the game's native side uses: the same create /
// queue / apply / remove calls and status codes, written in C# on Iced. x86-64 only, like MinHook.
// Memory comes from mmap/mprotect (Mono on Linux). Unlike MinHook it does not freeze other threads
// while patching; the 5-byte jump is written in one 8-byte store so no thread sees half of it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Iced.Intel;

namespace SpaceEngineers;

internal static unsafe class MinHook
{
    // Status codes as in MinHook's header.
    private const int Ok = 0, AlreadyCreated = 3, NotCreated = 4, UnsupportedFunction = 8, MemoryAlloc = 9, MemoryProtect = 10;

    private const int ProtRwx = 7, MapPrivateAnonymous = 0x22;
    private const int PatchSize = 5, MaxRead = 32, JumpSize = 14, TrampolineOffset = 16;
    private const long Low5Mask = 0xFF_FFFF_FFFF, Reach = 0x7FFF_0000, Step = 1 << 20;

    // A block is one page: the relay (jmp to the detour) at 0, the trampoline at TrampolineOffset.
    private sealed class Hook
    {
        public byte* m_target;
        public byte* m_relay;
        public long m_saved;        // the target's 8 bytes before the last patch
        public bool m_enabled;
    }

    private static readonly object s_lock = new object();
    private static readonly Dictionary<long, Hook> s_hooks = new Dictionary<long, Hook>();
    private static readonly int s_pageSize = Environment.SystemPageSize;

    [DllImport("libc")] private static extern IntPtr mmap(IntPtr addr, UIntPtr length, int prot, int flags, int fd, IntPtr offset);
    [DllImport("libc")] private static extern int munmap(IntPtr addr, UIntPtr length);
    [DllImport("libc")] private static extern int mprotect(IntPtr addr, UIntPtr length, int prot);

    // MH_CreateHook + MH_QueueEnableHook: builds the trampoline (returned as `original`) and the
    // relay to the detour; the target itself is only written by ApplyQueued.
    public static int CreateHook(IntPtr target, IntPtr detour, out IntPtr original)
    {
        original = IntPtr.Zero;
        if (RuntimeInformation.ProcessArchitecture != Architecture.X64 || IntPtr.Size != 8 || target == IntPtr.Zero)
        {
            return UnsupportedFunction;
        }
        lock (s_lock)
        {
            if (s_hooks.ContainsKey((long)target))
            {
                return AlreadyCreated;
            }
            // Whole instructions covering the 5 bytes the jump will overwrite. The stream reads
            // byte by byte, so nothing past the last needed instruction is touched.
            var reader = new StreamCodeReader(new UnmanagedMemoryStream((byte*)target, MaxRead));
            var decoder = Decoder.Create(64, reader, (ulong)target);
            var code = new List<Instruction>();
            int covered = 0;
            while (covered < PatchSize)
            {
                decoder.Decode(out Instruction ins);
                code.Add(ins);
                covered += ins.Length;
                // Code ending before 5 bytes would leave the jump overwriting whatever follows it
                // (padding or another function): too short to hook.
                if (ins.IsInvalid || covered < PatchSize && !(ins.FlowControl is FlowControl.Next
                    or FlowControl.ConditionalBranch or FlowControl.Call or FlowControl.IndirectCall))
                {
                    return UnsupportedFunction;
                }
            }
            byte* block = Allocate((byte*)target, code, covered, detour);
            if (block == null)
            {
                return MemoryAlloc;
            }
            s_hooks.Add((long)target, new Hook { m_target = (byte*)target, m_relay = block });
            original = (IntPtr)(block + TrampolineOffset);
            return Ok;
        }
    }

    // MH_ApplyQueued: every created hook is queued, so this enables all that are not yet enabled.
    public static int ApplyQueued()
    {
        lock (s_lock)
        {
            foreach (Hook hook in s_hooks.Values)
            {
                int status = SetEnabled(hook, true);
                if (status != Ok)
                {
                    return status;
                }
            }
            return Ok;
        }
    }

    // MH_RemoveHook: the block is leaked on purpose, a thread may still be running in it.
    public static int RemoveHook(IntPtr target)
    {
        lock (s_lock)
        {
            if (!s_hooks.TryGetValue((long)target, out Hook hook))
            {
                return NotCreated;
            }
            int status = SetEnabled(hook, false);
            if (status == Ok)
            {
                s_hooks.Remove((long)target);
            }
            return status;
        }
    }

    // Maps one page within reach of the target's rel32 and builds relay + trampoline in it. The
    // kernel honours a hint only when that range is free (and ignores impossible ones), so each
    // answer is checked and a page that does not fit is given back; hints walk outward both ways.
    private static byte* Allocate(byte* target, List<Instruction> code, int covered, IntPtr detour)
    {
        long origin = (long)target & ~(s_pageSize - 1L);
        for (long step = 0; step < Reach; step += Step)
        {
            foreach (long hint in new[] { origin - step, origin + step })
            {
                IntPtr mem = mmap((IntPtr)hint, (UIntPtr)s_pageSize, ProtRwx, MapPrivateAnonymous, -1, IntPtr.Zero);
                if (mem == (IntPtr)(-1))
                {
                    continue;
                }
                if (Build((byte*)mem, target, code, covered, detour))
                {
                    return (byte*)mem;
                }
                munmap(mem, (UIntPtr)s_pageSize);
            }
        }
        return null;
    }

    // Relay: absolute jump to the detour, which may be anywhere. Trampoline: the covered
    // instructions re-encoded here (BlockEncoder fixes rip-relative operands and branches), then an
    // absolute jump back to the rest of the target. False if the block is out of reach.
    private static bool Build(byte* block, byte* target, List<Instruction> code, int covered, IntPtr detour)
    {
        long rel = (long)block - ((long)target + PatchSize);
        if (rel < int.MinValue || rel > int.MaxValue)
        {
            return false;
        }
        WriteAbsoluteJump(block, (long)detour);
        byte* trampoline = block + TrampolineOffset;
        var output = new UnmanagedMemoryStream(trampoline, 0, s_pageSize - TrampolineOffset - JumpSize, FileAccess.Write);
        var instructions = new InstructionBlock(new StreamCodeWriter(output), code, (ulong)trampoline);
        if (!BlockEncoder.TryEncode(64, instructions, out _, out _))
        {
            return false;
        }
        WriteAbsoluteJump(trampoline + output.Position, (long)target + covered);
        return true;
    }

    // jmp qword [rip+0]; dq to
    private static void WriteAbsoluteJump(byte* at, long to)
    {
        at[0] = 0xFF;
        at[1] = 0x25;
        *(int*)(at + 2) = 0;
        *(long*)(at + 6) = to;
    }

    // Writes the jump to the relay (or puts the saved bytes back) over the target's first 5 bytes in
    // one 8-byte store: a single mov, atomic on x86-64 unless it crosses a cache line, so a thread
    // entering the target sees either the old bytes or the whole jump, never half of it.
    private static int SetEnabled(Hook hook, bool enable)
    {
        if (hook.m_enabled == enable)
        {
            return Ok;
        }
        byte* target = hook.m_target;
        long first = (long)target & ~(s_pageSize - 1L);
        long end = ((long)target + sizeof(long) + s_pageSize - 1) & ~(s_pageSize - 1L);
        if (mprotect((IntPtr)first, (UIntPtr)(ulong)(end - first), ProtRwx) != 0)
        {
            return MemoryProtect;
        }
        long old = *(long*)target;
        long rel = (long)hook.m_relay - ((long)target + PatchSize);
        long bytes = enable ? 0xE9 | ((long)(uint)(int)rel << 8) : hook.m_saved;
        *(long*)target = (old & ~Low5Mask) | (bytes & Low5Mask);
        hook.m_saved = old;
        hook.m_enabled = enable;
        return Ok;
    }
}
