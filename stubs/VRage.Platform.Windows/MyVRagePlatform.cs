// Stand-in for the game's Windows platform layer: a window that becomes active only when shown
// and focused, and a DirectInput mouse with no hardware behind it.
namespace VRage.Platform.Windows
{
    using VRage.Platform.Windows.Input;

    public sealed class MyVRagePlatform : IVRagePlatform, IVRageWindows
    {
        public IVRageWindows Windows => this;

        public IVRageWindow Window { get; } = new MyGameWindow();

        public IVRageInput2 Input2 { get; } = new MyDirectInput();
    }

    internal sealed class MyGameWindow : IVRageWindow
    {
        public bool IsActive { get; private set; }

        public void ShowAndFocus() => IsActive = true;
    }
}

namespace VRage.Platform.Windows.Input
{
    using System.Runtime.CompilerServices;
    using VRage.Input;

    internal class MyDirectInput : IVRageInput2
    {
        private int m_reads;

        // Relative counts since the last read: there is no device, so it never moves by itself.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GetMouseState(out MyMouseState state)
        {
            m_reads++;
            state = default;
        }
    }
}
