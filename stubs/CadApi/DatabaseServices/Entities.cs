// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): entities and curves.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.Colors;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;
using Exception = Itjp.Ijcad.Runtime.Exception;

namespace Itjp.Ijcad.DatabaseServices
{
    // Angles in an entity's plane (from its OCS X axis, arbitrary axis rule) and the LIST number format.
    internal static class Ocs
    {
        internal static Vector3d Dir(double angle, Vector3d normal)
        {
            return new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(Matrix3d.PlaneToWorld(normal));
        }

        internal static double Angle(Vector3d v, Vector3d normal)
        {
            var p = v.TransformBy(Matrix3d.WorldToPlane(normal));
            return Math.Atan2(p.Y, p.X);
        }

        internal static double Norm(double angle)
        {
            angle %= 2 * Math.PI;
            angle = angle < 0 ? angle + 2 * Math.PI : angle;
            return angle < 2 * Math.PI ? angle : 0;
        }

        // The plane's normal after the transform (X axis x Y axis, so the turning sense is kept).
        internal static Vector3d Normal(Vector3d normal, Matrix3d m)
        {
            var cs = Matrix3d.PlaneToWorld(normal).CoordinateSystem3d;
            return cs.Xaxis.TransformBy(m).CrossProduct(cs.Yaxis.TransformBy(m)).GetNormal();
        }

        // An angle of the old plane moved into the new one, taken nearest to the old value.
        internal static double Turn(double angle, Vector3d normal, Vector3d newNormal, Matrix3d m)
        {
            var a = Angle(Dir(angle, normal).TransformBy(m), newNormal);
            return a + 2 * Math.PI * Math.Round((angle - a) / (2 * Math.PI));
        }

        internal static double Scale(Vector3d normal, Matrix3d m)
        {
            return Dir(0, normal).TransformBy(m).Length;
        }

        internal static IEnumerable<Curve3d> Segments(params Point3d[] ends)
        {
            for (var i = 0; i + 1 < ends.Length; i += 2)
            {
                yield return new LineSegment3d(ends[i], ends[i + 1]);
            }
        }

        internal static string F(double v)
        {
            v = Math.Round(v, 4);
            return (v == 0 ? 0 : v).ToString(CultureInfo.InvariantCulture);
        }

        internal static string F(Point3d p)
        {
            return "(" + F(p.X) + "," + F(p.Y) + "," + F(p.Z) + ")";
        }

        internal static string Deg(double radians)
        {
            return F(radians * 180 / Math.PI);
        }
    }

    public abstract class Entity : DBObject
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public ObjectId LayerId { get; set; }

        public string Layer => (LayerId.Object as LayerTableRecord)?.Name ?? "";

        public ObjectId LinetypeId { get; set; }

        public double LinetypeScale { get; set; } = 1;

        public LineWeight LineWeight { get; set; } = LineWeight.ByLayer;

        public Matrix3d Ecs => Matrix3d.PlaneToWorld(EcsNormal);

        internal virtual Vector3d EcsNormal => Vector3d.ZAxis;

        internal static Database WorkingDatabase => Application.DocumentManager.MdiActiveDocument.Database;

        public virtual void TransformBy(Matrix3d transform)
        {
            // Kinds with no override here, such as Face, SubDMesh and PolygonMesh, throw
            // NotApplicable, while the host transforms such entities.
            throw new Exception(ErrorStatus.NotApplicable);
        }

        public virtual void Explode(DBObjectCollection entitySet)
        {
            throw new Exception(ErrorStatus.NotApplicable);
        }

        /// <summary>
        /// Empty body: the host's Highlight shows the entity highlighted in the editor, while this
        /// stub shows and changes nothing.
        /// </summary>
        public void Highlight()
        {
        }

        /// <summary>
        /// Empty body: the host's Unhighlight returns the entity to its normal display, while here
        /// nothing happens.
        /// </summary>
        public void Unhighlight()
        {
        }

        // Properties of the active drawing: by-layer colour, linetype and line weight, the CLAYER layer.
        public virtual void SetDatabaseDefaults()
        {
            // The host's SetDatabaseDefaults takes colour, linetype, linetype scale and line
            // weight from the drawing's current settings. This stub fixes them to by-layer colour,
            // no linetype, scale 1 and by-layer weight, and only the layer follows the drawing.
            Color = Color.FromColorIndex(ColorMethod.ByLayer, 256);
            LayerId = WorkingDatabase.ClayerId();
            LinetypeId = ObjectId.Null;
            LinetypeScale = 1;
            LineWeight = LineWeight.ByLayer;
        }

        internal T WithMyProperties<T>(T entity) where T : Entity
        {
            entity.Color = Color;
            entity.LayerId = LayerId;
            entity.LinetypeId = LinetypeId;
            entity.LinetypeScale = LinetypeScale;
            entity.LineWeight = LineWeight;
            return entity;
        }

        // The visible geometry in world coordinates (extend: curves as unbounded lines or full circles).
        internal virtual IEnumerable<Curve3d> Pieces(bool extend)
        {
            return Enumerable.Empty<Curve3d>();
        }

        internal virtual double PickDistance(Point3d wcsPoint)
        {
            return Pieces(false).Select(c => c.GetClosestPointTo(wcsPoint).Point.DistanceTo(wcsPoint))
                .DefaultIfEmpty(double.MaxValue).Min();
        }

        internal abstract string DxfName { get; }

        // One LIST line: kind, id, points (and measurement), layer.
        public override string ToString()
        {
            return GetType().Name + " " + ObjectId + Describe() + " Layer " + Layer;
        }

        internal virtual string Describe()
        {
            return "";
        }
    }

    public abstract class Curve : Entity
    {
        public virtual Point3d StartPoint { get; set; }

        public virtual Point3d EndPoint { get; set; }

        public Point3d GetClosestPointTo(Point3d givenPoint, bool extend)
        {
            return Pieces(extend).Select(c => c.GetClosestPointTo(givenPoint).Point)
                .OrderBy(p => p.DistanceTo(givenPoint)).FirstOrDefault();
        }
    }

    public class Line : Curve
    {
        public Line(Point3d pointer1, Point3d pointer2)
        {
            StartPoint = pointer1;
            EndPoint = pointer2;
        }

        public override void TransformBy(Matrix3d transform)
        {
            StartPoint = StartPoint.TransformBy(transform);
            EndPoint = EndPoint.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            yield return extend ? new Line3d(StartPoint, EndPoint) : (Curve3d)new LineSegment3d(StartPoint, EndPoint);
        }

        internal override string DxfName => "LINE";

        internal override string Describe()
        {
            return " " + Ocs.F(StartPoint) + " " + Ocs.F(EndPoint);
        }
    }

    public class Circle : Curve
    {
        public Circle(Point3d center, Vector3d normal, double radius)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
        }

        public Point3d Center { get; set; }

        public Vector3d Normal { get; set; }

        public double Radius { get; set; }

        internal override Vector3d EcsNormal => Normal;

        public override Point3d StartPoint => Center + Ocs.Dir(0, Normal) * Radius;

        public override Point3d EndPoint => StartPoint;

        public override void TransformBy(Matrix3d transform)
        {
            Radius *= Ocs.Scale(Normal, transform);
            Normal = Ocs.Normal(Normal, transform);
            Center = Center.TransformBy(transform);
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            yield return new CircularArc3d(Center, Normal, Radius);
        }

        internal override string DxfName => "CIRCLE";

        internal override string Describe()
        {
            return " Center " + Ocs.F(Center) + " Radius " + Ocs.F(Radius);
        }
    }

    // Counter-clockwise about Normal from StartAngle to EndAngle (angles from the OCS X axis).
    public class Arc : Curve
    {
        public Arc(Point3d center, Vector3d normal, double radius, double startAngle, double endAngle)
        {
            Center = center;
            Normal = normal;
            Radius = radius;
            StartAngle = startAngle;
            EndAngle = endAngle;
        }

        public Point3d Center { get; set; }

        public Vector3d Normal { get; set; }

        public double Radius { get; set; }

        public double StartAngle { get; set; }

        public double EndAngle { get; set; }

        internal override Vector3d EcsNormal => Normal;

        public override Point3d StartPoint => Center + Ocs.Dir(StartAngle, Normal) * Radius;

        public override Point3d EndPoint => Center + Ocs.Dir(EndAngle, Normal) * Radius;

        public override void TransformBy(Matrix3d transform)
        {
            var n = Ocs.Normal(Normal, transform);
            StartAngle = Ocs.Turn(StartAngle, Normal, n, transform);
            EndAngle = Ocs.Turn(EndAngle, Normal, n, transform);
            Radius *= Ocs.Scale(Normal, transform);
            Center = Center.TransformBy(transform);
            Normal = n;
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            yield return extend ? new CircularArc3d(Center, Normal, Radius)
                : new CircularArc3d(Center, Normal, Ocs.Dir(StartAngle, Normal), Radius, 0, Ocs.Norm(EndAngle - StartAngle));
        }

        internal override string DxfName => "ARC";

        internal override string Describe()
        {
            return " Center " + Ocs.F(Center) + " Radius " + Ocs.F(Radius) +
                   " Start " + Ocs.Deg(StartAngle) + " End " + Ocs.Deg(EndAngle);
        }
    }

    // Vertices in its plane (OCS x, y at Elevation); a bulge is tan(included angle / 4), positive counter-clockwise.
    public class Polyline : Curve
    {
        private List<(Point2d Point, double Bulge)> _vertices = new List<(Point2d, double)>();

        public bool Closed { get; set; }

        public double Elevation { get; set; }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public int NumberOfVertices => _vertices.Count;

        internal override Vector3d EcsNormal => Normal;

        public void AddVertexAt(int index, Point2d pt, double bulge, double startWidth, double endWidth)
        {
            // startWidth and endWidth are ignored and no widths are kept, unlike the host's
            // polyline, which stores a start and end width for each vertex.
            _vertices.Insert(index, (pt, bulge));
        }

        public Point3d GetPoint3dAt(int index)
        {
            var p = _vertices[index].Point;
            return new Point3d(p.X, p.Y, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
        }

        public SegmentType GetSegmentType(int index)
        {
            var n = _vertices.Count;
            if (n == 1)
            {
                return SegmentType.Point;
            }
            if (index < 0 || index >= n || (index == n - 1 && !Closed))
            {
                return SegmentType.Empty;
            }
            if (GetPoint3dAt(index).IsEqualTo(GetPoint3dAt((index + 1) % n)))
            {
                return SegmentType.Coincident;
            }
            return _vertices[index].Bulge != 0 ? SegmentType.Arc : SegmentType.Line;
        }

        public override Point3d StartPoint => GetPoint3dAt(0);

        public override Point3d EndPoint => GetPoint3dAt(Closed ? 0 : _vertices.Count - 1);

        // Each segment as a Line, or an Arc where it has a bulge.
        private IEnumerable<Curve> Segments()
        {
            var n = _vertices.Count;
            for (var i = 0; i < n; i++)
            {
                var type = GetSegmentType(i);
                if (type == SegmentType.Line)
                {
                    yield return new Line(GetPoint3dAt(i), GetPoint3dAt((i + 1) % n));
                }
                else if (type == SegmentType.Arc)
                {
                    var b = _vertices[i].Bulge;
                    Point2d p = _vertices[i].Point, q = _vertices[(i + 1) % n].Point;
                    double dx = q.X - p.X, dy = q.Y - p.Y, chord = Math.Sqrt(dx * dx + dy * dy);
                    var angle = 4 * Math.Atan(b);
                    // The centre lies left of the chord for a counter-clockwise arc under half a turn.
                    var h = chord / 2 / Math.Tan(angle / 2);
                    double cx = (p.X + q.X) / 2 - dy / chord * h, cy = (p.Y + q.Y) / 2 + dx / chord * h;
                    var radius = chord / 2 / Math.Abs(Math.Sin(angle / 2));
                    double a1 = Ocs.Norm(Math.Atan2(p.Y - cy, p.X - cx)), a2 = Ocs.Norm(Math.Atan2(q.Y - cy, q.X - cx));
                    var center = new Point3d(cx, cy, Elevation).TransformBy(Matrix3d.PlaneToWorld(Normal));
                    yield return b > 0 ? new Arc(center, Normal, radius, a1, a2) : new Arc(center, Normal, radius, a2, a1);
                }
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            entitySet.AddRange(Segments().Select(WithMyProperties));
        }

        public override void TransformBy(Matrix3d transform)
        {
            var n = Ocs.Normal(Normal, transform);
            var m = Matrix3d.WorldToPlane(n) * transform * Matrix3d.PlaneToWorld(Normal);
            var z = Elevation;
            Elevation = new Point3d(0, 0, z).TransformBy(m).Z;
            _vertices = _vertices.Select(v =>
            {
                var p = new Point3d(v.Point.X, v.Point.Y, z).TransformBy(m);
                return (new Point2d(p.X, p.Y), v.Bulge);
            }).ToList();
            Normal = n;
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            return Segments().SelectMany(s => s.Pieces(false));
        }

        public override object Clone()
        {
            var copy = (Polyline)base.Clone();
            copy._vertices = new List<(Point2d, double)>(_vertices);
            return copy;
        }

        internal override string DxfName => "LWPOLYLINE";

        internal override string Describe()
        {
            return string.Concat(_vertices.Select((v, i) =>
                       " " + Ocs.F(GetPoint3dAt(i)) + (v.Bulge != 0 ? " Bulge " + Ocs.F(v.Bulge) : ""))) +
                   (Closed ? " Closed" : "");
        }
    }

    public class Polyline3d : Curve
    {
        private List<Point3d> _points;

        public Polyline3d(Poly3dType polyType, Point3dCollection vertices, bool closed)
        {
            // polyType is ignored, so each 3D polyline here acts as a simple one. The host's
            // Polyline3d also supports quadratic and cubic spline-fit types.
            _points = vertices.ToList();
            Closed = closed;
        }

        public bool Closed { get; set; }

        public override Point3d StartPoint => _points[0];

        public override Point3d EndPoint => Closed ? _points[0] : _points[_points.Count - 1];

        private IEnumerable<Line> Segments()
        {
            var n = _points.Count;
            for (var i = 0; i < (Closed ? n : n - 1); i++)
            {
                yield return new Line(_points[i], _points[(i + 1) % n]);
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            entitySet.AddRange(Segments().Select(WithMyProperties));
        }

        public override void TransformBy(Matrix3d transform)
        {
            _points = _points.Select(p => p.TransformBy(transform)).ToList();
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            return Segments().SelectMany(s => s.Pieces(false));
        }

        public override object Clone()
        {
            var copy = (Polyline3d)base.Clone();
            copy._points = new List<Point3d>(_points);
            return copy;
        }

        internal override string DxfName => "POLYLINE";

        internal override string Describe()
        {
            return string.Concat(_points.Select(p => " " + Ocs.F(p))) + (Closed ? " Closed" : "");
        }
    }

    // Explodes into copies of the block's entities placed by the reference.
    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
        }

        public Point3d Position { get; set; }

        public double Rotation { get; set; }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public Scale3d ScaleFactors { get; set; } = new Scale3d(1);

        public UnitsValue BlockUnit { get; set; }

        public ObjectId BlockTableRecord { get; }

        internal override Vector3d EcsNormal => Normal;

        // Block coordinates to world: scaled, turned by Rotation in the plane of Normal, moved to Position.
        private Matrix3d BlockTransform()
        {
            var x = Ocs.Dir(Rotation, Normal) * ScaleFactors.X;
            var y = Normal.CrossProduct(Ocs.Dir(Rotation, Normal)) * ScaleFactors.Y;
            var z = Normal * ScaleFactors.Z;
            var o = Position;
            return new Matrix3d(new[]
            {
                x.X, y.X, z.X, o.X,
                x.Y, y.Y, z.Y, o.Y,
                x.Z, y.Z, z.Z, o.Z,
                0, 0, 0, 1.0
            });
        }

        private IEnumerable<Entity> Copies()
        {
            if (!(BlockTableRecord.Object is BlockTableRecord block))
            {
                yield break;
            }
            var m = BlockTransform();
            foreach (var id in block)
            {
                if (id.Object is Entity e)
                {
                    var copy = (Entity)e.Clone();
                    copy.TransformBy(m);
                    yield return copy;
                }
            }
        }

        public override void Explode(DBObjectCollection entitySet)
        {
            entitySet.AddRange(Copies());
        }

        public override void TransformBy(Matrix3d transform)
        {
            var n = Ocs.Normal(Normal, transform);
            var k = Ocs.Scale(Normal, transform);
            ScaleFactors = new Scale3d(ScaleFactors.X * k, ScaleFactors.Y * k, ScaleFactors.Z * k);
            Rotation = Ocs.Turn(Rotation, Normal, n, transform);
            Position = Position.TransformBy(transform);
            Normal = n;
        }

        internal override IEnumerable<Curve3d> Pieces(bool extend)
        {
            return Copies().SelectMany(e => e.Pieces(false));
        }

        internal override string DxfName => "INSERT";

        internal override string Describe()
        {
            return " Position " + Ocs.F(Position) + " Rotation " + Ocs.Deg(Rotation) +
                   " Scale " + Ocs.F(new Point3d(ScaleFactors.X, ScaleFactors.Y, ScaleFactors.Z));
        }
    }

    // A block reference repeated in rows and columns; the host does not explode it.
    public class MInsertBlock : BlockReference
    {
        public MInsertBlock(Point3d position, ObjectId blockTableRecord, int columns, int rows,
            double columnSpacing, double rowSpacing) : base(position, blockTableRecord)
        {
            Columns = columns;
            Rows = rows;
            ColumnSpacing = columnSpacing;
            RowSpacing = rowSpacing;
        }

        public int Columns { get; set; }

        public int Rows { get; set; }

        public double ColumnSpacing { get; set; }

        public double RowSpacing { get; set; }

        public override void Explode(DBObjectCollection entitySet)
        {
            throw new Exception(ErrorStatus.NotApplicable);
        }
    }

    // The kinds below only exist so that the plug-in's type tests compile; nothing here creates them.
    public class ProxyEntity : Entity
    {
        internal override string DxfName => "PROXY";
    }

    public class SubDMesh : Entity
    {
        public int SmoothLevel { get; set; }

        internal override string DxfName => "MESH";
    }

    public class PolygonMesh : Entity
    {
        internal override string DxfName => "POLYLINE";
    }

    public class Face : Entity
    {
        private readonly Point3d[] _vertices = new Point3d[4];

        public Point3d GetVertexAt(short index)
        {
            // Nothing ever sets these four vertices, so every valid index gives the origin here,
            // while the host's Face returns its stored corners.
            return _vertices[index];
        }

        internal override string DxfName => "3DFACE";
    }

    public abstract class UnderlayReference : Entity
    {
        public Point3d Position { get; set; }

        public double Rotation { get; set; }

        public Vector3d Normal { get; set; } = Vector3d.ZAxis;

        public double Width { get; protected set; }

        public double Height { get; protected set; }

        internal override Vector3d EcsNormal => Normal;

        public override void TransformBy(Matrix3d transform)
        {
            var n = Ocs.Normal(Normal, transform);
            var k = Ocs.Scale(Normal, transform);
            Width *= k;
            Height *= k;
            Rotation = Ocs.Turn(Rotation, Normal, n, transform);
            Position = Position.TransformBy(transform);
            Normal = n;
        }

        internal override string DxfName => "UNDERLAY";
    }
}
