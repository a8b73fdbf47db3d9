/*
 * Tolerance-based numeric and plane-geometry helpers: scalar comparisons with a fixed five-decimal
 * tolerance, guarded division, rounding, angle normalisation and formatting, quadratic roots, line
 * and circle intersections, common tangents of two circles and a winding-number point-in-polygon
 * test. The comparisons are layered: IsZero underlies IsEqual, OrMore and OrLess combine IsEqual
 * with a strict test, and More and Less negate those, so two values within tolerance count as
 * equal and as neither more nor less. Division, IsRange and the intersection routines reuse these
 * tests, and NormalizeAngle goes through NormalizeLoopRange. Every method is static, and the only
 * shared state is the tolerance value used for point and vector equality.
 */
using Itjp.Ijcad.Geometry;
using System;
using System.Collections.Generic;
using System.Linq;

namespace UpdCommand.Utility
{
    internal static class MathEx
    {
        /// <summary>
        /// 小数点以下5桁の精度比較
        /// </summary>
        public const int Eps = 5;

        /// <summary>
        /// Tolerance as a distance, 0.1^5 = 0.00001 up to floating-point rounding. It is used only
        /// by the Point3d and Vector3d comparisons; IsZero recomputes its threshold from the digit
        /// count it is given.
        /// </summary>
        public static double EpsValue = Math.Pow(0.1, Eps);

        /// <summary>
        /// 0比較
        /// </summary>
        /// <param name="value"></param>
        /// <param name="eps"></param>
        /// <returns></returns>
        public static bool IsZero(double value, int eps = Eps)
        {
            // eps is a count of decimal places, not a distance: eps 5 gives a threshold of 0.00001
            // and eps 2 gives 0.01. The bound is inclusive, so a magnitude of exactly the
            // threshold counts as zero.
            return Math.Abs(value) <= Math.Pow(0.1, eps);
        }

        /// <summary>
        /// = 比較
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public static bool IsEqual(double value1, double value2)
        {
            // The tolerance is absolute, not relative: 1000000.000004 and 1000000.000009 are
            // equal, while values 0.00002 apart are not, whatever their size.
            return IsZero(value1 - value2, Eps);
        }

        /// <summary>
        /// = 比較
        /// </summary>
        /// <param name="point1"></param>
        /// <param name="point2"></param>
        /// <returns></returns>
        public static bool IsEqual(this Point3d point1, Point3d point2)
        {
            // Both the point-equality and the vector-equality tolerances of the geometry library
            // are set to EpsValue.
            return point1.IsEqualTo(point2, new Tolerance(EpsValue, EpsValue));
        }

        /// <summary>
        /// Same tolerance as the point overload, applied to vectors.
        /// </summary>
        public static bool IsEqual(this Vector3d vect1, Vector3d vec2)
        {
            return vect1.IsEqualTo(vec2, new Tolerance(EpsValue, EpsValue));
        }

        /// <summary>
        /// >= 比較
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public static bool OrMore(this double value1, double value2)
        {
            // The equality test comes first, so 2.000004 OrMore 2.00001 is true even though it is
            // strictly smaller.
            return IsEqual(value1, value2) || value1 > value2;
        }

        /// <summary>
        /// <=比較
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public static bool OrLess(this double value1, double value2)
        {
            // Mirror of OrMore: 2.00001 OrLess 2.000004 is true because the two are within
            // tolerance.
            return IsEqual(value1, value2) || value1 < value2;
        }

        /// <summary>
        /// > 比較
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public static bool More(double value1, double value2)
        {
            // Strictly greater only beyond tolerance: More(1.000004, 1.0) is false because OrLess
            // sees the two as equal.
            return !OrLess(value1, value2);
        }

        /// <summary>
        /// < 比較
        /// </summary>
        /// <param name="value1"></param>
        /// <param name="value2"></param>
        /// <returns></returns>
        public static bool Less(double value1, double value2)
        {
            // Less(1.0, 1.000004) is false for the same reason; only gaps larger than 0.00001
            // count.
            return !OrMore(value1, value2);
        }

        /// <summary>
        /// 割り算での0チェック
        /// 校正した精度で比較
        /// </summary>
        /// <param name="bunsi"></param>
        /// <param name="bunbo"></param>
        /// <returns></returns>
        public static double Division(double bunsi, double bunbo)
        {
            // When either operand is within 0.00001 of zero the result is 0 rather than an
            // infinity or NaN, so Division(5, 0) and Division(0.000001, 0.5) both return 0.
            if (IsZero(bunsi) || IsZero(bunbo))
            {
                return 0;
            }
            else
            {
                return bunsi / bunbo;
            }
        }

        public static bool IsRange(double value, double range1, double range2)
        {
            // Near-zero inputs are snapped to exactly 0 before comparing, so -0.000001 lies in the
            // range 0 to 10; other values are compared exactly, with no tolerance.
            double Range1 = IsZero(range1) ? 0 : range1;
            double Range2 = IsZero(range2) ? 0 : range2;
            double Value = IsZero(value) ? 0 : value;

            // The bounds may come in either order and both ends are inclusive: IsRange(5, 10, 0)
            // and IsRange(10, 0, 10) are true.
            return (
                Range1 <= Value && Value <= Range2 ||
                Range2 <= Value && Value <= Range1);
        }

        /// <summary>
        /// 四捨五入
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static int Round(double value)
        {
            // Floor, not truncation toward zero, so negative input rounds half-up as well:
            // Round(-1.7) gives -2 because -1.7 - (-2) = 0.3 < 0.5.
            int Value1 = (int)Math.Floor(value);

            // The distance from the floor is in [0, 1): 2.5 gives 2 plus 0.5, which is not below
            // 0.5, so the result is 3; 2.49 gives 2.
            if (value - Value1 < 0.5)
            {
                return Value1;
            }

            return Value1 + 1;
        }

        /// <summary>
        /// ●元二次方程式を解く
        /// y = ax2 + bx + c(a ≠ 0の時、yは二次式)
        /// </summary>
        /// <param name="a">x^2の係数</param>
        /// <param name="b">xの係数</param>
        /// <param name="c">切片(数字のみ)</param>
        /// <returns></returns>
        public static List<double> Func2(double a, double b, double c)
        {
            double value = Math.Pow(b, 2) - (4.0 * a * c);//√の中身

            // A discriminant within 0.00001 of zero is taken as a double root and yields one
            // value; a must be non-zero, or the divisions produce infinity or NaN.
            if (IsZero(value))
            {
                //重解
                double X1 = -b / (2.0 * a);
                return new List<double>() { X1 };
            }
            if (value < 0)
            {
                //実数解無し 虚数解あり
                return new List<double>();
            }

            //異なる2つの実数解
            double x1 = (-b + Math.Sqrt(value)) / (2.0 * a);
            double x2 = (-b - Math.Sqrt(value)) / (2.0 * a);
            // The root with +√ comes first: a = 1, b = -3, c = 2 gives a discriminant of 9 - 8 = 1
            // and the list {2, 1}.
            return new List<double>() { x1, x2 };
        }

        /// <summary>
        /// ●2直線が平行かどうか
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="b1"></param>
        /// <param name="a2"></param>
        /// <param name="b2"></param>
        /// <returns></returns>
        public static bool IsParallel(double a1, double b1, double a2, double b2)
        {
            // The lines are parallel when a1*b2 == a2*b1. When both b are near zero, both lines
            // are vertical and so parallel, whatever their a.
            if (!IsZero(b1) || !IsZero(b2))
            {
                // Cross-multiplying avoids dividing by b: for the coefficients (2, 4) and (1, 2),
                // 2*2 = 1*4, so the lines are parallel. The products are compared with the
                // absolute 0.00001 tolerance.
                return IsEqual(a1 * b2, a2 * b1);
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// 円と円の交点を求める
        /// center1,center2…各円の中心点
        /// radius1,radius2…各円の半径
        /// </summary>
        /// <returns></returns>
        public static List<Point3d> GetIntersect(Point3d center1, double radius1, Point3d center2, double radius2)
        {
            //a、b、cは直線の式(ax+by+c=0)の係数にあたる変数
            //一旦円の交わっている部分が直線として現れる
            double a = (center2.X - center1.X);//Delta x
            double b = (center2.Y - center1.Y);//Delta y
            // Subtracting (x - x1)^2 + (y - y1)^2 = r1^2 from (x - x2)^2 + (y - y2)^2 = r2^2 and
            // halving leaves the radical line a*x + b*y + c = 0, on which every intersection point
            // lies.
            double c = ((Math.Pow(center1.X, 2) - Math.Pow(center2.X, 2)
                        + Math.Pow(center1.Y, 2) - Math.Pow(center2.Y, 2)
                        + Math.Pow(radius2, 2) - Math.Pow(radius1, 2)) * 0.5);
            //↓ 用語 :  ax + by + c = 0

            double d = a * center1.X + b * center1.Y + c;
            // d is the line's value at the first centre, so |d|/√(a²+b²) is that centre's distance
            // from the line, and k = (a²+b²)(r1² - distance²). For centres (0,0) and (2,0), both
            // of radius 2: a = 2, b = 0, c = -2, d = -2, k = 16 - 4 = 12.
            double k = (a * a + b * b) * radius1 * radius1 - d * d;

            List<Point3d> results = new List<Point3d>();

            //kが0で1組、正で2組の実数解を持つ
            //kが負だと平方根が負の数となって解がない
            if (IsZero(k, 2))
            {
                // For a tangent contact, k within 0.01 counts as zero (two decimals, coarser than
                // elsewhere), and the single point is the foot of the perpendicular from the first
                // centre to the line. Every returned point has Z = 0, so the centres' Z values are
                // ignored.
                double ax = (-a * d) / (a * a + b * b) + center1.X;
                double ay = (-b * d) / (a * a + b * b) + center1.Y;

                results.Add(new Point3d(ax, ay, 0));
                return results;
            }
            else if (k < 0)
            {
                return results;
            }

            //1組目の解
            double intersectX1 = (-a * d + b * Math.Sqrt(k)) / (a * a + b * b) + center1.X;
            // The foot of the perpendicular is shifted by ±√k/(a²+b²) along the line direction (b,
            // -a). In the example above the first point is (1, -√3) and the second (1, √3).
            double intersectY1 = (-b * d - a * Math.Sqrt(k)) / (a * a + b * b) + center1.Y;

            //2組目の解
            double intersectX2 = (-a * d - b * Math.Sqrt(k)) / (a * a + b * b) + center1.X;
            double intersectY2 = (-b * d + a * Math.Sqrt(k)) / (a * a + b * b) + center1.Y;

            results.Add(new Point3d(intersectX1, intersectY1, 0));
            results.Add(new Point3d(intersectX2, intersectY2, 0));

            return results;
        }

        /// <summary>
        /// 直線 a1x + b1y + c1 = 0 と
        /// 直線 a2x + b2y + c2 = 0 の交点を求める
        /// </summary>
        /// <param name="a1"></param>
        /// <param name="b1"></param>
        /// <param name="c1"></param>
        /// <param name="a2"></param>
        /// <param name="b2"></param>
        /// <param name="c2"></param>
        /// <returns></returns>
        public static Point3d GetIntersect(double a1, double b1, double c1, double a2, double b2, double c2)
        {
            // Cramer's rule for x. When the determinant is within tolerance of zero, as for
            // parallel lines, Division returns 0 and x becomes 0. For x + y - 2 = 0 and x - y = 0:
            // x = ((-1)(-2) - 0*1) / (1*1 - (-1)*1) = 2/2 = 1.
            double x = Division(b2 * c1 - c2 * b1, a2 * b1 - b2 * a1);

            //x軸に垂直か (ax+by+c、b*x+cでa=0)
            double y = IsEqual(b1, 0) ? (-1 * (a2 * x + c2)) / b2 : (-1 * (a1 * x + c1)) / b1;

            // y comes from whichever line has a non-zero b. In the example b1 = 1, so y = -(1*1 -
            // 2)/1 = 1 and the result is (1, 1, 0).
            return new Point3d(x, y, 0);
        }

        /// <summary>
        /// 値を[min, max)の範囲に正規化する
        /// </summary>
        /// <param name="val"></param>
        /// <returns></returns>
        private static double NormalizeLoopRange(double val, double min, double max)
        {
            // A reversed or zero-width range throws ArgumentException, and so does a pair of
            // bounds within 0.00001 of each other.
            if (min >= max || IsEqual(min, max))
            {
                throw new ArgumentException("need min < max");
            }

            if (val >= max || IsEqual(val, max))
            {
                // A value at max, or within tolerance of it, is wrapped by the modulo: with [0,
                // 2π), 2π maps to 0 and 7 maps to about 0.717. Values already in [min, max) skip
                // both branches and are returned unchanged.
                return (min + ((val - min) % (max - min)));
            }
            else if (val < min)
            {
                // With the range [0, 2π) this maps -1 to 2π - 1. A value below min by an exact
                // multiple of the span maps to min, not to max.
                double rest = (min - val) % (max - min);
                return (rest == 0 ? min : (max - rest));
            }

            return (val);
        }

        public static double NormalizeAngle(double val)
        {
            // Any angle in radians maps to [0, 2π); for example, -π/2 becomes 3π/2.
            return (NormalizeLoopRange(val, 0, (2.0D * Math.PI)));
        }

        /// <summary>
        /// ラジアンを度分の文字列に変換 (分は小数点以下 dec 桁で四捨五入)
        /// </summary>
        /// <param name="radians"></param>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static string RadiansToDegreesMinutes(double radians, int dec)
        {
            double degrees = radians * 180.0 / Math.PI;
            // Floor keeps the minutes non-negative even for negative angles: -0.5° becomes -1° and
            // 30 minutes.
            double whole = Math.Floor(degrees);
            // Math.Round rounds midpoints to even by default. For 1 radian: 57.2957795°, whole
            // part 57, and 0.2957795 * 60 = 17.7468 minutes, which with dec 2 gives "57°17.75'".
            double minutes = Math.Round((degrees - whole) * 60.0, dec);
            if (minutes >= 60)
            {
                // 四捨五入で60分になったら次の度に繰り上げる
                whole += 1;
                // For 10.99999°, the 59.9994 minutes round to 60 with dec 2, and the result
                // becomes 11°0'.
                minutes -= 60;
            }
            // The invariant culture keeps the decimal point a period whatever the user's locale.
            return string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}°{1}'", whole, minutes);
        }

        /// <summary>
        /// ラジアンをグラードに変換 (小数点以下 dec 桁で四捨五入)
        /// </summary>
        /// <param name="radians"></param>
        /// <param name="dec"></param>
        /// <returns></returns>
        public static double RadiansToGradians(double radians, int dec)
        {
            // π radians equal 200 gradians, so π/2 gives 100; midpoints round to even.
            return Math.Round(radians * 200.0 / Math.PI, dec);
        }

        /// <summary>
        /// 円の共通接線を引く
        /// </summary>
        /// <param name="circle">二番目に選んだ円(これに接線を引く)</param>
        /// <param name="other">一番目に選んだ円(接線を引くのに使用)</param>
        /// <returns></returns>

        public static List<LineSegment3d> GetTangentsToCircle(CircularArc3d circle, CircularArc3d other)
        {
            Vector3d vector = circle.Normal;
            Plane plane = new Plane(Point3d.Origin, vector);
            // A centre's Z in the plane through the origin with this normal is its offset along
            // the normal, so equal Z values mean both circles lie in one plane.
            double circleZ = circle.Center.TransformBy(Matrix3d.WorldToPlane(plane)).Z;
            double otherZ = other.Center.TransformBy(Matrix3d.WorldToPlane(plane)).Z;
            // A plain Exception is thrown unless the normals are parallel and both centres lie in
            // that same plane.
            if (!vector.IsParallelTo(other.Normal) || !IsEqual(circleZ, otherZ))
            {
                throw new Exception();
            }


            List<LineSegment3d> list = new List<LineSegment3d>();
            var distance = circle.Center.DistanceTo(other.Center);
            var minus = Math.Abs(circle.Radius - other.Radius); //差

            //二つの円が互いに内部にある　交差なし
            if (distance <= minus)
            {
                // The empty result also covers internal tangency (distance equal to the radius
                // difference) and concentric circles.
                return list;
            }

            bool reverse = false;

            Point3d Center;//target原点
            Vector3d v;//target方向　(ターゲットまでのベクトル　↑v)

            // With equal radii the outer tangents are parallel to the centre line and touch each
            // circle at the ends of the diameter perpendicular to it.
            if (IsEqual(circle.Radius, other.Radius))
            {
                Center = circle.Center;
                vector = circle.Normal;
                v = other.Center - Center;
                var Line = new Line3d(Center, v.CrossProduct(vector));//中心を通りtarget方向に垂直な補助線

                Point3d[] intersect = circle.IntersectWith(Line);
                if (intersect != null)
                {
                    // Each outer tangent runs from a point on the first circle to the matching
                    // point on the other, found by translating along the centre-to-centre vector
                    // v.
                    list.Add(new LineSegment3d(intersect[0], intersect[0] + v));
                    list.Add(new LineSegment3d(intersect[1], intersect[1] + v));
                }
            }
            else
            {
                if (circle.Radius < other.Radius)
                {
                    // After the swap, circle is the larger of the two; reverse remembers this so
                    // that the segments are flipped at the end and still start on the circle
                    // passed first.
                    reverse = true;
                    (circle, other) = (other, circle);
                }

                Center = circle.Center;//target原点
                vector = circle.Normal;//許可源点からみて上方向or下方向のvecter取得
                v = other.Center - Center;//target方向1　(ターゲットまでのベクトル　↑v)
                CircularArc3d diffCircle = new CircularArc3d(circle.Center, vector, circle.Radius - other.Radius); // 基準円と半斤の差
                CircularArc3d midCircle = new CircularArc3d(((Center + v / 2.0)), vector, ((distance / 2.0)));//基準半故距離の半分
                // The circle of radius r1 - r2 around the larger centre and the circle with the
                // centre-to-centre segment as its diameter meet where a line from the smaller
                // centre touches the reduced circle (Thales' theorem). The unit direction to each
                // such point is the shared radius direction of one outer tangent.
                Point3d[] intersect = diffCircle.IntersectWith(midCircle);//交差規定

                if (intersect != null)
                {
                    Vector3d x = (intersect[0] - Center).GetNormal();//方向ベクトル nomalize済
                    // Example: centres (0,0) and (10,0) with radii 4 and 2. The circles x²+y² = 4
                    // and (x-5)²+y² = 25 meet at (0.4, ±1.96), so x ≈ (0.2, ±0.98), and one
                    // tangent runs from about (0.8, 3.92) to (10.4, 1.96).
                    list.Add(new LineSegment3d(((Center + x * circle.Radius)), ((other.Center + x * other.Radius))));


                    if (intersect.Length > 1)
                    {
                        Vector3d y = (intersect[1] - Center).GetNormal();//方向ベクトル nomalize済
                        list.Add(new LineSegment3d(((Center + y * circle.Radius)), ((other.Center + y * other.Radius))));
                    }
                }
            }

            // Inner tangents exist only when the circles are apart (the sum of the radii is less
            // than the distance) and the smaller radius is not zero.
            if (!IsZero(other.Radius) && circle.Radius + other.Radius < distance)
            {
                // Half of r1/(r1+r2) makes touchCircle's diameter the segment from the first
                // centre to the point where the inner tangents cross the centre line. Its
                // intersections with circle are the inner tangent points, by Thales' theorem.
                double ratio = circle.Radius / ((circle.Radius + other.Radius)) / 2.0;

                CircularArc3d touchCircle = new CircularArc3d(((Center + v * ratio)), vector, ((distance * ratio)));
                Point3d[] intersect = circle.IntersectWith(touchCircle);

                if (intersect != null)
                {
                    Vector3d x = (intersect[0] - circle.Center).GetNormal();
                    // Direction x touches the first circle and -x touches the other. With the
                    // example circles, ratio = 1/3, touchCircle meets x²+y² = 16 at (2.4, ±3.2),
                    // and one inner tangent runs from (2.4, 3.2) to (8.8, -1.6).
                    list.Add(new LineSegment3d(((circle.Center + x * circle.Radius)), ((other.Center + x.Negate() * other.Radius))));

                    if (intersect.Length > 1)
                    {
                        Vector3d y = (intersect[1] - circle.Center).GetNormal();
                        list.Add(new LineSegment3d(((circle.Center + y * circle.Radius)), ((other.Center + y.Negate() * other.Radius))));
                    }

                }
            }

            if (reverse)
            {
                list = (from a in list select (new LineSegment3d(a.EndPoint, a.StartPoint))).ToList();
            }
            return list;
        }

        /// <summary>
        /// 点が多角形の内側にあるかどうか(巻き数による判定)
        /// </summary>
        /// <param name="pointTarget"></param>
        /// <param name="points"></param>
        /// <returns></returns>
        public static bool IsPointInPolygon(Point3d pointTarget, List<Point3d> points)
        {
            // Walks each edge A→B, wrapping the index back to the first point to close the ring.
            // Each edge that crosses the horizontal line through the target at or to its right
            // adds -1 when going downward and +1 when going upward. points needs at least one
            // element, because points[0] throws on an empty list.
            int wn = 0;
            Point3d A = points[0];
            bool isTargetXMin = pointTarget.X <= A.X;
            bool isTargetYMin = pointTarget.Y <= A.Y;
            for (int i = 1; i < points.Count + 1; i++)
            {
                Point3d B = points[i % points.Count];
                bool isTargetX = pointTarget.X <= B.X;
                bool isTargetY = pointTarget.Y <= B.Y;
                if (isTargetYMin != isTargetY)
                {
                    // When both endpoints are on the same side in X, the crossing is to the right
                    // only if both lie at or right of the target, so no intersection has to be
                    // computed.
                    if (isTargetXMin == isTargetX)
                    {
                        if (isTargetXMin == true)
                        {
                            wn += isTargetYMin ? -1 : 1;
                        }
                    }
                    else if (pointTarget.X <= (A.X + (B.X - A.X) * (pointTarget.Y - A.Y) / (B.Y - A.Y)))
                    {
                        // Otherwise the edge's X at the target's height is interpolated. B.Y - A.Y
                        // cannot be zero here, because the endpoints lie on opposite sides of the
                        // target's Y.
                        wn += isTargetYMin ? -1 : 1;
                    }
                }
                A = B;
                isTargetXMin = isTargetX;
                isTargetYMin = isTargetY;
            }
            // For the square (0,0), (2,0), (2,2), (0,2) and target (1,1), only the edge
            // (2,0)→(2,2) counts, adding +1, so the point is inside; target (3,1) gets no count
            // and is outside.
            return wn != 0;
        }

        /// <summary>
        /// vec1、vec2のなす角の1/2をθとした時に ｘ軸から見てｙ座標がどの象限にあるか
        /// </summary>
        /// <param name="vec0"></param>
        /// <param name="vec1"></param>
        /// <param name="ang"></param>
        /// <returns></returns>
        public static bool GetQuadrantsAngle(Vector3d vec0, Vector3d vec1, out double ang)
        {
            // baseAng is the angle from vec1 to the Y axis about Z, so rotating both vectors by it
            // turns vec1 onto the Y axis.
            var baseAng = vec1.GetAngleTo(Vector3d.YAxis, Vector3d.ZAxis);
            var v0 = vec0.TransformBy(Matrix3d.Rotation(baseAng, Vector3d.ZAxis, Point3d.Origin));
            var v1 = vec1.TransformBy(Matrix3d.Rotation(baseAng, Vector3d.ZAxis, Point3d.Origin));

            // If the rotated vec0 has no X component within the global point tolerance, the
            // quotients below cannot be formed, so ang is set to 0 and false is returned.
            if (Math.Abs(v0.X) < Tolerance.Global.EqualPoint)
            {
                ang = 0;
                return false;
            }
            var tam0 = v0.Y / v0.X;
            var tam1 = v1.Y / v0.X;

            var an = 0.5 * Math.Atan2(2 * tam0, 1 - tam0 * tam0 - tam1 * tam1);

            // Atan2 keeps the quadrant of the doubled angle, so halving gives a value in [-π/2,
            // π/2]; subtracting baseAng undoes the earlier rotation.
            ang = an - baseAng;
            return true;

        }

        /// <summary>
        /// 上位２桁を取得
        /// </summary>
        /// <param name="val"></param>
        /// <param name="digit"></param>
        /// <returns></returns>
        public static double GetFirstDigit(this double val, int digit)
        {
            // Divides by 10 until the value is no more than 10^(digit+1): 12345 with digit 1
            // becomes 12.345. Values of 100 or less, including negatives, come back unchanged.
            while (val > Math.Pow(10, digit + 1))
            {
                val /= 10;
            }
            return val;
        }

        public static bool IsPowerOfTen(this int val)
        {
            // Zero and negative numbers are never powers of ten here.
            if (val <= 0)
            {
                return false;
            }
            // Strips trailing zeros: 1000 reduces to 1 and is true, 1 itself counts as 10^0, and
            // 120 leaves 12, which is false.
            while (val % 10 == 0)
            {
                val /= 10;
            }
            return val == 1;
        }

    }
}
