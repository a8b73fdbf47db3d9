// Stand-in of the CAD host's geometry API (Itjp.Ijcad.Geometry): points and the point collection.
using System;
using System.Collections.ObjectModel;
using System.Globalization;

namespace Itjp.Ijcad.Geometry
{
    /// <summary>
    /// Point value types for the geometry API: Point3d adds and subtracts vectors, tests closeness
    /// by distance against the global tolerance, projects onto a plane's own axes, and prints
    /// "(x,y,z)" with fifteen significant digits in invariant culture.
    /// </summary>
    public struct Point2d
    {
        public Point2d(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; }
        public double Y { get; }

        public override string ToString() => "(" + Point3d.Fmt(X) + "," + Point3d.Fmt(Y) + ")";
    }

    public struct Point3d : IEquatable<Point3d>
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        public static Point3d operator +(Point3d p, Vector3d v) => new Point3d(p.X + v.X, p.Y + v.Y, p.Z + v.Z);
        public static Point3d operator -(Point3d p, Vector3d v) => new Point3d(p.X - v.X, p.Y - v.Y, p.Z - v.Z);
        public static Vector3d operator -(Point3d a, Point3d b) => new Vector3d(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static bool operator ==(Point3d a, Point3d b) => a.Equals(b);
        public static bool operator !=(Point3d a, Point3d b) => !a.Equals(b);

        public double DistanceTo(Point3d p) => (p - this).Length;

        public Vector3d GetVectorTo(Point3d p) => p - this;

        public Point3d TransformBy(Matrix3d m) => m.Apply(this);

        public Point3d RotateBy(double angle, Vector3d axis, Point3d center) =>
            TransformBy(Matrix3d.Rotation(angle, axis, center));

        public bool IsEqualTo(Point3d p) => IsEqualTo(p, Tolerance.Global);

        public bool IsEqualTo(Point3d p, Tolerance tol) => DistanceTo(p) <= tol.EqualPoint;

        // Coordinates in the plane's own axes (origin = the plane's point).
        public Point2d Convert2d(Plane plane)
        {
            var v = this - plane.PointOnPlane;
            return new Point2d(v.DotProduct(plane.XAxis), v.DotProduct(plane.YAxis));
        }

        public bool Equals(Point3d p) => X == p.X && Y == p.Y && Z == p.Z;
        public override bool Equals(object obj) => obj is Point3d p && Equals(p);
        public override int GetHashCode() => X.GetHashCode() ^ (Y.GetHashCode() * 397) ^ (Z.GetHashCode() * 7919);

        // "(x,y,z)", invariant culture, no spaces: the plug-in parses it back.
        public override string ToString() => "(" + Fmt(X) + "," + Fmt(Y) + "," + Fmt(Z) + ")";

        internal static string Fmt(double d) => (d + 0.0).ToString("G15", CultureInfo.InvariantCulture);
    }

    public class Point3dCollection : Collection<Point3d>
    {
    }
}
