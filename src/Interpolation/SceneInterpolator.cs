/*
 * Keeps a short history of the transforms sent for render objects, the camera and character bones,
 * and at each draw writes blended poses back into the scene. Every sample is tagged with the
 * sequence number (seq) the presentation clock gives its update frame. OnUpdateFrame runs on each
 * batch of pending messages and files samples. Apply runs right before the pass reads the scene:
 * it asks the clock for two seqs and a blend factor, then writes the blended matrices into the
 * actors. A yaw lead is written into the root actors of its owners and undone once they are no
 * longer led. The third caught failure switches everything off and clears all tracks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Text;
using VRageMath;
using VRageRender;
using VRageRender.Messages;
using MyActor = VRage.Render.Scene.MyActor;
using MyIDTracker = VRage.Render.Scene.MyIDTracker<VRage.Render.Scene.MyActor>;
using SpaceEngineers.HighFPSFix.MouseLook;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    internal static partial class SceneInterpolator
    {
        // Moves longer than these between two samples are teleports, shown without blending.
        private const double CutDistance = 250.0;
        /// <summary>
        /// The camera uses a tighter limit than objects, and OnCamera also treats any camera set
        /// without Smooth as a cut.
        /// </summary>
        private const double CameraCutDistance = 50.0;
        private const double BoneCutDistance = 5.0;
        /// <summary>
        /// Report logs and resets its counters once this many seconds have passed since its window
        /// started.
        /// </summary>
        private const double ReportSeconds = 5.0;
        private const double StallSeconds = 0.04;

        /// <summary>
        /// Turns each update frame into a seq and each draw into two seqs plus an alpha; fed by
        /// OnUpdateFrame, read by Apply and reset by ClearAll.
        /// </summary>
        private static readonly PresentationClock s_clock = new PresentationClock();
        /// <summary>
        /// Every object that has sent a world or local matrix, keyed by render ID; an entry is
        /// dropped on a RemoveRenderObject message.
        /// </summary>
        private static readonly Dictionary<uint, ObjectTrack> s_objects = new Dictionary<uint, ObjectTrack>();
        /// <summary>
        /// The tracks ApplyObjects still has to write. The list is unordered so Deactivate can
        /// swap-remove, and each track's Active flag keeps it from being added twice.
        /// </summary>
        private static readonly List<ObjectTrack> s_activeObjects = new List<ObjectTrack>();
        /// <summary>
        /// Keyed by CharacterID from the bone messages, and cleared together with s_objects on
        /// removal or unload.
        /// </summary>
        private static readonly Dictionary<uint, CharacterTrack> s_characters = new Dictionary<uint, CharacterTrack>();
        private static readonly SampleRing<CameraSample> s_camera = new SampleRing<CameraSample>();
        private static readonly MyRenderMessageSetCameraViewMatrix s_cameraMessage = new MyRenderMessageSetCameraViewMatrix();
        private static readonly MyRenderObjectUpdateData s_updateData = new MyRenderObjectUpdateData();
        private static readonly List<MyBoneDecalUpdate> s_noDecals = new List<MyBoneDecalUpdate>();

        private static long s_lastCameraSeqShown = long.MinValue;
        /// <summary>
        /// Time of the previous Apply in RenderAccess.NowTicks units. It stays zero until the first
        /// draw, which therefore counts zero seconds elapsed and cannot be taken for a stall.
        /// </summary>
        private static long s_lastDrawTicks;

        // The seq of the newest camera cut (a teleport, or a set without smoothing).
        private static long s_cameraCutSeq = long.MinValue;

        /// <summary>
        /// Wanted is fixed by Configure, while on is set later by EnableMouseLook. The on and apply
        /// flags are volatile, so a write from another thread is seen by the next read here.
        /// </summary>
        private static bool s_mouseLookWanted;
        private static volatile bool s_mouseLookOn;
        private static volatile bool s_mouseLookApply = true;

        // The yaw lead of this draw, written into its owners' actors by ApplyOwners.
        private static bool s_leadActive;
        private static MatrixD s_leadRotation;
        private static Vector3D s_leadPivot;
        private static uint[] s_leadOwners;
        private static double s_leadYaw;
        private static double s_leadPitch;
        /// <summary>
        /// The last values MouseInput.Poll returned; they persist between draws, so trace rows
        /// repeat them on draws that do not poll.
        /// </summary>
        private static long s_readX;
        private static long s_readY;
        /// <summary>
        /// Counts calls to ApplyOwners; after the lead loop, an owner whose Draw differs from it
        /// was not led this draw.
        /// </summary>
        private static int s_drawIndex;

        /// <summary>Traces the world position of this object each draw.</summary>
        public static uint TraceObjectId;

        /// <summary>
        /// s_enabled gates writing blended state into the scene, while s_observe gates all work in
        /// OnUpdateFrame and Apply.
        /// </summary>
        private static bool s_enabled;
        private static bool s_observe;     // run the clock and write traces, also when only tracing
        private static bool s_camerasOn;
        private static bool s_objectsOn;
        private static bool s_charactersOn;
        /// <summary>
        /// Counted over the whole session and never reset; Fail switches everything off at the
        /// third.
        /// </summary>
        private static int s_failures;

        // Diagnostics. Accumulated every draw, reported every ReportSeconds.
        private static long s_reportStart;
        private static int s_draws;
        private static int s_frames;
        private static long s_applyTicks;
        private static int s_objectApplies;
        private static int s_characterApplies;
        private static double s_alphaSum;
        private static int s_leadDraws;
        private static int s_ownerApplies;
        /// <summary>
        /// present.csv gets one row for each draw in which the clock produced samples to show.
        /// </summary>
        private static StreamWriter s_trace;
        private static StreamWriter s_mouseTrace;

        // The owner set last logged, and the newest one reported by a matched tick.
        private static uint[] s_loggedOwners;
        private static uint[] s_latestOwners;

        // Owners further than this from the lead's pivot, or with more children, are not led.
        private const double OwnerMaxDistance = 5.0;
        private const int OwnerMaxChildren = 16;

        /// <summary>
        /// Root actors the lead has touched, keyed by actor ID. Each entry keeps the unled matrix
        /// and the matrix written, so the write can be recognised and undone.
        /// </summary>
        private static readonly Dictionary<uint, OwnerLead> s_owners = new Dictionary<uint, OwnerLead>();
        /// <summary>
        /// Reused each draw to collect IDs to remove, so the dictionary is not changed while it is
        /// enumerated.
        /// </summary>
        private static readonly List<uint> s_ownerScratch = new List<uint>();

        /// <summary>
        /// Reads the settings once. Mouse look is wanted only when interpolation and camera
        /// interpolation are also on. A negative ExtraDelayMs clamps to zero, and 15 ms becomes
        /// 0.015 s.
        /// </summary>
        public static void Configure(Settings settings)
        {
            s_camerasOn = settings.InterpolateCamera;
            s_objectsOn = settings.InterpolateObjects;
            s_charactersOn = settings.InterpolateCharacters;
            s_clock.ExtraDelaySeconds = Math.Max(0.0, settings.ExtraDelayMs) / 1000.0;
            s_enabled = settings.Interpolation;
            s_mouseLookWanted = s_enabled && s_camerasOn && settings.MouseLook;
            s_mouseLookApply = settings.MouseLookApply;
            if (s_mouseLookWanted && !s_mouseLookApply)
                Log.Warning("[Debug] MouseLookApply = false: mouse look learns and traces, but does not turn the camera.");
            // A trace path creates the directory and overwrites present.csv, using a 64 KB buffer.
            // mouse.csv is added only when mouse look is wanted, and MouseLead writes to it
            // directly.
            if (!string.IsNullOrEmpty(settings.TracePath))
            {
                Directory.CreateDirectory(settings.TracePath);
                s_trace = new StreamWriter(Path.Combine(settings.TracePath, "present.csv"), false, new UTF8Encoding(false), 1 << 16);
                s_trace.WriteLine("now,display_delay,seq_a,seq_b,alpha,cam_x,cam_y,cam_z,fwd_x,fwd_y,fwd_z,objects,apply_us,obj_x,obj_y,obj_z,read_x,read_y,lead_yaw,lead_pitch,up_x,up_y,up_z,lead_mode,own_fwd_x,own_fwd_y,own_fwd_z");
                if (s_mouseLookWanted)
                {
                    s_mouseTrace = new StreamWriter(Path.Combine(settings.TracePath, "mouse.csv"), false, new UTF8Encoding(false), 1 << 16);
                    s_mouseTrace.WriteLine(MouseLead.TraceHeader);
                    MouseLead.Trace = s_mouseTrace;
                }
            }
            // Tracing alone keeps the clock and sample intake running, so trace rows are written
            // even with interpolation off.
            s_observe = s_enabled || s_trace != null;
            Log.Info("Interpolation " + (s_enabled ? "on" : "off") + ": camera " + s_camerasOn + ", objects " + s_objectsOn
                     + ", characters " + s_charactersOn + ", mouse look " + (s_mouseLookWanted ? "wanted" : "off") + ".");
        }

        public static bool MouseLookWanted { get { return s_mouseLookWanted; } }

        /// <summary>A runtime flip of <c>[Debug] MouseLookApply</c>.</summary>
        public static bool MouseLookApply { get { return s_mouseLookApply; } set { s_mouseLookApply = value; } }

        /// <summary>Turns mouse look on; does nothing unless it was wanted and interpolation is on.</summary>
        public static void EnableMouseLook()
        {
            if (s_mouseLookWanted && s_enabled)
                s_mouseLookOn = true;
        }

        /// <summary>
        /// Later calls to OnUpdateFrame and Apply return at once. The trace writers are flushed but
        /// not closed, and tracks and owner leads are left as they are.
        /// </summary>
        public static void Shutdown()
        {
            s_enabled = false;
            s_observe = false;
            s_mouseLookOn = false;
            if (s_trace != null) s_trace.Flush();
            if (s_mouseTrace != null) s_mouseTrace.Flush();
        }

        // Called with all pending update messages, before the pass covering them.
        // Must never throw and must never modify messages that will be drawn.
        public static void OnUpdateFrame(MyUpdateFrame frame, bool skipped)
        {
            if (!s_observe) return;
            try
            {
                var nowTicks = RenderAccess.NowTicks();
                // A frame arriving less than StallSeconds (40 ms) after the last draw, and not
                // skipped, gives the clock a latency sample; a longer gap counts as a stall and
                // gives none.
                var measureLatency = !skipped && PresentationClock.Seconds(nowTicks - s_lastDrawTicks) < StallSeconds;
                // The seq returned here tags every sample taken from this frame's messages.
                var seq = s_clock.OnFrame(frame.UpdateTimestamp.Ticks, nowTicks, measureLatency);
                s_frames++;
                // Messages are handled in order, so a removal drops samples an earlier update in
                // the same frame added, and an unload mid-frame clears the clock before later
                // messages still filed under this frame's seq.
                foreach (var messageBase in frame.RenderInput)
                {
                    switch (messageBase)
                    {
                        case MyRenderMessageUpdateRenderObject update:
                            if (!s_objectsOn || !s_enabled) break;
                            OnObjectUpdate(seq, update);
                            break;
                        // Camera samples are taken even with interpolation off, so Apply can trace
                        // the newest camera pose.
                        case MyRenderMessageSetCameraViewMatrix camera:
                            OnCamera(seq, camera);
                            break;
                        case MyRenderMessageSetCharacterTransforms characters:
                            if (!s_charactersOn || !s_enabled) break;
                            OnBones(seq, characters);
                            break;
                        case MyRenderMessageRemoveRenderObject removal:
                            // Removal ignores the feature flags; a later update with the same ID
                            // starts a fresh track.
                            s_objects.Remove(removal.ID);
                            s_characters.Remove(removal.ID);
                            break;
                        case MyRenderMessageUnloadData unload:
                            ClearAll();
                            break;
                    }
                }
                // Runs after all messages, so this frame's camera sample is already in the ring
                // when OnMouseFrame checks LatestSeq.
                if (s_mouseLookOn)
                    OnMouseFrame(seq, frame.UpdateTimestamp.Ticks);
            }
            catch (Exception e)
            {
                Fail("reading an update frame", e);
            }
        }

        /// <summary>
        /// Matches this frame to its captured tick and hands it, with the camera pose of the same frame,
        /// to <see cref="MouseLead"/>.
        /// </summary>
        private static void OnMouseFrame(long seq, long timestamp)
        {
            // located tells whether a captured tick matched this frame's timestamp; record is
            // handed to MouseLead either way.
            var located = TickCapture.Match(timestamp, out var record);

            // The camera's pose counts only if it arrived in this same frame.
            var hasCamera = s_camera.Count > 0 && s_camera.LatestSeq == seq;
            // A cut is reported only when the camera's newest cut is this very frame.
            var cut = hasCamera && s_cameraCutSeq == seq;
            var right = hasCamera ? s_camera.Latest.World.Matrix.Right : new Vector3D();
            var forward = hasCamera ? s_camera.Latest.World.Matrix.Forward : new Vector3D();

            MouseLead.OnFrame(seq, located, in record, hasCamera, cut, right, forward);
            // Only a matched record that carries owners replaces the owner set; otherwise the
            // previous set stays.
            if (located && record.Owners != null)
                s_latestOwners = record.Owners;
        }

        private static void LogOwners()
        {
            // The owners are compared by reference, so a new array holding the same IDs is logged
            // again. Nothing is logged, or remembered as logged, while diagnostics are off.
            if (s_latestOwners == null || ReferenceEquals(s_latestOwners, s_loggedOwners) || !Log.Diagnostics) return;
            s_loggedOwners = s_latestOwners;
            var sb = new StringBuilder("Mouse look owner actors:");
            foreach (var id in s_latestOwners)
            {
                var actor = MyIDTracker.FindByID(id);
                sb.Append(' ').Append(id).Append(actor != null
                    ? (actor.Parent != null ? " (child of " + actor.Parent.ID + ")" : " (root)") : " (no actor)");
            }
            Log.Debug(sb.ToString());
        }

        // Called immediately before the pass reads the scene.
        public static void Apply()
        {
            if (!s_observe) return;
            var t0 = Stopwatch.GetTimestamp();
            try
            {
                var nowTicks = RenderAccess.NowTicks();
                // Seconds since the previous draw, zero on the first; handed to ApplyCamera.
                var elapsedSinceDraw = s_lastDrawTicks != 0 ? PresentationClock.Seconds(nowTicks - s_lastDrawTicks) : 0.0;
                s_lastDrawTicks = nowTicks;
                // When the clock cannot pick samples yet, the scene is left as the game made it
                // and nothing is counted, traced or reported.
                if (!s_clock.Evaluate(nowTicks, out var seqA, out var seqB, out var alpha))
                    return;

                if (s_mouseLookOn && MouseLead.WantsInput)
                    MouseInput.Poll(out s_readX, out s_readY);

                Vector3D shown = new Vector3D(), shownForward = new Vector3D();
                // ApplyOwners runs after the camera step, which sits between the clearing of
                // s_leadActive and its test. With the camera off no lead is active, so owners led
                // earlier are all restored.
                if (s_enabled)
                {
                    if (s_objectsOn)
                        ApplyObjects(seqA, seqB, alpha);
                    if (s_charactersOn)
                        ApplyCharacters(seqA, seqB, alpha);
                    s_leadActive = false;
                    if (s_camerasOn)
                        ApplyCamera(seqA, seqB, alpha, elapsedSinceDraw, out shown, out shownForward);
                    if (s_leadActive || s_owners.Count > 0)
                        ApplyOwners();
                    if (s_mouseLookOn)
                        LogOwners();
                }
                else if (s_camera.Count > 0)
                {
                    shown = s_camera.Latest.Position;
                    shownForward = s_camera.Latest.World.Matrix.Forward;
                }

                // Measured before the trace row is written, so apply time excludes file output.
                var applyTicks = Stopwatch.GetTimestamp() - t0;
                s_applyTicks += applyTicks;
                s_draws++;
                s_alphaSum += alpha;

                if (s_trace != null)
                {
                    var trackedPos = new Vector3D();
                    // A TraceObjectId of zero means no object is traced, and the columns stay
                    // zero.
                    if (TraceObjectId != 0)
                    {
                        var actor = MyIDTracker.FindByID(TraceObjectId);
                        if (actor != null)
                            trackedPos = actor.WorldMatrix.Translation;
                    }
                    var up = MouseLead.LastUp;
                    var ownerForward = new Vector3D();
                    // The root of the first owner, at most eight steps up.
                    var root = s_latestOwners != null && s_latestOwners.Length > 0 ? MyIDTracker.FindByID(s_latestOwners[0]) : null;
                    // A parent that is not a MyActor turns root to null, which leaves ownerForward
                    // zero.
                    for (var i = 0; root != null && root.Parent != null && i < 8; i++)
                        root = root.Parent as MyActor;
                    if (root != null)
                        ownerForward = root.WorldMatrix.Forward;
                    // The invariant culture keeps decimal points as dots in the CSV. Lead columns
                    // are zero unless a lead is active this draw.
                    s_trace.WriteLine(string.Format(CultureInfo.InvariantCulture,
                        "{0:F6},{1:F5},{2},{3},{4:F4},{5:F4},{6:F4},{7:F4},{8:F7},{9:F7},{10:F7},{11},{12:F1},{13:F4},{14:F4},{15:F4},{16},{17},{18:E5},{19:E5},{20:F6},{21:F6},{22:F6},{23},{24:F7},{25:F7},{26:F7}",
                        PresentationClock.Seconds(nowTicks), s_clock.LastDelay, seqA, seqB, alpha,
                        shown.X, shown.Y, shown.Z, shownForward.X, shownForward.Y, shownForward.Z,
                        s_activeObjects.Count, applyTicks * 1e6 / Stopwatch.Frequency,
                        trackedPos.X, trackedPos.Y, trackedPos.Z, s_readX, s_readY,
                        s_leadActive ? s_leadYaw : 0.0, s_leadActive ? s_leadPitch : 0.0,
                        up.X, up.Y, up.Z, s_mouseLookOn && s_mouseLookApply ? 1 : 0,
                        ownerForward.X, ownerForward.Y, ownerForward.Z));
                }
                Report(t0);
            }
            catch (Exception e)
            {
                Fail("applying interpolated state", e);
            }
        }

        /// <summary>
        /// Both entry points catch everything and land here, so no exception reaches the caller.
        /// From the third failure on, s_observe is false and both entry points return at once.
        /// </summary>
        private static void Fail(string what, Exception exception)
        {
            s_failures++;
            Log.Error("Interpolation failed while " + what, exception);
            if (s_failures >= 3)
            {
                s_enabled = false;
                s_observe = false;
                ClearAll();
                Log.Error("Interpolation switched off after repeated failures; the game draws the newest frame as usual.");
            }
        }

        /// <summary>
        /// Called for an unload message and by Fail. Owners are restored while their actors and
        /// saved bases are still known.
        /// </summary>
        private static void ClearAll()
        {
            // Undo any lead still written before the tracks go.
            RestoreOwners();
            s_objects.Clear();
            s_activeObjects.Clear();
            s_characters.Clear();
            s_camera.Clear();
            s_clock.Reset();
            MouseLead.Reset();
            s_loggedOwners = null;
            s_latestOwners = null;
        }

        // ------------------------------------------------------------------
        // Objects
        // ------------------------------------------------------------------

        private sealed class ObjectTrack
        {
            /// <summary>
            /// Local says the samples hold LocalMatrix rather than WorldMatrix. Active mirrors
            /// membership in s_activeObjects, and Actor caches the lookup done by ResolveActor.
            /// </summary>
            public uint Id;
            public bool Local;
            public bool Active;
            public MyActor Actor;
            public readonly SampleRing<Pose> Samples = new SampleRing<Pose>();
        }

        /// <summary>
        /// When a message carries both a world and a local matrix, the world matrix is used.
        /// </summary>
        private static void OnObjectUpdate(long seq, MyRenderMessageUpdateRenderObject update)
        {
            var data = update.Data;
            if (data == null || (!data.HasWorldMatrix && !data.HasLocalMatrix))
                return; // placement, volume, or material-only updates don't move anything

            var local = !data.HasWorldMatrix;
            MatrixD matrix;
            if (!local)
                matrix = data.WorldMatrix;
            else
                matrix = data.LocalMatrix;

            if (!s_objects.TryGetValue(update.ID, out var track))
            {
                track = new ObjectTrack { Id = update.ID, Local = local };
                s_objects.Add(update.ID, track);
            }
            // Switching between world and local matrices discards the history, because poses from
            // the two spaces cannot be blended.
            if (track.Local != local)
            {
                track.Samples.Clear();
                track.Local = local;
            }
            if (track.Samples.Count == 0)
            {
                // First sighting: seed the older sample with the pose the actor shows now.
                var actor = ResolveActor(track);
                if (actor != null)
                {
                    // A world pose still carrying the lead is swapped for the base it was led
                    // from, so the lead never enters the history.
                    var original = !local
                        ? UnledWorld(track.Id, actor)
                        : (MatrixD)actor.RelativeTransform;
                    // The seed sits one seq before the new sample, so the first blend can start
                    // from the pose currently on screen instead of jumping.
                    track.Samples.Push(seq - 1, true) = Pose.From(ref original);
                }
            }
            else if (track.Samples.LatestSeq != seq && MatrixEquals(ref track.Samples.Latest.Matrix, ref matrix))
            {
                // An unchanged transform sent again in a later frame: blending a sample with itself
                // would only hold the object still.
                return;
            }

            var sample = Pose.From(ref matrix);
            // A jump beyond CutDistance from the latest sample, the seed included, is marked as a
            // cut.
            var cut = track.Samples.Count > 0 && !Pose.Continuous(ref track.Samples.Latest, ref sample, CutDistance);
            track.Samples.Push(seq, cut) = sample;
            if (!track.Active)
            {
                track.Active = true;
                s_activeObjects.Add(track);
            }
        }

        /// <summary>
        /// Reuses the cached actor while it is alive and still has the track's ID; otherwise it
        /// looks the actor up again and may return null.
        /// </summary>
        private static MyActor ResolveActor(ObjectTrack track)
        {
            var actor = track.Actor;
            if (actor == null || actor.IsDestroyed || actor.ID != track.Id)
            {
                actor = MyIDTracker.FindByID(track.Id);
                track.Actor = actor;
            }
            return actor;
        }

        /// <summary>
        /// Walks backwards, so Deactivate's swap with the last entry only moves an already visited
        /// track into slot i.
        /// </summary>
        private static void ApplyObjects(long seqA, long seqB, double alpha)
        {
            for (var i = s_activeObjects.Count - 1; i >= 0; i--)
            {
                var track = s_activeObjects[i];
                var samples = track.Samples;
                var indexB = samples.IndexAt(seqB);
                var actor = ResolveActor(track);
                // With no sample at seqB the actor is not written this draw. The track leaves the
                // active list only when its actor is gone or it holds no samples.
                if (indexB < 0 || actor == null)
                {
                    if (actor == null || samples.Count == 0)
                        Deactivate(i, track);
                    continue;
                }
                var indexA = samples.IndexAt(seqA);
                if (indexA < 0)
                    indexA = indexB; // every older sample has aged out: freeze at the newest

                // a is 0 across a cut, 1 when both indices are the same sample, and the clock's
                // alpha otherwise. For example, with alpha 0.25 Blend gets 0.25 between continuous
                // samples but 0 across a teleport, so the pose jumps rather than sliding across.
                var a = indexA != indexB && samples.CutBetween(indexA, indexB) ? 0.0 : (indexA == indexB ? 1.0 : alpha);
                Pose.Blend(ref samples.At(indexA), ref samples.At(indexB), a, out var world);

                // One shared update object is reused for every write. Each flag is set explicitly
                // because the previous write may have left the other matrix flagged.
                s_updateData.HasLocalAABB = false;
                if (track.Local)
                {
                    s_updateData.HasWorldMatrix = false;
                    s_updateData.HasLocalMatrix = true;
                    s_updateData.LocalMatrix = world;
                }
                else
                {
                    s_updateData.HasLocalMatrix = false;
                    s_updateData.HasWorldMatrix = true;
                    s_updateData.WorldMatrix = world;
                }
                actor.SetTransforms(s_updateData);
                s_objectApplies++;
                // Once the clock's older seq reaches the newest sample, the final pose has been
                // written. The track waits for the next update to add it back.
                if (seqA >= samples.LatestSeq)
                    Deactivate(i, track);
            }
        }

        /// <summary>
        /// Swap-removes in constant time; the order of s_activeObjects is not kept.
        /// </summary>
        private static void Deactivate(int index, ObjectTrack track)
        {
            track.Active = false;
            var last = s_activeObjects.Count - 1;
            s_activeObjects[index] = s_activeObjects[last];
            s_activeObjects.RemoveAt(last);
        }

        /// <summary>
        /// Exact equality over twelve elements; M14, M24, M34 and M44 are not compared. Exactness
        /// is what lets the code recognise a matrix it wrote itself.
        /// </summary>
        private static bool MatrixEquals(ref MatrixD a, ref MatrixD b)
        {
            return a.M11 == b.M11 && a.M12 == b.M12 && a.M13 == b.M13 &&
                   a.M21 == b.M21 && a.M22 == b.M22 && a.M23 == b.M23 &&
                   a.M31 == b.M31 && a.M32 == b.M32 && a.M33 == b.M33 &&
                   a.M41 == b.M41 && a.M42 == b.M42 && a.M43 == b.M43;
        }

        // ------------------------------------------------------------------
        // Camera
        // ------------------------------------------------------------------

        private struct CameraSample
        {
            /// <summary>
            /// World is the inverted view matrix as a pose. Message is a full copy of the camera
            /// message, kept per ring slot.
            /// </summary>
            public Pose World;
            public Vector3D Position;
            public float Fov;
            public float FovForSkybox;
            public MyRenderMessageSetCameraViewMatrix Message;
        }

        private static void OnCamera(long seq, MyRenderMessageSetCameraViewMatrix message)
        {
            // Inverting the view matrix gives the camera's world matrix, which Pose.From can
            // compare and blend.
            var matrix = MatrixD.Invert(message.ViewMatrix);
            var world = Pose.From(ref matrix);
            var cut = !message.Smooth
                      || (s_camera.Count > 0 && !Pose.Continuous(ref s_camera.Latest.World, ref world, CameraCutDistance));
            if (cut)
                s_cameraCutSeq = seq;

            ref var slot = ref s_camera.Push(seq, cut);
            slot.World = world;
            slot.Position = message.CameraPosition;
            slot.Fov = message.FOV;
            slot.FovForSkybox = message.FOVForSkybox;
            // A slot keeps its message object when reused, so one is allocated only for a slot
            // that has none.
            if (slot.Message == null)
                slot.Message = new MyRenderMessageSetCameraViewMatrix();
            // Fields are copied into the slot's own message, so the stored sample does not share
            // the incoming message object.
            CopyCamera(message, slot.Message);
        }

        private static void CopyCamera(MyRenderMessageSetCameraViewMatrix from, MyRenderMessageSetCameraViewMatrix to)
        {
            to.ViewMatrix = from.ViewMatrix;
            to.ProjectionMatrix = from.ProjectionMatrix;
            to.ProjectionFarMatrix = from.ProjectionFarMatrix;
            to.FOV = from.FOV;
            to.FOVForSkybox = from.FOVForSkybox;
            to.NearPlane = from.NearPlane;
            to.FarPlane = from.FarPlane;
            to.FarFarPlane = from.FarFarPlane;
            to.ProjectionOffsetX = from.ProjectionOffsetX;
            to.ProjectionOffsetY = from.ProjectionOffsetY;
            to.CameraPosition = from.CameraPosition;
            to.LastMomentUpdateIndex = from.LastMomentUpdateIndex;
            to.Smooth = from.Smooth;
            to.UpdateTime = from.UpdateTime;
        }

        // ------------------------------------------------------------------
        // Owners of the yaw lead
        // ------------------------------------------------------------------

        private sealed class OwnerLead
        {
            /// <summary>
            /// Base is the unled world matrix and Written the led matrix last set. Applied marks a
            /// write still outstanding, and Draw holds the s_drawIndex of the last draw that
            /// reached this owner.
            /// </summary>
            public uint Id;
            public MyActor Actor;
            public MatrixD Base;
            public MatrixD Written;
            public bool Applied;
            public int Draw;
        }

        private static MyActor ResolveOwner(OwnerLead owner)
        {
            var actor = owner.Actor;
            if (actor == null || actor.IsDestroyed || actor.ID != owner.Id)
            {
                actor = MyIDTracker.FindByID(owner.Id);
                owner.Actor = actor;
            }
            return actor;
        }

        /// <summary>
        /// The world matrix an actor had before the lead was written: while it still shows our write,
        /// the base it was led from; otherwise what it shows.
        /// </summary>
        private static MatrixD UnledWorld(uint id, MyActor actor)
        {
            var actual = actor.WorldMatrix;
            if (s_owners.TryGetValue(id, out var owner) && owner.Applied && MatrixEquals(ref actual, ref owner.Written))
                return owner.Base;
            return actual;
        }

        /// <summary>
        /// Writes only a world matrix through the shared update object, clearing the local-matrix
        /// flag a previous object write may have left set.
        /// </summary>
        private static void SetWorld(MyActor actor, ref MatrixD world)
        {
            s_updateData.HasLocalAABB = false;
            s_updateData.HasLocalMatrix = false;
            s_updateData.HasWorldMatrix = true;
            s_updateData.WorldMatrix = world;
            actor.SetTransforms(s_updateData);
        }

        /// <summary>
        /// Writes the yaw lead into the root actor of each owner near the pivot, and restores the owners
        /// not led this draw.
        /// </summary>
        private static void ApplyOwners()
        {
            // Incremented first, so any owner not stamped with the new index below counts as not
            // led this draw.
            s_drawIndex++;
            if (s_leadActive && s_leadOwners != null)
            {
                foreach (var ownerId in s_leadOwners)
                {
                    // Lead the owner's root, at most eight steps up.
                    var actor = MyIDTracker.FindByID(ownerId);
                    // A parent that is not a MyActor turns actor to null, and the owner is
                    // skipped.
                    for (var i = 0; actor != null && actor.Parent != null && i < 8; i++)
                        actor = actor.Parent as MyActor;
                    if (actor == null || actor.IsDestroyed) continue;

                    var id = actor.ID;
                    if (!s_owners.TryGetValue(id, out var owner))
                    {
                        owner = new OwnerLead { Id = id };
                        s_owners.Add(id, owner);
                    }
                    if (owner.Draw == s_drawIndex) continue; // already led this draw through another owner
                    owner.Draw = s_drawIndex;
                    var resolved = ResolveOwner(owner);
                    if (resolved == null || resolved.Children.Count > OwnerMaxChildren) continue;
                    var actual = resolved.WorldMatrix;
                    if (Vector3D.DistanceSquared(actual.Translation, s_leadPivot) > OwnerMaxDistance * OwnerMaxDistance) continue;

                    // If the actor still shows the last write, the rotation starts from the saved
                    // base, so leads do not stack from draw to draw. If the matrix changed since,
                    // it becomes the new base.
                    var b = owner.Applied && MatrixEquals(ref actual, ref owner.Written) ? owner.Base : actual;
                    // Rotates the base by s_leadRotation about s_leadPivot, which turns the actor
                    // around that point rather than about its own origin.
                    var write = LookMath.RotateAbout(ref b, ref s_leadRotation, s_leadPivot);
                    SetWorld(resolved, ref write);
                    owner.Base = b;
                    owner.Written = write;
                    owner.Applied = true;
                    s_ownerApplies++;
                }
            }

            // Owners not led this draw are restored and dropped; their IDs are gathered first
            // because a Dictionary cannot be changed while enumerated.
            if (s_owners.Count == 0) return;
            s_ownerScratch.Clear();
            foreach (var owner in s_owners.Values)
                if (owner.Draw != s_drawIndex) s_ownerScratch.Add(owner.Id);
            foreach (var id in s_ownerScratch)
            {
                Restore(s_owners[id]);
                s_owners.Remove(id);
            }
        }

        private static void Restore(OwnerLead owner)
        {
            // Applied is cleared before the write, so an owner is restored at most once even if
            // the write throws.
            if (!owner.Applied) return;
            owner.Applied = false;
            var actor = ResolveOwner(owner);
            if (actor == null) return;
            var actual = actor.WorldMatrix;
            // Only undo our own write: anything the renderer wrote since stays.
            if (MatrixEquals(ref actual, ref owner.Written))
                SetWorld(actor, ref owner.Base);
        }

        /// <summary>Undoes the lead on anything still rotated.</summary>
        private static void RestoreOwners()
        {
            foreach (var owner in s_owners.Values)
            {
                try { Restore(owner); } catch (Exception) { }
            }
            s_owners.Clear();
            s_leadActive = false;
        }

        // ------------------------------------------------------------------
        // Characters
        // ------------------------------------------------------------------

        private sealed class CharacterTrack
        {
            /// <summary>
            /// Samples hold one array of bone poses per seq.
            /// </summary>
            public uint Id;
            public MyActor Actor;
            public object Skinning;
            public Matrix[] Output;
            public int SkeletonLength = -1;
            public readonly SampleRing<Pose[]> Samples = new SampleRing<Pose[]>();
        }

        /// <summary>
        /// Null or empty bone lists are ignored and leave the track as it was.
        /// </summary>
        private static void OnBones(long seq, MyRenderMessageSetCharacterTransforms message)
        {
            var bones = message.BoneAbsoluteTransforms;
            if (bones == null || bones.Length == 0)
                return;
            if (!s_characters.TryGetValue(message.CharacterID, out var track))
            {
                track = new CharacterTrack { Id = message.CharacterID };
                s_characters.Add(message.CharacterID, track);
            }
            // A change in bone count marks a cut, because arrays of different lengths cannot be
            // paired bone by bone.
            var cut = track.Samples.Count > 0 && track.Samples.Latest != null && track.Samples.Latest.Length != bones.Length;
            ref var slot = ref track.Samples.Push(seq, cut);
            // The slot's array is reused when its length matches and replaced otherwise; a 60-bone
            // array is reused for another 60-bone message but replaced for 61.
            if (slot == null || slot.Length != bones.Length)
                slot = new Pose[bones.Length];
            for (var i = 0; i < bones.Length; i++)
            {
                // Each bone is widened from Matrix to MatrixD before being turned into a pose.
                MatrixD world = bones[i];
                slot[i] = Pose.From(ref world);
            }
        }

        // ------------------------------------------------------------------
        // Diagnostics
        // ------------------------------------------------------------------

        private static void Report(long now)
        {
            // The first call only opens the window; now is a Stopwatch timestamp.
            if (s_reportStart == 0)
            {
                s_reportStart = now;
                return;
            }
            var elapsed = (double)(now - s_reportStart) / Stopwatch.Frequency;
            if (elapsed < ReportSeconds)
                return;

            // Rates cover the whole window; for example, 1500 draws over 5.0 s gives 300 draws/s.
            var rate = s_draws / elapsed;
            var fps = s_frames / elapsed;
            if (Log.Diagnostics && s_draws > 0)
            {
                Log.Debug(string.Format(CultureInfo.InvariantCulture,
                    "interpolation: {0:F1} draws/s, {1:F1} frames/s, delay {2:F2} ms, mean alpha {3:F2}, held {4}, snaps {5}, objects {6} tracked / {7} active ({8:F0} applies/draw), characters {9} ({10:F1} applies/draw), apply {11:F3} ms/draw",
                    rate, fps, s_clock.LastDelay * 1000.0, s_alphaSum / s_draws, s_clock.HeldDraws,
                    s_clock.SnapCount, s_objects.Count, s_activeObjects.Count, (double)s_objectApplies / s_draws,
                    s_characters.Count, (double)s_characterApplies / s_draws,
                    s_applyTicks * 1000.0 / Stopwatch.Frequency / s_draws));
                if (s_mouseLookOn)
                {
                    var yaw = MouseLead.Yaw;
                    var pitch = MouseLead.Pitch;
                    Log.Debug(string.Format(CultureInfo.InvariantCulture,
                        "mouse look: lead on {0:P0} of draws ({1:F1} owner applies/draw); frames {2} (first person {3}, unmatched {4}); yaw {5} scale {6:E4} (steps {7}, exact {8}, late {9}, adopt {10}, detach {11}, miss {12}); pitch {13} scale {14:E4} (steps {15}, exact {16}, late {17}, adopt {18}, detach {19}, miss {20}, limit {21}); polls {22} ({23} failed), game reads {24}, screen {25}",
                        (double)s_leadDraws / s_draws, s_leadDraws > 0 ? (double)s_ownerApplies / s_leadDraws : 0.0,
                        MouseLead.Frames, MouseLead.FirstPersonFrames, MouseLead.UnmatchedFrames,
                        yaw.Attached ? "attached" : "detached", yaw.Scale, yaw.Steps, yaw.Exact, yaw.Late, yaw.Adopts, yaw.Detaches, yaw.Misses,
                        pitch.Attached ? "attached" : "detached", pitch.Scale, pitch.Steps, pitch.Exact, pitch.Late, pitch.Adopts, pitch.Detaches, pitch.Misses, pitch.Limited,
                        MouseInput.Polls, MouseInput.PollFailures, MouseInput.GameReads, TickCapture.FocusedScreen));
                }
            }
            // Every counter restarts with the new window, including the clock's held and snap
            // counts, and the traces are flushed so the files catch up each window.
            s_reportStart = now;
            s_draws = 0;
            s_frames = 0;
            s_applyTicks = 0;
            s_objectApplies = 0;
            s_characterApplies = 0;
            s_alphaSum = 0;
            s_leadDraws = 0;
            s_ownerApplies = 0;
            s_clock.HeldDraws = 0;
            s_clock.SnapCount = 0;
            s_trace?.Flush();
            s_mouseTrace?.Flush();
        }
    }
}
