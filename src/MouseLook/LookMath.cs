using System;
using VRageMath;

namespace SpaceEngineers.HighFPSFix.MouseLook
{
    /// <summary>
    /// Yaw and pitch of a view measured against an up vector, and the lead rotation built from
    /// them, so that measuring a view turned by the rotation gives the same yaw and pitch back.
    /// </summary>
    internal static class LookMath
    {
        /// <summary>Radians above the plane normal to up.</summary>
        public static double Elevation(Vector3D forward, Vector3D up)
        {
            double sine = Vector3D.Dot(forward, up) / (forward.Length() * up.Length());
            // Rounding may put the sine just past 1.
            return Math.Asin(Math.Max(-1.0, Math.Min(1.0, sine)));
        }

        /// <summary>
        /// Yaw: the signed angle about up (right-hand rule) that takes the previous right to the
        /// right, both flattened onto the plane normal to up. Pitch: the change of elevation.
        /// </summary>
        public static void MeasureTurn(Vector3D previousRight, Vector3D right, Vector3D previousForward,
            Vector3D forward, Vector3D up, out double yaw, out double pitch)
        {
            Vector3D axis = Vector3D.Normalize(up);
            Vector3D from = previousRight - axis * Vector3D.Dot(previousRight, axis);
            Vector3D to = right - axis * Vector3D.Dot(right, axis);
            yaw = Math.Atan2(Vector3D.Dot(Vector3D.Cross(from, to), axis), Vector3D.Dot(from, to));
            pitch = Elevation(forward, up) - Elevation(previousForward, up);
        }

        /// <summary>Pitch about right, then yaw about up, with MeasureTurn's signs.</summary>
        public static MatrixD LeadRotation(Vector3D right, Vector3D up, double yaw, double pitch)
        {
            return MatrixD.CreateFromAxisAngle(Vector3D.Normalize(right), pitch)
                * MatrixD.CreateFromAxisAngle(Vector3D.Normalize(up), yaw);
        }

        /// <summary>The world matrix turned by the rotation about the pivot.</summary>
        public static MatrixD RotateAbout(ref MatrixD world, ref MatrixD rotation, Vector3D pivot)
        {
            MatrixD result = world;
            result.Translation = world.Translation - pivot;
            result *= rotation;
            result.Translation += pivot;
            return result;
        }
    }
}
