// Stand-in for the game itself (Sandbox.Game): the 60 Hz update loop with its invoke queue, the
// session with its character and camera, world loading, screens, definitions and the spectator.
namespace Sandbox
{
    using System;
    using System.Collections.Generic;
    using Sandbox.Game.World;
    using VRage.Library.Utils;
    using VRageRender;

    public class MySandboxGame
    {
        private static volatile bool s_exit;

        private readonly List<KeyValuePair<Action, int>> m_invokes = new List<KeyValuePair<Action, int>>();

        public static MySandboxGame Static { get; set; }

        public static bool IsGameReady { get; set; }

        public static bool IsPaused { get; set; }

        // The game's own timer: it stamps the frames and times the render thread.
        public MyGameTimer Timer { get; } = new MyGameTimer();

        public static void ExitThreadSafe() => s_exit = true;

        // Runs at the next tick, then on each following tick while repeatTimes counts down.
        public void Invoke(Action action, string invokerName, int startAtFrame = -1, int repeatTimes = 0)
        {
            lock (m_invokes)
            {
                m_invokes.Add(new KeyValuePair<Action, int>(action, repeatTimes));
            }
        }

        // The update thread: 60 ticks a second until ExitThreadSafe.
        public void Run()
        {
            var waiter = new WaitForTargetFrameRate(Timer, 60);
            while (!s_exit)
            {
                waiter.Wait();
                List<KeyValuePair<Action, int>> due;
                lock (m_invokes)
                {
                    due = new List<KeyValuePair<Action, int>>(m_invokes);
                    m_invokes.Clear();
                }

                foreach (KeyValuePair<Action, int> invoke in due)
                {
                    try
                    {
                        invoke.Key();
                    }
                    catch (Exception exception)
                    {
                        Console.Error.WriteLine("Invoke failed: " + exception);
                    }

                    if (invoke.Value > 0)
                    {
                        lock (m_invokes)
                        {
                            m_invokes.Add(new KeyValuePair<Action, int>(invoke.Key, invoke.Value - 1));
                        }
                    }
                }

                MySession.Static?.Update(1.0 / 60);
                MyRenderProxy.SharedData.AfterUpdate(Timer.Elapsed, true);
            }
        }
    }
}

namespace Sandbox.Graphics.GUI
{
    using System.Collections.Generic;

    public abstract class MyGuiScreenBase
    {
    }

    public static class MyScreenManager
    {
        private static readonly List<MyGuiScreenBase> s_screens = new List<MyGuiScreenBase>();

        // The newest screen has focus.
        public static MyGuiScreenBase GetScreenWithFocus()
        {
            lock (s_screens)
            {
                return s_screens.Count > 0 ? s_screens[s_screens.Count - 1] : null;
            }
        }

        public static void AddScreen(MyGuiScreenBase screen)
        {
            lock (s_screens)
            {
                s_screens.Add(screen);
            }
        }
    }
}

namespace Sandbox.Game.Screens
{
    public abstract class MyGuiScreenMainMenuBase : Sandbox.Graphics.GUI.MyGuiScreenBase
    {
    }
}

namespace Sandbox.Game.Gui
{
    public class MyGuiScreenGamePlay : Sandbox.Graphics.GUI.MyGuiScreenBase
    {
        public MyGuiScreenGamePlay() => Static = this;

        public static MyGuiScreenGamePlay Static { get; private set; }
    }
}

namespace VRage.Game
{
    public enum MyCameraControllerEnum
    {
        Spectator,
        Entity,
    }

    public struct MyDefinitionId
    {
        public MyDefinitionId(string typeId, string subtypeName)
        {
            TypeId = typeId;
            SubtypeName = subtypeName;
        }

        public string TypeId { get; }

        public string SubtypeName { get; }

        // "TypeId/SubtypeId", both parts present.
        public static bool TryParse(string text, out MyDefinitionId id)
        {
            string[] parts = (text ?? "").Split('/');
            bool valid = parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0;
            id = valid ? new MyDefinitionId(parts[0], parts[1]) : default;
            return valid;
        }

        public override string ToString() => TypeId + "/" + SubtypeName;
    }
}

namespace Sandbox.Definitions
{
    using System.Linq;
    using VRage.Game;

    public class MyHandItemDefinition
    {
        public MyDefinitionId Id { get; set; }

        public MyDefinitionId PhysicalItemId { get; set; }
    }

    public class MyDefinitionManager
    {
        /// <summary>
        /// This stub uses a fixed list of six hand tools as its definitions, where the game's
        /// definition manager loads its hand item definitions from the game's and mods' data files.
        /// </summary>
        private static readonly string[] s_guns = { "Welder", "Welder2", "AngleGrinder", "AngleGrinder2", "HandDrill", "AutomaticRifleItem" };

        public static MyDefinitionManager Static { get; } = new MyDefinitionManager();

        private readonly MyHandItemDefinition[] m_handItems = s_guns.Select(gun => new MyHandItemDefinition
        {
            Id = new MyDefinitionId("MyObjectBuilder_HandItemDefinition", gun),
            PhysicalItemId = new MyDefinitionId("MyObjectBuilder_PhysicalGunObject", gun),
        }).ToArray();

        public MyHandItemDefinition TryGetHandItemForPhysicalItem(MyDefinitionId id) =>
            m_handItems.FirstOrDefault(hand => hand.PhysicalItemId.Equals(id));

        public MyHandItemDefinition TryGetHandItemDefinition(MyDefinitionId id) =>
            m_handItems.FirstOrDefault(hand => hand.Id.Equals(id));
    }
}

namespace Sandbox.Engine.Utils
{
    using VRage.Game.ModAPI.Interfaces;
    using VRageMath;

    public class MySpectatorCameraController : IMyCameraController
    {
        private MatrixD m_orientation = MatrixD.Identity;

        public static MySpectatorCameraController Static { get; } = new MySpectatorCameraController();

        public Vector3D Position { get; set; }

        public void SetTarget(Vector3D target, Vector3D? up) =>
            m_orientation = MatrixD.CreateWorld(Vector3D.Zero, target - Position, up ?? Vector3D.Up);

        public MatrixD GetViewWorld()
        {
            MatrixD world = m_orientation;
            world.Translation = Position;
            return world;
        }
    }
}

namespace Sandbox.Game.Entities.Character
{
    using System;
    using Sandbox.Definitions;
    using Sandbox.Game.Entities;
    using Sandbox.Game.World;
    using VRage.Game;
    using VRage.Game.Entity;
    using VRage.Game.ModAPI.Interfaces;
    using VRageMath;
    using VRageRender;
    using VRageRender.Messages;

    public class MyCharacter : MyEntity, IMyControllableEntity, IMyCameraController
    {
        // The turn of one mouse count, and the pitch limits, in radians.
        public const double RadiansPerCount = 0.002;
        public const int BoneCount = 4;
        private const double MaxPitch = 88.6 * Math.PI / 180, MinPitch = -89.5 * Math.PI / 180;

        private double m_yaw, m_pitch, m_time;

        public MyEntity Entity => this;

        public IMyHandheldGunObject CurrentWeapon { get; private set; }

        /// <summary>
        /// IsInFirstPersonView is always true in this stub, unlike the game's character, whose view
        /// can be switched between first and third person.
        /// </summary>
        public bool IsInFirstPersonView => true;

        /// <summary>
        /// IsDead is always false in this stub, unlike the game's character, which reports true
        /// once it has died.
        /// </summary>
        public bool IsDead => false;

        public void Turn(int x, int y)
        {
            m_yaw -= x * RadiansPerCount;
            m_pitch = Math.Max(MinPitch, Math.Min(MaxPitch, m_pitch - y * RadiansPerCount));
        }

        public MatrixD GetViewWorld()
        {
            MatrixD head = MatrixD.CreateFromAxisAngle(new Vector3D(1, 0, 0), m_pitch) * MatrixD.CreateFromAxisAngle(Vector3D.Up, m_yaw);
            head.Translation = WorldMatrix.Translation + Vector3D.Up * 1.6;
            return head;
        }

        public void SwitchToWeapon(MyDefinitionId weaponDefinition)
        {
            if (MyDefinitionManager.Static.TryGetHandItemDefinition(weaponDefinition) == null)
            {
                return;
            }

            (CurrentWeapon as MyEntity)?.Close();
            CurrentWeapon = new MyHandTool { DisplayName = weaponDefinition.SubtypeName };
        }

        public override void Simulate(double seconds)
        {
            MatrixD world = MatrixD.CreateFromAxisAngle(Vector3D.Up, m_yaw);
            world.Translation = WorldMatrix.Translation;
            WorldMatrix = world;
            SendWorldMatrix();
            (CurrentWeapon as MyHandTool)?.Follow(GetViewWorld(), seconds);

            // A few bones in the model's space, swinging a little, as an idle animation does.
            m_time += seconds;
            var bones = new Matrix[BoneCount];
            for (int i = 0; i < BoneCount; i++)
            {
                MatrixD bone = MatrixD.CreateFromAxisAngle(new Vector3D(1, 0, 0), 0.3 * Math.Sin(2 * m_time + i));
                bone.Translation = new Vector3D(0, 0.4 * i, 0);
                bones[i] = bone;
            }

            MyRenderProxy.EnqueueMessage(new MyRenderMessageSetCharacterTransforms
            {
                CharacterID = Render.GetRenderObjectID(),
                BoneAbsoluteTransforms = bones,
            });
        }
    }
}

namespace Sandbox.Game.World
{
    using System;
    using System.Globalization;
    using System.IO;
    using Sandbox.Engine.Utils;
    using Sandbox.Game.Entities;
    using Sandbox.Game.Entities.Character;
    using Sandbox.Game.Gui;
    using Sandbox.Graphics.GUI;
    using VRage;
    using VRage.Game;
    using VRage.Game.Entity;
    using VRage.Game.ModAPI.Interfaces;
    using VRage.ModAPI;
    using VRageMath;
    using VRageRender;
    using VRageRender.Messages;

    public interface IMyControllableEntity
    {
        MyEntity Entity { get; }
    }

    public class MySession
    {
        private bool m_cameraChanged = true;

        public static MySession Static { get; private set; }

        public bool Ready { get; private set; }

        public IMyControllableEntity ControlledEntity { get; private set; }

        public IMyCameraController CameraController { get; private set; }

        public MyCharacter LocalCharacter { get; private set; }

        public void SetCameraController(MyCameraControllerEnum cameraControllerEnum, IMyEntity cameraEntity = null, Vector3D? position = null)
        {
            if (cameraControllerEnum == MyCameraControllerEnum.Spectator)
            {
                CameraController = MySpectatorCameraController.Static;
                MySpectatorCameraController.Static.Position = position ?? MySpectatorCameraController.Static.Position;
            }
            else
            {
                CameraController = cameraEntity as IMyCameraController ?? LocalCharacter;
            }

            m_cameraChanged = true;
        }

        // One tick: the mouse turns the character in first person, entities move, then the
        // camera of the tick is sent, unsmoothed on the tick its controller changed.
        public void Update(double seconds)
        {
            MyVRage.Platform.Input2.GetMouseState(out VRage.Input.MyMouseState mouse);
            if (LocalCharacter != null && CameraController == LocalCharacter)
            {
                LocalCharacter.Turn(mouse.X, mouse.Y);
            }

            foreach (MyEntity entity in MyEntities.GetEntities())
            {
                entity.Simulate(seconds);
            }

            if (CameraController == null)
            {
                return;
            }

            MatrixD camera = CameraController.GetViewWorld();
            MyRenderProxy.EnqueueMessage(new MyRenderMessageSetCameraViewMatrix
            {
                ViewMatrix = MatrixD.Invert(camera),
                CameraPosition = camera.Translation,
                FOV = 1.2f,
                FOVForSkybox = 1.2f,
                NearPlane = 0.05f,
                FarPlane = 20000,
                Smooth = !m_cameraChanged,
                UpdateTime = Sandbox.MySandboxGame.Static.Timer.Elapsed,
            });
            m_cameraChanged = false;
        }

        // world.txt, one entity a line: "character", "grid <name> <blocks> <x> <y> <z>" or
        // "station ..." (static).
        internal static void Load(string folder)
        {
            var session = new MySession();
            foreach (string line in File.ReadAllLines(Path.Combine(folder, "world.txt")))
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 1 && words[0] == "character")
                {
                    session.LocalCharacter = new MyCharacter { DisplayName = "Engineer" };
                    MyEntities.Add(session.LocalCharacter, MyCharacter.BoneCount);
                    session.ControlledEntity = session.LocalCharacter;
                    session.CameraController = session.LocalCharacter;
                }
                else if (words.Length == 6 && (words[0] == "grid" || words[0] == "station"))
                {
                    var grid = new MyCubeGrid
                    {
                        DisplayName = words[1],
                        BlocksCount = int.Parse(words[2], CultureInfo.InvariantCulture),
                        // Grids face +X, across the character's first view.
                        WorldMatrix = MatrixD.CreateWorld(
                            new Vector3D(Number(words[3]), Number(words[4]), Number(words[5])), new Vector3D(1, 0, 0), Vector3D.Up),
                    };
                    grid.Physics.IsStatic = words[0] == "station";
                    MyEntities.Add(grid);
                }
            }

            Static = session;
            MyScreenManager.AddScreen(new MyGuiScreenGamePlay());
            session.Ready = true;
        }

        private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }

    public static class MySessionLoader
    {
        public static void LoadSingleplayerSession(string sessionDirectory) => MySession.Load(sessionDirectory);
    }
}
