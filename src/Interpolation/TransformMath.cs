/*
 * TransformMath interpolates row-vector transform matrices by splitting each into a unit
 * quaternion and three axis scales. Decompose and Compose convert between a matrix and that pair.
 * Interpolate slerps the rotation, lerps scale and translation, then puts the affine column back.
 * When either matrix has a near-zero or NaN axis length or a mirrored basis, Interpolate snaps to
 * the nearer endpoint and RotationAngle reports PI. Translation never passes through the
 * quaternion path and is always blended linearly.
 */
using System;
using VRageMath;

namespace SpaceEngineers.HighFPSFix.Interpolation
{
    // Quaternions, decomposition and pose blending for transform-matrix
    // interpolation, all in plain C#.
    //
    // Convention: ret = x * M, translation in M41..43, bottom row 0 0 0 1.

    internal static class TransformMath
    {
        /// <summary>
        /// This is an inclusive upper bound, in radians, on the angle between two rotations;
        /// Pose.Continuous compares against it.
        /// </summary>
        public const double MaxRotationRadians = Math.PI / 2; // 90 degrees

        public static double Clamp01(double value) => value < 0.0 ? 0.0 : (value > 1.0 ? 1.0 : value);

        // ---- matrices ----

        public static bool Interpolate(ref MatrixD a, ref MatrixD b, double t, out MatrixD result)
        {
            // On failure, t 0.3 returns a and t 0.5 returns b. The false result tells the caller
            // that no blending took place.
            if (!Decompose(ref a, out Quat qa, out Vec sa) || !Decompose(ref b, out Quat qb, out Vec sb))
            {
                result = t < 0.5 ? a : b;
                return false;
            }

            Compose(Quat.Slerp(qa, qb, t), Vec.Lerp(sa, sb, t), out result);
            result.M41 = a.M41 + (b.M41 - a.M41) * t;
            result.M42 = a.M42 + (b.M42 - a.M42) * t;
            result.M43 = a.M43 + (b.M43 - a.M43) * t;
            // This keeps column 4 at 0, 0, 0, 1 whatever the inputs held there.
            result.M14 = result.M24 = result.M34 = 0.0;
            result.M44 = 1.0;
            return true;
        }

        public static bool Interpolate(ref Matrix a, ref Matrix b, double t, out Matrix result)
        {
            // The single-precision overload widens both inputs, runs the double path, and narrows
            // the result back.
            MatrixD da = a, db = b;
            bool decomposed = Interpolate(ref da, ref db, t, out MatrixD d);
            result = d;
            return decomposed;
        }

        public static double RotationAngle(ref MatrixD a, ref MatrixD b)
        {
            // PI exceeds MaxRotationRadians, so a comparison against that limit rejects any matrix
            // that cannot be split.
            if (!Decompose(ref a, out Quat qa, out _) || !Decompose(ref b, out Quat qb, out _))
                return Math.PI;
            double dot = Math.Abs(Quat.Dot(qa, qb));
            return 2.0 * Math.Acos(Math.Min(1.0, dot));
        }

        /// <summary>
        /// Only the translation row is compared; rotation and scale do not affect the distance.
        /// </summary>
        public static double DistanceSquared(ref MatrixD a, ref MatrixD b)
        {
            double dx = b.M41 - a.M41, dy = b.M42 - a.M42, dz = b.M43 - a.M43;
            return dx * dx + dy * dy + dz * dz;
        }

        internal static bool Decompose(ref MatrixD m, out Quat rotation, out Vec scale)
        {
            var x = new Vec(m.M11, m.M12, m.M13);
            var y = new Vec(m.M21, m.M22, m.M23);
            var z = new Vec(m.M31, m.M32, m.M33);
            // Each row is one scaled basis axis, so its length is that axis's scale. Rows (2,0,0),
            // (0,3,0) and (0,0,1) give scale (2,3,1).
            scale = new Vec(x.Length, y.Length, z.Length);
            rotation = new Quat();

            // An axis this short cannot be normalized. Summing the three lengths lets one NaN
            // check cover all of them. On failure, rotation is left as the all-zero default.
            if (scale.X < 1e-9 || scale.Y < 1e-9 || scale.Z < 1e-9 || double.IsNaN(scale.X + scale.Y + scale.Z))
                return false;
            x /= scale.X; y /= scale.Y; z /= scale.Z;
            // A negative triple product means the basis is left-handed.
            if (Vec.Dot(Vec.Cross(x, y), z) < 0.0)
                return false;  // mirroring, which Compose does not reproduce

            rotation = Quat.FromBasis(x, y, z);
            return true;
        }

        internal static void Compose(Quat q, Vec scale, out MatrixD m)
        {
            // This is the standard unit-quaternion rotation, with each row multiplied by its axis
            // scale. The new matrix starts at all zeros, so translation and M44 stay zero until a
            // caller fills them.
            double xx = q.X * q.X, yy = q.Y * q.Y, zz = q.Z * q.Z;
            double xy = q.X * q.Y, xz = q.X * q.Z, yz = q.Y * q.Z;
            double wx = q.W * q.X, wy = q.W * q.Y, wz = q.W * q.Z;

            m = new MatrixD();
            m.M11 = (1.0 - 2.0 * (yy + zz)) * scale.X;
            m.M12 = (2.0 * (xy + wz)) * scale.X;
            m.M13 = (2.0 * (xz - wy)) * scale.X;
            m.M21 = (2.0 * (xy - wz)) * scale.Y;
            m.M22 = (1.0 - 2.0 * (xx + zz)) * scale.Y;
            m.M23 = (2.0 * (yz + wx)) * scale.Y;
            m.M31 = (2.0 * (xz + wy)) * scale.Z;
            m.M32 = (2.0 * (yz - wx)) * scale.Z;
            m.M33 = (1.0 - 2.0 * (xx + yy)) * scale.Z;
        }

        /// <summary>
        /// Vec is a small double-precision 3-vector used only for the decomposition arithmetic.
        /// </summary>
        internal struct Vec
        {
            public double X, Y, Z;
            public Vec(double x, double y, double z) { X = x; Y = y; Z = z; }
            public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
            public static Vec operator /(Vec v, double s) => new Vec(v.X / s, v.Y / s, v.Z / s);
            public static double Dot(Vec a, Vec b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
            public static Vec Cross(Vec a, Vec b) =>
                new Vec(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);
            public static Vec Lerp(Vec a, Vec b, double t) =>
                new Vec(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t, a.Z + (b.Z - a.Z) * t);
        }

        /// <summary>
        /// W is the scalar part, so the identity rotation is (0, 0, 0, 1).
        /// </summary>
        internal struct Quat
        {
            public double X, Y, Z, W;
            public Quat(double x, double y, double z, double w) { X = x; Y = y; Z = z; W = w; }

            public static double Dot(Quat a, Quat b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z + a.W * b.W;

            public static Quat FromBasis(Vec x, Vec y, Vec z)
            {
                // The names read the basis vectors as columns: for example, m10 is the Y component
                // of x.
                double m00 = x.X, m10 = x.Y, m20 = x.Z;
                double m01 = y.X, m11 = y.Y, m21 = y.Z;
                double m02 = z.X, m12 = z.Y, m22 = z.Z;

                double trace = m00 + m11 + m22;
                Quat q;
                // The trace branch is used when the trace is positive; otherwise the branch for
                // the largest diagonal term is used. This keeps s away from zero. The identity
                // matrix has trace 3, giving s = 4, W = 1 and X = Y = Z = 0.
                if (trace > 0.0)
                {
                    double s = Math.Sqrt(trace + 1.0) * 2.0;
                    q = new Quat((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25 * s);
                }
                else if (m00 > m11 && m00 > m22)
                {
                    double s = Math.Sqrt(1.0 + m00 - m11 - m22) * 2.0;
                    q = new Quat(0.25 * s, (m01 + m10) / s, (m20 + m02) / s, (m21 - m12) / s);
                }
                else if (m11 > m22)
                {
                    double s = Math.Sqrt(1.0 + m11 - m00 - m22) * 2.0;
                    q = new Quat((m01 + m10) / s, 0.25 * s, (m21 + m12) / s, (m02 - m20) / s);
                }
                else
                {
                    double s = Math.Sqrt(1.0 + m22 - m00 - m11) * 2.0;
                    q = new Quat((m20 + m02) / s, (m21 + m12) / s, 0.25 * s, (m10 - m01) / s);
                }
                // Normalizing absorbs small errors when the basis is not exactly orthonormal.
                return Normalize(q);
            }

            public static Quat Normalize(Quat q)
            {
                double length = Math.Sqrt(Dot(q, q));
                // A near-zero length cannot be divided by safely, so the identity is returned
                // instead.
                return length < 1e-12 ? new Quat(0.0, 0.0, 0.0, 1.0)
                    : new Quat(q.X / length, q.Y / length, q.Z / length, q.W / length);
            }

            public static Quat Slerp(Quat a, Quat b, double t)
            {
                double dot = Dot(a, b);
                // Negating b gives the same rotation but makes Slerp follow the shorter arc.
                if (dot < 0.0)
                {
                    b = new Quat(-b.X, -b.Y, -b.Z, -b.W);
                    dot = -dot;
                }

                double wa, wb;
                // Near-parallel quaternions make sinTheta tiny. Linear weights are used instead,
                // and the Normalize at the end corrects the length.
                if (dot > 0.9995)
                {
                    wa = 1.0 - t;
                    wb = t;
                }
                else
                {
                    double theta = Math.Acos(dot);
                    double sinTheta = Math.Sin(theta);
                    // These weights keep angular speed constant; at t 0.5 both equal
                    // sin(θ/2)/sinθ.
                    wa = Math.Sin((1.0 - t) * theta) / sinTheta;
                    wb = Math.Sin(t * theta) / sinTheta;
                }
                return Normalize(new Quat(a.X * wa + b.X * wb, a.Y * wa + b.Y * wb,
                    a.Z * wa + b.Z * wb, a.W * wa + b.W * wb));
            }
        }
    }
}
