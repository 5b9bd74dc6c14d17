// Stand-in for the game's entities: the entity base with its render object, subparts, grids with
// physics that move by their velocities, and the hand tool with its subpart (the character and
// the spectator are in Game.cs). Each entity sends its own render messages, as the game's do.
namespace VRage.ModAPI
{
    public interface IMyEntity
    {
    }
}

namespace VRage.Game.ModAPI.Interfaces
{
    using VRageMath;

    public interface IMyCameraController
    {
        // The camera's world matrix this tick (a stand-in member).
        MatrixD GetViewWorld();
    }
}

namespace VRage.Game.Components
{
    using VRage.Game.Entity;
    using VRageMath;

    public class MyPositionComponentBase
    {
        private readonly MyEntity m_entity;

        public MyPositionComponentBase(MyEntity entity) => m_entity = entity;

        public Vector3D GetPosition() => m_entity.WorldMatrix.Translation;
    }

    public class MyRenderComponentBase
    {
        private static uint s_nextId;

        public uint[] RenderObjectIDs { get; } = { ++s_nextId };

        public uint GetRenderObjectID() => RenderObjectIDs[0];
    }

    public class MyPhysicsComponentBase
    {
        public Vector3 LinearVelocity { get; set; }

        public Vector3 AngularVelocity { get; set; }

        public bool IsStatic { get; set; }
    }
}

namespace VRage.Game.Entity
{
    using System.Collections.Generic;
    using VRage.Game.Components;
    using VRage.ModAPI;
    using VRageMath;
    using VRageRender;
    using VRageRender.Messages;

    public class MyEntity : IMyEntity
    {
        public MyEntity()
        {
            PositionComp = new MyPositionComponentBase(this);
        }

        public MatrixD WorldMatrix { get; set; } = MatrixD.Identity;

        public string DisplayName { get; set; }

        public bool MarkedForClose { get; private set; }

        public MyPositionComponentBase PositionComp { get; }

        public MyRenderComponentBase Render { get; } = new MyRenderComponentBase();

        public Dictionary<string, MyEntitySubpart> Subparts { get; } = new Dictionary<string, MyEntitySubpart>();

        // The stand-in's own: creates the render object, a child of the parent's for a subpart.
        public void AddRender(MyEntity parent = null, int bones = 0)
        {
            MyRenderProxy.EnqueueMessage(new MyRenderMessageCreateRenderEntity
            {
                ID = Render.GetRenderObjectID(),
                ParentID = parent?.Render.GetRenderObjectID() ?? uint.MaxValue,
                Bones = bones,
                WorldMatrix = WorldMatrix,
            });
        }

        public void Close()
        {
            MarkedForClose = true;
            foreach (MyEntitySubpart part in Subparts.Values)
            {
                part.Close();
            }

            MyRenderProxy.EnqueueMessage(new MyRenderMessageRemoveRenderObject { ID = Render.GetRenderObjectID() });
        }

        // Called once a tick; sends what moved.
        public virtual void Simulate(double seconds)
        {
        }

        protected void SendWorldMatrix() => Send(new MyRenderObjectUpdateData { WorldMatrix = WorldMatrix, HasWorldMatrix = true });

        protected void Send(MyRenderObjectUpdateData data) =>
            MyRenderProxy.EnqueueMessage(new MyRenderMessageUpdateRenderObject { ID = Render.GetRenderObjectID(), Data = data });
    }

    // A part moved by a local matrix relative to its entity.
    public class MyEntitySubpart : MyEntity
    {
        public Matrix LocalMatrix;

        public void SendLocalMatrix() => Send(new MyRenderObjectUpdateData { LocalMatrix = LocalMatrix, HasLocalMatrix = true });
    }
}

namespace Sandbox.Game.Entities
{
    using System;
    using System.Collections.Generic;
    using VRage.Game.Components;
    using VRage.Game.Entity;
    using VRageMath;

    public static class MyEntities
    {
        private static readonly List<MyEntity> s_entities = new List<MyEntity>();

        public static IEnumerable<MyEntity> GetEntities() => s_entities;

        public static void Add(MyEntity entity, int bones = 0)
        {
            s_entities.Add(entity);
            entity.AddRender(bones: bones);
        }
    }

    public class MyCubeGrid : MyEntity
    {
        public int BlocksCount { get; set; }

        public MyPhysicsComponentBase Physics { get; } = new MyPhysicsComponentBase();

        public override void Simulate(double seconds)
        {
            Vector3D linear = Physics.LinearVelocity, angular = Physics.AngularVelocity;
            double speed = angular.Length();
            if (Physics.IsStatic || (linear.Length() == 0 && speed == 0))
            {
                return;
            }

            MatrixD world = WorldMatrix;
            Vector3D position = world.Translation + linear * seconds;
            if (speed > 0)
            {
                world.Translation = Vector3D.Zero;
                world = world * MatrixD.CreateFromAxisAngle(angular / speed, speed * seconds);
            }

            world.Translation = position;
            WorldMatrix = world;
            SendWorldMatrix();
        }
    }

    // The interface a held tool entity implements.
    public interface IMyHandheldGunObject
    {
    }

    public class MyHandTool : MyEntity, IMyHandheldGunObject
    {
        // Held in front of and below the head, a little to the right.
        private static readonly MatrixD s_inHand = MatrixD.CreateWorld(new Vector3D(0.25, -0.2, -0.5), new Vector3D(0, 0, -1), Vector3D.Up);

        private readonly MyEntitySubpart m_barrel = new MyEntitySubpart();
        private double m_spin;

        public MyHandTool()
        {
            Subparts.Add("barrel", m_barrel);
            AddRender();
            m_barrel.AddRender(this);
        }

        public void Follow(MatrixD head, double seconds)
        {
            WorldMatrix = s_inHand * head;
            SendWorldMatrix();
            // The subpart spins about the tool's forward axis.
            m_spin += seconds * Math.PI;
            m_barrel.LocalMatrix = MatrixD.CreateFromAxisAngle(new Vector3D(0, 0, 1), m_spin);
            m_barrel.WorldMatrix = (MatrixD)m_barrel.LocalMatrix * WorldMatrix;
            m_barrel.SendLocalMatrix();
        }
    }
}
