using System;
using System.Diagnostics;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    /// <summary>
    /// Maps the moment a render frame is drawn onto simulation time.
    ///
    /// The target instant is the current time minus the smoothed simulation frame
    /// interval, the 90th-percentile latency of recent frames and an extra delay.
    /// The display clock advances by the real elapsed time since the last draw and
    /// is nudged toward the target by at most 8% of that time; a lag beyond 0.1 s
    /// snaps it forward. It never runs backwards and is clamped into the simulation
    /// frames still held.
    /// </summary>
    internal sealed class PresentationClock
    {
        private const int FrameCapacity = 16;
        private const int LatencyWindow = 64;
        private const double LatencyPercentile = 0.9;
        /// <summary>Largest adjustment to the display clock per render frame, as a fraction of that frame.</summary>
        private const double MaxSlew = 0.08;
        /// <summary>Adjustment at which a jump is treated as a new presentation phase, not slew.</summary>
        private const double SnapSeconds = 0.1;
        /// <summary>
        /// Latency of 50 ms or more is not sampled, so stalls do not lift the percentile.
        /// </summary>
        private const double MaxLatencySample = 0.05;

        private readonly long[] m_frameSeq = new long[FrameCapacity];
        private readonly long[] m_frameTime = new long[FrameCapacity];
        private int m_frameHead = -1;
        private int m_frameCount;

        private readonly double[] m_latency = new double[LatencyWindow];
        private readonly double[] m_latencySorted = new double[LatencyWindow];
        private int m_latencyCount;
        private int m_latencyHead;

        /// <summary>
        /// Starts at one 60 Hz frame until real intervals are measured.
        /// </summary>
        private double m_intervalEstimate = 1.0 / 60;
        private double m_latencyEstimate;

        private long m_lastNow;
        private double m_display;
        private bool m_displayValid;
        private bool m_snapping;

        /// <summary>Extra delay beyond intervalEstimate + latencyEstimate.</summary>
        public double ExtraDelaySeconds { get; set; } = 0.5 / 1000;

        /// <summary>Draws that held the newest frame because time had not advanced past it yet.</summary>
        public int HeldDraws;
        /// <summary>Times the clock had to jump rather than slew.</summary>
        public int SnapCount;
        public double LastDelay;

        /// <summary>Sequence of the simulation frame currently held as "latest".</summary>
        public long LatestSeq { get; private set; }

        public static double Seconds(long ticks)
        {
            return ticks / (double) Stopwatch.Frequency;
        }

        public void Reset()
        {
            m_frameCount = 0;
            m_frameHead = -1;
            m_latencyCount = 0;
            m_latencyHead = 0;
            m_displayValid = false;
        }

        /// <summary>
        /// Records a simulation frame that just ran.
        /// </summary>
        /// <param name="updateTicks">Game timer time this frame's captured updates were computed.</param>
        /// <param name="nowTicks">Current game timer time.</param>
        /// <param name="measureLatency">Whether this frame contributes a latency sample.</param>
        /// <returns>The sequence number assigned to this frame.</returns>
        public long OnFrame(long updateTicks, long nowTicks, bool measureLatency = true)
        {
            long seq = ++LatestSeq;

            if (m_frameHead >= 0)
            {
                // A gap of zero, negative or over 0.5 s drops the history and restarts the display
                // clock rather than blend across it.
                double interval = Seconds(updateTicks - m_frameTime[m_frameHead]);
                if (interval <= 0.0 || interval > 0.5)
                {
                    m_frameCount = 0;
                    m_displayValid = false;
                }
                else
                {
                    // Moves 5% of the way per frame; from 1/60 s, a 1/30 s interval lifts the
                    // estimate to about 0.0175 s.
                    m_intervalEstimate += (interval - m_intervalEstimate) * 0.05;
                }
            }

            m_frameHead = (m_frameHead + 1) % FrameCapacity;
            m_frameSeq[m_frameHead] = seq;
            m_frameTime[m_frameHead] = updateTicks;
            if (m_frameCount < FrameCapacity)
            {
                m_frameCount++;
            }

            double latency = Seconds(nowTicks - updateTicks);
            if (measureLatency && latency >= 0.0 && latency < MaxLatencySample)
            {
                m_latency[m_latencyHead] = latency;
                m_latencyHead = (m_latencyHead + 1) % LatencyWindow;
                if (m_latencyCount < LatencyWindow)
                {
                    m_latencyCount++;
                }
                Array.Copy(m_latency, m_latencySorted, m_latencyCount);
                Array.Sort(m_latencySorted, 0, m_latencyCount);
                // With 64 samples the index is floor(57.6) = 57; the Min keeps small counts in
                // range, e.g. one sample gives index 0.
                int index = (int) Math.Min(m_latencyCount - 1, Math.Floor(m_latencyCount * LatencyPercentile));
                m_latencyEstimate = m_latencySorted[index];
            }

            return seq;
        }

        /// <summary>
        /// Computes the simulation instant for a render frame at nowTicks together with the
        /// pair of held simulation frames to blend between.
        /// </summary>
        public bool Evaluate(long nowTicks, out long seqA, out long seqB, out double alpha)
        {
            seqA = seqB = LatestSeq;
            alpha = 0.0;
            if (m_frameCount < 2)
            {
                return false; // single-frame history is unusable
            }

            double now = Seconds(nowTicks);
            double delaySeconds = m_intervalEstimate + m_latencyEstimate + ExtraDelaySeconds;
            LastDelay = delaySeconds;
            double target = now - delaySeconds;
            if (!m_displayValid)
            {
                m_display = target;
                m_displayValid = true;
            }
            else
            {
                double elapsed = Math.Max(0.0, now - Seconds(m_lastNow));
                double display = m_display + elapsed;
                double error = target - display;
                // Only a lag beyond SnapSeconds jumps; being ahead is only slewed back, so the
                // clock never runs backwards.
                if (error > SnapSeconds)
                {
                    display = target;
                    if (!m_snapping)
                    {
                        SnapCount++;
                    }
                    m_snapping = true;
                }
                else
                {
                    m_snapping = false;
                    // At 8%, a 10 ms draw may shift the clock by at most 0.8 ms toward the target.
                    double allowed = elapsed * MaxSlew;
                    display += Math.Max(-allowed, Math.Min(allowed, error));
                }
                // The display never goes back, even when slew pulls toward an earlier target.
                m_display = Math.Max(m_display, display);
            }

            m_lastNow = nowTicks;

            // Ring index of the oldest held frame; FrameCapacity added keeps the modulo
            // non-negative.
            int oldest = (m_frameHead - m_frameCount + 1 + FrameCapacity) % FrameCapacity;
            double oldestTime = Seconds(m_frameTime[oldest]);
            if (m_display <= oldestTime)
            {
                // Before the oldest held frame: show that frame.
                seqA = seqB = m_frameSeq[oldest];
                return true;
            }
            // Searches newest pair first, since the display usually sits near the latest frames.
            for (int k = m_frameCount - 1; k >= 1; k--)
            {
                int hi = (oldest + k) % FrameCapacity;
                int lo = (oldest + k - 1) % FrameCapacity;
                double hiTime = Seconds(m_frameTime[hi]);
                double loTime = Seconds(m_frameTime[lo]);
                if (m_display >= loTime)
                {
                    if (m_display >= hiTime)
                    {
                        seqA = seqB = m_frameSeq[hi];
                        // Pins the display at the newest frame so it does not run past held
                        // simulation time.
                        m_display = hiTime;
                        HeldDraws++;
                        return true;
                    }

                    seqA = m_frameSeq[lo];
                    seqB = m_frameSeq[hi];
                    // Blend fraction in [0, 1); e.g. 4 ms past a frame in a 16 ms gap gives 0.25.
                    alpha = (m_display - loTime) / (hiTime - loTime);
                    return true;
                }
            }

            seqA = seqB = m_frameSeq[oldest];
            return true;
        }
    }
}
