/*
 * Drives live previews of rotated, angular and ordinate dimensions while the cursor moves. Each
 * jig keeps its dimension in UCS coordinates. OnUpdate converts the cursor point LastValue with
 * WcsToUcs and rewrites the dimension's points. Draw then moves that same object to WCS, draws it
 * and moves it back, so every update and redraw starts from UCS values.
 */
using System;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.GraphicsInterface;
using UpdCommand.Utility;
using static UpdCommand.Utility.PointDrawJigN;
using Math = System.Math;

namespace UpdCommand.Command.DimContinue
{
    /// <summary>
    /// 旋轉 DIM JIG
    /// </summary>
    internal class RotatedDimJig : JigActions
    {
        private readonly Line3d _line1;
        private readonly RotatedDimension _rotDim;
        private bool _resultDraw;
        private PointOnCurve3d _ptOnCrv1;
        public override JigPromptPointOptions Options { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="rotDim"></param>
        public RotatedDimJig(RotatedDimension rotDim)
        {
            // The X direction from GetNormalXy becomes the direction of _line1, an unbounded line
            // through the original DimLinePoint.
            DimLinear.DimLinearCmd.GetNormalXy(rotDim, out var vecX, out _);
            _line1 = new Line3d(rotDim.DimLinePoint, vecX);

            _rotDim = rotDim;
        }

        /// <summary>
        /// 繪製標註
        /// </summary>
        /// <param name="geometry"></param>
        /// <returns></returns>
        public override bool Draw(WorldGeometry geometry)
        {
            // The transform back after drawing is needed because the next OnUpdate works in UCS;
            // without it each redraw would stack another UCS offset onto the dimension.
            _rotDim.TransformBy(CoordConverter.UcsToWcs());
            _resultDraw = geometry.Draw(_rotDim);
            _rotDim.TransformBy(CoordConverter.WcsToUcs());

            return _resultDraw;
        }

        /// <summary>
        /// 更新標註
        /// </summary>
        public override void OnUpdate()
        {
            LastValue = LastValue.TransformBy(CoordConverter.WcsToUcs());

            // Projecting the cursor onto _line1 keeps the dimension line on its original line
            // while it slides along. If the direction were (1,0,0) through (0,5,0), a cursor at
            // (8,2,0) gives DimLinePoint (8,5,0).
            _ptOnCrv1 = _line1.GetClosestPointTo(LastValue);

            _rotDim.DimLinePoint = _ptOnCrv1.Point;
            // The second extension line origin follows the cursor directly.
            _rotDim.XLine2Point = LastValue;
        }
    }

    /// <summary>
    /// 角度標註JIG
    /// </summary>
    internal class AngularDimJig : JigActions
    {
        private readonly CircularArc3d _circle;
        private readonly Point3d _xLinePoint;
        private readonly Point3AngularDimension _angDim;
        private readonly bool _isPointAng;
        private readonly Point3AngularDimension _angDimDraw;
        private Point3d _xLine1;
        private Point3d _xLine2;
        private bool _resultDraw;
        private Vector3d _vec1;
        private Vector3d _vec2;
        private Vector3d _arcVec;
        private double _angle;
        private PointOnCurve3d _ptOnCrv1;
        public override JigPromptPointOptions Options { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="angDim"></param>
        /// <param name="isPointAng"></param>
        public AngularDimJig(Point3AngularDimension angDim, bool isPointAng = true)
        {
            // 求取半徑
            var radius = (angDim.ArcPoint - angDim.CenterPoint)
                .Convert2d(new Plane(Point3d.Origin, angDim.Normal)).Length;

            // The circle has the dimension's center and normal, and its radius is the in-plane
            // distance from center to arc point; later arc points are snapped onto it so the arc
            // keeps its radius.
            _circle = new CircularArc3d(angDim.CenterPoint, angDim.Normal, radius);
            _xLinePoint = angDim.XLine1Point;
            _angDim = angDim;
            _xLine1 = _angDim.XLine1Point;
            _xLine2 = _angDim.XLine2Point;
            _isPointAng = isPointAng;
            // _angDimDraw and _angDim refer to the same object, so the preview edits the dimension
            // passed in.
            _angDimDraw = angDim;
        }

        /// <summary>
        /// 繪製標註
        /// </summary>
        /// <param name="geometry"></param>
        /// <returns></returns>
        public override bool Draw(WorldGeometry geometry)
        {
            _angDimDraw.TransformBy(CoordConverter.UcsToWcs());
            _resultDraw = geometry.Draw(_angDimDraw);
            _angDimDraw.TransformBy(CoordConverter.WcsToUcs());

            return _resultDraw;
        }

        /// <summary>
        /// 更新標註
        /// </summary>
        public override void OnUpdate()
        {
            LastValue = LastValue.TransformBy(CoordConverter.WcsToUcs());

            _vec1 = _xLinePoint - _angDimDraw.CenterPoint;
            _vec2 = LastValue - _angDimDraw.CenterPoint;

            // The angle from the fixed extension point to the cursor is measured around the
            // dimension normal, so it can exceed π.
            _angle = _vec1.GetAngleTo(_vec2, _angDimDraw.Normal);

            // Above π the two extension points swap, so the dimension measures the smaller sweep.
            // At 3π/2, the cursor becomes XLine1Point and the measured sweep is π/2.
            _angDimDraw.XLine1Point = _angle > Math.PI ? LastValue : _xLinePoint;

            _angDimDraw.XLine2Point = _angle > Math.PI ? _xLinePoint : LastValue;

            // The arc point sits a third of the way into the measured sweep. At π/2, vec1 is
            // rotated by π/6; at 3π/2, vec2 is rotated by (2π−3π/2)/3 = π/6.
            _arcVec = _angle >= Math.PI
                ? _vec2.RotateBy((Math.PI * 2.0 - _angle) / 3, _angDimDraw.Normal)
                : _vec1.RotateBy(_angle / 3, _angDimDraw.Normal);

            _ptOnCrv1 = _circle.GetClosestPointTo(_angDimDraw.CenterPoint + _arcVec);

            _angDimDraw.ArcPoint = _ptOnCrv1.Point;
        }
    }

    /// <summary>
    /// 座標標註JIG
    /// </summary>
    internal class OrdinateDimJig : JigActions
    {
        private readonly Point3d _definingPoint;
        private readonly Point3d _leaderEndPoint;
        private readonly OrdinateDimension _ordDim;
        private bool _resultDraw;

        private readonly double _dimDli;
        private double _tmpX;
        private double _tmpY;
        private double _leaderEndPointX;
        private double _leaderEndPointY;
        public override JigPromptPointOptions Options { get; set; }

        /// <summary>
        /// 建構子
        /// </summary>
        /// <param name="ordDim"></param>
        public OrdinateDimJig(OrdinateDimension ordDim)
        {
            _definingPoint = ordDim.DefiningPoint;
            _leaderEndPoint = ordDim.LeaderEndPoint;
            _ordDim = ordDim;
            // DIMDLI is read once at construction and used as the step the leader end must move
            // past its original position.
            _dimDli = SystemVariable.GetDouble("DIMDLI");
        }

        /// <summary>
        /// 繪製標註
        /// </summary>
        /// <param name="geometry"></param>
        /// <returns></returns>
        public override bool Draw(WorldGeometry geometry)
        {
            _ordDim.TransformBy(CoordConverter.UcsToWcs());
            _resultDraw = geometry.Draw(_ordDim);
            _ordDim.TransformBy(CoordConverter.WcsToUcs());

            return _resultDraw;
        }

        /// <summary>
        /// 更新標註
        /// </summary>
        public override void OnUpdate()
        {
            LastValue = LastValue.TransformBy(CoordConverter.WcsToUcs());

            // With UsingXAxis only the leader end's X changes; otherwise only its Y changes.
            if (_ordDim.UsingXAxis)
            {
                if (LastValue.X.OrLess(_definingPoint.X))
                {
                    _tmpX = _leaderEndPoint.X - _dimDli;
                    // The leader end goes to the smallest of the stepped value, the cursor and the
                    // original defining X. With leader X 10, DIMDLI 2, cursor X 5 and defining X
                    // 12, this gives min(8, 5, 12) = 5.
                    _leaderEndPointX = Math.Min(Math.Min(_tmpX, LastValue.X), _definingPoint.X);
                }
                else
                {
                    _tmpX = _leaderEndPoint.X + _dimDli;
                    _leaderEndPointX = Math.Max(Math.Max(_tmpX, LastValue.X), _definingPoint.X);
                }

                // The new leader end point is built with Z set to 0.
                _ordDim.LeaderEndPoint = new Point3d(_leaderEndPointX, _ordDim.LeaderEndPoint.Y, 0.0);
            }
            else
            {
                if (LastValue.Y.OrMore(_definingPoint.Y))
                {
                    _tmpY = _leaderEndPoint.Y + _dimDli;
                    _leaderEndPointY = Math.Max(Math.Max(_tmpY, LastValue.Y), _definingPoint.Y);
                }
                else
                {
                    _tmpY = _leaderEndPoint.Y - _dimDli;
                    _leaderEndPointY = Math.Min(Math.Min(_tmpY, LastValue.Y), _definingPoint.Y);
                }

                _ordDim.LeaderEndPoint = new Point3d(_ordDim.LeaderEndPoint.X, _leaderEndPointY, 0.0);
            }

            // The defining point follows the cursor, but the side tests above keep using the
            // defining point captured at construction.
            _ordDim.DefiningPoint = LastValue;
        }
    }
}
