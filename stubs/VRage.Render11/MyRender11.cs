// Stand-in for the game's DirectX 11 renderer: takes the update frames, applies their messages to
// the scene's actors and camera, and "draws" by reading the scene. Nothing is put on a screen.
namespace VRageRender
{
    using System.Runtime.CompilerServices;
    using VRage.Render.Scene;
    using VRage.Render11.Scene;
    using VRage.Render11.Scene.Components;
    using VRageMath;
    using VRageRender.Messages;

    public sealed class MyDX11Render : IMyRender
    {
        public void Draw() => MyRender11.Draw();
    }

    internal static class MyRender11
    {
        private static MatrixD s_cameraWorld = MatrixD.Identity;
        private static long s_scenesUpdated;
        private static long s_framesDrawn;

        // One render frame: pre-frames first, then the newest frame, then the scene is drawn.
        internal static void Draw()
        {
            MySharedData shared = MyRenderProxy.SharedData;
            MyUpdateFrame frame;
            while ((frame = shared.GetRenderFrame(out bool isPreFrame)) != null && isPreFrame)
            {
                ProcessPreFrame(frame, true);
            }

            if (frame == null)
            {
                return;
            }

            ProcessRenderFrame(frame, true);
            UpdateGameScene();
            DrawScene();
        }

        // A frame whose messages are applied but which is not drawn.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProcessPreFrame(MyUpdateFrame frame, bool returnShared)
        {
            Apply(frame, true);
            if (returnShared)
            {
                MyRenderProxy.SharedData.ReturnPreFrame(frame);
            }
        }

        // The drawn frame, handed in again on every draw until a newer one arrives: entity updates
        // are applied once, the camera and bones on every pass.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProcessRenderFrame(MyUpdateFrame frame, bool draw)
        {
            Apply(frame, !frame.Processed);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UpdateGameScene()
        {
            s_scenesUpdated++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DrawScene()
        {
            s_framesDrawn++;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SetupCameraMatrices(MyRenderMessageSetCameraViewMatrix message)
        {
            s_cameraWorld = MatrixD.Invert(message.ViewMatrix);
        }

        private static void Apply(MyUpdateFrame frame, bool entities)
        {
            foreach (MyRenderMessageBase message in frame.RenderInput)
            {
                switch (message)
                {
                    case MyRenderMessageSetCameraViewMatrix camera:
                        SetupCameraMatrices(camera);
                        break;
                    case MyRenderMessageSetCharacterTransforms bones:
                        MyIDTracker<MyActor>.FindByID(bones.CharacterID)?.GetSkinning()
                            ?.SetAnimationBones(bones.BoneAbsoluteTransforms, bones.BoneDecalUpdates);
                        break;
                    case MyRenderMessageCreateRenderEntity create when entities:
                        var actor = new MyActor(create.ID, MyIDTracker<MyActor>.FindByID(create.ParentID));
                        actor.SetTransforms(new MyRenderObjectUpdateData { WorldMatrix = create.WorldMatrix, HasWorldMatrix = true });
                        MyIDTracker<MyActor>.Add(create.ID, actor);
                        if (create.Bones > 0)
                        {
                            ActorExtensions.Skinning.Add(actor, new MySkinningComponent(create.Bones));
                        }

                        break;
                    case MyRenderMessageUpdateRenderObject update when entities:
                        MyIDTracker<MyActor>.FindByID(update.ID)?.SetTransforms(update.Data);
                        break;
                    case MyRenderMessageRemoveRenderObject removal when entities:
                        MyIDTracker<MyActor>.FindByID(removal.ID)?.Destroy();
                        break;
                }
            }

            frame.Processed = true;
        }
    }
}

namespace VRage.Render11.Scene
{
    using System.Collections.Generic;
    using VRage.Render.Scene;
    using VRage.Render11.Scene.Components;

    public static class ActorExtensions
    {
        internal static readonly Dictionary<IMyActor, MySkinningComponent> Skinning = new Dictionary<IMyActor, MySkinningComponent>();

        public static MySkinningComponent GetSkinning(this IMyActor actor) =>
            Skinning.TryGetValue(actor, out MySkinningComponent skinning) ? skinning : null;
    }
}

namespace VRage.Render11.Scene.Components
{
    using System;
    using System.Collections.Generic;
    using VRageMath;
    using VRageRender.Messages;

    public class MySkinningComponent
    {
        // One entry a bone: its parent's index.
        private readonly int[] m_skeletonHierarchy;
        private readonly Matrix[] m_absoluteTransforms;

        public MySkinningComponent(int bones)
        {
            m_skeletonHierarchy = new int[bones];
            m_absoluteTransforms = new Matrix[bones];
            for (int i = 0; i < bones; i++)
            {
                m_skeletonHierarchy[i] = i - 1;
            }
        }

        public void SetAnimationBones(Matrix[] bones, IReadOnlyList<MyBoneDecalUpdate> decals)
        {
            Array.Copy(bones, m_absoluteTransforms, Math.Min(bones.Length, m_absoluteTransforms.Length));
        }
    }
}
