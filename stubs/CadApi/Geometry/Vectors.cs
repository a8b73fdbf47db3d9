// Stand-in of the CAD host's geometry API (Itjp.Ijcad.Geometry): 2D and 3D vectors.
using System;

namespace Itjp.Ijcad.Geometry
{
    /// <summary>
    /// Vector value types for the geometry API: Vector3d gives the usual arithmetic, dot and cross
    /// products, angles from atan2 of the cross length and the dot product, parallel and equality
    /// tests against the global tolerance, and angles and 2D coordinates in a plane's own axes,
    /// while rotation and transformation go through Matrix3d.
    /// </summary>
    public struct Vector2d
    {
        public Vector2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }
        public double Length => Math.Sqrt(X * X + Y * Y);
    }

    public struct Vector3d : IEquatable<Vector3d>
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Vector3d XAxis => new Vector3d(1, 0, 0);
        public static Vector3d YAxis => new Vector3d(0, 1, 0);
        public static Vector3d ZAxis => new Vector3d(0, 0, 1);

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static Vector3d operator -(Vector3d a, Vector3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static Vector3d operator -(Vector3d a) => new Vector3d(-a.X, -a.Y, -a.Z);
        public static Vector3d operator *(Vector3d a, double s) => new Vector3d(a.X * s, a.Y * s, a.Z * s);
        public static Vector3d operator *(double s, Vector3d a) => a * s;
        public static Vector3d operator /(Vector3d a, double s) => new Vector3d(a.X / s, a.Y / s, a.Z / s);
        public static bool operator ==(Vector3d a, Vector3d b) => a.Equals(b);
        public static bool operator !=(Vector3d a, Vector3d b) => !a.Equals(b);

        // A zero vector stays zero.
        public Vector3d GetNormal()
        {
            var len = Length;
            return len == 0 ? this : this / len;
        }

        public Vector3d Negate() => -this;

        public double DotProduct(Vector3d v) => X * v.X + Y * v.Y + Z * v.Z;

        public Vector3d CrossProduct(Vector3d v) =>
            new Vector3d(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);

        // Unsigned angle in [0, pi].
        public double GetAngleTo(Vector3d v) => Math.Atan2(CrossProduct(v).Length, DotProduct(v));

        // Counter-clockwise angle about refAxis, in [0, 2pi).
        public double GetAngleTo(Vector3d v, Vector3d referenceAxis)
        {
            var a = GetAngleTo(v);
            if (CrossProduct(v).DotProduct(referenceAxis) < 0)
            {
                a = 2 * Math.PI - a;
            }
            return a >= 2 * Math.PI ? 0 : a;
        }

        // Right-handed rotation about axis.
        public Vector3d RotateBy(double angle, Vector3d axis) =>
            TransformBy(Matrix3d.Rotation(angle, axis, Point3d.Origin));

        public Vector3d TransformBy(Matrix3d m) => m.Apply(this);

        public bool IsParallelTo(Vector3d v) => IsParallelTo(v, Tolerance.Global);

        public bool IsParallelTo(Vector3d v, Tolerance tol)
        {
            var a = GetNormal();
            var b = v.GetNormal();
            return a.Length > 0 && b.Length > 0 && a.CrossProduct(b).Length <= tol.EqualVector;
        }

        public bool IsZeroLength() => Length <= Tolerance.Global.EqualVector;

        public bool IsEqualTo(Vector3d v) => IsEqualTo(v, Tolerance.Global);

        public bool IsEqualTo(Vector3d v, Tolerance tol) => (this - v).Length <= tol.EqualVector;

        // Angle of the vector in the plane, from the plane's X axis about its normal, in [0, 2pi).
        public double AngleOnPlane(Plane plane)
        {
            var a = Math.Atan2(DotProduct(plane.YAxis), DotProduct(plane.XAxis));
            return a < 0 ? a + 2 * Math.PI : a;
        }

        public Vector2d Convert2d(Plane plane) => new Vector2d(DotProduct(plane.XAxis), DotProduct(plane.YAxis));

        public bool Equals(Vector3d v) => X == v.X && Y == v.Y && Z == v.Z;
        public override bool Equals(object obj) => obj is Vector3d v && Equals(v);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);
        public override string ToString() => "(" + Point3d.Fmt(X) + "," + Point3d.Fmt(Y) + "," + Point3d.Fmt(Z) + ")";
    }
}
