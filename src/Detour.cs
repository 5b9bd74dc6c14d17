namespace SpaceEngineers.HighFPSFix;

using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;

internal sealed class DetourException : Exception
{
    public DetourException(string message)
        : base(message)
    {
    }
}

// Hooks managed methods by their native code.
//
// The method entry that RuntimeMethodHandle.GetFunctionPointer returns may be a jump stub
// in front of the method body. Preparing the method and skipping through simple jump stubs
// gives back the first instruction of the real body, which MinHook can relocate as a whole.
//
// Every detour is checked against its target first: a detour whose parameter or return
// types differ from the original's would silently corrupt arguments or the stack, so the
// mismatch is turned into a load-time error instead.
internal static partial class Detour
{
    /// <summary>
    /// Holds the original SelfTestTarget body, for the detour to call.
    /// </summary>
    private static unsafe delegate*<int, int> s_selfTestOriginal;

    public static unsafe IntPtr NativeCode(MethodBase method)
    {
        // Forces JIT compilation so the entry leads to real code instead of a stub that would
        // compile later.
        RuntimeHelpers.PrepareMethod(method.MethodHandle);

        byte* code = (byte*)method.MethodHandle.GetFunctionPointer();
        // At most eight hops, so a cycle of stubs cannot loop forever; any unrecognized byte
        // pattern is taken as the body start.
        for (int hops = 0; hops < 8 && code != null; hops++)
        {
            if (code[0] == 0xE9)
            {
                // jmp rel32 (precode)
                code += 5 + *(int*)(code + 1);
            }
            else if (code[0] == 0xFF && code[1] == 0x25)
            {
                // jmp [rip+off32] (ngen transfer stub)
                code = *(byte**)(code + 6 + *(int*)(code + 2));
            }
            else if (code[0] == 0x49 && code[1] == 0xBA && code[10] == 0xE9)
            {
                // mov r10, imm64; jmp rel32 (virtual method thunk)
                code += 15 + *(int*)(code + 11);
            }
            else if (code[0] == 0x48 && code[1] == 0xB8 && code[10] == 0xFF && code[11] == 0xE0)
            {
                // mov rax, imm64; jmp rax
                code = *(byte**)(code + 2);
            }
            else
            {
                break;
            }
        }

        return (IntPtr)code;
    }

    // Hooks the target's native code and returns a pointer to the original body.
    public static IntPtr Install(MethodBase target, MethodBase detour)
    {
        IntPtr original = Create(target, detour, out IntPtr targetCode);
        // Applying the queue also enables any hooks already created but not yet applied.
        int status = NativeApi.ApplyQueued();
        if (status != 0)
        {
            NativeApi.RemoveHook(targetCode);
            throw new DetourException($"enabling the hook failed (MinHook status {status})");
        }

        return original;
    }

    // Creates a hook without enabling it, for installing many hooks that must become
    // active together (see HookTransaction); the code address is returned as well so the
    // caller can name it for removal.
    public static IntPtr Create(MethodBase target, MethodBase detour, out IntPtr targetCode)
    {
        if (target == null)
        {
            throw new DetourException("target method not found");
        }

        if (detour == null)
        {
            throw new DetourException("detour method not found");
        }

        // Signatures are checked before any native code is touched, so a mismatch leaves nothing
        // to undo.
        CheckSignatures(target, detour);

        targetCode = NativeCode(target);
        IntPtr detourCode = NativeCode(detour);
        Log.Debug(
            $"Hooking {Describe(target)}: entry {Bytes(target.MethodHandle.GetFunctionPointer())}, " +
            $"code 0x{targetCode.ToInt64():X} {Bytes(targetCode)}");
        int status = NativeApi.CreateHook(targetCode, detourCode, out IntPtr original);
        // A zero trampoline is treated as failure even when the status is zero.
        if (status != 0 || original == IntPtr.Zero)
        {
            throw new DetourException($"MinHook status {status} for {Describe(target)} at 0x{targetCode.ToInt64():X}");
        }

        return original;
    }

    private static unsafe string Bytes(IntPtr address)
    {
        var text = new StringBuilder(64);
        byte* code = (byte*)address;
        // Reads 16 bytes at the address, only for the debug log.
        for (int i = 0; i < 16; i++)
        {
            text.Append(code[i].ToString("X2"));
        }

        return text.ToString();
    }

    public static string Describe(MethodBase method) =>
        method == null ? "<null>" : $"{method.DeclaringType?.FullName}::{method.Name}";

    private static void CheckSignatures(MethodBase target, MethodBase detour)
    {
        if (!detour.IsStatic)
        {
            throw new DetourException($"detour {Describe(detour)} must be static");
        }

        ParameterInfo[] targetParameters = target.GetParameters();
        ParameterInfo[] detourParameters = detour.GetParameters();
        // An instance target receives 'this' as a hidden first argument, so the detour takes it as
        // an extra leading parameter.
        int self = target.IsStatic ? 0 : 1;

        if (detourParameters.Length != targetParameters.Length + self)
        {
            throw new DetourException($"parameter count mismatch for {Describe(target)}");
        }

        if (!target.IsStatic && detourParameters[0].ParameterType.IsValueType)
        {
            throw new DetourException($"'this' of {Describe(target)} must be a reference");
        }

        for (int index = 0; index < targetParameters.Length; index++)
        {
            Type expected = targetParameters[index].ParameterType;
            Type actual = detourParameters[index + self].ParameterType;
            if (expected == actual)
            {
                continue;
            }

            // A reference type parameter may be taken as object by the detour.
            if (actual == typeof(object) && !expected.IsValueType && !expected.IsByRef)
            {
                continue;
            }

            throw new DetourException(
                $"parameter {index} of {Describe(target)}: {expected} vs {actual}");
        }

        Type expectedReturn = (target as MethodInfo)?.ReturnType ?? typeof(void);
        Type actualReturn = (detour as MethodInfo)?.ReturnType ?? typeof(void);
        // Return types must match exactly; object is not accepted here as it is for parameters.
        if (expectedReturn != actualReturn)
        {
            throw new DetourException($"return type mismatch for {Describe(target)}");
        }
    }

    // Hooks a test method and calls through the hook, so a build that cannot hook at all is
    // caught at startup with a readable error instead of as a broken game later.
    public static unsafe string SelfTest()
    {
        try
        {
            MethodInfo target = typeof(Detour).GetMethod(
                nameof(SelfTestTarget), BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo detour = typeof(Detour).GetMethod(
                nameof(SelfTestDetour), BindingFlags.Static | BindingFlags.NonPublic);

            // The hook stays installed afterwards; only SelfTestTarget is affected.
            s_selfTestOriginal = (delegate*<int, int>)Install(target, detour);
            int result = SelfTestTarget(4);
            // Expects 50 from input 4; the target alone returns 5, so any other value means the
            // call did not go through the detour.
            return result == 50 ? null : $"self-test returned {result}, expected 50";
        }
        catch (Exception exception)
        {
            return "self-test failed: " + exception.Message;
        }
    }

    /// <summary>
    /// Keeps the target from being inlined into SelfTest, which would bypass the hook.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining | MethodImplOptions.NoOptimization)]
    private static int SelfTestTarget(int value) => value + 1;
}
