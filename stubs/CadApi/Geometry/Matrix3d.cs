// Stand-in of the CAD host's geometry API (Itjp.Ijcad.Geometry): 4x4 transformation matrix and coordinate system.
using System;

namespace Itjp.Ijcad.Geometry
{
    // Row-major 4x4 matrix acting on column vectors (translation in the last column); p' = M * p.
    public struct Matrix3d
    {
        private readonly double[] _m; // null = identity, so default(Matrix3d) is the identity

        public Matrix3d(double[] data)
        {
            if (data == null || data.Length != 16)
            {
                throw new ArgumentException("16 values expected", nameof(data));
            }
            _m = (double[])data.Clone();
        }

        private Matrix3d(double[] data, bool own)
        {
            _m = data;
        }

        public static Matrix3d Identity => new Matrix3d();

        public double this[int row, int column] => _m == null ? (row == column ? 1 : 0) : _m[row * 4 + column];

        public static Matrix3d operator *(Matrix3d a, Matrix3d b)
        {
            var r = new double[16];
            for (var i = 0; i < 4; i++)
            {
                for (var j = 0; j < 4; j++)
                {
                    double s = 0;
                    for (var k = 0; k < 4; k++)
                    {
                        s += a[i, k] * b[k, j];
                    }
                    r[i * 4 + j] = s;
                }
            }
            return new Matrix3d(r, true);
        }

        internal Point3d Apply(Point3d p)
        {
            if (_m == null)
            {
                return p;
            }
            double x = _m[0] * p.X + _m[1] * p.Y + _m[2] * p.Z + _m[3];
            double y = _m[4] * p.X + _m[5] * p.Y + _m[6] * p.Z + _m[7];
            double z = _m[8] * p.X + _m[9] * p.Y + _m[10] * p.Z + _m[11];
            double w = _m[12] * p.X + _m[13] * p.Y + _m[14] * p.Z + _m[15];
            return w == 1 || w == 0 ? new Point3d(x, y, z) : new Point3d(x / w, y / w, z / w);
        }

        internal Vector3d Apply(Vector3d v)
        {
            if (_m == null)
            {
                return v;
            }
            return new Vector3d(
                _m[0] * v.X + _m[1] * v.Y + _m[2] * v.Z,
                _m[4] * v.X + _m[5] * v.Y + _m[6] * v.Z,
                _m[8] * v.X + _m[9] * v.Y + _m[10] * v.Z);
        }

        // The world frame as transformed by this matrix.
        public CoordinateSystem3d CoordinateSystem3d =>
            new CoordinateSystem3d(Apply(Point3d.Origin), Apply(Vector3d.XAxis), Apply(Vector3d.YAxis), Apply(Vector3d.ZAxis));

        // Gauss-Jordan elimination with partial pivoting.
        public Matrix3d Inverse()
        {
            var a = new double[16];
            var r = new double[16];
            for (var i = 0; i < 16; i++)
            {
                a[i] = this[i / 4, i % 4];
                r[i] = i / 4 == i % 4 ? 1 : 0;
            }
            for (var c = 0; c < 4; c++)
            {
                var p = c;
                for (var i = c + 1; i < 4; i++)
                {
                    if (Math.Abs(a[i * 4 + c]) > Math.Abs(a[p * 4 + c]))
                    {
                        p = i;
                    }
                }
                if (Math.Abs(a[p * 4 + c]) < 1e-300)
                {
                    throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Singular matrix");
                }
                for (var j = 0; j < 4; j++)
                {
                    (a[c * 4 + j], a[p * 4 + j]) = (a[p * 4 + j], a[c * 4 + j]);
                    (r[c * 4 + j], r[p * 4 + j]) = (r[p * 4 + j], r[c * 4 + j]);
                }
                var d = a[c * 4 + c];
                for (var j = 0; j < 4; j++)
                {
                    a[c * 4 + j] /= d;
                    r[c * 4 + j] /= d;
                }
                for (var i = 0; i < 4; i++)
                {
                    var f = a[i * 4 + c];
                    if (i == c || f == 0)
                    {
                        continue;
                    }
                    for (var j = 0; j < 4; j++)
                    {
                        a[i * 4 + j] -= f * a[c * 4 + j];
                        r[i * 4 + j] -= f * r[c * 4 + j];
                    }
                }
            }
            return new Matrix3d(r, true);
        }

        // Columns: the three axes and the origin.
        private static Matrix3d FromAxes(Point3d o, Vector3d x, Vector3d y, Vector3d z) =>
            new Matrix3d(new[]
            {
                x.X, y.X, z.X, o.X,
                x.Y, y.Y, z.Y, o.Y,
                x.Z, y.Z, z.Z, o.Z,
                0, 0, 0, 1.0
            }, true);

        public static Matrix3d Displacement(Vector3d v) => FromAxes(Point3d.Origin + v, Vector3d.XAxis, Vector3d.YAxis, Vector3d.ZAxis);

        // Right-handed rotation about the axis through center.
        public static Matrix3d Rotation(double angle, Vector3d axis, Point3d center)
        {
            var k = axis.GetNormal();
            double c = Math.Cos(angle), s = Math.Sin(angle), t = 1 - c;
            var x = new Vector3d(c + t * k.X * k.X, t * k.X * k.Y + s * k.Z, t * k.X * k.Z - s * k.Y);
            var y = new Vector3d(t * k.X * k.Y - s * k.Z, c + t * k.Y * k.Y, t * k.Y * k.Z + s * k.X);
            var z = new Vector3d(t * k.X * k.Z + s * k.Y, t * k.Y * k.Z - s * k.X, c + t * k.Z * k.Z);
            var rot = FromAxes(Point3d.Origin, x, y, z);
            return Displacement(center - Point3d.Origin) * rot * Displacement(Point3d.Origin - center);
        }

        // Plane coordinates (X axis by the arbitrary axis rule) to world.
        public static Matrix3d PlaneToWorld(Vector3d normal) => PlaneToWorld(new Plane(Point3d.Origin, normal));

        public static Matrix3d PlaneToWorld(Plane plane) =>
            FromAxes(plane.PointOnPlane, plane.XAxis, plane.YAxis, plane.Normal);

        public static Matrix3d WorldToPlane(Vector3d normal) => PlaneToWorld(normal).Inverse();

        public static Matrix3d WorldToPlane(Plane plane) => PlaneToWorld(plane).Inverse();

        // Parallel projection along direction onto the plane: p' = p - ((p - O).N / (d.N)) d.
        public static Matrix3d Projection(Plane projectionPlane, Vector3d projectDirection)
        {
            var n = projectionPlane.Normal;
            var d = projectDirection;
            var dn = d.DotProduct(n);
            if (Math.Abs(dn) < 1e-12 * d.Length)
            {
                throw new Runtime.Exception(Runtime.ErrorStatus.InvalidInput, "Direction parallel to the plane");
            }
            var k = (projectionPlane.PointOnPlane - Point3d.Origin).DotProduct(n) / dn;
            var r = new double[16];
            double[] dv = { d.X, d.Y, d.Z }, nv = { n.X, n.Y, n.Z };
            for (var i = 0; i < 3; i++)
            {
                for (var j = 0; j < 3; j++)
                {
                    r[i * 4 + j] = (i == j ? 1 : 0) - dv[i] * nv[j] / dn;
                }
                r[i * 4 + 3] = k * dv[i];
            }
            r[15] = 1;
            return new Matrix3d(r, true);
        }
    }

    public struct CoordinateSystem3d
    {
        public CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis)
            : this(origin, xAxis, yAxis, xAxis.CrossProduct(yAxis).GetNormal())
        {
        }

        internal CoordinateSystem3d(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin;
            Xaxis = xAxis;
            Yaxis = yAxis;
            Zaxis = zAxis;
        }

        public Point3d Origin { get; }
        public Vector3d Xaxis { get; }
        public Vector3d Yaxis { get; }
        public Vector3d Zaxis { get; }
    }
}
