/*
 * Holds one tick's mouse-look input: timestamp, raw counts, view mode, up vector, owners.
 */
using VRageMath;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    internal struct TickInfo
    {
        public long Timestamp;
        public long CountsX;          // raw mouse counts this tick
        public long CountsY;
        public bool FirstPerson;
        public Vector3D Up;
        public uint[] Owners;
    }
}
