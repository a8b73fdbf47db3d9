// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): dimensions, measured from their points.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Itjp.Ijcad.Colors;
using Itjp.Ijcad.Geometry;

namespace Itjp.Ijcad.DatabaseServices
{
    // Points in world coordinates; angles in the plane of Normal from its OCS X axis.
    public abstract class Dimension : Entity
    {
        protected Dimension(string dimensionText, ObjectId dimensionStyle)
        {
            DimensionText = dimensionText ?? "";
            DimensionStyle = dimensionStyle;
            // Style values are copied once at construction, so later edits to the style do not
            // reach this dimension. In the host, a dimension without overrides follows later
            // changes to its style.
            if (dimensionStyle.Object is DimStyleTableRecord style)
            {
                SetDimstyleData(style);
            }
        }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public double Elevation { get; set; }

        // Minus the angle of the dimension's horizontal direction.
        public double HorizontalRotation { get; set; }

        public double TextRotation { get; set; }

        public string DimensionText { get; set; }

        public ObjectId DimensionStyle { get; set; }

        public int Dimdec { get; set; } = 4;

        public int Dimadec { get; set; }

        public int Dimaunit { get; set; }

        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        public int Dimtmove { get; set; }

        // Radians for the angular kinds.
        public abstract double Measurement { get; }

        internal virtual bool IsAngular => false;

        internal override Vector3d EcsNormal => Normal;

        // Style decimals (angles in degrees), put in place of "<>" in the given text.
        public string FormatMeasurement(double measurement, string dimensionText)
        {
            // Only fixed decimals with a period are applied here. The host's FormatMeasurement
            // also applies the style's unit format, zero suppression and separators.
            var value = IsAngular
                ? (measurement * 180 / Math.PI).ToString("F" + Dimadec, CultureInfo.InvariantCulture)
                : measurement.ToString("F" + Dimdec, CultureInfo.InvariantCulture);
            return string.IsNullOrEmpty(dimensionText) ? value : dimensionText.Replace("<>", value);
        }

        public DimStyleTableRecord GetDimstyleData()
        {
            // Only these five settings are carried over. The host's copy holds every dimension
            // variable of the dimension.
            return new DimStyleTableRecord
            {
                Name = (DimensionStyle.Object as DimStyleTableRecord)?.Name,
                Dimdec = Dimdec,
                Dimadec = Dimadec,
                Dimaunit = Dimaunit,
                Dimclre = Dimclre,
                Dimtmove = Dimtmove
            };
        }

        public void SetDimstyleData(DimStyleTableRecord style)
        {
            Dimdec = style.Dimdec;
            Dimadec = style.Dimadec;
            Dimaunit = style.Dimaunit;
            Dimclre = style.Dimclre;
            Dimtmove = style.Dimtmove;
        }

        // Also the drawing's current dimension style.
        public override void SetDatabaseDefaults()
        {
            base.SetDatabaseDefaults();
            DimensionStyle = WorkingDatabase.Dimstyle;
            SetDimstyleData((DimStyleTableRecord)DimensionStyle.Object);
        }

        public override void TransformBy(Matrix3d transform)
        {
            var n = Ocs.Normal(Normal, transform);
            HorizontalRotation = -Ocs.Turn(-HorizontalRotation, Normal, n, transform);
            Move(transform, n);
            Normal = n;
        }

        // Moves the defining points (Normal is still the old one).
        internal abstract void Move(Matrix3d transform, Vector3d newNormal);

        internal abstract string Points();

        internal override string DxfName => "DIMENSION";

        internal override string Describe()
        {
            return Points() + " Measurement " + (IsAngular ? Ocs.Deg(Measurement) : Ocs.F(Measurement));
        }

        // The point where a line from the centre through p meets the circle of the given radius.
        internal Point3d OnCircle(Point3d center, Point3d p, double radius)
        {
            var v = p - center;
            return center + (v - Normal * v.DotProduct(Normal)).GetNormal() * radius;
        }

        internal double InPlaneDistance(Point3d a, Point3d b)
        {
            var v = b - a;
            return (v - Normal * v.DotProduct(Normal)).Length;
        }
    }

    // Measures along the direction at Rotation.
    public class RotatedDimension : Dimension
    {
        public RotatedDimension() : this(0, Point3d.Origin, Point3d.Origin, Point3d.Origin, "", ObjectId.Null)
        {
        }

        public RotatedDimension(double rotation, Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint,
            string dimensionText, ObjectId dimensionStyle) : base(dimensionText, dimensionStyle)
        {
            Rotation = rotation;
            XLine1Point = line1Point;
            XLine2Point = line2Point;
            DimLinePoint = dimensionLinePoint;
        }

        public double Rotation { get; set; }

        public Point3d XLine1Point { get; set; }

        public Point3d XLine2Point { get; set; }

        public Point3d DimLinePoint { get; set; }

        private Vector3d Direction => Ocs.Dir(Rotation, Normal);

        public override double Measurement => Math.Abs((XLine2Point - XLine1Point).DotProduct(Direction));

        internal override void Move(Matrix3d transform, Vector3d newNormal)
        {
            Rotation = Ocs.Turn(Rotation, Normal, newNormal, transform);
            XLine1Point = XLine1Point.TransformBy(transform);
            XLine2Point = XLine2Point.TransformBy(transform);
            DimLinePoint = DimLinePoint.TransformBy(transform);
        }

        // The extension lines and the dimension line through DimLinePoint.
        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            var d = Direction;
            var f1 = DimLinePoint + d * (XLine1Point - DimLinePoint).DotProduct(d);
            var f2 = DimLinePoint + d * (XLine2Point - DimLinePoint).DotProduct(d);
            return Ocs.Segments(XLine1Point, f1, XLine2Point, f2, f1, f2);
        }

        internal override string Points()
        {
            return " XLine1 " + Ocs.F(XLine1Point) + " XLine2 " + Ocs.F(XLine2Point) +
                   " DimLine " + Ocs.F(DimLinePoint) + " Rotation " + Ocs.Deg(Rotation);
        }
    }

    // Measures the distance between the extension points.
    public class AlignedDimension : Dimension
    {
        public AlignedDimension(Point3d line1Point, Point3d line2Point, Point3d dimensionLinePoint,
            string dimensionText, ObjectId dimensionStyle) : base(dimensionText, dimensionStyle)
        {
            XLine1Point = line1Point;
            XLine2Point = line2Point;
            DimLinePoint = dimensionLinePoint;
        }

        public Point3d XLine1Point { get; set; }

        public Point3d XLine2Point { get; set; }

        public Point3d DimLinePoint { get; set; }

        public override double Measurement => InPlaneDistance(XLine1Point, XLine2Point);

        internal override void Move(Matrix3d transform, Vector3d newNormal)
        {
            XLine1Point = XLine1Point.TransformBy(transform);
            XLine2Point = XLine2Point.TransformBy(transform);
            DimLinePoint = DimLinePoint.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            var v = XLine2Point - XLine1Point;
            var side = Normal.CrossProduct(v - Normal * v.DotProduct(Normal)).GetNormal();
            var f1 = XLine1Point + side * (DimLinePoint - XLine1Point).DotProduct(side);
            var f2 = XLine2Point + side * (DimLinePoint - XLine2Point).DotProduct(side);
            return Ocs.Segments(XLine1Point, f1, XLine2Point, f2, f1, f2);
        }

        internal override string Points()
        {
            return " XLine1 " + Ocs.F(XLine1Point) + " XLine2 " + Ocs.F(XLine2Point) + " DimLine " + Ocs.F(DimLinePoint);
        }
    }

    // Measures the angle at CenterPoint between the extension points, on the side of ArcPoint.
    public class Point3AngularDimension : Dimension
    {
        public Point3AngularDimension() : this(Point3d.Origin, Point3d.Origin, Point3d.Origin, Point3d.Origin, "", ObjectId.Null)
        {
        }

        public Point3AngularDimension(Point3d centerPoint, Point3d line1Point, Point3d line2Point, Point3d arcPoint,
            string dimensionText, ObjectId dimensionStyle) : base(dimensionText, dimensionStyle)
        {
            CenterPoint = centerPoint;
            XLine1Point = line1Point;
            XLine2Point = line2Point;
            ArcPoint = arcPoint;
        }

        public Point3d CenterPoint { get; set; }

        public Point3d XLine1Point { get; set; }

        public Point3d XLine2Point { get; set; }

        public Point3d ArcPoint { get; set; }

        internal override bool IsAngular => true;

        // The counter-clockwise sector from XLine1 to XLine2 if it holds the arc point, else the other one.
        private (double Start, double Span) Sector()
        {
            var a1 = Ocs.Angle(XLine1Point - CenterPoint, Normal);
            var a2 = Ocs.Angle(XLine2Point - CenterPoint, Normal);
            var sweep = Ocs.Norm(a2 - a1);
            return Ocs.Norm(Ocs.Angle(ArcPoint - CenterPoint, Normal) - a1) <= sweep ? (a1, sweep) : (a2, 2 * Math.PI - sweep);
        }

        public override double Measurement => Sector().Span;

        internal override void Move(Matrix3d transform, Vector3d newNormal)
        {
            CenterPoint = CenterPoint.TransformBy(transform);
            XLine1Point = XLine1Point.TransformBy(transform);
            XLine2Point = XLine2Point.TransformBy(transform);
            ArcPoint = ArcPoint.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            var (start, span) = Sector();
            var r = InPlaneDistance(CenterPoint, ArcPoint);
            return Ocs.Segments(XLine1Point, OnCircle(CenterPoint, XLine1Point, r), XLine2Point, OnCircle(CenterPoint, XLine2Point, r))
                .Append(new CircularArc3d(CenterPoint, Normal, Ocs.Dir(start, Normal), r, 0, span));
        }

        internal override string Points()
        {
            return " Center " + Ocs.F(CenterPoint) + " XLine1 " + Ocs.F(XLine1Point) + " XLine2 " + Ocs.F(XLine2Point) +
                   " Arc " + Ocs.F(ArcPoint);
        }
    }

    // Measures the angle between two lines at their crossing, in the sector that holds ArcPoint.
    public class LineAngularDimension2 : Dimension
    {
        public LineAngularDimension2(Point3d line1Start, Point3d line1End, Point3d line2Start, Point3d line2End,
            Point3d arcPoint, string dimensionText, ObjectId dimensionStyle) : base(dimensionText, dimensionStyle)
        {
            XLine1Start = line1Start;
            XLine1End = line1End;
            XLine2Start = line2Start;
            XLine2End = line2End;
            ArcPoint = arcPoint;
        }

        public Point3d XLine1Start { get; set; }

        public Point3d XLine1End { get; set; }

        public Point3d XLine2Start { get; set; }

        public Point3d XLine2End { get; set; }

        public Point3d ArcPoint { get; set; }

        internal override bool IsAngular => true;

        // In plane coordinates: the crossing, then the nearest rays behind and ahead of the arc point.
        private bool Sector(out Point3d center, out double start, out double span)
        {
            var w = Matrix3d.WorldToPlane(Normal);
            Point3d a = XLine1Start.TransformBy(w), b = XLine1End.TransformBy(w);
            Point3d p = XLine2Start.TransformBy(w), q = XLine2End.TransformBy(w), r = ArcPoint.TransformBy(w);
            double d1x = b.X - a.X, d1y = b.Y - a.Y, d2x = q.X - p.X, d2y = q.Y - p.Y;
            var cross = d1x * d2y - d1y * d2x;
            center = Point3d.Origin;
            start = span = 0;
            if (Math.Abs(cross) <= 1e-10 * Math.Sqrt((d1x * d1x + d1y * d1y) * (d2x * d2x + d2y * d2y)))
            {
                return false;
            }
            var t = ((p.X - a.X) * d2y - (p.Y - a.Y) * d2x) / cross;
            double cx = a.X + t * d1x, cy = a.Y + t * d1y, arc = Math.Atan2(r.Y - cy, r.X - cx);
            var rays = new[] { Math.Atan2(d1y, d1x), Math.Atan2(-d1y, -d1x), Math.Atan2(d2y, d2x), Math.Atan2(-d2y, -d2x) };
            var behind = rays.Min(x => Ocs.Norm(arc - x));
            start = arc - behind;
            span = behind + rays.Min(x => Ocs.Norm(x - arc));
            center = new Point3d(cx, cy, r.Z).TransformBy(Matrix3d.PlaneToWorld(Normal));
            return true;
        }

        public override double Measurement => Sector(out _, out _, out var span) ? span : 0;

        internal override void Move(Matrix3d transform, Vector3d newNormal)
        {
            XLine1Start = XLine1Start.TransformBy(transform);
            XLine1End = XLine1End.TransformBy(transform);
            XLine2Start = XLine2Start.TransformBy(transform);
            XLine2End = XLine2End.TransformBy(transform);
            ArcPoint = ArcPoint.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            var lines = Ocs.Segments(XLine1Start, XLine1End, XLine2Start, XLine2End);
            return !Sector(out var c, out var start, out var span) ? lines
                : lines.Append(new CircularArc3d(c, Normal, Ocs.Dir(start, Normal), InPlaneDistance(c, ArcPoint), 0, span));
        }

        internal override string Points()
        {
            return " XLine1 " + Ocs.F(XLine1Start) + " " + Ocs.F(XLine1End) +
                   " XLine2 " + Ocs.F(XLine2Start) + " " + Ocs.F(XLine2End) + " Arc " + Ocs.F(ArcPoint);
        }
    }

    // Measures the X (UsingXAxis) or Y distance from Origin to DefiningPoint in its plane.
    public class OrdinateDimension : Dimension
    {
        public OrdinateDimension() : this(true, Point3d.Origin, Point3d.Origin, "", ObjectId.Null)
        {
        }

        public OrdinateDimension(bool useXAxis, Point3d definingPoint, Point3d leaderEndPoint,
            string dimensionText, ObjectId dimensionStyle) : base(dimensionText, dimensionStyle)
        {
            UsingXAxis = useXAxis;
            DefiningPoint = definingPoint;
            LeaderEndPoint = leaderEndPoint;
        }

        public bool UsingXAxis { get; set; }

        public Point3d DefiningPoint { get; set; }

        public Point3d LeaderEndPoint { get; set; }

        public Point3d Origin { get; set; }

        public override double Measurement
        {
            get
            {
                var v = (DefiningPoint - Origin).TransformBy(Matrix3d.WorldToPlane(Normal));
                return Math.Abs(UsingXAxis ? v.X : v.Y);
            }
        }

        internal override void Move(Matrix3d transform, Vector3d newNormal)
        {
            DefiningPoint = DefiningPoint.TransformBy(transform);
            LeaderEndPoint = LeaderEndPoint.TransformBy(transform);
            Origin = Origin.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            return Ocs.Segments(DefiningPoint, LeaderEndPoint);
        }

        internal override string Points()
        {
            return (UsingXAxis ? " X" : " Y") + " Origin " + Ocs.F(Origin) + " Defining " + Ocs.F(DefiningPoint) +
                   " LeaderEnd " + Ocs.F(LeaderEndPoint);
        }
    }
}
