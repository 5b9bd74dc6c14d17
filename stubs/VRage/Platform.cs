// Stand-in for the game's platform interfaces (window, input) and the mouse state; the
// implementation lives in the VRage.Platform.Windows stand-in.
namespace VRage
{
    using VRage.Input;

    public static class MyVRage
    {
        public static IVRagePlatform Platform { get; private set; }

        public static void Init(IVRagePlatform platform) => Platform = platform;
    }

    public interface IVRagePlatform
    {
        IVRageWindows Windows { get; }

        IVRageInput2 Input2 { get; }
    }

    public interface IVRageWindows
    {
        IVRageWindow Window { get; }
    }

    public interface IVRageWindow
    {
        bool IsActive { get; }

        void ShowAndFocus();
    }

    public interface IVRageInput2
    {
        void GetMouseState(out MyMouseState state);
    }
}

namespace VRage.Input
{
    public struct MyMouseState
    {
        public int X, Y, ScrollWheelValue;
        public bool LeftButton, RightButton, MiddleButton, XButton1, XButton2;
    }
}
