/*
 * Resolves three renderer methods to raw function pointers and caches one private field of the
 * skinning component, so hot paths can call into the renderer without reflection on each call.
 * Bind must run before any pointer, or SkeletonLength, is used. GetSkinning hands back the
 * skinning component as an object, which is then passed to SetAnimationBones or SkeletonLength.
 * NowTicks separately reads the render thread's own timer.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using VRage.Library.Utils;
using VRage.Render.Scene;
using VRageMath;
using VRageRender;
using VRageRender.ExternalApp;
using VRageRender.Messages;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    /// <summary>
    /// Function pointers and fields into the game's renderer, resolved once by reflection.
    /// </summary>
    internal static class RenderAccess
    {
        public static unsafe delegate* <MyRenderMessageSetCameraViewMatrix, void> SetupCameraMatrices;
        /// <summary>
        /// Returns the actor's skinning component, untyped, because that type is only reachable
        /// through reflection.
        /// </summary>
        public static unsafe delegate* <IMyActor, object> GetSkinning;
        /// <summary>
        /// The leading object argument is the skinning component from GetSkinning, standing in as
        /// the receiver of the instance method.
        /// </summary>
        public static unsafe delegate* <object, Matrix[], IReadOnlyList<MyBoneDecalUpdate>, void> SetAnimationBones;
        private static FieldInfo s_skeletonHierarchy;

        private static MyGameTimer s_timer;

        public static unsafe void Bind(Assembly render11)
        {
            Type renderType = GameReflection.Type(render11, "VRageRender.MyRender11");
            Type extensions = GameReflection.Type(render11, "VRage.Render11.Scene.ActorExtensions");
            Type component = GameReflection.Type(render11, "VRage.Render11.Scene.Components.MySkinningComponent");
            SetupCameraMatrices = (delegate* <MyRenderMessageSetCameraViewMatrix, void>)Pointer(
                GameReflection.Method(renderType, "SetupCameraMatrices", typeof(MyRenderMessageSetCameraViewMatrix)));
            GetSkinning = (delegate* <IMyActor, object>)Pointer(
                GameReflection.Method(extensions, "GetSkinning", typeof(IMyActor)));
            SetAnimationBones = (delegate* <object, Matrix[], IReadOnlyList<MyBoneDecalUpdate>, void>)Pointer(
                GameReflection.Method(component, "SetAnimationBones", typeof(Matrix[]), typeof(IReadOnlyList<MyBoneDecalUpdate>)));
            s_skeletonHierarchy = GameReflection.Field(component, "m_skeletonHierarchy");
        }

        public static int SkeletonLength(object skinningComponent)
        {
            // Yields -1 when the field holds null or a non-array value; otherwise it yields the
            // hierarchy's element count.
            Array? hierarchy = s_skeletonHierarchy.GetValue(skinningComponent) as Array;
            return hierarchy?.Length ?? -1;
        }

        /// <summary>
        /// The render thread's game timer, read in its own ticks.
        /// </summary>
        public static long NowTicks()
        {
            // Resolved lazily: until the render thread exists this returns 0, and the lookup is
            // retried on every call.
            if (s_timer == null)
            {
                MyRenderThread? thread = MyRenderProxy.RenderThread;
                if (thread != null)
                {
                    FieldInfo timerField = GameReflection.Field(typeof(MyRenderThread), "m_timer");
                    s_timer = timerField.GetValue(thread) as MyGameTimer;
                }
            }
            return s_timer?.ElapsedTicks ?? 0;
        }

        private static unsafe nint Pointer(MethodInfo method)
        {
            // Compiles the method ahead of time, so its address can be taken before it has ever
            // been called.
            RuntimeHelpers.PrepareMethod(method.MethodHandle);
            return method.MethodHandle.GetFunctionPointer();
        }
    }
}
