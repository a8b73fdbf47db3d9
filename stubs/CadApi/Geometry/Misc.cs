// Stand-in of the CAD host's geometry API (Itjp.Ijcad.Geometry): plane, tolerance and scale.
using System;

namespace Itjp.Ijcad.Geometry
{
    public class Plane
    {
        // X axis by the arbitrary axis rule of drawing files (as an entity's OCS).
        public Plane(Point3d origin, Vector3d normal)
        {
            PointOnPlane = origin;
            Normal = normal.GetNormal();
            var wy = Math.Abs(Normal.X) < 1.0 / 64 && Math.Abs(Normal.Y) < 1.0 / 64 ? Vector3d.YAxis : Vector3d.ZAxis;
            XAxis = wy.CrossProduct(Normal).GetNormal();
            YAxis = Normal.CrossProduct(XAxis);
        }

        // X axis along uAxis, normal uAxis x vAxis.
        public Plane(Point3d origin, Vector3d uAxis, Vector3d vAxis)
        {
            PointOnPlane = origin;
            Normal = uAxis.CrossProduct(vAxis).GetNormal();
            XAxis = uAxis.GetNormal();
            YAxis = Normal.CrossProduct(XAxis);
        }

        public Point3d PointOnPlane { get; }
        public Vector3d Normal { get; }
        internal Vector3d XAxis { get; }
        internal Vector3d YAxis { get; }
    }

    public struct Tolerance
    {
        public Tolerance(double equalVector, double equalPoint)
        {
            EqualVector = equalVector;
            EqualPoint = equalPoint;
        }

        public double EqualVector { get; }
        public double EqualPoint { get; }

        public static Tolerance Global { get; } = new Tolerance(1e-10, 1e-10);
    }

    public struct Scale3d
    {
        public Scale3d(double factor) : this(factor, factor, factor)
        {
        }

        public Scale3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        // The same factor in every direction.
        public bool IsProportional()
        {
            var tol = Tolerance.Global.EqualVector * Math.Max(1, Math.Max(Math.Abs(X), Math.Max(Math.Abs(Y), Math.Abs(Z))));
            return Math.Abs(X - Y) <= tol && Math.Abs(X - Z) <= tol;
        }
    }
}
