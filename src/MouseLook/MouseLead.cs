using System;
using System.Globalization;
using System.IO;
using SpaceEngineers.HighFPSFix.Interpolation;
using VRageMath;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// Detects mouse look on a simulation-paced camera and paces that look.
    ///
    /// The mouse is read only on simulation frames, so the camera turns in a
    /// step per simulation frame while the frame is drawn more often. Between
    /// simulation frames the look is extrapolated from the mouse counts read
    /// since the frames being blended.
    ///
    /// The count-to-radians scale is measured from the turns themselves, per
    /// axis, and measurements that do not fit a steady scale are refused.
    /// </summary>
    internal static class MouseLead
    {
        /// <summary>
        /// Sized well above the few frames read back: Learn looks back two, Lead reads the blended
        /// pair and the last first-person frame.
        /// </summary>
        private const int Capacity = 32;
        /// <summary>
        /// Also scales the "view still" threshold in Observe: a turn under 0.05 of one count's turn
        /// counts as no motion.
        /// </summary>
        private const double RampSeconds = 0.05;

        internal sealed class Axis
        {
            public double Scale;
            public bool Attached;
            public double Weight;

            private double m_candidate;
            private int m_strongMisses;
            public int Steps, Exact, Late, Adopts, Detaches, Limited, Misses;

            /// <summary>
            /// Learns the count-to-radians scale from one simulation step. A step with no counts
            /// carries no evidence and is ignored.
            /// </summary>
            public void Observe(long counts, long previousCounts, double turn, bool atLimit)
            {
                if (counts == 0)
                {
                    return;
                }
                Steps++;

                double magnitude = Math.Abs(Scale);
                // Tolerance for a matching step is 30% of one count's turn, with a floor so a tiny
                // scale still leaves some slack.
                double noise = Math.Max(0.3 * magnitude, 1e-6);

                // The turn fits the known scale for these counts: the look is steering the view,
                // so any run of misses is cleared.
                if (Scale != 0.0 && Math.Abs(turn - Scale * counts) <= noise)
                {
                    Attached = true;
                    m_strongMisses = 0;
                    Exact++;
                    return;
                }

                // A turn that fits the previous step's counts instead shows the view lagging the
                // mouse by one step; counted only.
                if (Scale != 0.0 && previousCounts != 0 && Math.Abs(turn - Scale * previousCounts) <= noise)
                {
                    Late++;
                }

                // No visible turn. With a scale of 0.01 rad per count the bar is 0.0005 rad.
                if (Math.Abs(turn) <= Math.Max(RampSeconds * magnitude, 1e-7))
                {
                    // One count could round away; two or more with a moving previous step mean the
                    // mouse moved but the view did not.
                    if (Math.Abs(counts) >= 2 && previousCounts != 0)
                    {
                        // Counts with the view still: at a pitch clamp the mouse is only
                        // pressing against the limit, elsewhere it is not steering the view.
                        if (atLimit)
                        {
                            Limited++;
                        }
                        else
                        {
                            Detach();
                        }
                    }
                    return;
                }

                // Few counts give a coarse ratio, so only three or more yield a candidate scale.
                if (Math.Abs(counts) >= 3)
                {
                    double candidate = turn / counts;
                    // Two successive candidates within 3% of each other are adopted as the mean;
                    // e.g. 0.0100 and 0.0102 give 0.0101.
                    if (m_candidate != 0.0
                        && Math.Abs(candidate - m_candidate) <= 0.03 * Math.Abs(m_candidate))
                    {
                        Scale = 0.5 * (candidate + m_candidate);
                        m_candidate = 0.0;
                        m_strongMisses = 0;
                        Attached = true;
                        Adopts++;
                        return;
                    }
                    // A disagreeing candidate replaces the old one, so adoption needs two
                    // consistent steps in a row.
                    m_candidate = candidate;
                }

                // A strong miss is off by more than 25% of the expected turn plus two counts'
                // worth; three in a row detach the axis.
                if (Scale != 0.0 && Math.Abs(turn - Scale * counts) > 0.25 * Math.Abs(Scale * counts) + 2.0 * magnitude)
                {
                    Misses++;
                    if (++m_strongMisses >= 3)
                    {
                        Detach();
                    }
                }
            }

            /// <summary>
            /// Keeps the scale and weight, so the axis can reattach on the next exact match and the
            /// weight ramps down.
            /// </summary>
            public void Detach()
            {
                if (Attached)
                {
                    Detaches++;
                }
                Attached = false;
                m_strongMisses = 0;
            }

            /// <summary>Moves the weight toward its target over RampSeconds, in both directions.</summary>
            public void Ramp(bool active, double seconds)
            {
                // Weight climbs only while attached with a known scale; with seconds of 0.025 the
                // weight moves by 0.5.
                double target = active && Attached && Scale != 0.0 ? 1.0 : 0.0;
                double step = Math.Max(0.0, seconds) / RampSeconds;
                Weight = target > Weight ? Math.Min(target, Weight + step) : Math.Max(target, Weight - step);
            }

            /// <summary>
            /// Drops the lead at once but keeps the learned scale and candidate.
            /// </summary>
            public void Release()
            {
                Attached = false;
                Weight = 0.0;
                m_strongMisses = 0;
            }

            /// <summary>
            /// Clears everything learned, including the scale, so calibration starts over.
            /// </summary>
            public void Forget()
            {
                Release();
                Scale = 0.0;
                m_candidate = 0.0;
                Steps = Exact = Late = Adopts = Detaches = Limited = Misses = 0;
            }
        }
        private struct Frame
        {
            public long Seq;
            public bool HasTick;
            public TickInfo Tick;
            public bool HasCamera;
            public bool CameraCut;
            public Vector3D Right, Forward;
        }

        private static readonly Frame[] s_frames = new Frame[Capacity];
        private static long s_latestSeq = -1;
        private static long s_lastFirstPersonSeq = -1;

        public static readonly Axis Yaw = new Axis();
        public static readonly Axis Pitch = new Axis();

        /// <summary>Simulation frames recorded.</summary>
        public static int Frames, UnmatchedFrames, FirstPersonFrames;

        /// <summary>Optional calibration log: the turns the game produced, frame by frame.</summary>
        public static TextWriter Trace { get; set; }
        public const string TraceHeader = "seq,counts_x,counts_y,dx,dy,yaw,pitch,elevation,yaw_scale,pitch_scale,yaw_attached,pitch_attached";

        /// <summary>True when the latest simulation frame was a first-person camera.</summary>
        public static bool WantsInput { get; private set; }

        public static Vector3D LastUp { get; private set; }

        /// <summary>
        /// Maps a sequence to a ring slot; -1 lands in slot 31.
        /// </summary>
        private static int Slot(long seq)
        {
            // '%' in C# keeps the sign of the dividend, so a negative seq would index
            // out of range.
            return (int)(((seq % Capacity) + Capacity) % Capacity);
        }

        public static void Reset()
        {
            Array.Clear(s_frames, 0, s_frames.Length);
            s_latestSeq = s_lastFirstPersonSeq = -1;
            WantsInput = false;
            Yaw.Release();
            Pitch.Release();
        }

        /// <summary>
        /// Records one simulation frame and learns from its turn.
        /// </summary>
        public static void OnFrame(long seq, bool hasTick, in TickInfo tick, bool hasCamera, bool cameraCut,
            Vector3D right, Vector3D forward)
        {
            // Slots are reused every 32 frames, so each stored Seq is checked before a frame is
            // read back.
            ref Frame frame = ref s_frames[Slot(seq)];
            // Clears the old occupant so no field from a frame 32 steps back survives.
            frame = default;
            frame.Seq = seq;
            frame.HasTick = hasTick;
            frame.Tick = tick;
            frame.HasCamera = hasCamera;
            frame.CameraCut = cameraCut;
            frame.Right = right;
            frame.Forward = forward;

            s_latestSeq = seq;
            Frames++;
            if (!hasTick)
            {
                UnmatchedFrames++;
            }

            WantsInput = hasTick && tick.FirstPerson;
            if (WantsInput)
            {
                FirstPersonFrames++;
                s_lastFirstPersonSeq = seq;
                LastUp = tick.Up;
            }

            Learn(seq);
        }

        private static void Learn(long seq)
        {
            ref Frame frame = ref s_frames[Slot(seq)];
            ref Frame previous = ref s_frames[Slot(seq - 1)];
            // Learning needs two consecutive first-person frames with camera vectors; a cut means
            // the turn was not made by the mouse.
            if (!frame.HasTick || !frame.Tick.FirstPerson || !frame.HasCamera || frame.CameraCut
                || previous.Seq != seq - 1 || !previous.HasTick || !previous.Tick.FirstPerson || !previous.HasCamera)
            {
                return;
            }

            ref Frame beforePrevious = ref s_frames[Slot(seq - 2)];
            // Without the frame before, previous counts stay zero, which disables the late-match
            // and stillness tests in Observe.
            bool predecessor = beforePrevious.Seq == seq - 2 && beforePrevious.HasTick;
            long deltaX = frame.Tick.CountsX - previous.Tick.CountsX;
            long deltaY = frame.Tick.CountsY - previous.Tick.CountsY;
            long previousX = predecessor ? previous.Tick.CountsX - beforePrevious.Tick.CountsX : 0;
            long previousY = predecessor ? previous.Tick.CountsY - beforePrevious.Tick.CountsY : 0;

            Vector3D up = frame.Tick.Up;
            LookMath.MeasureTurn(previous.Right, frame.Right, previous.Forward, frame.Forward, up,
                out double yaw, out double pitch);
            double elevation = LookMath.Elevation(frame.Forward, up);

            Yaw.Observe(deltaX, previousX, yaw, false);
            // Only pitch has a clamp; yaw never reports being at a limit.
            Pitch.Observe(deltaY, previousY, pitch, AtPitchLimit(elevation, deltaY));

            // Invariant culture keeps the decimal point fixed so the trace stays comma-separated.
            Trace?.WriteLine(string.Format(CultureInfo.InvariantCulture,
                "{0},{1},{2},{3},{4},{5:E6},{6:E6},{7:F6},{8:E6},{9:E6},{10},{11}",
                seq, frame.Tick.CountsX, frame.Tick.CountsY, deltaX, deltaY,
                yaw, pitch, elevation, Yaw.Scale, Pitch.Scale, Yaw.Attached ? 1 : 0, Pitch.Attached ? 1 : 0));
        }

        /// <summary>
        /// True when the elevation sits at a pitch clamp and, once a scale is known,
        /// the counts push further into that clamp.
        /// </summary>
        private static bool AtPitchLimit(double elevation, long counts)
        {
            // Elevation bounds in radians near straight up and straight down, 88.5 and -89.4 degrees.
            bool up = elevation > 1.544616388014982;
            bool down = elevation < -1.5603243512829308;
            // Without a scale the direction of push is unknown, so any clamp position counts.
            if (Pitch.Scale == 0.0)
            {
                return up || down;
            }
            double motion = Pitch.Scale * counts;
            return (motion > 0.0 && up) || (motion < 0.0 && down);
        }

        /// <summary>
        /// Extra (yaw, pitch) radians to add to the forward vector for the tick at render fraction t.
        /// </summary>
        public static bool Lead(long seqA, long seqB, double t,
            long readX, long readY, double seconds, out double yaw, out double pitch, out Vector3D up, out uint[]? owners)
        {
            yaw = pitch = 0.0;
            up = default;
            owners = null;
            if (s_latestSeq < 0)
            {
                return false;
            }

            ref Frame newest = ref s_frames[Slot(s_latestSeq)];
            ref Frame held = ref s_frames[Slot(seqA)];
            ref Frame after = ref s_frames[Slot(seqB)];

            if (held.Seq != seqA || !held.HasTick || !held.Tick.FirstPerson
                || after.Seq != seqB || !after.HasTick || !after.Tick.FirstPerson)
            {
                // Dropping the weight outright, not ramping, so stale lead never carries into a
                // non-look interval.
                Yaw.Weight = Pitch.Weight = 0.0; // not a look interval
                return false;
            }

            // The newest frame still being first person means mouse reads made now still steer;
            // otherwise the lead ramps out.
            bool anticipating = newest.Seq == s_latestSeq && newest.HasTick && newest.Tick.FirstPerson;
            Yaw.Ramp(anticipating, seconds);
            Pitch.Ramp(anticipating, seconds);
            if (Yaw.Weight == 0.0 && Pitch.Weight == 0.0)
            {
                return false;
            }

            long countX = readX, countY = readY;
            // After leaving first person, fresh reads no longer steer the view, so the lead is
            // held at the last first-person reading.
            if (!anticipating)
            {
                ref Frame last = ref s_frames[Slot(s_lastFirstPersonSeq)];
                if (last.Seq != s_lastFirstPersonSeq || !last.HasTick)
                {
                    Yaw.Weight = Pitch.Weight = 0.0;
                    return false;
                }
                countX = last.Tick.CountsX;
                countY = last.Tick.CountsY;
            }

            // Counts the blended tick already shows; at t 0.5 between 100 and 110 that is 105, so
            // a read of 112 leads by 7 counts.
            double readAtTickX = held.Tick.CountsX + t * (after.Tick.CountsX - held.Tick.CountsX);
            double readAtTickY = held.Tick.CountsY + t * (after.Tick.CountsY - held.Tick.CountsY);
            yaw = Yaw.Scale * (countX - readAtTickX) * Yaw.Weight;
            pitch = Pitch.Scale * (countY - readAtTickY) * Pitch.Weight;
            up = after.Tick.Up;
            owners = after.Tick.Owners;
            return true;
        }
    }
}
