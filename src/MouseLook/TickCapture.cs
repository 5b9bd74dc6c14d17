using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sandbox;
using Sandbox.Game.Entities.Character;
using Sandbox.Game.Gui;
using Sandbox.Game.World;
using Sandbox.Graphics.GUI;
using VRage.Game.Entity;
using VRage.Library.Utils;
using VRageRender;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// Captures the mouse reading each simulation tick carries, keyed by the
    /// game's own per-tick timestamp.
    /// </summary>
    internal static partial class TickCapture
    {
        private static readonly ConcurrentQueue<TickInfo> s_queue = new ConcurrentQueue<TickInfo>();
        private static readonly List<uint> s_ownerScratch = new List<uint>();
        private static uint[] s_lastOwners = Array.Empty<uint>();
        /// <summary>Diagnostic: the screen that owned input focus on the last simulation tick.</summary>
        public static volatile string FocusedScreen = "";

        public static unsafe void Prepare(HookTransaction hooks)
        {
            MethodInfo afterUpdate = GameReflection.Method(typeof(MySharedData), "AfterUpdate", typeof(MyTimeSpan?), typeof(bool));
            s_afterUpdate = (delegate*<object, MyTimeSpan?, bool, void>)hooks.Install(
                afterUpdate, typeof(TickCapture).GetMethod(nameof(AfterUpdateDetour), BindingFlags.NonPublic | BindingFlags.Static)!);
        }

        private static unsafe delegate* <object, MyTimeSpan?, bool, void> s_afterUpdate;

        public static volatile bool LastFirstPerson;

        private static TickInfo s_held;
        private static bool s_hasHeld;

        /// <summary>
        /// Takes the reading for one tick's timestamp. Older queued readings are
        /// skipped; a newer one is held for a later call.
        /// </summary>
        public static bool Match(long timestamp, out TickInfo tick)
        {
            if (s_hasHeld)
            {
                // A held reading newer than the request means this timestamp has no reading; it is
                // kept for its own call.
                if (s_held.Timestamp > timestamp)
                {
                    tick = default;
                    return false;
                }
                s_hasHeld = false;
                if (s_held.Timestamp == timestamp)
                {
                    tick = s_held;
                    return true;
                }
                // older: fall through to the queue
            }
            while (s_queue.TryDequeue(out TickInfo entry))
            {
                if (entry.Timestamp == timestamp)
                {
                    tick = entry;
                    return true;
                }
                // A newer reading is held rather than lost, since it belongs to a later tick.
                if (entry.Timestamp > timestamp)
                {
                    s_held = entry;
                    s_hasHeld = true;
                    break;
                }
            }
            tick = default;
            return false;
        }

        /// <summary>
        /// Records the mouse reading and first-person state for the tick with the given timestamp.
        /// </summary>
        private static void Capture(long timestamp)
        {
            MouseInput.Delivered(out long x, out long y);
            var tick = new TickInfo { Timestamp = timestamp, CountsX = x, CountsY = y };

            MySession session = MySession.Static;
            MyGuiScreenBase? screen = MyScreenManager.GetScreenWithFocus();
            string screenName = screen?.GetType().Name ?? "";
            // Logs only on change, so the per-tick check does not flood the log.
            if (screenName != FocusedScreen)
            {
                Log.Debug("Focused screen: " + (screenName.Length > 0 ? screenName : "none"));
                FocusedScreen = screenName;
            }

            // "In first person" means: the gameplay screen has focus and the controlled
            // character is the camera, alive and in first-person view.
            if (session != null && session.Ready && !MySandboxGame.IsPaused
                && screen != null && screen == MyGuiScreenGamePlay.Static
                && session.CameraController is MyCharacter character
                && session.ControlledEntity == character && character.IsInFirstPersonView && !character.IsDead)
            {
                tick.FirstPerson = true;
                // Up from the character's world matrix.
                tick.Up = character.WorldMatrix.Up;
                tick.Owners = CollectOwners(character);
            }

            LastFirstPerson = tick.FirstPerson;

            s_queue.Enqueue(tick);
            // Bound the queue; stale leftovers are skipped by timestamp in Match.
            while (s_queue.Count > 256 && s_queue.TryDequeue(out _)) { }
        }

        /// <summary>Render-object ids of the character, its tool and the tool's subparts.</summary>
        private static uint[]? CollectOwners(MyCharacter character)
        {
            s_ownerScratch.Clear();
            AddRenderObjects(character);
            MyEntity? tool = character.CurrentWeapon as MyEntity;
            if (tool != null)
            {
                AddRenderObjects(tool);
                if (tool.Subparts != null)
                {
                    foreach (MyEntitySubpart part in tool.Subparts.Values)
                    {
                        AddRenderObjects(part);
                    }
                }
            }

            // An unchanged owner set returns the same array, so each tick does not allocate and
            // consumers can compare by reference.
            bool same = s_ownerScratch.Count == s_lastOwners.Length;
            for (int i = 0; same && i < s_lastOwners.Length; i++)
            {
                same = s_lastOwners[i] == s_ownerScratch[i];
            }
            if (!same)
            {
                s_lastOwners = s_ownerScratch.ToArray();
                if (Log.Diagnostics)
                {
                    Log.Debug("Mouse look owners: character [" + string.Join(", ", character.Render?.RenderObjectIDs
                        ?? Array.Empty<uint>()) + "], tool " + (tool?.GetType().Name ?? "none")
                        + "; render objects [" + string.Join(", ", s_lastOwners) + "]");
                }
            }
            return s_lastOwners;
        }

        private static void AddRenderObjects(MyEntity? entity)
        {
            uint[]? ids = entity?.Render?.RenderObjectIDs;
            if (ids == null)
            {
                return;
            }
            foreach (uint id in ids)
            {
                // uint.MaxValue ids are skipped and never reported as owners.
                if (id != uint.MaxValue)
                {
                    s_ownerScratch.Add(id);
                }
            }
        }
    }
}
