// Stand-in of the CAD host's geometry API (Itjp.Ijcad.Geometry): lines, segments, circular arcs and points on them.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Itjp.Ijcad.Geometry
{
    public class PointOnCurve3d
    {
        public PointOnCurve3d(Point3d point, double parameter)
        {
            Point = point;
            Parameter = parameter;
        }

        public Point3d Point { get; }
        public double Parameter { get; }
    }

    public abstract class Curve3d : IDisposable
    {
        // Distance within which points count as on a curve or as touching.
        internal const double Eps = 1e-8;

        public abstract Point3d StartPoint { get; }
        public abstract Point3d EndPoint { get; }

        public abstract PointOnCurve3d GetClosestPointTo(Point3d point);

        public abstract Curve3d TransformBy(Matrix3d transform);

        // The pair of nearest points: this curve's first, then the other's.
        public PointOnCurve3d[] GetClosestPointTo(Curve3d other)
        {
            if (this is LinearEntity3d a && other is LinearEntity3d b)
            {
                return LinearEntity3d.Closest(a, b);
            }
            if (this is CircularArc3d arc)
            {
                return arc.ClosestTo(other);
            }
            var r = other.GetClosestPointTo(this);
            return new[] { r[1], r[0] };
        }

        // The intersection points, or null where there are none.
        public Point3d[] IntersectWith(Curve3d other)
        {
            IEnumerable<Point3d> r;
            if (this is LinearEntity3d a && other is LinearEntity3d b)
            {
                r = LinearEntity3d.Intersect(a, b);
            }
            else if (this is CircularArc3d c && other is CircularArc3d d)
            {
                r = c.Intersect(d);
            }
            else if (this is CircularArc3d c2 && other is LinearEntity3d l2)
            {
                r = c2.Intersect(l2);
            }
            else if (other is CircularArc3d c3 && this is LinearEntity3d l3)
            {
                r = c3.Intersect(l3);
            }
            else
            {
                // Any other pairing of curve kinds gives null here, as if the curves never met,
                // while the host computes intersections for every pair of curve types.
                return null;
            }
            var list = r.ToList();
            return list.Count == 0 ? null : list.ToArray();
        }

        /// <summary>
        /// Frees nothing in this stub, while the host's geometry objects wrap native objects that
        /// Dispose releases.
        /// </summary>
        public void Dispose()
        {
        }
    }

    // Base + t * Dir; a segment has t in [0, 1].
    public abstract class LinearEntity3d : Curve3d
    {
        internal Point3d Base;
        internal Vector3d Dir;
        internal bool Bounded;

        public Vector3d Direction => Dir.GetNormal();

        public override Point3d StartPoint => Base;
        public override Point3d EndPoint => Base + Dir;

        internal Point3d At(double t) => Base + Dir * t;

        internal double Clamp(double t) => Bounded ? Math.Max(0, Math.Min(1, t)) : t;

        internal double ParamOf(Point3d p)
        {
            var dd = Dir.DotProduct(Dir);
            return dd == 0 ? 0 : (p - Base).DotProduct(Dir) / dd;
        }

        internal bool InRange(double t) => !Bounded || (t * Dir.Length >= -Eps && (t - 1) * Dir.Length <= Eps);

        public override PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            var t = Clamp(ParamOf(point));
            return new PointOnCurve3d(At(t), t);
        }

        public override Curve3d TransformBy(Matrix3d transform)
        {
            var end = At(1).TransformBy(transform);
            Base = Base.TransformBy(transform);
            Dir = end - Base;
            return this;
        }

        // Minimum of |a(s) - b(t)| over both parameter ranges (a convex problem: clamp, solve, clamp).
        internal static PointOnCurve3d[] Closest(LinearEntity3d a, LinearEntity3d b)
        {
            var r = a.Base - b.Base;
            double aa = a.Dir.DotProduct(a.Dir), ee = b.Dir.DotProduct(b.Dir), f = b.Dir.DotProduct(r);
            double s, t;
            if (aa == 0 && ee == 0)
            {
                s = t = 0;
            }
            else if (aa == 0)
            {
                s = 0;
                t = b.Clamp(f / ee);
            }
            else if (ee == 0)
            {
                t = 0;
                s = a.Clamp(-a.Dir.DotProduct(r) / aa);
            }
            else
            {
                double c = a.Dir.DotProduct(r), bb = a.Dir.DotProduct(b.Dir), den = aa * ee - bb * bb;
                s = den > 1e-12 * aa * ee ? a.Clamp((bb * f - c * ee) / den) : a.Clamp(0);
                t = (bb * s + f) / ee;
                if (b.Clamp(t) != t)
                {
                    t = b.Clamp(t);
                    s = a.Clamp((t * bb - c) / aa);
                }
            }
            return new[] { new PointOnCurve3d(a.At(s), s), new PointOnCurve3d(b.At(t), t) };
        }

        internal static IEnumerable<Point3d> Intersect(LinearEntity3d a, LinearEntity3d b)
        {
            var r = a.Base - b.Base;
            double aa = a.Dir.DotProduct(a.Dir), ee = b.Dir.DotProduct(b.Dir), bb = a.Dir.DotProduct(b.Dir);
            double c = a.Dir.DotProduct(r), f = b.Dir.DotProduct(r), den = aa * ee - bb * bb;
            if (aa == 0 || ee == 0 || den <= 1e-12 * aa * ee)
            {
                yield break;
            }
            double s = (bb * f - c * ee) / den, t = (aa * f - bb * c) / den;
            Point3d p = a.At(s), q = b.At(t);
            if (p.DistanceTo(q) <= Eps && a.InRange(s) && b.InRange(t))
            {
                yield return p + (q - p) / 2;
            }
        }
    }

    // Infinite line.
    public class Line3d : LinearEntity3d
    {
        public Line3d(Point3d point, Vector3d vector)
        {
            Base = point;
            Dir = vector.GetNormal();
        }

        public Line3d(Point3d point1, Point3d point2) : this(point1, point2 - point1)
        {
        }

        public Point3d PointOnLine => Base;
    }

    public class LineSegment3d : LinearEntity3d
    {
        public LineSegment3d(Point3d startPoint, Point3d endPoint)
        {
            Base = startPoint;
            Dir = endPoint - startPoint;
            Bounded = true;
        }

        public Point3d MidPoint => At(0.5);

        public double Length => Dir.Length;

        // extend: the closest point on the infinite line through the segment.
        public PointOnCurve3d GetClosestPointTo(Point3d point, bool extend)
        {
            var t = ParamOf(point);
            t = extend ? t : Clamp(t);
            return new PointOnCurve3d(At(t), t);
        }
    }

    // Full circle, or arc from StartAngle to EndAngle counter-clockwise about Normal, angles measured
    // from ReferenceVector. Parameters are angles.
    public class CircularArc3d : Curve3d
    {
        private const double TwoPi = 2 * Math.PI;

        public CircularArc3d(Point3d center, Vector3d normal, double radius)
            : this(center, normal, new Plane(Point3d.Origin, normal).XAxis, radius, 0, TwoPi)
        {
        }

        public CircularArc3d(Point3d center, Vector3d normal, Vector3d referenceVector, double radius,
            double startAngle, double endAngle)
        {
            Center = center;
            Normal = normal.GetNormal();
            ReferenceVector = (referenceVector - Normal * referenceVector.DotProduct(Normal)).GetNormal();
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; private set; }
        public Vector3d Normal { get; private set; }
        public Vector3d ReferenceVector { get; private set; }
        public double Radius { get; private set; }
        public double StartAngle { get; }
        public double EndAngle { get; }

        public override Point3d StartPoint => PointAt(StartAngle);
        public override Point3d EndPoint => PointAt(EndAngle);

        // Counter-clockwise span from start to end, in (0, 2pi].
        internal double Sweep
        {
            get
            {
                var s = Norm(EndAngle - StartAngle);
                return s == 0 && EndAngle != StartAngle ? TwoPi : s;
            }
        }

        private static double Norm(double a)
        {
            a %= TwoPi;
            return a < 0 ? a + TwoPi : a;
        }

        internal Point3d PointAt(double angle) =>
            Center + (ReferenceVector * Math.Cos(angle) + Normal.CrossProduct(ReferenceVector) * Math.Sin(angle)) * Radius;

        private double AngleOf(Point3d p)
        {
            var v = p - Center;
            return Norm(Math.Atan2(v.DotProduct(Normal.CrossProduct(ReferenceVector)), v.DotProduct(ReferenceVector)));
        }

        // The angle as a parameter in [StartAngle, StartAngle + Sweep], or NaN when off the arc.
        private double ParamOf(double angle, double tol)
        {
            var d = Norm(angle - StartAngle);
            if (d <= Sweep + tol)
            {
                return StartAngle + Math.Min(d, Sweep);
            }
            return TwoPi - d <= tol ? StartAngle : double.NaN;
        }

        public override PointOnCurve3d GetClosestPointTo(Point3d point)
        {
            var v = point - Center;
            v -= Normal * v.DotProduct(Normal);
            var a = v.Length == 0 ? StartAngle : AngleOf(point);
            var t = ParamOf(a, 0);
            if (double.IsNaN(t))
            {
                t = point.DistanceTo(StartPoint) <= point.DistanceTo(EndPoint) ? StartAngle : StartAngle + Sweep;
            }
            return new PointOnCurve3d(PointAt(t), t);
        }

        public override Curve3d TransformBy(Matrix3d transform)
        {
            var x = ReferenceVector.TransformBy(transform);
            var y = Normal.CrossProduct(ReferenceVector).TransformBy(transform);
            Center = Center.TransformBy(transform);
            Radius *= x.Length;
            Normal = x.CrossProduct(y).GetNormal();
            ReferenceVector = x.GetNormal();
            return this;
        }

        // Sample the arc, then refine the best sample by golden-section search.
        internal PointOnCurve3d[] ClosestTo(Curve3d other)
        {
            double Dist(double a) => other.GetClosestPointTo(PointAt(a)).Point.DistanceTo(PointAt(a));
            var sweep = Sweep;
            var n = Math.Max(16, (int)(720 * sweep / TwoPi));
            double step = sweep / n, best = StartAngle, bestD = double.MaxValue;
            for (var i = 0; i <= n; i++)
            {
                var a = StartAngle + step * i;
                var d = Dist(a);
                if (d < bestD)
                {
                    bestD = d;
                    best = a;
                }
            }
            double lo = best - step, hi = best + step;
            if (sweep < TwoPi)
            {
                lo = Math.Max(lo, StartAngle);
                hi = Math.Min(hi, StartAngle + sweep);
            }
            var g = (Math.Sqrt(5) - 1) / 2;
            double x1 = hi - g * (hi - lo), x2 = lo + g * (hi - lo), d1 = Dist(x1), d2 = Dist(x2);
            for (var i = 0; i < 100 && hi - lo > 1e-15; i++)
            {
                if (d1 <= d2)
                {
                    hi = x2;
                    x2 = x1;
                    d2 = d1;
                    x1 = hi - g * (hi - lo);
                    d1 = Dist(x1);
                }
                else
                {
                    lo = x1;
                    x1 = x2;
                    d1 = d2;
                    x2 = lo + g * (hi - lo);
                    d2 = Dist(x2);
                }
            }
            var m = (lo + hi) / 2;
            if (Dist(m) > bestD)
            {
                m = best;
            }
            return new[] { new PointOnCurve3d(PointAt(m), m), other.GetClosestPointTo(PointAt(m)) };
        }

        private bool OnArc(Point3d p) => Radius == 0 || !double.IsNaN(ParamOf(AngleOf(p), Eps / Radius));

        internal IEnumerable<Point3d> Intersect(LinearEntity3d line)
        {
            var pts = new List<Point3d>();
            var dn = line.Dir.DotProduct(Normal);
            if (Math.Abs(dn) <= 1e-12 * line.Dir.Length)
            {
                if (Math.Abs((line.Base - Center).DotProduct(Normal)) <= Eps)
                {
                    // In the plane: foot of the centre on the line, then +/- the half chord.
                    var foot = line.At(line.ParamOf(Center));
                    var h = foot.DistanceTo(Center);
                    if (Math.Abs(h - Radius) <= Eps)
                    {
                        pts.Add(foot);
                    }
                    else if (h < Radius)
                    {
                        var half = Math.Sqrt(Radius * Radius - h * h) * line.Direction;
                        pts.Add(foot - half);
                        pts.Add(foot + half);
                    }
                }
            }
            else
            {
                var p = line.At((Center - line.Base).DotProduct(Normal) / dn);
                if (Math.Abs(p.DistanceTo(Center) - Radius) <= Eps)
                {
                    pts.Add(p);
                }
            }
            return pts.Where(p => line.InRange(line.ParamOf(p)) && OnArc(p));
        }

        // Coplanar circles only.
        internal IEnumerable<Point3d> Intersect(CircularArc3d other)
        {
            var pts = new List<Point3d>();
            var v = other.Center - Center;
            if (Normal.IsParallelTo(other.Normal) && Math.Abs(v.DotProduct(Normal)) <= Eps)
            {
                double d = v.Length, r1 = Radius, r2 = other.Radius;
                if (d > Eps && d <= r1 + r2 + Eps && d >= Math.Abs(r1 - r2) - Eps)
                {
                    var u = v / d;
                    var x = (d * d + r1 * r1 - r2 * r2) / (2 * d);
                    if (Math.Abs(d - r1 - r2) <= Eps || Math.Abs(d - Math.Abs(r1 - r2)) <= Eps)
                    {
                        pts.Add(Center + u * x);
                    }
                    else
                    {
                        var h = Math.Sqrt(Math.Max(0, r1 * r1 - x * x)) * Normal.CrossProduct(u);
                        pts.Add(Center + u * x + h);
                        pts.Add(Center + u * x - h);
                    }
                }
            }
            return pts.Where(p => OnArc(p) && other.OnArc(p));
        }
    }
}
