// Stand-in for the game's VRageMath: vectors and matrices with the game's conventions (row
// vectors, translation in M41..M43, Forward = minus row 3), with only the members the plugin and
// the stand-in game use.
namespace VRageMath;

using System;

public struct Vector3
{
    public float X, Y, Z;

    public Vector3(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public static implicit operator Vector3D(Vector3 v) => new Vector3D(v.X, v.Y, v.Z);

    public static implicit operator Vector3(Vector3D v) => new Vector3((float)v.X, (float)v.Y, (float)v.Z);
}

public struct Vector3D
{
    public double X, Y, Z;

    public static readonly Vector3D Zero = new Vector3D(0, 0, 0);
    public static readonly Vector3D Up = new Vector3D(0, 1, 0);

    public Vector3D(double x, double y, double z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public double Length() => Math.Sqrt(Dot(this, this));

    public static double Dot(Vector3D a, Vector3D b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

    public static Vector3D Cross(Vector3D a, Vector3D b) =>
        new Vector3D(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

    public static Vector3D Normalize(Vector3D v) => v / v.Length();

    public static double DistanceSquared(Vector3D a, Vector3D b) => Dot(a - b, a - b);

    public static Vector3D operator +(Vector3D a, Vector3D b) => new Vector3D(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

    public static Vector3D operator -(Vector3D a, Vector3D b) => new Vector3D(a.X - b.X, a.Y - b.Y, a.Z - b.Z);

    public static Vector3D operator -(Vector3D v) => new Vector3D(-v.X, -v.Y, -v.Z);

    public static Vector3D operator *(Vector3D v, double s) => new Vector3D(v.X * s, v.Y * s, v.Z * s);

    public static Vector3D operator /(Vector3D v, double s) => new Vector3D(v.X / s, v.Y / s, v.Z / s);
}

public struct Matrix
{
    public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

    public static implicit operator MatrixD(Matrix m) => new MatrixD
    {
        M11 = m.M11, M12 = m.M12, M13 = m.M13, M14 = m.M14, M21 = m.M21, M22 = m.M22, M23 = m.M23, M24 = m.M24,
        M31 = m.M31, M32 = m.M32, M33 = m.M33, M34 = m.M34, M41 = m.M41, M42 = m.M42, M43 = m.M43, M44 = m.M44,
    };

    public static implicit operator Matrix(MatrixD m) => new Matrix
    {
        M11 = (float)m.M11, M12 = (float)m.M12, M13 = (float)m.M13, M14 = (float)m.M14,
        M21 = (float)m.M21, M22 = (float)m.M22, M23 = (float)m.M23, M24 = (float)m.M24,
        M31 = (float)m.M31, M32 = (float)m.M32, M33 = (float)m.M33, M34 = (float)m.M34,
        M41 = (float)m.M41, M42 = (float)m.M42, M43 = (float)m.M43, M44 = (float)m.M44,
    };
}

/// <summary>
/// The stub declares no Equals or == of its own, so comparisons such as the tests' Assert.Equal on
/// MatrixD and Vector3D values fall back to the default struct equality, whereas VRageMath's
/// MatrixD and Vector3D define their own.
/// </summary>
public struct MatrixD
{
    public double M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;

    public static readonly MatrixD Identity = new MatrixD { M11 = 1, M22 = 1, M33 = 1, M44 = 1 };

    public Vector3D Right => new Vector3D(M11, M12, M13);

    public Vector3D Up => new Vector3D(M21, M22, M23);

    public Vector3D Forward => new Vector3D(-M31, -M32, -M33);

    public Vector3D Translation
    {
        get => new Vector3D(M41, M42, M43);
        set
        {
            M41 = value.X;
            M42 = value.Y;
            M43 = value.Z;
        }
    }

    // Rows: right, up, backward, position.
    public static MatrixD CreateWorld(Vector3D position, Vector3D forward, Vector3D up)
    {
        Vector3D back = -Vector3D.Normalize(forward);
        Vector3D right = Vector3D.Normalize(Vector3D.Cross(up, back));
        Vector3D trueUp = Vector3D.Cross(back, right);
        return new MatrixD
        {
            M11 = right.X, M12 = right.Y, M13 = right.Z,
            M21 = trueUp.X, M22 = trueUp.Y, M23 = trueUp.Z,
            M31 = back.X, M32 = back.Y, M33 = back.Z,
            M41 = position.X, M42 = position.Y, M43 = position.Z, M44 = 1,
        };
    }

    // Right-handed rotation by angle radians about a unit axis, for row vectors (v * M).
    public static MatrixD CreateFromAxisAngle(Vector3D axis, double angle)
    {
        double x = axis.X, y = axis.Y, z = axis.Z, s = Math.Sin(angle), c = Math.Cos(angle), t = 1 - c;
        return new MatrixD
        {
            M11 = c + x * x * t, M12 = x * y * t + z * s, M13 = x * z * t - y * s,
            M21 = x * y * t - z * s, M22 = c + y * y * t, M23 = y * z * t + x * s,
            M31 = x * z * t + y * s, M32 = y * z * t - x * s, M33 = c + z * z * t,
            M44 = 1,
        };
    }

    public static MatrixD operator *(MatrixD a, MatrixD b)
    {
        double[] x = a.ToArray(), y = b.ToArray(), r = new double[16];
        for (int row = 0; row < 4; row++)
        {
            for (int column = 0; column < 4; column++)
            {
                for (int k = 0; k < 4; k++)
                {
                    r[row * 4 + column] += x[row * 4 + k] * y[k * 4 + column];
                }
            }
        }

        return FromArray(r);
    }

    // Gauss-Jordan elimination with partial pivoting; a singular matrix gives NaNs, as dividing
    // by a zero pivot does.
    public static MatrixD Invert(MatrixD matrix)
    {
        double[] m = matrix.ToArray(), r = Identity.ToArray();
        for (int column = 0; column < 4; column++)
        {
            int pivot = column;
            for (int row = column + 1; row < 4; row++)
            {
                if (Math.Abs(m[row * 4 + column]) > Math.Abs(m[pivot * 4 + column]))
                {
                    pivot = row;
                }
            }

            for (int k = 0; k < 4; k++)
            {
                (m[column * 4 + k], m[pivot * 4 + k]) = (m[pivot * 4 + k], m[column * 4 + k]);
                (r[column * 4 + k], r[pivot * 4 + k]) = (r[pivot * 4 + k], r[column * 4 + k]);
            }

            double scale = 1 / m[column * 4 + column];
            for (int k = 0; k < 4; k++)
            {
                m[column * 4 + k] *= scale;
                r[column * 4 + k] *= scale;
            }

            for (int row = 0; row < 4; row++)
            {
                double factor = m[row * 4 + column];
                if (row == column || factor == 0)
                {
                    continue;
                }

                for (int k = 0; k < 4; k++)
                {
                    m[row * 4 + k] -= factor * m[column * 4 + k];
                    r[row * 4 + k] -= factor * r[column * 4 + k];
                }
            }
        }

        return FromArray(r);
    }

    private double[] ToArray() =>
        new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };

    private static MatrixD FromArray(double[] r) => new MatrixD
    {
        M11 = r[0], M12 = r[1], M13 = r[2], M14 = r[3], M21 = r[4], M22 = r[5], M23 = r[6], M24 = r[7],
        M31 = r[8], M32 = r[9], M33 = r[10], M34 = r[11], M41 = r[12], M42 = r[13], M43 = r[14], M44 = r[15],
    };
}
