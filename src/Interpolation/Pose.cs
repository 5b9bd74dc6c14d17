/*
 * Pose pairs a transform matrix with its rotation and per-axis scale, split out once in From so
 * later checks and blends reuse them. Continuous accepts a pair only if both split cleanly, their
 * translations lie within maxDistance of each other, and the rotation between them is at most
 * TransformMath.MaxRotationRadians. Blend slerps rotation, lerps scale and translation, and
 * returns an endpoint unchanged when t is outside (0, 1).
 */
using System;
using VRageMath;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    internal struct Pose
    {
        public MatrixD Matrix;
        public TransformMath.Quat Rotation;
        public TransformMath.Vec Scale;
        public bool Decomposed;  // false for degenerate scale or reflection

        public static Pose From(ref MatrixD matrix)
        {
            var pose = new Pose { Matrix = matrix };
            pose.Decomposed = TransformMath.Decompose(ref matrix, out pose.Rotation, out pose.Scale);
            return pose;
        }

        // True if the two poses may be blended: both decomposed and neither a teleport.
        public static bool Continuous(ref Pose a, ref Pose b, double maxDistance)
        {
            if (!a.Decomposed || !b.Decomposed)
                return false;
            if (TransformMath.DistanceSquared(ref a.Matrix, ref b.Matrix) > maxDistance * maxDistance)
                return false;
            double dot = Math.Abs(TransformMath.Quat.Dot(a.Rotation, b.Rotation));
            // Abs treats q and -q as the same rotation, and Min stops rounding from pushing dot
            // past 1, where Acos gives NaN. For example, dot 0.7071 gives 90 degrees, which the
            // inclusive limit still accepts.
            return 2.0 * Math.Acos(Math.Min(1.0, dot)) <= TransformMath.MaxRotationRadians;
        }

        public static void Blend(ref Pose a, ref Pose b, double t, out MatrixD result)
        {
            if (t <= 0.0)
            {
                result = a.Matrix;
                return;
            }
            if (t >= 1.0)
            {
                result = b.Matrix;
                return;
            }
            TransformMath.Compose(TransformMath.Quat.Slerp(a.Rotation, b.Rotation, t),
                TransformMath.Vec.Lerp(a.Scale, b.Scale, t), out result);
            // Compose leaves translation and M44 at zero, so they are filled in here.
            result.M41 = a.Matrix.M41 + (b.Matrix.M41 - a.Matrix.M41) * t;
            result.M42 = a.Matrix.M42 + (b.Matrix.M42 - a.Matrix.M42) * t;
            result.M43 = a.Matrix.M43 + (b.Matrix.M43 - a.Matrix.M43) * t;
            result.M44 = 1.0;
        }
    }
}
