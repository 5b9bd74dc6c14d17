namespace SpaceEngineers.HighFPSFix.Interpolation
{
    /// <summary>
    /// The four latest samples of one kind, keyed by simulation frame, each
    /// marked when a cut began with it.
    /// </summary>
    internal sealed class SampleRing<T>
    {
        public const int Capacity = 4;

        private readonly long[] m_seq = new long[Capacity];
        private readonly T[] m_value = new T[Capacity];
        private readonly bool[] m_cut = new bool[Capacity];
        private int m_head = -1;

        public int Count { get; private set; }

        /// <summary>
        /// long.MinValue for an empty ring sorts before any real sequence.
        /// </summary>
        public long LatestSeq => Count == 0 ? long.MinValue : m_seq[m_head];

        /// <summary>
        /// Valid only when Count is above zero; m_head is -1 otherwise.
        /// </summary>
        public ref T Latest => ref m_value[m_head];

        public void Clear()
        {
            Count = 0;
            m_head = -1;
        }

        /// <summary>
        /// Stores one sample. A capture of the same simulation frame overwrites
        /// in place. <paramref name="cut"/> marks the frame a cut was observed on;
        /// the first sample after a clear is always marked.
        /// </summary>
        public ref T Push(long seq, bool cut)
        {
            // Recapturing the same frame merges cut flags so a cut seen on either capture is kept.
            if (Count > 0 && m_seq[m_head] == seq)
            {
                m_cut[m_head] |= cut;
                return ref m_value[m_head];
            }
            m_head = (m_head + 1) % Capacity;
            m_seq[m_head] = seq;
            // The first sample after a clear starts a new run, so nothing before it may be blended
            // with it.
            m_cut[m_head] = cut || Count == 0;
            if (Count < Capacity)
            {
                Count++;
            }
            return ref m_value[m_head];
        }

        /// <summary>Newest sample at or before the given simulation frame, or -1.</summary>
        public int IndexAt(long seq)
        {
            // Walks newest to oldest; returns -1 when every held sample is newer than seq.
            for (int k = 0; k < Count; k++)
            {
                int index = (m_head - k + Capacity) % Capacity;
                if (m_seq[index] <= seq)
                {
                    return index;
                }
            }
            return -1;
        }

        public int OldestIndex => Count == 0 ? -1 : (m_head - Count + 1 + Capacity) % Capacity;

        public ref T At(int index) => ref m_value[index];
        public long SeqAt(int index) => m_seq[index];

        /// <summary>
        /// True when a cut intervened over (from, to]: the samples between two
        /// frames then belong to different runs and must not be blended.
        /// </summary>
        public bool CutBetween(int from, int to)
        {
            if (from == to)
            {
                return false;
            }
            // Walks back from to, excluding from: a cut on from itself only begins the run that
            // reaches to.
            for (int i = to; i != from; i = (i - 1 + Capacity) % Capacity)
            {
                if (m_cut[i])
                {
                    return true;
                }
            }
            return false;
        }
    }
}
