// Stand-in for the game's render proxy side: the frames the update thread writes and the render
// thread reads (MySharedData), the render messages, the render thread with its frame cap, and
// the renderer's scene actors.
namespace VRageRender
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.CompilerServices;
    using VRage.Library.Utils;
    using VRageRender.ExternalApp;

    public abstract class MyRenderMessageBase
    {
    }

    public class MyUpdateFrame
    {
        public bool Processed;
        public MyTimeSpan UpdateTimestamp;
        public List<MyRenderMessageBase> RenderInput = new List<MyRenderMessageBase>();
    }

    public class MySharedData
    {
        private readonly object m_lock = new object();
        private readonly Queue<MyUpdateFrame> m_committed = new Queue<MyUpdateFrame>();
        private MyUpdateFrame m_writing = new MyUpdateFrame();
        private MyUpdateFrame m_newest;

        // Update thread: a message for the frame being written.
        public void Enqueue(MyRenderMessageBase message)
        {
            lock (m_lock)
            {
                m_writing.RenderInput.Add(message);
            }
        }

        // Stamps and commits the frame being written; the next one starts empty.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AfterUpdate(MyTimeSpan? updateTimestamp, bool gate = true)
        {
            lock (m_lock)
            {
                if (updateTimestamp.HasValue)
                {
                    m_writing.UpdateTimestamp = updateTimestamp.Value;
                }

                m_committed.Enqueue(m_writing);
                m_writing = new MyUpdateFrame();
            }
        }

        // With more than one frame queued the oldest comes as a pre-frame; otherwise the newest,
        // which is kept and handed out again until a newer one arrives. Null before the first.
        public MyUpdateFrame GetRenderFrame(out bool isPreFrame)
        {
            lock (m_lock)
            {
                isPreFrame = m_committed.Count > 1;
                if (isPreFrame)
                {
                    return m_committed.Dequeue();
                }

                if (m_committed.Count == 1)
                {
                    m_newest = m_committed.Dequeue();
                }

                return m_newest;
            }
        }

        // Frames are not pooled here; a returned pre-frame is left to the collector.
        public void ReturnPreFrame(MyUpdateFrame frame)
        {
        }
    }

    // What the render thread draws with: the renderer assembly's entry.
    public interface IMyRender
    {
        void Draw();
    }

    public static class MyRenderProxy
    {
        public static readonly MySharedData SharedData = new MySharedData();

        public static MyRenderThread RenderThread { get; private set; }

        public static void Initialize(IMyRender renderer, MyGameTimer timer)
        {
            RenderThread = MyRenderThread.Start(timer, renderer);
        }

        public static void EnqueueMessage(MyRenderMessageBase message) => SharedData.Enqueue(message);
    }
}

namespace VRageRender.ExternalApp
{
    using System.Threading;
    using VRage.Library.Utils;

    public class MyRenderThread
    {
        // The game's own cap.
        private const float MaxFrameRate = 120;

        private readonly MyGameTimer m_timer;
        private readonly WaitForTargetFrameRate m_waiter;
        private readonly IMyRender m_renderer;

        private MyRenderThread(MyGameTimer timer, IMyRender renderer)
        {
            m_timer = timer;
            m_waiter = new WaitForTargetFrameRate(timer, MaxFrameRate);
            m_renderer = renderer;
        }

        public static MyRenderThread Start(MyGameTimer timer, IMyRender renderer)
        {
            var thread = new MyRenderThread(timer, renderer);
            new Thread(thread.Run) { IsBackground = true, Name = "RenderThread" }.Start();
            return thread;
        }

        private void Run()
        {
            while (true)
            {
                // Read every frame, so a waiter put in its place takes effect.
                m_waiter.Wait();
                m_renderer.Draw();
            }
        }
    }
}

namespace VRageRender.Messages
{
    using System.Collections.Generic;
    using VRage.Library.Utils;
    using VRageMath;

    public class MyRenderObjectUpdateData
    {
        public MatrixD WorldMatrix;
        public bool HasWorldMatrix;
        public Matrix LocalMatrix;
        public bool HasLocalMatrix;
        public bool HasLocalAABB;
    }

    public struct MyBoneDecalUpdate
    {
        public int BoneID;
        public uint DecalID;
    }

    // The stand-in's own creation message: an entity's render object, a child of another for a
    // subpart, with a skeleton of that many bones for a character.
    public class MyRenderMessageCreateRenderEntity : MyRenderMessageBase
    {
        public uint ID;
        public uint ParentID = uint.MaxValue;
        public int Bones;
        public MatrixD WorldMatrix;
    }

    public class MyRenderMessageUpdateRenderObject : MyRenderMessageBase
    {
        public uint ID;
        public MyRenderObjectUpdateData Data;
    }

    public class MyRenderMessageSetCameraViewMatrix : MyRenderMessageBase
    {
        public MatrixD ViewMatrix;
        public Matrix ProjectionMatrix, ProjectionFarMatrix;
        public float FOV, FOVForSkybox, NearPlane, FarPlane, FarFarPlane, ProjectionOffsetX, ProjectionOffsetY;
        public Vector3D CameraPosition;
        public int LastMomentUpdateIndex;
        public bool Smooth;
        public MyTimeSpan UpdateTime;
    }

    public class MyRenderMessageSetCharacterTransforms : MyRenderMessageBase
    {
        public uint CharacterID;
        public Matrix[] BoneAbsoluteTransforms;
        public List<MyBoneDecalUpdate> BoneDecalUpdates;
    }

    public class MyRenderMessageRemoveRenderObject : MyRenderMessageBase
    {
        public uint ID;
    }

    public class MyRenderMessageUnloadData : MyRenderMessageBase
    {
    }
}

namespace VRage.Render.Scene
{
    using System.Collections.Generic;
    using VRageMath;
    using VRageRender.Messages;

    public interface IMyActor
    {
    }

    public class MyActor : IMyActor
    {
        public MyActor(uint id, MyActor parent)
        {
            ID = id;
            Parent = parent;
            parent?.Children.Add(this);
            WorldMatrix = MatrixD.Identity;
            RelativeTransform = MatrixD.Identity;
        }

        public uint ID { get; }

        public MyActor Parent { get; }

        public List<MyActor> Children { get; } = new List<MyActor>();

        public MatrixD WorldMatrix { get; private set; }

        public Matrix RelativeTransform { get; private set; }

        public bool IsDestroyed { get; private set; }

        // A local matrix is taken before a world one; children follow their parent.
        public void SetTransforms(MyRenderObjectUpdateData data)
        {
            if (data.HasLocalMatrix)
            {
                RelativeTransform = data.LocalMatrix;
                SetWorld((MatrixD)RelativeTransform * (Parent?.WorldMatrix ?? MatrixD.Identity));
            }
            else if (data.HasWorldMatrix)
            {
                SetWorld(data.WorldMatrix);
            }
        }

        public void Destroy()
        {
            IsDestroyed = true;
            Parent?.Children.Remove(this);
            MyIDTracker<MyActor>.Remove(ID);
        }

        private void SetWorld(MatrixD world)
        {
            WorldMatrix = world;
            foreach (MyActor child in Children)
            {
                child.SetWorld((MatrixD)child.RelativeTransform * world);
            }
        }
    }

    public static class MyIDTracker<T>
        where T : class
    {
        private static readonly Dictionary<uint, T> s_byId = new Dictionary<uint, T>();

        public static T FindByID(uint id)
        {
            lock (s_byId)
            {
                return s_byId.TryGetValue(id, out T value) ? value : null;
            }
        }

        public static void Add(uint id, T value)
        {
            lock (s_byId)
            {
                s_byId[id] = value;
            }
        }

        public static void Remove(uint id)
        {
            lock (s_byId)
            {
                s_byId.Remove(id);
            }
        }
    }
}
