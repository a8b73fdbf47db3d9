/*
 * Runs an interactive continue-dimension command. It takes a base dimension from the pick-first
 * set or an entity prompt. It then repeatedly builds a new dimension of a matching kind that
 * starts at the base's nearer extension point, lets the user place the second point with a jig,
 * and adds it to the current space. ExecuteCommand drives the loop; the Draw methods only build
 * and jig an unsaved dimension in UCS, and the loop decides whether to add it, discard it, undo,
 * reselect or stop. The stack _dimNewIds holds the chain of base and placed dimensions with WCS
 * points, and its top is the next base. Each placement is also recorded in the drawing-wide
 * history kept by Util.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Itjp.Ijcad.ApplicationServices;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.GraphicsInterface;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;
using UpdCommand.Command.DimLinear;
using UpdCommand.Enum;
using UpdCommand.Helpers;
using UpdCommand.Utility;


namespace UpdCommand.Command.DimContinue
{
    public partial class DimContinueCmd : BaseCommand
    {
        /// <summary>
        /// Set after a placement, an invalid point or an undo with nothing to pop, so the loop
        /// keeps using the stack's top without reselecting. Cleared on cancel or on a failed entity
        /// prompt. It is not reset when ExecuteCommand starts.
        /// </summary>
        private bool _isContinue;
        /// <summary>
        /// True from an undo until the next successful placement. While it is set, the zero-length
        /// check against the base point is skipped.
        /// </summary>
        private bool _isUndo;
        /// <summary>
        /// Set by the point-prompt handler when the user presses Enter during the entity prompt, so
        /// the entity-ending handler does not print the nothing-selected message. It is reset
        /// before each entity prompt.
        /// </summary>
        private bool _isEnter;

        /// <summary>
        /// Chain for this run. The bottom entry is the selected base and later entries are placed
        /// dimensions, each with its point in WCS. The top is the base for the next placement, and
        /// undo never pops the bottom entry.
        /// </summary>
        private readonly Stack<(ObjectId, Point3d)> _dimNewIds = new Stack<(ObjectId, Point3d)>();

        /// <summary>
        /// Source of the entity prompt and of every jig point result.
        /// </summary>
        private readonly IUserInput _userInput;
        /// <summary>
        /// Optional sink that receives a copy of each message written to the command line; every
        /// call on it is null-conditional.
        /// </summary>
        private readonly IUserOutput _userOutput;

        public DimContinueCmd()
        {
            _userInput = new UserInput();
            _userOutput = null;
        }

        /// <summary>
        /// Entry point. It returns if Init fails, runs the loop inside a using scope that sets
        /// ORTHOMODE to 0, and logs runtime exceptions. Other exception types, such as the
        /// ArithmeticException from the line-angular path, are not caught here and leave after the
        /// finally block runs.
        /// </summary>
        [CommandMethod("UpdCommand", "IJDimContinue", CommandFlags.UsePickSet | CommandFlags.NoNewStack)]
        public override void OnCommand()
        {
            try
            {
                if (!Init()) return;
                using (new SystemVariable.Temp("ORTHOMODE", 0))
                {
                    ExecuteCommand();
                }
            }
            catch (Itjp.Ijcad.Runtime.Exception ex)
            {
                Logger.ErrorShow(ex);
            }
            finally
            {
                // Clearing in finally means no chain from this run carries over, however the loop
                // ended.
                _dimNewIds.Clear();
                Exit();
            }
        }

        /// <summary>
        /// Each pass picks or reuses a base, builds and jigs one new dimension inside its own
        /// transaction, and then acts on the prompt status. Only a successful placement or an undo
        /// commits; on every other pass the transaction ends uncommitted. The method returns on a
        /// failed entity prompt, on cancel or on any unhandled status.
        /// </summary>
        private void ExecuteCommand()
        {
            var dimEntId = ObjectId.Null;
            var dimPt = Point3d.Origin;
            // _isUndo starts false on each run, while _isContinue keeps whatever value it already
            // had.
            _isUndo = false;
            while (true)
            {
                // The stack's top overrides the local base on each pass, and its WCS point is
                // converted back to UCS so it matches points from the prompts.
                if (_dimNewIds.Count > 0)
                {
                    dimEntId = _dimNewIds.Peek().Item1;
                    dimPt = _dimNewIds.Peek().Item2.TransformBy(CoordConverter.WcsToUcs());
                }
                // A new base is needed when none is known (first pass or after a reset) or when
                // not continuing. The chosen base is then pushed on top of any existing entries.
                if (dimEntId == ObjectId.Null || !_isContinue)
                {
                    // SelectImplied returns an empty set rather than null when the pick-first
                    // query fails.
                    var ss = SelectImplied();
                    // The pick-first set is emptied at once, so it is used only on this pass.
                    Util.Editor().SetImpliedSelection(SelectionSet.FromObjectIds(Array.Empty<ObjectId>()));
                    // Only a pick-first set of exactly one object is used; zero or several objects
                    // fall through to the entity prompt.
                    if (ss != null && ss.Count == 1)
                    {
                        var selObj = ss[0];
                        dimEntId = selObj.ObjectId;
                        // A pick-point selection supplies the clicked point, which later decides
                        // the start extension line. Other selection methods have no such point, so
                        // LASTPOINT is used.
                        if (selObj.SelectionMethod == SelectionMethod.PickPoint)
                        {
                            var selPickObj = selObj as PickPointSelectedObject;
                            dimPt = selPickObj.PickPoint.PointOnLine.TransformBy(CoordConverter.WcsToUcs());
                        }
                        else
                        {
                            dimPt = GetLastPoint();
                        }
                    }
                    else
                    {
                        // AllowNone lets Enter end the prompt. AllowObjectOnLockedLayer lets a
                        // dimension on a locked layer serve as the base.
                        var peso = new PromptEntityOptions("\n" + DCOResources.CM_PromptEntityOptions_SelectDim) { AllowNone = true, AllowObjectOnLockedLayer = true };
                        _isEnter = false;
                        // The handlers are attached only for this prompt and detached right after
                        // it, so they do not fire during the jig prompts.
                        Util.Editor().PromptedForPoint += Editor_PromptForPoint;
                        Util.Editor().PromptForEntityEnding += Editor_PromptForEntityEnding;
                        var per = _userInput.GetEntity(peso);
                        Util.Editor().PromptForEntityEnding -= Editor_PromptForEntityEnding;
                        Util.Editor().PromptedForPoint -= Editor_PromptForPoint;
                        // Any non-OK result, including Enter or cancel, ends the command.
                        if (per.Status != PromptStatus.OK)
                        {
                            _isContinue = false;
                            return;
                        }
                        dimEntId = per.ObjectId;
                        dimPt = per.PickedPoint;
                    }
                    // The base is pushed in WCS so that every entry in the stack uses the same
                    // coordinate system as the entries pushed after each placement.
                    _dimNewIds.Push((dimEntId, dimPt.TransformBy(CoordConverter.UcsToWcs())));
                }

                // The base is opened for write inside a per-pass transaction. The same transaction
                // also covers adding the new dimension or erasing one on undo.
                using (var tr = Util.StartTransaction())
                using (var dimEnt = tr.GetObject<Entity>(dimEntId, OpenMode.ForWrite, false, true))
                {
                    Dimension dimNew = null;
                    try
                    {
                        PromptResult dimRes = null;
                        var point = Point3d.Origin;
                        // Each supported kind is first checked for a normal parallel to the UCS Z
                        // axis. Rotated and aligned bases both yield a RotatedDimension, both
                        // angular kinds yield a Point3AngularDimension, and an ordinate base
                        // yields an OrdinateDimension. A failed check or an unsupported kind
                        // leaves dimRes null.
                        switch (dimEnt)
                        {
                            //任意標註
                            case RotatedDimension rotDimRoot:
                                if (CheckUcsAligned(rotDimRoot))
                                {
                                    dimRes = DrawRotDim(rotDimRoot, dimPt, out dimNew, out point);
                                }
                                break;

                            case AlignedDimension aliDimRoot:
                                if (CheckUcsAligned(aliDimRoot))
                                    dimRes = DrawRotDim(aliDimRoot, dimPt, out dimNew, out point);
                                break;

                            case Point3AngularDimension angDimRoot:
                                if (CheckUcsAligned(angDimRoot))
                                    dimRes = DrawAngDim(angDimRoot, dimPt, out dimNew, out point);
                                break;

                            case LineAngularDimension2 angDimRoot:
                                if (CheckUcsAligned(angDimRoot))
                                    dimRes = DrawAngDim(angDimRoot, dimPt, out dimNew, out point);
                                break;

                            // The ordinate path is the only one that does not use dimPt.
                            case OrdinateDimension ordDimRoot:
                                if (CheckUcsAligned(ordDimRoot))
                                    dimRes = DrawOrdDim(ordDimRoot, out dimNew, out point);
                                break;
                            // Any other entity type, including other dimension kinds, is rejected
                            // with CM_M2 and leads to reselection.
                            default:
                                WriteMessage(DCOResources.CM_M2);
                                _userOutput?.AppendMessageCm2(DCOResources.CM_M2);
                                break;
                        }

                        // A null result (rejected base) and None (Enter at the jig) both drop the
                        // whole chain and force a fresh selection on the next pass. Nothing has
                        // been added, and the transaction is not committed.
                        if (dimRes == null || dimRes.Status == PromptStatus.None)
                        {
                            dimEntId = ObjectId.Null;
                            dimPt = Point3d.Origin;
                            _dimNewIds.Clear();
                            continue;
                        }

                        switch (dimRes.Status)
                        {
                            case PromptStatus.OK:
                                // Zero-length check: when the jig point, converted to UCS, equals
                                // the current base point, the new dimension would measure nothing.
                                // Example: base point (5,0,0) and second point (5,0,0) print the
                                // type's message and restart from selection, and the dimension is
                                // never added.
                                if (_isContinue && !_isUndo && point.TransformBy(CoordConverter.WcsToUcs()).IsEqual(dimPt))
                                {
                                    // These cases match the types the Draw methods create, so an
                                    // aligned base reports as rotated and a line-angular base as
                                    // three-point angular.
                                    switch (dimNew)
                                    {
                                        case RotatedDimension _:
                                            WriteMessage(DCOResources.CM_M5);
                                            _userOutput?.AppendMessageCm5(DCOResources.CM_M5);
                                            break;
                                        case Point3AngularDimension _:
                                            WriteMessage(DCOResources.CM_M6);
                                            _userOutput?.AppendMessageCm6(DCOResources.CM_M6);
                                            break;
                                        case OrdinateDimension _:
                                            WriteMessage(DCOResources.CM_M7);
                                            _userOutput?.AppendMessageCm7(DCOResources.CM_M7);
                                            break;
                                    }
                                    dimEntId = ObjectId.Null;
                                    dimPt = Point3d.Origin;
                                    _dimNewIds.Clear();
                                    continue;
                                }
                                // A successful placement ends the undo exemption.
                                _isUndo = false;
                                // The Draw methods build the dimension in UCS; it is moved to WCS
                                // only now, just before it is stored.
                                dimNew.TransformBy(CoordConverter.UcsToWcs());
                                // The new dimension gets its ObjectId here, and the stack, the
                                // history and the output sink all use it.
                                tr.AddNewlyCreatedDBObject(dimNew, true, tr.CurrentSpace(OpenMode.ForWrite));
                                _userOutput?.Appended(dimNew.ObjectId);
                                // The new dimension becomes the base for the next pass. The jig
                                // point is compared as WCS by the zero-length check above, so it
                                // is pushed unchanged.
                                _dimNewIds.Push((dimNew.ObjectId, point));
                                // Also recorded in the drawing-wide history that the undo branch
                                // reads back.
                                Util.SetLastDimId((dimNew.ObjectId, point));
                                var dimMeasurement = dimNew.Measurement;
                                _isContinue = true;
                                switch (dimNew)
                                {
                                    //case 任意標註:
                                    case RotatedDimension _:
                                    case AlignedDimension _:
                                    case OrdinateDimension _:
                                        {
                                            // Linear and ordinate measurements are rounded to
                                            // DIMDEC places for the message.
                                            var dimDec = GetDimDec();
                                            dimMeasurement = dimNew.Measurement;
                                            // Builds a scientific format with DIMDEC optional
                                            // digits. For DIMDEC 4, "0." is padded to six
                                            // characters, giving "0.####E+00".
                                            var expFormat = "0.".PadRight(dimDec + 2, '#') + "E+00";
                                            // The scientific format is used only when the default
                                            // ToString already shows an exponent. Example:
                                            // 1.23456789E+20 with DIMDEC 4 prints 1.2346E+20,
                                            // while 12.34567 prints 12.3457.
                                            WriteMessage(dimMeasurement.ToString().Contains(
                                                "E")
                                                ? string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimDec).ToString(expFormat))
                                                : string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimDec)));
                                            _userOutput?.AppendMessageDimensionText(dimMeasurement.ToString().Contains(
                                                "E")
                                                ? string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimDec).ToString(expFormat))
                                                : string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimDec)));
                                            break;
                                        }
                                    //case 任意角度:
                                    case Point3AngularDimension _:
                                    case LineAngularDimension2 _:
                                        {
                                            // Angular measurements are in radians. DIMAUNIT
                                            // chooses how the message shows them, with DIMADEC
                                            // places; a DIMAUNIT outside 0 to 3 prints nothing.
                                            var dimAdec = GetDimAdec();
                                            dimMeasurement = dimNew.Measurement;
                                            switch (dimNew.Dimaunit)
                                            {
                                                //case 角度:
                                                case 0:
                                                    // Example: π/2 radians becomes 90 before rounding.
                                                    dimMeasurement = dimNew.Measurement * (180.0 / Math.PI);
                                                    WriteMessage(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimAdec));
                                                    _userOutput?.AppendMessageDimensionText(string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimAdec)));
                                                    break;
                                                //case 角度/分/秒:
                                                case 1:
                                                    // The conversion helpers receive the raw radian
                                                    // value.
                                                    WriteMessage(DCOResources.CM_DimensionText, MathEx.RadiansToDegreesMinutes(dimMeasurement, dimAdec));
                                                    _userOutput?.AppendMessageDimensionText(string.Format(DCOResources.CM_DimensionText, MathEx.RadiansToDegreesMinutes(dimMeasurement, dimAdec)));
                                                    break;
                                                //case 十進位度:
                                                case 2:
                                                    WriteMessage(DCOResources.CM_DimensionText, MathEx.RadiansToGradians(dimNew.Measurement, dimAdec) + "g");
                                                    _userOutput?.AppendMessageDimensionText(string.Format(DCOResources.CM_DimensionText, MathEx.RadiansToGradians(dimNew.Measurement, dimAdec) + "g"));
                                                    break;
                                                //case 弳:
                                                case 3:
                                                    WriteMessage(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimAdec) + "r");
                                                    _userOutput?.AppendMessageDimensionText(string.Format(DCOResources.CM_DimensionText, Math.Round(dimMeasurement, dimAdec) + "r"));
                                                    break;
                                            }
                                            break;
                                        }
                                    default:
                                        WriteMessage(DCOResources.CM_M2);
                                        _userOutput?.AppendMessageCm2(DCOResources.CM_M2);
                                        break;
                                }
                                // This is the only commit on the placement path, so the
                                // zero-length branch leaves the drawing untouched.
                                tr.Commit();
                                break;

                            // Other comes from input the jig does not accept as a point or a
                            // keyword. The message is shown and the next pass jigs again from the
                            // same base.
                            case PromptStatus.Other:
                                WriteMessage(DCOResources.CM_InvalidPointInput);
                                _userOutput?.AppendMessageInvalidPoint(DCOResources.CM_InvalidPointInput);
                                _isContinue = true;
                                break;

                            case PromptStatus.Keyword:
                                // Only the literals "S" and "U" are acted on. Any other keyword
                                // leaves the stack as it is, and the loop runs again.
                                switch (dimRes.StringResult)
                                {
                                    //方向改變
                                    case "S":
                                        // Select drops the chain, so the next pass prompts for a
                                        // new base.
                                        dimEntId = ObjectId.Null;
                                        dimPt = Point3d.Origin;
                                        _dimNewIds.Clear();
                                        break;
                                    //上一次標註
                                    case "U":
                                        // Marks the undo so the zero-length check is skipped for
                                        // the next placement from the restored base.
                                        _isUndo = true;
                                        // More than one entry means at least one placed dimension
                                        // sits above the selected base, and the base itself is
                                        // never erased. Example: base A with B and C placed gives
                                        // [A, B, C]; undo erases C and the next pass continues
                                        // from B. With only [A] left, undo prints CM_M3 instead.
                                        if (_dimNewIds.Count > 1)
                                        {
                                            // 刪除最後一個標註
                                            var objId = _dimNewIds.Pop().Item1;
                                            // A null result is skipped, and the commit keeps the
                                            // erase even though nothing new was added.
                                            using (var objToDel = tr.GetObject<DBObject>(objId, OpenMode.ForWrite, true, true))
                                            {
                                                if (objToDel != null)
                                                {
                                                    objToDel.Erase();
                                                }
                                                tr.Commit();
                                            }
                                            // 把容器內 最後一個紀錄刪除
                                            Database checkDb = Util.GetCurrentDatabaseKey(Util.Database(), Util.LastDimIds.Keys) as Database;
                                            // The drawing-wide history for the current database is
                                            // checked, so its top is removed only when it is the
                                            // dimension just erased. Ids are compared through
                                            // their string form.
                                            Stack<(ObjectId, Point3d)> entityHistory = Util.LastDimIds.GetValue(checkDb);

                                            if (entityHistory.Count > 0)
                                            {
                                                if (entityHistory.Peek().Item1.ToString().Equals(objId.ToString()))
                                                {
                                                    Util.RemoveCurrentLastDimId();
                                                    checkDb = Util.GetCurrentDatabaseKey(Util.Database(), Util.LastDimIds.Keys) as Database;
                                                    entityHistory = Util.LastDimIds.GetValue(checkDb);
                                                    // If history remains, its new top and that entry's
                                                    // WCS point, converted to UCS, become the local
                                                    // base. Otherwise the local base is cleared and
                                                    // CM_M3 is shown.
                                                    if (entityHistory.Count > 0)
                                                    {
                                                        var lastDim = entityHistory.Peek();
                                                        dimEntId = lastDim.Item1;
                                                        dimPt = lastDim.Item2.TransformBy(CoordConverter.WcsToUcs());
                                                    }
                                                    else
                                                    {
                                                        dimEntId = ObjectId.Null;
                                                        dimPt = Point3d.Origin;
                                                        WriteMessage(DCOResources.CM_M3);
                                                        _userOutput?.AppendMessageCm3(DCOResources.CM_M3);
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            WriteMessage(DCOResources.CM_M3);
                                            _userOutput?.AppendMessageCm3(DCOResources.CM_M3);
                                            _isContinue = true;
                                        }
                                        break;
                                }
                                break;

                            // Cancel stops continuing and ends the command, and the uncommitted
                            // transaction is discarded.
                            case PromptStatus.Cancel:
                                _isContinue = false;
                                return;

                            // Any other status ends the command without changing _isContinue.
                            default:
                                return;
                        }
                    }
                    finally
                    {
                        // Disposes the built dimension on every path, whether or not it was added
                        // to the database.
                        dimNew?.Dispose();
                    }
                }
            }
        }

        /// <summary>
        /// Accepts an entity only when the angle between its ECS Z axis and the UCS Z axis is zero
        /// within MathEx tolerance. A normal pointing the opposite way gives an angle of π and is
        /// rejected with CM_M4.
        /// </summary>
        private bool CheckUcsAligned(Entity ent)
        {
            if (!MathEx.IsEqual(ent.Ecs.CoordinateSystem3d.Zaxis.GetAngleTo(CoordConverter.UcsZAxis()), 0))
            {
                WriteMessage(DCOResources.CM_M4);
                _userOutput?.AppendMessageCm4(DCOResources.CM_M4);
                return false;
            }

            return true;
        }

        /// <summary>
        /// An Error result that did not come from Enter is reported as nothing selected.
        /// </summary>
        private void Editor_PromptForEntityEnding(object sender, PromptForEntityEndingEventArgs e)
        {
            if (e.Result.Status == PromptStatus.Error && !_isEnter)
            {
                WriteMessage(DCOResources.CM_NothingSelected);
            }
        }

        /// <summary>
        /// Flags Enter for the entity-ending handler.
        /// </summary>
        private void Editor_PromptForPoint(object sender, PromptPointResultEventArgs e)
        {
            if (e.Result.Status == PromptStatus.None)
            {
                _isEnter = true;
            }
        }

        /// <summary>
        /// When DIMCONTINUEMODE is 1, the new dimension copies the base's style, layer and style
        /// data. Any other value uses the current style's child style for the new dimension's
        /// class.
        /// </summary>
        internal bool GetDcoMode()
        {
            if (SystemVariable.GetInt("DIMCONTINUEMODE") == 1) return true;
            return false;
        }

        internal int GetDimAdec()
        {
            return SystemVariable.GetInt("DIMADEC");
        }

        internal int GetDimDec()
        {
            return SystemVariable.GetInt("DIMDEC");
        }

        /// <summary>
        /// Fallback point when the base came from a pick-first selection made without a pick point.
        /// </summary>
        internal Point3d GetLastPoint()
        {
            return SystemVariable.GetPoint3d("LASTPOINT");
        }

        internal double GetElevation()
        {
            return SystemVariable.GetDouble("ELEVATION");
        }

        internal (ObjectId, Point3d) GetLastDim()
        {
            return Util.GetCurrentLastDim();
        }

        /// <summary>
        /// After normalization, a nonzero angle a becomes 2π − a, which is −a moved one turn up,
        /// and zero stays zero. Example: 0.5 gives about 5.783.
        /// </summary>
        internal double GetHorizontalRotation(double ocsRot)
        {
            ocsRot = MathEx.NormalizeAngle(ocsRot);

            return ocsRot != 0 ? 2 * Math.PI - ocsRot : 0;
        }

        /// <summary>
        /// Returns an empty set rather than null on any non-OK status, so callers only need to test
        /// Count.
        /// </summary>
        internal SelectionSet SelectImplied()
        {
            var resPsr = Util.Editor().SelectImplied();
            return resPsr.Status != PromptStatus.OK ? SelectionSet.FromObjectIds(Array.Empty<ObjectId>()) : resPsr.Value;
        }

        /// <summary>
        /// Builds a rotated dimension that continues from a rotated base. The base is cloned and
        /// moved to UCS, and the extension point nearer to pt becomes the new start. Line point,
        /// normal and rotation come from the base, HorizontalRotation from the UCS X direction and
        /// Elevation from ELEVATION. The jig then supplies the second point, and the result and the
        /// jig point go back to the loop, which decides whether to keep dimNew.
        /// </summary>
        private PromptResult DrawRotDim(RotatedDimension rotDimRoot, Point3d pt, out Dimension dimNew, out Point3d lastPoint)
        {
            // rot is the value CoordConverter.WcsVecToOcsRot gives for the UCS X axis with the UCS
            // Z axis as the normal.
            var rot = MathEx.NormalizeAngle(CoordConverter.WcsVecToOcsRot(
                CoordConverter.UcsZAxis(), Util.Editor().CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis));

            // Working on a clone leaves the base entity in the database untransformed; the clone
            // is disposed when the jig returns.
            using (var rotDim = rotDimRoot.Clone() as RotatedDimension)
            {
                rotDim.TransformBy(CoordConverter.WcsToUcs());
                //nrm is valid if angle(X axis of UCS, xline1point->11point/xline2point) is (90, 270)
                //將虛線轉B線至最近點東北西南方向判斷判斷哪一點為起始點
                DimLinearCmd.GetNormalXy(rotDim, out _, out var veNrm);
                // Both extension points take the dimension line's Z, so the distances are measured
                // at its height.
                var p1 = new Point3d(rotDim.XLine1Point.X, rotDim.XLine1Point.Y, rotDim.DimLinePoint.Z);
                var p2 = new Point3d(rotDim.XLine2Point.X, rotDim.XLine2Point.Y, rotDim.DimLinePoint.Z);
                // Distance from pt to a line through each extension point along veNrm. Example: if
                // veNrm ran along Y, with points at X 0 and 10 and pt at X 8, dist1 is 8 and dist2
                // is 2, so XLine2Point becomes the start. Ties also pick XLine2Point.
                var dist1 = (new Line3d(p1, veNrm).GetClosestPointTo(pt).Point - pt).Length;
                var dist2 = (new Line3d(p2, veNrm).GetClosestPointTo(pt).Point - pt).Length;

                var dim = new RotatedDimension();
                dim.SetDatabaseDefaults();
                dim.DimLinePoint = rotDim.DimLinePoint;
                dim.Normal = rotDim.Normal;
                dim.Rotation = rotDim.Rotation;
                dim.HorizontalRotation = GetHorizontalRotation(rot);
                dim.Elevation = GetElevation();
                dim.XLine1Point = dist1 < dist2 ? rotDim.XLine1Point : rotDim.XLine2Point; //start point
                
                if (GetDcoMode())
                {
                    dim.DimensionStyle = rotDim.DimensionStyle;
                    dim.LayerId = rotDim.LayerId;
                    using (var dimstyleData = rotDim.GetDimstyleData())
                        dim.SetDimstyleData(dimstyleData);
                }
                else
                {
                    // The current style's child for the dimension's class is used, and the layer
                    // stays at the SetDatabaseDefaults value.
                    var db = Util.Database();
                    dim.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dim.GetType()), db.Dimstyle);
                    using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dim.GetType())))
                        dim.SetDimstyleData(dimstyleData);
                }

                // Set after the style data, so the style data does not replace it.
                dim.Dimtmove = (int)DimFitTextMove.MoveTextAddLeader;
                var jigger = new RotatedDimJig(dim)
                {
                    Options = new JigPromptPointOptions
                    {
                        Message = "\n" + DCOResources.CM_JigOpt_Select_SecondPoint,
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates |
                                            UserInputControls.AcceptOtherInputString |
                                            UserInputControls.DisableDirectDistanceInput
                    }
                };
                // Select is also the default keyword; the loop acts on the keyword strings "S" and
                // "U".
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select);
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo);
                jigger.Options.Keywords.Default = DCOResources.CM_JigOpt_Select_HotKey;

                dimNew = dim;
                // A result that is not a PromptPointResult becomes null. lastPoint then falls back
                // to the jig's last value, and the loop treats null like Enter and restarts from
                // selection.
                var res = _userInput.AcquirePoint(jigger) as PromptPointResult;
                lastPoint = res?.Value ?? jigger.LastValue;
                return res;
            }
        }

        /// <summary>
        /// Continues an aligned base with a rotated dimension whose Rotation follows the base's
        /// measured direction, so the new dimension measures along the same line. Ties between the
        /// distances pick XLine2Point. Unlike the rotated overload, the extension points keep their
        /// own Z.
        /// </summary>
        private PromptResult DrawRotDim(AlignedDimension aliDimRoot, Point3d pt, out Dimension dimNew, out Point3d lastPoint)
        {
            var rot = MathEx.NormalizeAngle(CoordConverter.WcsVecToOcsRot(
                CoordConverter.UcsZAxis(), Util.Editor().CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis));

            using (var aliDim = aliDimRoot.Clone() as AlignedDimension)
            {
                aliDim.TransformBy(CoordConverter.WcsToUcs());

                //nrm is valid if angle(X axis of UCS, xline1point->11point/xline2point) is (90, 270)
                DimLinearCmd.GetNormalXy(aliDim, out _, out var veNrm);
                var dist1 = (new Line3d(aliDim.XLine1Point, veNrm).GetClosestPointTo(pt).Point - pt).Length;
                var dist2 = (new Line3d(aliDim.XLine2Point, veNrm).GetClosestPointTo(pt).Point - pt).Length;

                var dim = new RotatedDimension();
                dim.SetDatabaseDefaults();
                dim.XLine1Point = dist1 < dist2 ? aliDim.XLine1Point : aliDim.XLine2Point;  //start point
                dim.DimLinePoint = aliDim.DimLinePoint;
                dim.Normal = aliDim.Normal;
                // Angle of XLine1Point to XLine2Point in the plane of the base normal. Example:
                // points (0,0) and (3,3) with normal Z give π/4.
                dim.Rotation = (aliDim.XLine2Point - aliDim.XLine1Point).AngleOnPlane(new Plane(Point3d.Origin, aliDim.Normal));
                dim.HorizontalRotation = GetHorizontalRotation(rot);
                dim.Elevation = GetElevation();

                if (GetDcoMode())
                {
                    dim.DimensionStyle = aliDim.DimensionStyle;
                    dim.LayerId = aliDim.LayerId;
                    using (var dimstyleData = aliDim.GetDimstyleData())
                        dim.SetDimstyleData(dimstyleData);
                }
                else
                {
                    var db = Util.Database();
                    dim.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dim.GetType()), db.Dimstyle);
                    using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dim.GetType())))
                        dim.SetDimstyleData(dimstyleData);
                }

                dim.Dimtmove = (int)DimFitTextMove.MoveTextAddLeader;
                var jigger = new RotatedDimJig(dim)
                {
                    Options = new JigPromptPointOptions
                    {
                        Message = "\n" + DCOResources.CM_JigOpt_Select_SecondPoint,
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates |
                                            UserInputControls.AcceptOtherInputString |
                                            UserInputControls.DisableDirectDistanceInput
                    }
                };
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select);
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo);
                jigger.Options.Keywords.Default = DCOResources.CM_JigOpt_Select_HotKey;

                dimNew = dim;
                var res = _userInput.AcquirePoint(jigger) as PromptPointResult;
                lastPoint = res?.Value ?? jigger.LastValue;
                return res;
            }
        }

        /// <summary>
        /// Continues a three-point angular base about the same center and arc point. The extension
        /// point nearer to pt becomes XLine1Point and the other becomes XLine2Point, and ties keep
        /// the base's order. The jig is created with true, unlike the line-angular overload.
        /// </summary>
        private PromptResult DrawAngDim(Point3AngularDimension angDimRoot, Point3d pt, out Dimension dimNew, out Point3d lastPoint)
        {
            var rot = MathEx.NormalizeAngle(CoordConverter.WcsVecToOcsRot(
                CoordConverter.UcsZAxis(), Util.Editor().CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis));

            using (var ptAngDim = angDimRoot.Clone() as Point3AngularDimension)
            {
                ptAngDim.TransformBy(CoordConverter.WcsToUcs());

                var dist1 = (pt - ptAngDim.XLine1Point).Length;
                var dist2 = (pt - ptAngDim.XLine2Point).Length;

                var dim = new Point3AngularDimension();
                dim.SetDatabaseDefaults();
                dim.XLine1Point = dist1 <= dist2 ? ptAngDim.XLine1Point : ptAngDim.XLine2Point;
                dim.XLine2Point = dist1 > dist2 ? ptAngDim.XLine1Point : ptAngDim.XLine2Point;
                dim.ArcPoint = ptAngDim.ArcPoint;
                dim.CenterPoint = ptAngDim.CenterPoint;
                dim.Normal = ptAngDim.Normal;
                dim.HorizontalRotation = GetHorizontalRotation(rot);
                

                if (GetDcoMode())
                {
                    dim.DimensionStyle = ptAngDim.DimensionStyle;
                    dim.LayerId = ptAngDim.LayerId;
                    using (var dimstyleData = ptAngDim.GetDimstyleData())
                        dim.SetDimstyleData(dimstyleData);
                }
                else
                {
                    var db = Util.Database();
                    dim.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dim.GetType()), db.Dimstyle);
                    using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dim.GetType())))
                        dim.SetDimstyleData(dimstyleData);
                }

                dim.Dimtmove = (int)DimFitTextMove.MoveTextAddLeader;
                var jigger = new AngularDimJig(dim, true)
                {
                    Options = new JigPromptPointOptions
                    {
                        Message = "\n" + DCOResources.CM_JigOpt_Select_SecondPoint,
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates |
                                            UserInputControls.AcceptOtherInputString |
                                            UserInputControls.DisableDirectDistanceInput
                    }
                };
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select);
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo);
                jigger.Options.Keywords.Default = DCOResources.CM_JigOpt_Select_HotKey;

                dimNew = dim;
                dim.Elevation = GetElevation();
                var res = _userInput.AcquirePoint(jigger) as PromptPointResult;
                lastPoint = res?.Value ?? jigger.LastValue;
                return res;
            }
        }

        /// <summary>
        /// Turns a two-line angular base into a three-point angular dimension. The vertex comes
        /// from intersecting both lines flattened to Z 0. Each line's far point is then either its
        /// original endpoint or that endpoint mirrored through the vertex. The endpoint nearer to
        /// pt becomes XLine1Point.
        /// </summary>
        private PromptResult DrawAngDim(LineAngularDimension2 angDimRoot, Point3d pt, out Dimension dimNew, out Point3d lastPoint)
        {
            var rot = MathEx.NormalizeAngle(CoordConverter.WcsVecToOcsRot(
                CoordConverter.UcsZAxis(), Util.Editor().CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis));

            using (var lineAngDim = angDimRoot.Clone() as LineAngularDimension2)
            {
                lineAngDim.TransformBy(CoordConverter.WcsToUcs());
                // Flattening to Z 0 lets lines at different heights in UCS still meet.
                var line1Start = new Point3d(lineAngDim.XLine1Start.X, lineAngDim.XLine1Start.Y, 0);
                var line1End = new Point3d(lineAngDim.XLine1End.X, lineAngDim.XLine1End.Y, 0);
                var line2Start = new Point3d(lineAngDim.XLine2Start.X, lineAngDim.XLine2Start.Y, 0);
                var line2End = new Point3d(lineAngDim.XLine2End.X, lineAngDim.XLine2End.Y, 0);
                var line1 = new Line3d(line1Start, line1End);
                var line2 = new Line3d(line2Start, line2End);

                // Parallel lines have no vertex, so the command stops with an ArithmeticException.
                var tmp = line1.IntersectWith(line2);
                if(tmp == null){
                    throw new ArithmeticException("2 lines not intersected");
                }
                var centerPoint = tmp[0];

                //vertical line through the center point
                var vertical = new Line3d(centerPoint, Vector3d.ZAxis);
                // A vertical line through the vertex meets each unflattened line at the point
                // directly above or below the vertex, which keeps the lines' own heights.
                var line11Fake = new Line3d(lineAngDim.XLine1Start, lineAngDim.XLine1End);
                var line22Fake = new Line3d(lineAngDim.XLine2Start, lineAngDim.XLine2End);
                var temp = line11Fake.IntersectWith(vertical);
                if(temp == null){
                    throw new ArithmeticException("2 lines not intersected");
                }
                var point11Fake = temp[0];
                var temp1 = line22Fake.IntersectWith(vertical);
                if(temp1 == null){
                    throw new ArithmeticException("2 lines not intersected");
                }
                var point22Fake = temp1[0];

                //get vector of fake center to real center, and add that vector to xn
                var vectorA = centerPoint - line1Start;
                var point11VectorA = point11Fake - lineAngDim.XLine1Start;

                if (vectorA.IsZeroLength())
                {
                    vectorA = centerPoint - line1End;
                    point11VectorA = point11Fake - lineAngDim.XLine1End;
                }

                var vectorB = centerPoint - line2Start;
                var point22VectorB = point22Fake - lineAngDim.XLine2Start;

                if (vectorB.IsZeroLength())
                {
                    vectorB = centerPoint - line2End;
                    point22VectorB = point22Fake - lineAngDim.XLine2End;
                }

                //get cross product of vectorA x vectorB, get its normal
                var vectorRadius = lineAngDim.ArcPoint - centerPoint;
                // dimNormal gives the turn from A to B, while ABNormal and CBNormal give the turns
                // from A to the arc point and from the arc point to B. Comparing them decides, for
                // each line, whether the endpoint or its mirror is used.
                var dimNormal = vectorA.CrossProduct(vectorB).GetNormal();
                var ABNormal = vectorA.CrossProduct(vectorRadius).GetNormal();
                var CBNormal = vectorRadius.CrossProduct(vectorB).GetNormal();

                //check whether vectorA.normal same as dimNormal, vectorB.normal same as dimNormal
                Point3d startPoint, endPoint;
                if (ABNormal.IsEqual(dimNormal))
                {
                    if (CBNormal.IsEqual(dimNormal))
                    {
                        startPoint = point11Fake + point11VectorA;
                        endPoint = point22Fake + point22VectorB;
                    }
                    else
                    {
                        startPoint = point22Fake + point22VectorB;
                        endPoint = point11Fake - point11VectorA; 
                    }
                }
                else
                {
                    if(CBNormal.IsEqual(dimNormal))
                    {
                        startPoint = point22Fake - point22VectorB;
                        endPoint = point11Fake + point11VectorA;
                    }
                    else
                    {
                        startPoint = point11Fake - point11VectorA;
                        endPoint = point22Fake - point22VectorB;
                    }
                }

                // Swaps so that the endpoint nearer to pt starts the dimension; ties keep the
                // order chosen above.
                var dist1 = (startPoint - pt).Length;
                if ((endPoint - pt).Length < dist1)
                {
                    var temp2 = endPoint;
                    endPoint = startPoint;
                    startPoint = temp2;
                }

                var dim = new Point3AngularDimension();
                dim.SetDatabaseDefaults();
                dim.XLine1Point = startPoint; // cursor closer
                dim.XLine2Point = endPoint;
                dim.ArcPoint = lineAngDim.ArcPoint;
                dim.CenterPoint = centerPoint;
                dim.Normal = lineAngDim.Normal;
                dim.HorizontalRotation = GetHorizontalRotation(rot);

                if (GetDcoMode())
                {
                    dim.DimensionStyle = lineAngDim.DimensionStyle;
                    dim.LayerId = lineAngDim.LayerId;
                    using (var dimstyleData = lineAngDim.GetDimstyleData())
                        dim.SetDimstyleData(dimstyleData);
                }
                else
                {
                    var db = Util.Database();
                    dim.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dim.GetType()), db.Dimstyle);
                    using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dim.GetType())))
                        dim.SetDimstyleData(dimstyleData);
                }

                dim.Dimtmove = (int)DimFitTextMove.MoveTextAddLeader;
                // The jig is created with false, unlike the three-point overload.
                var jigger = new AngularDimJig(dim, false)
                {
                    Options = new JigPromptPointOptions
                    {
                        Message = "\n" + DCOResources.CM_JigOpt_Select_SecondPoint,
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates |
                                            UserInputControls.AcceptOtherInputString |
                                            UserInputControls.DisableDirectDistanceInput
                    }
                };
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select);
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo);
                jigger.Options.Keywords.Default = DCOResources.CM_JigOpt_Select_HotKey;

                dimNew = dim;
                dimNew.Elevation = GetElevation();
                var res = _userInput.AcquirePoint(jigger) as PromptPointResult;
                lastPoint = res?.Value ?? jigger.LastValue;
                return res;
            }
        }

        /// <summary>
        /// Continues an ordinate base by copying its defining point, leader end, normal, axis
        /// choice and origin into a new ordinate dimension. No start needs choosing, so the loop's
        /// base point is not passed in. The jig supplies the new point.
        /// </summary>
        private PromptResult DrawOrdDim(OrdinateDimension ordDimRoot, out Dimension dimNew, out Point3d lastPoint)
        {
            var rot = MathEx.NormalizeAngle(CoordConverter.WcsVecToOcsRot(
                CoordConverter.UcsZAxis(), Util.Editor().CurrentUserCoordinateSystem.CoordinateSystem3d.Xaxis));
            using (var clone = ordDimRoot.Clone() as OrdinateDimension)
            {
                clone.TransformBy(CoordConverter.WcsToUcs());
                var dim2 = new OrdinateDimension();
                dim2.SetDatabaseDefaults();
                dim2.DefiningPoint = clone.DefiningPoint;
                dim2.LeaderEndPoint = clone.LeaderEndPoint;
                dim2.Normal = clone.Normal;
                dim2.UsingXAxis = clone.UsingXAxis;
                dim2.Dimtmove = (int)DimFitTextMove.MoveTextAddLeader;
                dim2.Origin = clone.Origin;
                dim2.HorizontalRotation = GetHorizontalRotation(rot);
                dim2.Elevation = GetElevation();
                

                if (GetDcoMode())
                {
                    dim2.DimensionStyle = clone.DimensionStyle;
                    dim2.LayerId = clone.LayerId;
                    using (var dimstyleData = clone.GetDimstyleData())
                        dim2.SetDimstyleData(dimstyleData);
                }
                else
                {
                    var db = Util.Database();
                    dim2.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dim2.GetType()), db.Dimstyle);
                    using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dim2.GetType())))
                        dim2.SetDimstyleData(dimstyleData);
                }

                var jigger = new OrdinateDimJig(dim2)
                {
                    Options = new JigPromptPointOptions
                    {
                        Message = "\n" + DCOResources.CM_P3,
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates |
                                            UserInputControls.AcceptOtherInputString |
                                            UserInputControls.DisableDirectDistanceInput
                    }
                };
                // Undo is added before Select here, but Select is still the default keyword.
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo_HotKey, DCOResources.CM_JigOpt_Undo);
                jigger.Options.Keywords.Add(DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select_HotKey, DCOResources.CM_JigOpt_Select);
                jigger.Options.Keywords.Default = DCOResources.CM_JigOpt_Select_HotKey;

                dimNew = dim2;
                var res = _userInput.AcquirePoint(jigger) as PromptPointResult;
                lastPoint = res?.Value ?? jigger.LastValue;
                return res;
            }
        }

        /// <summary>
        /// Concrete input type whose behavior all comes from UserInputBase.
        /// </summary>
        private class UserInput : UserInputBase, IUserInput, IUserInputBase
        {
        }

        /// <summary>
        /// Receives copies of the command-line messages, one method for each message kind.
        /// Appended, which the loop calls with each added ObjectId, is not declared here, so it
        /// comes from INotifyId.
        /// </summary>
        internal interface IUserOutput : INotifyId
        {
            void AppendMessageCm2(string message);
            void AppendMessageCm3(string message);
            void AppendMessageInvalidPoint(string message);
            void AppendMessageDimensionText(string message);
            void AppendMessageCm4(string message);
            void AppendMessageCm5(string message);
            void AppendMessageCm6(string message);
            void AppendMessageCm7(string message);
        }
    }
}
