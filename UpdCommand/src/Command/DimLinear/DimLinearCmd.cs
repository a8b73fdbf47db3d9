/*
 * Runs an interactive linear-dimension command in which the user picks two extension points,
 * selects an object to measure, or presses Enter to continue from the last dimension, then drags a
 * rotated dimension into place and adds it to the current space. Before the drag, CreateDimLinear
 * finds lines, polyline segments and dimension extension lines passing through both points. It
 * stores them as flattened reference lines in _angDepends, records their owners in _highlighted,
 * and makes temporary copies of those edges so they can be highlighted. The nested DimPointDrawJig
 * reads _angDepends, _extElevLines, _dimIdCollection and _curAngRotate straight from the command.
 * It uses them to turn the dimension perpendicular to the nearest reference edge and to pull the
 * dimension line onto parallel existing dimensions. Each keyword round builds a new jig from the
 * updated rotation state, and the finally blocks erase the temporary copies, restore LASTPOINT and
 * dispose the shared geometry.
 */
using Itjp.Ijcad.ApplicationServices;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.GraphicsInterface;
using Itjp.Ijcad.Runtime;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using System.Text.RegularExpressions;
using UpdCommand.Helpers;
using UpdCommand.Properties;
using UpdCommand.Utility;
using Exception = System.Exception;

namespace UpdCommand.Command.DimLinear
{
    /// <summary>
    /// The fields below are shared with the nested DimPointDrawJig through its DimLinearCmd
    /// reference, so a jig always sees the reference lines and rotation of the run that created it.
    /// </summary>
    public class DimLinearCmd : BaseCommand
    {
        /// <summary>
        /// Records which path the first prompt chose: two picked points, the O keyword for
        /// selecting an object, or an empty reply for continuing the last dimension.
        /// </summary>
        private enum DimLinearMethod
        {
            TwoXPoints = 0,
            SelectObject,
            Continue
        }

        /// <summary>
        /// Dimension rotation in radians, measured from the dimension's HorizontalRotation. It
        /// starts from the preview dimension, is changed by the H, V and R keywords, and is copied
        /// into every new jig.
        /// </summary>
        private double _curAngRotate;

        /// <summary>
        /// Maps each entity found at an extension point to the 1-based polyline segment indices
        /// that get highlight copies. Lines and rotated dimensions store null, because they are
        /// copied whole or through their extension lines.
        /// </summary>
        private readonly Dictionary<ObjectId, List<int>> _highlighted = new Dictionary<ObjectId, List<int>>();
        
        /// <summary>
        /// Reference lines in WCS, flattened onto the UCS plane and mostly moved through the
        /// measured midpoint. The flag marks primary lines, that is, the measured segment and its
        /// perpendicular. The segments are owned here and disposed in OnCommand's finally block.
        /// </summary>
        private List<(LineSegment3d line, bool isPrimaLine)> _angDepends = new List<(LineSegment3d, bool)>();

        /// <summary>
        /// Guide segments from the originally picked points to the same points at ELEVATION, drawn
        /// as vectors while dragging.
        /// </summary>
        private (LineSegment3d, LineSegment3d) _extElevLines;

        /// <summary>
        /// Existing rotated dimensions found at the extension points. SnapToRefDim aligns the new
        /// dimension line with the parallel ones among them.
        /// </summary>
        private ObjectIdCollection _dimIdCollection = new ObjectIdCollection();

        /// <summary>
        /// Every prompt and jig goes through this wrapper instead of calling the editor directly.
        /// </summary>
        private readonly IUserInputBase _userInput;

        /// <summary>
        /// Optional listener for command-line messages and new dimension ids. This constructor
        /// leaves it null, so each _notify?. call is skipped.
        /// </summary>
        private readonly IDimLinearNotify _notify;

        public DimLinearCmd()
        {
            _userInput = new UserInputBase();
            _notify = null;
        }

        /// <summary>
        /// Native redraw entry point bound through P/Invoke. This class only calls it with a null
        /// name and mode 1, to refresh the view after temporary vectors are drawn.
        /// </summary>
        [DllImport("gccore.dll", EntryPoint = "gcedRedraw", CallingConvention = CallingConvention.Cdecl)]
        [SuppressUnmanagedCodeSecurity]
        internal static extern int acedRedraw(long[] name, int mode);


        /// <summary>
        /// UsePickSet keeps objects preselected before the command available to SelectImplied in
        /// ExecuteCommand.
        /// </summary>
        [CommandMethod("UpdCommand", "IJDimLinear", CommandFlags.UsePickSet)]
        public override void OnCommand()
        {
            try
            {
                // Init and Exit come from BaseCommand. A false Init ends the command before any
                // prompt, but the finally block below still runs.
                if (!Init())
                {
                    return;
                }
                ExecuteCommand();
            }
            catch (Exception e)
            {
                e.ErrorShow();
            }
            finally
            {
                // The reference segments and elevation guides are disposed here rather than after
                // each jig, because every jig of the keyword loop holds the same segment objects.
                _angDepends.ForEach(item => { item.Item1?.Dispose();});
                _extElevLines.Item1?.Dispose();
                _extElevLines.Item2?.Dispose();
                // Exit runs on every path, including after an exception has been shown.
                Exit();
            }
        }
        private void ExecuteCommand()
        {
            // The pick set is read once. Exactly one preselected object skips the first prompt and
            // measures that object. Zero or several preselected objects lead to the point prompt
            // instead.
            var sset = Util.Editor().SelectImplied()?.Value;
            if (sset != null && sset.Count == 1)
            {
                var id0 = sset[0].ObjectId;
                // The implied selection is cleared in both branches before any prompt is shown.
                Util.Editor().SetImpliedSelection(new ObjectId[] { });
                // The default XLinePoints is replaced by HandleObject when the object is usable.
                // HandleObject uses LASTPOINT as the pick point to choose the nearest curve and
                // endpoint order.
                var xLinePoints = new XLinePoints();
                // With one preselected object, an unusable object falls back to the interactive
                // selection prompt.
                if (!HandleObject(id0, SystemVariable.GetPoint3d("LASTPOINT"), ref xLinePoints).Item2)
                {
                    // The fallback prompt repeats until a usable object is picked. Any result
                    // other than Finished ends the command without a dimension.
                    if (SelectObjectToDim(out xLinePoints) != ProcessFlag.Finished)
                    {
                        return;
                    }
                }
                CreateDimLinear(xLinePoints);
            }
            else
            {
                Util.Editor().SetImpliedSelection(new ObjectId[] { });
                // TwoXPoints is the default. SpecifyFirstExtPoint overwrites it through the ref
                // parameter only for the O keyword or an empty reply.
                var dimMethod = DimLinearMethod.TwoXPoints;
                if (SpecifyFirstExtPoint(ref dimMethod, out var firstP) != ProcessFlag.Finished)
                {
                    return;
                }
                switch (dimMethod)
                {
                    case DimLinearMethod.TwoXPoints:
                        // Point2 stays at its default until SpecifySecondExtPoint replaces the
                        // whole object through the two-point constructor, which also sets the
                        // center and the starting rotation.
                        var xLine = new XLinePoints { Point1 = firstP };
                        if (SpecifySecondExtPoint(ref xLine) != ProcessFlag.Finished)
                        {
                            return;
                        }
                        CreateDimLinear(xLine);
                        break;
                    case DimLinearMethod.SelectObject:
                        if (SelectObjectToDim(out var dimLine) != ProcessFlag.Finished)
                        {
                            return;
                        }
                        CreateDimLinear(dimLine);
                        break;
                    case DimLinearMethod.Continue:
                        // Continue needs no extension points; it reuses the dimension recorded by
                        // the last successful placement.
                        DoDimContinue();
                        break;
                }
            }
        }

        /// <summary>
        /// Returns Finished for a picked point, the O keyword or an empty reply, and sets dimMethod
        /// for the last two. firstP only carries a real value when a point was picked. Cancel and
        /// every other status give CancelOrDefault.
        /// </summary>
        private ProcessFlag SpecifyFirstExtPoint(ref DimLinearMethod dimMethod, out Point3d firstP)
        {
            firstP = Point3d.Origin;
            var ppo =
                  new PromptPointOptions("\n" + DimLinearRes.UI_P1)
                      {
                          AllowNone = true,
                          AppendKeywordsToMessage = false
                      };
            // O is the only keyword, and it switches to selecting an object instead of picking
            // points.
            ppo.Keywords.Add("O", "O", DimLinearRes.UI_P1_KW1);
            var ppr = _userInput.GetPoint(ppo);
            switch (ppr.Status)
            {
                case PromptStatus.Keyword:
                    if (ppr.StringResult.Equals("O"))
                    {
                        dimMethod = DimLinearMethod.SelectObject;
                    }
                    break;
                // An empty reply at the first prompt means continuing from the last dimension.
                case PromptStatus.None:
                    dimMethod = DimLinearMethod.Continue;
                    break;
                case PromptStatus.OK:
                    firstP = ppr.Value;
                    break;
                default:
                    return ProcessFlag.CancelOrDefault;
            }

            return ProcessFlag.Finished;
        }

        /// <summary>
        /// Shows a rubber band from the first point. Any result other than a picked point,
        /// including an empty reply, returns CancelOrDefault and ends the command.
        /// </summary>
        private ProcessFlag SpecifySecondExtPoint(ref XLinePoints xLine)
        {
            var ppo =
                  new PromptPointOptions("\n" + DimLinearRes.UI_P2)
                      {
                          AllowNone = true,
                          UseBasePoint = true,
                          BasePoint = xLine.Point1
                      };
            var ppr = _userInput.GetPoint(ppo);
            if (ppr.Status == PromptStatus.OK)
            {
                xLine = new XLinePoints(xLine.Point1, ppr.Value);
            }
            else
            {
                return ProcessFlag.CancelOrDefault;
            }
            return ProcessFlag.Finished;
        }

        /// <summary>
        /// Adds temporary copies of the edges recorded in _highlighted to the current space and
        /// returns their ids. The jig highlights these copies, and CreateDimLinear erases them
        /// afterwards. If the current space has no draw order table, an empty collection is
        /// returned and the transaction ends without a commit, so nothing is created.
        /// </summary>
        private ObjectIdCollection CreateHighlightLines(XLinePoints xLinePoints)
        {
            var hIdCollection = new ObjectIdCollection();
            using (var trans = Util.StartTransaction())
            {
                var blkTblRec = TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite);
                var drawOrder = trans.GetObject(blkTblRec.DrawOrderTableId, OpenMode.ForWrite) as DrawOrderTable;

                if (drawOrder is null)
                {
                    return hIdCollection;
                }

                // MoveAbove takes a collection, so each id is wrapped in its own one-item
                // collection.
                void MoveIdAboveSource(ObjectId id, ObjectId target)
                {
                    var idCol = new ObjectIdCollection();
                    idCol.Add(id);
                    drawOrder.MoveAbove(idCol, target);
                }

                foreach (var key in _highlighted.Keys)
                {
                    // A null result matches none of the type tests below and is skipped.
                    var ent = TransactionHelper.GetObject<Entity>(trans, key, OpenMode.ForRead, false, true);
                    if (ent is Line line)
                    {
                        // A whole line is copied with Clone, which keeps all of its display
                        // properties.
                        if (line.Clone() is Entity highLine)
                        {
                            TransactionHelper.AddNewlyCreatedDBObject(trans, highLine, true,
                                TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite));

                            hIdCollection.Add(highLine.Id);
                            MoveIdAboveSource(highLine.Id, line.Id);
                        }
                        continue;
                    }

                    if (ent is Polyline pl)
                    {
                        foreach (var index in _highlighted[key])
                        {
                            // index - 1 is the start vertex of the stored 1-based segment.
                            // Example: index 3 copies the segment from vertex 2 to vertex 3.
                            var s = pl.GetPoint3dAt(index - 1);
                            // The stored index is 1-based and names the segment ending at that
                            // vertex. On a closed polyline the last index wraps to vertex 0 for
                            // the closing segment.
                            var e = pl.GetPoint3dAt(pl.Closed && index == pl.NumberOfVertices ? 0 : index);
                            // The segment copy takes the polyline's color, layer, linetype and
                            // lineweight, so it looks like the edge it stands over.
                            var hLine = new Line(s, e) { Color = pl.Color, LayerId = pl.LayerId, 
                                LinetypeId = pl.LinetypeId, LinetypeScale = pl.LinetypeScale,
                                LineWeight = pl.LineWeight};
                            TransactionHelper.AddNewlyCreatedDBObject(trans, hLine, true,
                                TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite));

                            hIdCollection.Add(hLine.Id);
                            MoveIdAboveSource(hLine.Id, pl.Id);
                        }
                        continue;
                    }

                    if (ent is RotatedDimension rotDim)
                    {
                        var wcsMatrix = CoordConverter.UcsToWcs();
                        // The extension points are held in UCS, while dimension geometry is in
                        // WCS, so both points are converted before they are matched against the
                        // extension lines.
                        var extLine1 = GetExtensionLineByPoint(rotDim, xLinePoints.Point1.TransformBy(wcsMatrix));
                        var extLine2 = GetExtensionLineByPoint(rotDim, xLinePoints.Point2.TransformBy(wcsMatrix));
                        if (extLine1 != null)
                        {
                            // A ByBlock extension-line color would not resolve on a standalone
                            // line, so the dimension's own color is used in that case.
                            var hLine = new Line(extLine1.StartPoint, extLine1.EndPoint)
                            {
                                Color = rotDim.Dimclre.IsByBlock ? rotDim.Color : rotDim.Dimclre,
                                LayerId = rotDim.LayerId,
                                LinetypeId = rotDim.LinetypeId,
                                LinetypeScale = rotDim.LinetypeScale,
                                LineWeight = rotDim.LineWeight
                            };
                            TransactionHelper.AddNewlyCreatedDBObject(trans, hLine, true,
                                TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite));

                            hIdCollection.Add(hLine.Id);
                            MoveIdAboveSource(hLine.Id, rotDim.Id);
                        }
                        if (extLine2 != null)
                        {
                            var hLine = new Line(extLine2.StartPoint, extLine2.EndPoint)
                            {
                                Color = rotDim.Dimclre.IsByBlock ? rotDim.Color : rotDim.Dimclre,
                                LayerId = rotDim.LayerId,
                                LinetypeId = rotDim.LinetypeId,
                                LinetypeScale = rotDim.LinetypeScale,
                                LineWeight = rotDim.LineWeight
                            };
                            TransactionHelper.AddNewlyCreatedDBObject(trans, hLine, true,
                                TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite));

                            hIdCollection.Add(hLine.Id);
                            MoveIdAboveSource(hLine.Id, rotDim.Id);
                        }
                    }
                }

                // All highlight copies are moved to the bottom of the draw order after being
                // placed above their sources. They therefore sit beneath everything, while the
                // source entities stay visible in the drawing.
                foreach (var id in drawOrder.GetFullDrawOrder(0))
                {
                    // Only ids created by this method are moved. Other entities keep their order.
                    if (hIdCollection.Contains(id))
                    {
                        var idCol = new ObjectIdCollection();
                        idCol.Add(id);
                        drawOrder.MoveToBottom(idCol);
                    }
                }
                // The commit makes the copies real database entities. The finally block in
                // CreateDimLinear erases them later.
                trans.Commit();
            }

            return hIdCollection;
        }

        /// <summary>
        /// The order of steps matters. References are gathered first, and parallels to the measured
        /// segment are dropped, before UpdateElevationXPoint appends the primary lines to the same
        /// list. Run the other way, the parallel filter would remove the measured segment itself.
        /// The highlight copies need _highlighted filled by that search.
        /// </summary>
        private void CreateDimLinear(XLinePoints xLinePoints)
        {
            // The lists are reset so that references from an earlier run in the same instance are
            // not reused.
            _angDepends.Clear();
            _dimIdCollection.Clear();

            // The search uses the points as picked, before they are moved to ELEVATION.
            GetAngLineOrPolyLineByXPoint(xLinePoints);
            UpdateElevationXPoint(ref xLinePoints);
            // From here on the points lie at ELEVATION. Dimension extension lines only get copies
            // when one of their endpoints matches these points.
            var hIdCollection = CreateHighlightLines(xLinePoints);
            var isFixedRot = false;
            var isSetRot = false;

            // The preview dimension is built once and reused by every jig of the loop. On
            // placement it is added to the database inside this using block.
            using (var rotDim0 = CreateRotatedDimension(
                new XLinePoints(xLinePoints.Point1, xLinePoints.Point2)))
            {
                // The starting rotation is whatever the preview has after its UCS-to-WCS
                // transform.
                _curAngRotate = rotDim0.Rotation;
                // The prompts below change LASTPOINT, so it is saved here and restored in the
                // finally block.
                var lastp = SystemVariable.GetPoint3d("LASTPOINT");
                try
                {
                    var jigOpts =
                    new JigPromptPointOptions
                    {
                        UserInputControls = UserInputControls.NullResponseAccepted |
                                            UserInputControls.Accept3dCoordinates,
                    Message = "\n" + DimLinearRes.UI_P3
                    };

                    // The loop ends only by placing the dimension, an empty reply or cancel at
                    // placement, or a failed text or rotation prompt. Every keyword leads to
                    // another round.
                    while (true)
                    {
                        // The keywords are rebuilt on each round, so H, V and R disappear once a
                        // rotation has been fixed.
                        jigOpts.Keywords.Clear();
                        jigOpts.Keywords.Add("T", "T", DimLinearRes.UI_P3_KW2);
                        jigOpts.Keywords.Add("A", "A", DimLinearRes.UI_P3_KW3);
                        if (!isFixedRot)
                        {
                            jigOpts.Keywords.Add("H", "H", DimLinearRes.UI_P3_KW4);
                            jigOpts.Keywords.Add("V", "V", DimLinearRes.UI_P3_KW5);
                            jigOpts.Keywords.Add("R", "R", DimLinearRes.UI_P3_KW6);
                        }

                        // A fresh jig picks up the current isFixedRot, isSetRot and _curAngRotate
                        // values.
                        var jig = new DimPointDrawJig(rotDim0, xLinePoints, isFixedRot,isSetRot, this)
                        {
                            Options = jigOpts,
                            HighlightLineIds = hIdCollection
                        };
                        var res = _userInput.AcquirePoint(jig);
                        // The redraw clears the temporary vectors drawn by the jig before the next
                        // prompt or the final result.
                        acedRedraw(null, 1);
                        switch (res.Status)
                        {
                            case PromptStatus.Keyword:
                                switch (res.StringResult)
                                {
                                    case "T":
                                        // The current measurement text is reduced to its first
                                        // number to serve as the default. Commas are turned into
                                        // decimal points. Without a decimal, the first integer is
                                        // used, or an empty string if none is found.
                                        var measureStr = rotDim0.FormatMeasurement(rotDim0.Measurement, "<>");
                                        // Example: a measurement text of 12,50 gives 12.50, while
                                        // a text of 7 gives 7 through the integer pattern.
                                        var regex = new Regex(@"([0-9]+([.,])[0-9]+)");
                                        if (regex.IsMatch(measureStr))
                                        {
                                            measureStr = regex.Match(measureStr).Value;
                                            measureStr = measureStr.Replace(',', '.');
                                        }
                                        else
                                        {
                                            regex = new Regex(@"([0-9]+)");
                                            measureStr = regex.Match(measureStr).Value;
                                        }
                                        // AllowSpaces lets the user enter text with spaces. An
                                        // empty reply is detected through the event handler below.
                                        var prso4 = new PromptStringOptions("\n" + DimLinearRes.UI_P4)
                                        {
                                            DefaultValue = measureStr,
                                            UseDefaultValue = true,
                                            AllowSpaces = true
                                        };
                                        // Captured by the local handler. It becomes true only when
                                        // the prompt sees an empty string.
                                        var isSkip = false;
                                        // An empty reply sets isSkip, which stores empty dimension
                                        // text instead of the default.
                                        void OnPromptedForString(object sender, PromptStringResultEventArgs e)
                                        {
                                            if (string.IsNullOrEmpty(e.Result.StringResult))
                                            {
                                                isSkip = true;
                                            }
                                        }
                                        Util.Editor().PromptedForString += OnPromptedForString;
                                        var prr4 = _userInput.GetString(prso4);
                                        // The handler is detached right after the prompt so that
                                        // later prompts do not set isSkip.
                                        Util.Editor().PromptedForString -= OnPromptedForString;
                                        // Canceling the text prompt leaves the method, so the
                                        // finally block erases the copies and no dimension is
                                        // created.
                                        if (prr4.Status == PromptStatus.OK)
                                        {
                                            // Text that is kept is stored as the dimension's
                                            // override text. After an empty reply, an empty string
                                            // is stored instead.
                                            rotDim0.DimensionText = !isSkip ? prr4.StringResult : "";
                                        }
                                        else
                                        {
                                            return;
                                        }
                                        break;
                                    case "A":
                                        var prso5 = new PromptAngleOptions("\n" + DimLinearRes.UI_P5)
                                        {
                                            AllowNone = true,
                                            UseAngleBase = false
                                        };
                                        // The angle value comes back in radians and is stored
                                        // unchanged as the text rotation.
                                        var prr5 = _userInput.GetAngle(prso5);
                                        switch (prr5.Status)
                                        {
                                            case PromptStatus.None:
                                                // Pressing Enter at the angle prompt leaves the text
                                                // angle as is and restarts the placement prompt.
                                                continue;
                                            case PromptStatus.OK:
                                                rotDim0.TextRotation = prr5.Value;
                                                break;
                                            default:
                                                return;
                                        }
                                        break;
                                    case "H":
                                        // H and V set a rotation relative to the dimension's own
                                        // horizontal and lock it. The H, V and R keywords are then
                                        // no longer offered.
                                        _curAngRotate = -rotDim0.HorizontalRotation;
                                        // Once the rotation is fixed, the jig skips edge snapping
                                        // and the rotating-area toggle.
                                        isFixedRot = true;
                                        break;
                                    case "V":
                                        // Example: with a HorizontalRotation of 0 this gives a
                                        // Rotation of PI/2, which makes a vertical dimension.
                                        _curAngRotate = Math.PI/2 - rotDim0.HorizontalRotation;
                                        isFixedRot = true;
                                        break;
                                    case "R":
                                        // The default of 0 means an empty reply gives a horizontal
                                        // dimension.
                                        var prso6 = new PromptAngleOptions("\n" + DimLinearRes.UI_P6)
                                        {
                                            UseAngleBase = false,
                                            UseDefaultValue = true,
                                            DefaultValue = 0
                                        };
                                        var prr6 = _userInput.GetAngle(prso6);
                                        if (prr6.Status != PromptStatus.OK)
                                        {
                                            return;
                                        }
                                        // R stores an absolute user angle. isSetRot stops
                                        // ORTHOMODE changes and edge snapping from overriding it,
                                        // although the rotating-area toggle still applies.
                                        _curAngRotate = prr6.Value - rotDim0.HorizontalRotation;
                                        // isSetRot does not set isFixedRot, so H, V and R are
                                        // still offered on the next round.
                                        isSetRot = true;
                                        break;
                                }
                                break;
                            case PromptStatus.OK:
                                // The measurement is read before the dimension goes to the
                                // database and is then reported rounded.
                                var dimLength = rotDim0.Measurement;
                                // The jig's final XLine2Point is recorded as the pick point for a
                                // later continue.
                                AddDimIntoDatabase(false, rotDim0, rotDim0.XLine2Point);
                                WriteMessageDimValue(dimLength);
                                // Returning here still runs the finally block, which erases the
                                // highlight copies and restores LASTPOINT.
                                return;
                            // NullResponseAccepted lets an empty reply reach this branch as well,
                            // so Enter at placement ends the command without a dimension.
                            default:
                                return;
                        }
                    }
                }
                finally
                {
                    // Temporary highlight copies are always erased and LASTPOINT restored, whether
                    // the user placed, canceled or left through a keyword error.
                    _highlighted?.Clear();
                    using (var trans = Util.StartTransaction())
                    {
                        foreach (var id in hIdCollection)
                        {
                            // Each temporary copy is opened for write and erased. The transaction
                            // commit makes the erase permanent.
                            using (var ent = TransactionHelper.GetObject<Entity>(trans, id, OpenMode.ForWrite, false, true))
                            {
                                ent.Erase();
                            }
                        }
                        trans.Commit();
                    }
                    // The value saved before the prompts is put back, whether the user placed the
                    // dimension or canceled.
                    SystemVariable.SetValue("LASTPOINT", lastp);
                }
            }
        }

        /// <summary>
        /// Prompts until a usable object is picked or the user cancels. An empty reply or a refused
        /// object shows the prompt again, and any other status returns CancelOrDefault.
        /// </summary>
        private ProcessFlag SelectObjectToDim(out XLinePoints xLinePoints)
        {
            xLinePoints = new XLinePoints();
            var peo = new PromptEntityOptions("\n" + DimLinearRes.UI_SS1)
            { AllowObjectOnLockedLayer = true, AllowNone = true };
            while (true)
            {
                // Read again on each round, so a round without a pick keeps the current value.
                var lastPoint = SystemVariable.GetPoint3d("LASTPOINT");
                void PromptForEntityEnding(object sender, PromptForEntityEndingEventArgs e)
                {
                    lastPoint = e.Result.PickedPoint;
                    // An Error result from the pick prints the no-object message. The status
                    // switch below then decides whether to prompt again.
                    if (e.Result.Status == PromptStatus.Error)
                    {
                        WriteMessage("\n" + DimLinearRes.CM_M2);
                        _notify?.AppendCm(DimLinearRes.CM_M2);
                    }
                }
                // The handler is attached only for this one prompt and removed right after it.
                Util.Editor().PromptForEntityEnding += PromptForEntityEnding;
                var per = _userInput.GetEntity(peo);
                // LASTPOINT is set to the pick point from the ending event so that a later
                // HandleObject works from the picked location.
                SystemVariable.SetValue("LASTPOINT", lastPoint);
                Util.Editor().PromptForEntityEnding -= PromptForEntityEnding;
                switch (per.Status)
                {
                    // An empty reply is allowed but selects nothing, so the loop prompts again.
                    case PromptStatus.None:
                        break;
                    case PromptStatus.OK:
                        // isOk false means the object was refused, and the loop prompts again.
                        var (flag, isOk) = HandleObject(per.ObjectId, per.PickedPoint, ref xLinePoints);
                        if (isOk)
                        {
                            return flag;
                        }
                        break;
                    default:
                        return ProcessFlag.CancelOrDefault;
                }
            }
        }

        /// <summary>
        /// Turns an entity into two extension points in UCS. The bool tells the caller whether the
        /// pick is settled: false means the object gave nothing usable, so the caller should prompt
        /// again.
        /// </summary>
        private (ProcessFlag, bool) HandleObject(ObjectId objectId, Point3d pickPoint,  ref XLinePoints xLinePoints)
        {
            using (var trans = Util.StartTransaction())
            {
                // Only a read is needed. The transaction is never committed, because nothing is
                // changed.
                var entity = TransactionHelper.GetObject<Entity>(trans, objectId, OpenMode.ForRead, false, true);
                if (entity is null)
                {
                    // A missing entity ends the command as canceled. The true flag stops
                    // SelectObjectToDim from prompting again.
                    return (ProcessFlag.CancelOrDefault, true);
                }
                var dbObjectCol = new List<ObjectCollected>();
                // Flattens the entity into plain 3D curves, recursing into blocks, meshes and
                // underlays. Dimensions add nothing, so selecting one ends in the no-object
                // message below.
                ExtractEntity(entity, ref dbObjectCol);
                if (dbObjectCol.Count > 0)
                {
                    // Among the exploded curves, the one closest to the pick ray along the view
                    // direction is chosen. This lets picks in 3D views select the curve under the
                    // cursor. If no curve yields a closest-point pair, index 0 is used.
                    var nearest = CurveNearestPoint(dbObjectCol, pickPoint);
                    if (nearest.InNonUniformBlk)
                    {
                        WriteMessage("\n" + DimLinearRes.CM_M5);
                        _notify?.AppendCm(DimLinearRes.CM_M5);
                        // Objects inside non-uniformly scaled blocks are refused. Returning false
                        // makes the selection prompt repeat.
                        return (ProcessFlag.CancelOrDefault, false);
                    }
                    if (nearest.Curve3d != null)
                    {
                        // IsCircle is only set for full circles. Arcs fall through and are
                        // measured between their endpoints.
                        if (nearest.IsCircle)
                        {
                            if (nearest.Curve3d is CircularArc3d cir)
                            {
                                var center = cir.Center.TransformBy(CoordConverter.WcsToUcs());
                                var elevation = SystemVariable.GetDouble("ELEVATION");
                                // For a circle the center is taken in UCS and set to the current
                                // ELEVATION. XLinePointsCircle then derives both extension points
                                // from the radius.
                                xLinePoints = new XLinePointsCircle(new Point3d(center.X, center.Y, elevation), cir.Radius);
                                return (ProcessFlag.Finished, true);
                            }
                        }
                        // Curve geometry is in WCS. It is converted to UCS so that the points
                        // match the user's coordinate system, as typed points do.
                        var p1 = nearest.Curve3d.StartPoint.TransformBy(CoordConverter.WcsToUcs());
                        var p2 = nearest.Curve3d.EndPoint.TransformBy(CoordConverter.WcsToUcs());
                        // The endpoint nearer to the pick becomes the first extension point.
                        if (p1.DistanceTo(pickPoint) > p2.DistanceTo(pickPoint))
                        {
                            (p1, p2) = (p2, p1);
                        }
                        xLinePoints = new XLinePoints(p1, p2);
                        return (ProcessFlag.Finished, true);
                    }
                }
                // Reached when extraction gave no curves, or when the nearest entry had no curve.
                WriteMessage("\n" + DimLinearRes.CM_M1);
                _notify?.AppendCm(DimLinearRes.CM_M1);
            }
            // Returning false makes SelectObjectToDim prompt again and makes ExecuteCommand fall
            // back to the selection prompt.
            return  (ProcessFlag.Finished, false);
        }
        
        /// <summary>
        /// The list must not be empty, which the caller checks. Example: for a pick ray crossing
        /// one curve at a distance of 0.1 and another at 2, the first curve is returned.
        /// </summary>
        private ObjectCollected CurveNearestPoint(List<ObjectCollected> dbObjectCol, Point3d pickP)
        {
            var dist = double.MaxValue;
            var ind = 0;
            Vector3d viewDirection;
            using (var viewTbl = Util.Editor().GetCurrentView())
            {
                viewDirection = viewTbl.ViewDirection;
            }

            for (var i = 0; i < dbObjectCol.Count; i++)
            {
                // The pick point is converted to WCS, because the curves and the view direction
                // are in WCS.
                var line = new Line3d(pickP.TransformBy(CoordConverter.UcsToWcs()), viewDirection);
                var closeP = dbObjectCol[i].Curve3d.GetClosestPointTo(line);
                // When no closest-point pair comes back, the curve cannot be compared and is
                // skipped.
                if (closeP.Length >= 2)
                {
                    var d0 = closeP[0].Point.DistanceTo(closeP[1].Point);
                    // A curve must be nearer beyond MathEx's tolerance to replace the current one,
                    // so on a tie the earlier curve wins.
                    if (MathEx.More(dist, d0))
                    {
                        ind = i;
                        dist = d0;
                    }
                }
            }

            return dbObjectCol[ind];
        }

        /// <summary>
        /// Moves both extension points onto the current ELEVATION through the ref parameter. It
        /// then appends the four base references: the measured segment and its perpendicular as
        /// primary lines, and the UCS X and Y directions as non-primary lines.
        /// </summary>
        private void UpdateElevationXPoint(ref XLinePoints xLinePoints)
        {
            var elevation = SystemVariable.GetDouble("ELEVATION");
            var pointOri1 = xLinePoints.Point1;
            var pointOri2 = xLinePoints.Point2;
            // Both points are forced onto the current ELEVATION. The segments from the original
            // points are kept and drawn as guide vectors while dragging.
            xLinePoints.Point1 = new Point3d(pointOri1.X, pointOri1.Y, elevation);
            xLinePoints.Point2 = new Point3d(pointOri2.X, pointOri2.Y, elevation);
            // The guide segments stay in UCS coordinates, because the jig passes them straight to
            // DrawVector.
            _extElevLines.Item1 = new LineSegment3d(pointOri1, xLinePoints.Point1);
            _extElevLines.Item2 = new LineSegment3d(pointOri2, xLinePoints.Point2);
            var measuredLine = new LineSegment3d(xLinePoints.Point1, xLinePoints.Point2);
            // The measured segment is converted to WCS, the space in which all reference lines are
            // compared.
            measuredLine.TransformBy(CoordConverter.UcsToWcs());
            var midP = measuredLine.MidPoint;
            // A copy is rotated a quarter turn about the UCS Z axis through the midpoint to give
            // the perpendicular reference.
            var rotate90Line = new LineSegment3d(measuredLine.StartPoint, measuredLine.EndPoint);
            // The perpendicular to the measured segment is added as primary along with the segment
            // itself.
            rotate90Line.TransformBy(Matrix3d.Rotation(Math.PI / 2, CoordConverter.UcsZAxis(), midP));
            
            AddAngDepends(rotate90Line, true);
            AddAngDepends(measuredLine, true);

            // The UCS X and Y directions through the midpoint are always available as non-primary
            // references. This way horizontal and vertical snapping works even with no nearby
            // edges.
            var line1 = new LineSegment3d(midP, midP + CoordConverter.UcsToWcs().CoordinateSystem3d.Yaxis);
            var line2 = new LineSegment3d(midP, midP + CoordConverter.UcsToWcs().CoordinateSystem3d.Xaxis);
            AddAngDepends(line1, false);
            AddAngDepends(line2, false);
        }

        /// <summary>
        /// Collects references at both extension points, each moved to pass through the measured
        /// segment's midpoint in WCS, and fills _highlighted with their owners.
        /// </summary>
        private void GetAngLineOrPolyLineByXPoint(XLinePoints xLinePoints)
        {
            _highlighted.Clear();
            // The segment is built from UCS points and then converted, so its midpoint and
            // direction are in WCS like the references.
            using (var primaLine = new LineSegment3d(xLinePoints.Point1, xLinePoints.Point2))
            {
                primaLine.TransformBy(CoordConverter.UcsToWcs());
                GetAngLineOrPolyLineByPt(xLinePoints.Point1, primaLine.MidPoint);
                GetAngLineOrPolyLineByPt(xLinePoints.Point2, primaLine.MidPoint);
                // Reference lines parallel to the measured segment are dropped and disposed,
                // because snapping to them would not change the rotation.
                _angDepends.RemoveAll(item =>
                {
                    var secondLineVector = item.Item1.Direction;
                    var isParallel = primaLine.Direction.IsParallelTo(secondLineVector);
                    if (isParallel)
                    {
                        item.Item1.Dispose();
                    }
                    return isParallel;
                });
            }
        }

        /// <summary>
        /// Returns the 1-based indices of the straight segments that contain the point. Arc
        /// segments are ignored. A point on a vertex matches both neighboring segments. Example: on
        /// an open four-vertex polyline, a point at vertex 2 gives indices 2 and 3.
        /// </summary>
        private List<int> GetArrayIndexFrom(Polyline pLine, Point3d ptW)
        {
            var arrayIndex = new List<int>();
            if (pLine.Closed)
            {
                // A closed polyline also tests the closing segment from the last vertex back to
                // vertex 0. An open one stops one vertex earlier.
                for (var i = 0; i < pLine.NumberOfVertices; i++)
                {
                    if (pLine.GetSegmentType(i) == SegmentType.Line)
                    {
                        var newLine = new LineSegment3d(pLine.GetPoint3dAt(i), pLine.GetPoint3dAt(i + 1 >= pLine.NumberOfVertices ? 0 : i + 1));
                        var closestPoint = newLine.GetClosestPointTo(ptW).Point;
                        // The test is exact within MathEx's zero tolerance, so only points on the
                        // segment itself count.
                        if (MathEx.IsZero(closestPoint.DistanceTo(ptW)))
                        {
                            // Indices are stored 1-based, so the value is the segment's end
                            // vertex. CreateHighlightLines subtracts 1 to get the start vertex.
                            arrayIndex.Add(i + 1);
                        }
                    }
                }
            }
            else
            {
                // An open polyline has one segment fewer than it has vertices.
                for (var i = 0; i < pLine.NumberOfVertices - 1; i++)
                {
                    if (pLine.GetSegmentType(i) == SegmentType.Line)
                    {
                        var newLine = new LineSegment3d(pLine.GetPoint3dAt(i), pLine.GetPoint3dAt(i + 1));
                        var closestPoint = newLine.GetClosestPointTo(ptW).Point;
                        if (MathEx.IsZero(closestPoint.DistanceTo(ptW)))
                        {
                            arrayIndex.Add(i + 1);
                        }
                    }
                }
            }

            return arrayIndex;
        }

        /// <summary>
        /// Looks for lines, lightweight polylines and dimensions passing through one extension
        /// point given in UCS. It adds their directions to _angDepends, moved through centerP, and
        /// their owners to _highlighted. Any exception is shown, and whatever was added before it
        /// stays in place.
        /// </summary>
        private void GetAngLineOrPolyLineByPt(Point3d pickPointU, Point3d centerP)
        {
            try
            {
                var pickPointW = pickPointU.TransformBy(CoordConverter.UcsToWcs());
                // The DIMENSION filter lets every dimension kind through, but only rotated
                // dimensions are handled by the switch below. Other kinds are ignored.
                var ftr = new SelectionFilter(new[]
                {
                    new TypedValue((int) DxfCode.Operator, "<OR"),
                    new TypedValue((int) DxfCode.Start, "LINE"),
                    new TypedValue((int) DxfCode.Start, "LWPOLYLINE"),
                    new TypedValue((int) DxfCode.Start, "DIMENSION"),
                    new TypedValue((int) DxfCode.Operator, "OR>")
                });
                // A tiny crossing window around the point selects only entities passing through
                // that point. Candidates are filtered again with CheckIfPointOnCurve.
                var corner1 = new Point3d(pickPointU.X - MathEx.EpsValue, pickPointU.Y - MathEx.EpsValue, pickPointU.Z);
                var corner2 = new Point3d(pickPointU.X + MathEx.EpsValue, pickPointU.Y + MathEx.EpsValue, pickPointU.Z);
                var res1 = Util.Editor().SelectCrossingWindow(corner1, corner2, ftr);
                // When the window selects nothing, this point adds no references.
                if (res1.Status != PromptStatus.OK)
                {
                    return;
                }

                using (var transN = Util.StartTransaction())
                {
                    foreach (var so in res1.Value)
                    {
                        if (so.ObjectId != ObjectId.Null)
                        {
                            var entity = TransactionHelper.GetObject<Entity>(transN, so.ObjectId, OpenMode.ForWrite, false, true);
                            if (entity != null)
                            {
                                switch (entity)
                                {
                                    // The when clause drops lines that only touch the tiny window
                                    // without passing through the exact point.
                                    case Line line when CheckIfPointOnCurve(line, pickPointW):
                                        if (!_highlighted.ContainsKey(line.ObjectId))
                                        {
                                            // Null marks a whole line, and CreateHighlightLines
                                            // clones it as a whole.
                                            _highlighted.Add(line.ObjectId, null);
                                        }
                                        var primaLine = new LineSegment3d(line.StartPoint, line.EndPoint);
                                        // The edge is moved so that its infinite extension passes
                                        // through the measured segment's midpoint. Distances from
                                        // the drag point then compare directions around a common
                                        // center rather than the edges' real positions.
                                        var dist = centerP - primaLine.GetClosestPointTo(centerP, true).Point;
                                        primaLine.TransformBy(Matrix3d.Displacement(dist));
                                        // AddAngDepends takes over the segment and flattens it
                                        // onto the UCS plane.
                                        AddAngDepends(primaLine, false);
                                        break;
                                    case Polyline pl when CheckIfPointOnCurve(pl, pickPointW):
                                        // Only the segments through the point are recorded for
                                        // highlight copies, not the whole polyline.
                                        List<int> idArray = GetArrayIndexFrom(pl, pickPointW);
                                        if (!_highlighted.ContainsKey(pl.ObjectId))
                                        {
                                            _highlighted.Add(pl.ObjectId, idArray);
                                        }
                                        else
                                        {
                                            // A polyline can be found from both extension points,
                                            // so the segment indices are merged without
                                            // duplicates.
                                            var joinedArray = new HashSet<int>(_highlighted[pl.ObjectId].Concat(idArray));
                                            _highlighted[pl.ObjectId] = joinedArray.ToList();
                                        }
                                        // Exploding gives one entity per segment. Only the
                                        // straight pieces through the point become references. Arc
                                        // pieces are not Line objects, so they are skipped.
                                        using (var dbObjectCol = new DbObjectCollectionEx())
                                        {
                                            pl.Explode(dbObjectCol.Objects);
                                            foreach (var obj in dbObjectCol.Objects)
                                            {
                                                if (obj is Line line0 && CheckIfPointOnCurve(line0, pickPointW))
                                                {
                                                    var primaLine0 = new LineSegment3d(line0.StartPoint, line0.EndPoint);
                                                    var dist0 = centerP - primaLine0.GetClosestPointTo(centerP, true).Point;
                                                    primaLine0.TransformBy(Matrix3d.Displacement(dist0));
                                                    AddAngDepends(primaLine0, false);
                                                }
                                            }
                                        }
                                        break;
                                    // A rotated dimension needs no on-curve test. Being selected
                                    // is enough to record it for highlighting and for snapping to
                                    // its dimension line.
                                    case RotatedDimension rotD:
                                        if (!_highlighted.ContainsKey(rotD.ObjectId))
                                        {
                                            _highlighted.Add(rotD.ObjectId, null);
                                        }

                                        if (!_dimIdCollection.Contains(rotD.ObjectId))
                                        {
                                            _dimIdCollection.Add(rotD.ObjectId);
                                        }

                                        // Returns null unless the point is an endpoint of one of
                                        // the dimension's extension lines.
                                        var extLine = GetExtensionLineByPoint(rotD, pickPointW);
                                        if (extLine != null)
                                        {
                                            // The extension line is shifted so that its infinite
                                            // extension passes through centerP, the same treatment
                                            // the line references get.
                                            var distExt = centerP - extLine.GetClosestPointTo(centerP, true).Point;
                                            extLine.TransformBy(Matrix3d.Displacement(distExt));
                                            // An extension line parallel to an existing reference
                                            // would add nothing, so it is disposed instead of
                                            // stored.
                                            if (!CheckIfExistParallel(extLine))
                                            {
                                                AddAngDepends(extLine, false);
                                            }
                                            else
                                            {
                                                extLine.Dispose();
                                            }
                                        }
                                        break;
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                e.ErrorShow();
            }
        }

        /// <summary>
        /// Flattens the given segment in place and appends it with its primary flag. The list then
        /// owns the segment, which is disposed with the other references.
        /// </summary>
        private void AddAngDepends(LineSegment3d line, bool isPrima)
        {
            var cs1 = CoordConverter.UcsToWcs().CoordinateSystem3d;
            // The plane passes through the UCS origin and spans the UCS X and Y axes, expressed in
            // WCS.
            var plane = new Plane(cs1.Origin, cs1.Xaxis, cs1.Yaxis);
            // Every reference line is flattened onto the UCS XY plane along the UCS Z axis, so
            // angles and distances are measured in the drawing plane.
            var proj = Matrix3d.Projection(plane, cs1.Zaxis);
            line.TransformBy(proj);
            _angDepends.Add(new ValueTuple<LineSegment3d, bool>(line, isPrima));
        }
        
        /// <summary>
        /// IsParallelTo also counts opposite directions, so an extension line pointing the other
        /// way from an existing reference is still treated as a duplicate.
        /// </summary>
        private bool CheckIfExistParallel(LineSegment3d primaLine)
        {
            var primaLineVector = primaLine.Direction;
            foreach (var d in _angDepends)
            {
                var secondLineVector = d.Item1.Direction;
                if (primaLineVector.IsParallelTo(secondLineVector))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Adds the dimension to the current space. When tempToEditMText is false, it records the
        /// dimension id with pickPoint as the last dimension for a later continue.
        /// </summary>
        private void AddDimIntoDatabase(bool tempToEditMText, RotatedDimension rotatedDim, Point3d pickPoint)
        {
            using (var trans = Util.StartTransaction())
            {
                // DIMLAYER holds the dimension layer name. The value "." skips the layer step.
                var dimLayer = SystemVariable.GetString("DIMLAYER");
                if (dimLayer != ".")
                {
                    using (var layerTbl = TransactionHelper.GetObject<LayerTable>(trans, Util.Database().LayerTableId, OpenMode.ForWrite, false))
                    {
                        // A missing DIMLAYER is created as a clone of layer 0 and renamed. Nothing
                        // is created when layer 0 is missing. The value "." means no dimension
                        // layer is set.
                        if (!layerTbl.Has(dimLayer) &&layerTbl.Has("0"))
                        {
                            using (var newLayerTblRec = TransactionHelper.GetObject<LayerTableRecord>(trans, layerTbl["0"], OpenMode.ForWrite, false))
                            {
                                var newLayer0 = (LayerTableRecord) newLayerTblRec.Clone();
                                newLayer0.Name = dimLayer;
                                layerTbl.Add(newLayer0);
                                trans.AddNewlyCreatedDBObject(newLayer0, true);
                                // The layer is assigned here only when it was just created. An
                                // existing DIMLAYER layer was already assigned in
                                // CreateRotatedDimension.
                                rotatedDim.LayerId = newLayer0.ObjectId;
                            }
                        }
                    }
                }

                // The object becomes database-resident here. The using blocks of the callers then
                // only close it.
                TransactionHelper.AddNewlyCreatedDBObject(
                    trans,
                    rotatedDim,
                    true,
                    TransactionHelper.CurrentSpace(trans, OpenMode.ForWrite));
                _notify?.Appended(rotatedDim.ObjectId);
                if (!tempToEditMText)
                {
                    // The id and pick point are handed to Util, and DoDimContinue later reads them
                    // back through GetRotDimFromStack.
                    Util.SetLastDimId((rotatedDim.ObjectId, pickPoint));
                }

                trans.Commit();
            }
        }

        /// <summary>
        /// Rounds to DIMDEC decimal places before printing. Example: 12.3456 with DIMDEC 2 is
        /// printed as 12.35.
        /// </summary>
        private void WriteMessageDimValue(double value)
        {
            var dimV = Math.Round(value, SystemVariable.GetInt("DIMDEC"));
            WriteMessage("\n" + DimLinearRes.CM_M3, dimV);
            _notify?.AppendCm(DimLinearRes.CM_M3);
        }

        /// <summary>
        /// Builds an unsaved rotated dimension from UCS points, applies the current dimension style
        /// and layer, and then converts it to WCS. DimLinePoint starts at the first extension point
        /// until the jig moves it.
        /// </summary>
        private RotatedDimension CreateRotatedDimension(XLinePoints xLinePoints)
        {
            var db = Util.Database();
            var dimension = new RotatedDimension
            {
                XLine1Point = xLinePoints.Point1,
                XLine2Point = xLinePoints.Point2,
                DimLinePoint = xLinePoints.Point1,
                Rotation = 0,
                Elevation = SystemVariable.GetDouble("ELEVATION")
            };
            dimension.SetDatabaseDefaults();
            // The style id and the data come from the style child that matches the
            // RotatedDimension class, when such a child exists.
            dimension.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dimension.GetType()), db.Dimstyle);
            using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dimension.GetType())))
            {
                dimension.SetDimstyleData(dimstyleData);
            }

            var dimLayer = SystemVariable.GetString("DIMLAYER");
            // A missing layer is not created here. AddDimIntoDatabase creates it when the
            // dimension is saved.
            if (dimLayer != ".")
            {
                using (var trans = Util.StartTransaction())
                {
                    using (var layerTbl = TransactionHelper.GetObject<LayerTable>(trans, Util.Database().LayerTableId, OpenMode.ForWrite, false))
                    {
                        if (layerTbl.Has(dimLayer))
                        {
                            dimension.LayerId = layerTbl[dimLayer];
                        }
                    }
                }
            }

            // The transform moves the points from UCS to WCS and also turns the normal to follow
            // the UCS.
            dimension.TransformBy(CoordConverter.UcsToWcs());
            var vec = CoordConverter.UcsToWcs().CoordinateSystem3d.Xaxis;
            // horRotate is the angle of the UCS X axis in the dimension's OCS.
            var horRotate = CoordConverter.WcsVecToOcsRot(dimension.Normal, vec);
            // HorizontalRotation is set so that the dimension's horizontal follows the UCS X axis
            // rather than the OCS.
            dimension.HorizontalRotation = 2 * Math.PI - horRotate;

            return dimension;
        }

        /// <summary>
        /// Continues from the last recorded dimension. It reads its id and pick point, drags a new
        /// dimension from the nearer extension point, and adds it when the user picks a point.
        /// </summary>
        private void DoDimContinue()
        {
            var lastDimId = ObjectId.Null;
            var pickPoint = Point3d.Origin;
            // A continue needs a dimension recorded for the current database. Without one,
            // lastDimId stays null and the "no dimension" message is shown.
            if (Util.GetCurrentDatabaseKey(Util.Database(), Util.LastDimIds.Keys) != null)
            {
                // The stored pair is the dimension id and the XLine2Point recorded when that
                // dimension was placed.
                var p = Util.GetRotDimFromStack();
                lastDimId = p.Item1;
                pickPoint = p.Item2;
            }
            // An erased dimension cannot be continued, so it gets the same message as no dimension
            // at all.
            if (lastDimId.IsNull || lastDimId.IsErased)
            {
                WriteMessage("\n" + DimLinearRes.CM_M4);
                _notify?.AppendCm(DimLinearRes.CM_M4);
                return;
            }
            using (var trans = Util.StartTransaction())
            {
                // Opening the id as RotatedDimension gives null when the stored id is not a
                // rotated dimension, and that is reported with the same message.
                using (var rotDim0 = TransactionHelper.GetObject<RotatedDimension>(trans, lastDimId, OpenMode.ForRead, false))
                {
                    if (rotDim0 == null)
                    {
                        WriteMessage("\n" + DimLinearRes.CM_M4);
                        _notify?.AppendCm(DimLinearRes.CM_M4);
                        return;
                    }

                    var res = DrawRotDim(rotDim0, pickPoint, out var rotDim, out var lastPoint);
                    // The new dimension was never added to the database, so it is disposed here on
                    // cancel or an empty reply.
                    if (res == null || res.Status != PromptStatus.OK)
                    {
                        rotDim.Dispose();
                        return;
                    }
                    var lastMeasurement = rotDim.Measurement;
                    // The jig's last drag point is recorded, so the next continue starts from the
                    // end the user dragged to.
                    AddDimIntoDatabase(false, rotDim, lastPoint);
                    WriteMessageDimValue(lastMeasurement);
                    trans.Commit();
                }
            }
        }

        /// <summary>
        /// Creates the continued dimension along the same dimension line, rotation and normal as
        /// rotDim0, and drags its second extension point. dimNew is returned even when the prompt
        /// fails, so the caller can dispose it.
        /// </summary>
        private PromptResult DrawRotDim(RotatedDimension rotDim0, Point3d pt, out RotatedDimension dimNew, out Point3d lastPoint)
        {
            var db = Util.Database();

            // vecY is perpendicular to the measuring direction, so lin1 and lin2 run along the two
            // extension lines.
            GetNormalXy(rotDim0, out _, out var vecY);
            var lin1 = new Line3d(rotDim0.XLine1Point, vecY);
            var lin2 = new Line3d(rotDim0.XLine2Point, vecY);
            // Example: a horizontal dimension from (0,0) to (10,0) with a recorded point (9,5)
            // gives distances of 9 and 1, so the new dimension starts at (10,0).
            var vec = lin1.GetClosestPointTo(pt).Point - pt;
            var d1 = vec.Length;
            vec = lin2.GetClosestPointTo(pt).Point - pt;
            var d2 = vec.Length;

            var dimension = new RotatedDimension();

            dimension.SetDatabaseDefaults();
            dimension.Elevation = rotDim0.Elevation;
            // The continued dimension starts from whichever extension point of the last dimension
            // is closer to its recorded pick point. The distance is measured perpendicular to the
            // dimension direction.
            dimension.XLine1Point = d1 < d2 ? rotDim0.XLine1Point : rotDim0.XLine2Point;
            // Sharing DimLinePoint keeps the new dimension line on the same line as the previous
            // one.
            dimension.DimLinePoint = rotDim0.DimLinePoint;
            dimension.Normal = rotDim0.Normal;
            dimension.Rotation = rotDim0.Rotation;
            dimension.HorizontalRotation = rotDim0.HorizontalRotation;
            // With DIMCONTINUEMODE on, the new dimension copies the style and layer of the
            // previous one. Otherwise it uses the current style.
            if (SystemVariable.GetBool("DIMCONTINUEMODE"))
            {
                dimension.DimensionStyle = rotDim0.DimensionStyle;
                dimension.LayerId = rotDim0.LayerId;
                using (var dimStyle = rotDim0.GetDimstyleData())
                {
                    dimension.SetDimstyleData(dimStyle);
                }
            }
            else
            {
                dimension.DimensionStyle = db.GetDimensionStyleChildId(RXObject.GetClass(dimension.GetType()), db.Dimstyle);
                using (var dimstyleData = db.GetDimensionStyleChildData(RXObject.GetClass(dimension.GetType())))
                {
                    dimension.SetDimstyleData(dimstyleData);
                }
            }

            var jigOpts = new JigPromptPointOptions("\n" + DimLinearRes.UI_P2A)
            { 
                UserInputControls = 
                    UserInputControls.NullResponseAccepted | UserInputControls.Accept3dCoordinates
            };
            var jig = new DimContPointDrawJig(dimension)
            {
                Options = jigOpts
            };

            // Assigned before the prompt, so the caller holds the object even if the prompt fails.
            dimNew = dimension;
            var prr = _userInput.AcquirePoint(jig);
            lastPoint = jig.LastValue;
            return prr;
        }

        /// <summary>
        /// Rotates the world X and Y axes by the dimension's Rotation about Z, then maps them into
        /// the dimension's plane. Example: a Rotation of PI/2 with normal Z gives vecX along +Y and
        /// vecY along -X.
        /// </summary>
        internal static void GetNormalXy(RotatedDimension rotDim, out Vector3d vecX, out Vector3d vecY)
        {
            var rotMat = Matrix3d.Rotation(rotDim.Rotation, Vector3d.ZAxis, Point3d.Origin);
            var vecXTr = Vector3d.XAxis.TransformBy(rotMat);
            var vecYTr = Vector3d.YAxis.TransformBy(rotMat);
            vecX = vecXTr.TransformBy(Matrix3d.PlaneToWorld(rotDim.Normal));
            vecY = vecYTr.TransformBy(Matrix3d.PlaneToWorld(rotDim.Normal));
        }

        /// <summary>
        /// For an aligned dimension, vecX points from the first to the second extension point, and
        /// vecY is a quarter turn from it about the normal.
        /// </summary>
        internal static void GetNormalXy(AlignedDimension aliDim, out Vector3d vecX, out Vector3d vecY)
        {
            vecX = (aliDim.XLine2Point - aliDim.XLine1Point).GetNormal();
            vecY = vecX.TransformBy(Matrix3d.Rotation(Math.PI / 2, aliDim.Normal, Point3d.Origin));
        }
        
        /// <summary>
        /// The curve is not extended, so a point on the line's extension beyond an endpoint gives
        /// false.
        /// </summary>
        internal bool CheckIfPointOnCurve(Curve line, Point3d pt)
        {
            return MathEx.IsZero(line.GetClosestPointTo(pt, false).DistanceTo(pt));
        }

        /// <summary>
        /// Turns a line, circle or arc into curve geometry and returns null for anything else. The
        /// arc's reference vector is its OCS X direction, so the start and end angles keep their
        /// meaning.
        /// </summary>
        private Curve3d GetCurve3d(Entity entity)
        {
            switch (entity)
            {
                case Line line:
                    return new LineSegment3d(line.StartPoint, line.EndPoint);
                case Circle circle:
                    return new CircularArc3d(circle.Center, circle.Normal, circle.Radius);
                case Arc arc:
                    var dir = CoordConverter.OcsRotToWcsVec(arc.Normal, 0);
                    return new CircularArc3d(arc.Center, arc.Normal, dir, arc.Radius, arc.StartAngle, arc.EndAngle);
                default:
                    return null;
            }
        }

        /// <summary>
        /// Recursively reduces an entity to plain 3D curves and appends them to dbObject. Whatever
        /// throws inside the try, including the deliberate proxy case, ends in the catch. There the
        /// entity itself becomes a curve when it is a line, circle or arc.
        /// </summary>
        internal void ExtractEntity(Entity entity, ref List<ObjectCollected> dbObject, bool inNonUniformBlk = false)
        {
            try
            {
                switch (entity)
                {
                    // Dimensions contribute nothing, so a selected dimension cannot be measured.
                    case Dimension _:
                        return;
                    // A non-uniform block is not rejected here. It only sets the flag, which then
                    // passes down to every curve extracted from it.
                    case BlockReference blkRef when !blkRef.ScaleFactors.IsProportional():
                        // The break leads to the generic explode below, which passes the flag into
                        // every child.
                        inNonUniformBlk = true;
                        break;
                    case ProxyEntity _:
                        // Proxy entities jump to the catch block. GetCurve3d returns null for
                        // them, so they add nothing.
                        throw new Exception();
                    case SubDMesh sds:
                        // Smoothed meshes are skipped entirely. Only level-0 meshes are exploded
                        // into face edges.
                        if (sds.SmoothLevel > 0)
                        {
                            return;
                        }
                        using (var dbObjCol = new DbObjectCollectionEx())
                        {
                            sds.Explode(dbObjCol.Objects);
                            foreach (Face face in dbObjCol.Objects)
                            {
                                // Each face gives four edges, closing back from vertex 3 to vertex
                                // 0.
                                for (var j = 0; j < 4; j++)
                                {
                                    // Face vertices are copied into new points before the edge
                                    // segments are built.
                                    var m1 = face.GetVertexAt((short) j);
                                    var m1P = new Point3d(m1.X, m1.Y, m1.Z);
                                    var m2 = j == 3 ? face.GetVertexAt(0) : face.GetVertexAt((short) (j + 1));
                                    var m2P = new Point3d(m2.X, m2.Y, m2.Z);
                                    var line = new LineSegment3d(m1P, m2P);
                                    var collectObject = new ObjectCollected
                                    {
                                        Curve3d = line, 
                                        IsCircle = false,
                                        InNonUniformBlk = inNonUniformBlk
                                    };
                                    dbObject.Add(collectObject);
                                }
                            }
                        }
                        return;
                    // Polygon meshes get the same four-edges-per-face treatment as unsmoothed SubD
                    // meshes.
                    case PolygonMesh pm:
                        using (var dbObjCol = new DbObjectCollectionEx())
                        {
                            pm.Explode(dbObjCol.Objects);
                            foreach (Face face in dbObjCol.Objects)
                            {
                                for (var j = 0; j < 4; j++)
                                {
                                    var m1 = face.GetVertexAt((short) j);
                                    var m1P = new Point3d(m1.X, m1.Y, m1.Z);
                                    var m2 = j == 3 ? face.GetVertexAt(0) : face.GetVertexAt((short) (j + 1));
                                    var m2P = new Point3d(m2.X, m2.Y, m2.Z);
                                    var line = new LineSegment3d(m1P, m2P);
                                    var collectObject = new ObjectCollected
                                    {
                                        Curve3d = line,
                                        IsCircle = false,
                                        InNonUniformBlk = inNonUniformBlk
                                    };
                                    dbObject.Add(collectObject);
                                }
                            }
                        }
                        return;
                    case UnderlayReference ref0:
                        // A clone is transformed, so the underlay in the drawing is not changed.
                        using (var entityRef = (UnderlayReference) entity.Clone())
                        {
                            entityRef.TransformBy(CoordConverter.WcsToUcs());
                            var pos = entityRef.Position;
                            var rotation = entityRef.Rotation;
                            // The rotation is cleared so that Width and Height give unrotated
                            // extents. The corners are then rotated back about the original
                            // insertion point.
                            entityRef.Rotation = 0;
                            var hor = entityRef.Width;
                            var ver = entityRef.Height;
                            // The four corners run from the insertion point to the top left, top
                            // right and bottom right, and then close, giving the underlay's
                            // outline.
                            var pl = new Polyline3d(Poly3dType.SimplePoly, new Point3dCollection
                            {
                                pos.TransformBy(CoordConverter.UcsToWcs()),
                                 new Point3d(pos.X, pos.Y + ver, pos.Z).TransformBy(CoordConverter.UcsToWcs())
                                    .RotateBy(rotation, CoordConverter.UcsZAxis(), ref0.Position),
                                new Point3d(pos.X + hor, pos.Y + ver, pos.Z).TransformBy(CoordConverter.UcsToWcs())
                                    .RotateBy(rotation, CoordConverter.UcsZAxis(), ref0.Position),
                                new Point3d(pos.X + hor, pos.Y, pos.Z).TransformBy(CoordConverter.UcsToWcs())
                                    .RotateBy(rotation, CoordConverter.UcsZAxis(), ref0.Position)
                            }, false)
                            {
                                Closed = true
                            };
                            // The recursion explodes the outline polyline into line curves.
                            ExtractEntity(pl, ref dbObject, inNonUniformBlk);
                        }
                        return;
                }

                // Multi-inserts are expanded cell by cell instead of going through the generic
                // explode.
                if (entity is MInsertBlock blk)
                {
                    ExplodeMInsertBlock(blk, ref dbObject, inNonUniformBlk);
                    return;
                }

                using (var dbObjCol = new DbObjectCollectionEx())
                {
                    entity.Explode(dbObjCol.Objects);
                    // An explode that yields nothing contributes no curves, and no exception is
                    // raised.
                    if (dbObjCol.Objects.Count <= 0)
                    {
                        return;
                    }

                    foreach (var obj in dbObjCol.Objects)
                    {
                        if (obj is UnderlayReference ref1)
                        {
                            // The flag is not passed on for nested underlays, so it restarts as
                            // false.
                            ExtractEntity(ref1, ref dbObject);
                            continue;
                        }
                        if (obj is Entity entity1)
                        {
                            ExtractEntity(entity1, ref dbObject, inNonUniformBlk);
                        }
                    }
                }
            }
            catch (Exception)
            {
                // GetCurve3d returns null for entity kinds other than lines, circles and arcs, so
                // those add nothing.
                var curve3d = GetCurve3d(entity);
                if (curve3d != null)
                {
                    var collectObject = new ObjectCollected
                    {
                        Curve3d = curve3d, 
                        IsCircle = entity is Circle,
                        InNonUniformBlk = inNonUniformBlk
                    };
                    dbObject.Add(collectObject);
                }
            }
        }

        /// <summary>
        /// One temporary block reference copies the multi-insert's scale, rotation, unit and normal
        /// and is moved to each cell. Example: 2 rows and 3 columns with a column spacing of 10 and
        /// a row spacing of 5 at rotation 0 give offsets (0,0), (10,0), (20,0), (0,5), (10,5) and
        /// (20,5).
        /// </summary>
        internal void ExplodeMInsertBlock(MInsertBlock rootmInsert, ref List<ObjectCollected> dbObject, bool inNonUniformBlk = false)
        {
            using (var blkRef = new BlockReference(Point3d.Origin, rootmInsert.BlockTableRecord))
            {
                blkRef.ScaleFactors = rootmInsert.ScaleFactors;
                blkRef.Rotation = rootmInsert.Rotation;
                blkRef.BlockUnit = rootmInsert.BlockUnit;
                blkRef.Normal = rootmInsert.Normal;

                // The block X direction comes from the rotation in the reference's OCS, and Y is
                // the normal crossed with it.
                var vecX = CoordConverter.OcsRotToWcsVec(blkRef.Normal, blkRef.Rotation);
                var vecY = blkRef.Normal.CrossProduct(vecX);
                // Each array cell of the multi-insert is extracted as its own block reference.
                // Each is placed by column steps along the block X direction and row steps along
                // its perpendicular.
                for (var i = 0; i < rootmInsert.Rows; i++)
                {
                    for (var j = 0; j < rootmInsert.Columns; j++)
                    {
                        blkRef.Position = rootmInsert.Position + (j * rootmInsert.ColumnSpacing * vecX) +
                                          (i * rootmInsert.RowSpacing * vecY);
                        ExtractEntity(blkRef, ref dbObject, inNonUniformBlk);
                    }
                }
            }
        }

        /// <summary>
        /// Treats two angles as parallel when they are equal modulo PI after ReformAng, so a
        /// dimension and its reverse direction match.
        /// </summary>
        internal bool IsParallelAng(double a, double b)
        {
            a = ReformAng(a);
            b = ReformAng(b);
            // Both angles are first brought to non-negative values and then compared modulo PI, so
            // opposite directions count as parallel. Example: 0.5 and 0.5 + PI both reduce to 0.5.
            var a1 = a % Math.PI;
            var b1 = b % Math.PI;

            if (MathEx.IsEqual(a1, b1))
            {
                return true;
            }

            return false;
        }
        
        internal double ReformAng(double ang)
        {
            if (ang < 0)
            {
                // Negative angles are wrapped into (0, 2PI]. Example: -PI/2 becomes 3PI/2.
                // Non-negative inputs are returned unchanged, including values of 2PI or more.
                return 2*Math.PI + ang % (2*Math.PI);
            }

            return ang;
        }

        /// <summary>
        /// Among existing rotated dimensions parallel to the current rotation, finds the dimension
        /// line nearest the drag point and returns the drag point projected onto it. The original
        /// point is returned when no candidate lies within the aperture limit.
        /// </summary>
        internal Point3d SnapToRefDim(ObjectIdCollection refDimAppearance, Point3d dragPt, double curDimRotation)
        {
            var snapDist = double.MaxValue;
            var dragPtRes = dragPt;
            using (Transaction trans = Util.StartTransaction())
            {
                foreach (ObjectId id in refDimAppearance)
                {
                    // Ids that no longer open as rotated dimensions are skipped.
                    RotatedDimension rotDim = TransactionHelper.GetObject<RotatedDimension>(trans, id, OpenMode.ForRead, false, true);
                    if (rotDim == null)
                    {
                        continue;
                    }

                    if (!IsParallelAng(rotDim.Rotation, curDimRotation))
                    {
                        continue;
                    }
                    Line3d lineZ = GetDimensionLine(rotDim);
                    if (lineZ != null)
                    {
                        PointOnCurve3d pt1 = lineZ.GetClosestPointTo(dragPt);
                        var dist = (pt1.Point - dragPt).Length;

                        if (MathEx.Less(dist, snapDist))
                        {
                            snapDist = dist;
                            dragPtRes = pt1.Point;
                        }
                    }
                }
            }
            // SCREENSIZE is the viewport size in pixels, and VIEWSIZE is the view height in
            // drawing units.
            var screenSize = (Point2d)SystemVariable.GetValue("SCREENSIZE");
            double screenY = screenSize.Y;
            var viewSize = SystemVariable.GetDouble("VIEWSIZE");
            int aperture = SystemVariable.GetInt("APERTURE");
            // The snap limit is the pick aperture in pixels converted to drawing units. Example:
            // VIEWSIZE 100, APERTURE 10 and a screen height of 500 give ceil(2) = 2 units.
            var limitDist = Math.Ceiling(viewSize * aperture / screenY);
            // With no candidate, snapDist stays at double.MaxValue and always exceeds the limit,
            // so the drag point is kept.
            if (MathEx.More(snapDist, limitDist))
            {
                dragPtRes = dragPt;
            }
            return dragPtRes;
        }

        /// <summary>
        /// Returns the infinite dimension line, which runs through DimLinePoint and the point where
        /// the dimension line meets the first extension line.
        /// </summary>
        internal Line3d GetDimensionLine(RotatedDimension rotDim)
        {
            Line3d line1 = new Line3d(rotDim.XLine2Point, rotDim.DimLinePoint);
            PointOnCurve3d pt1 = line1.GetClosestPointTo(rotDim.XLine1Point);
            LineSegment3d line2 = new LineSegment3d(rotDim.XLine2Point, rotDim.DimLinePoint);
            // The line through XLine2Point and DimLinePoint is the second extension line. Shifting
            // it onto XLine1Point gives the first extension line, and its end marks where the
            // dimension line meets it.
            line2.TransformBy(Matrix3d.Displacement(rotDim.XLine1Point - pt1.Point));

            return new Line3d(rotDim.DimLinePoint, line2.EndPoint);
        }

        internal LineSegment3d GetExtensionLineByPoint(RotatedDimension rotDim, Point3d dimPoint)
        {
            // When XLine2Point equals DimLinePoint, there is no extension line, and the segment
            // would be degenerate.
            if (MathEx.IsEqual(rotDim.XLine2Point, rotDim.DimLinePoint))
            {
                return null;
            }
            LineSegment3d rotDimLine = new LineSegment3d(rotDim.XLine2Point, rotDim.DimLinePoint);
            // The segment is returned only when the given point is one of its endpoints. A point
            // that matches neither extension line yields null.
            if (MathEx.IsEqual(rotDimLine.StartPoint, dimPoint) || MathEx.IsEqual(rotDimLine.EndPoint, dimPoint))
            {
                return rotDimLine;
            }
            // The foot of XLine1Point on the infinite second extension line gives the offset
            // needed to move that line onto the first extension point.
            var ptOnCurve = rotDimLine.GetClosestPointTo(rotDim.XLine1Point, true).Point;
            var tempLine = new LineSegment3d(rotDimLine.StartPoint, rotDimLine.EndPoint);
            tempLine.TransformBy(Matrix3d.Displacement(rotDim.XLine1Point - ptOnCurve));
            // The shifted end lies on the dimension line, so this segment runs from XLine1Point to
            // the dimension line.
            LineSegment3d extLine1 = new LineSegment3d(rotDim.XLine1Point, tempLine.EndPoint);
            if (MathEx.IsEqual(extLine1.StartPoint, dimPoint) || MathEx.IsEqual(extLine1.EndPoint, dimPoint))
            {
                return extLine1;
            }
            return null;
        }

        /// <summary>
        /// Maps the host's object snap mask to a point-reference type. For an End snap, a match
        /// with the curve's StartPoint gives Start. Masks not listed, including combined masks,
        /// fall to Start.
        /// </summary>
        internal PointRefOsnapType SnapMark2OSnapType(Transaction trans, InputPointCtx inputP)
        {
            switch (inputP.SnapMarks)
            {
                case ObjectSnapMasks.End:
                    // Only the first id of the first subentity path is opened, so FullSubEntity
                    // must have at least one entry.
                    if (trans.GetObject(inputP.FullSubEntity[0].GetObjectIds()[0], OpenMode.ForRead)
                        is Curve curve && MathEx.IsEqual(curve.StartPoint, inputP.XPoint))
                    {
                        return PointRefOsnapType.Start;
                    }
                    return PointRefOsnapType.End;
                case ObjectSnapMasks.Middle:
                    return PointRefOsnapType.Mid;
                case ObjectSnapMasks.Center:
                    return PointRefOsnapType.Center;
                case ObjectSnapMasks.Node:
                    return PointRefOsnapType.Node;
                case ObjectSnapMasks.Quadrant:
                    return PointRefOsnapType.Quadrant;
                case ObjectSnapMasks.Intersection:
                    return PointRefOsnapType.Intersection;
                case ObjectSnapMasks.Insertion:
                    return PointRefOsnapType.Insertion;
                case ObjectSnapMasks.Perpendicular:
                    return PointRefOsnapType.Perpendicular;
                case ObjectSnapMasks.Tangent:
                    return PointRefOsnapType.Tangent;
                case ObjectSnapMasks.Near:
                    return PointRefOsnapType.Nearest;
                case ObjectSnapMasks.Apint:
                    return PointRefOsnapType.Apparent;
                case ObjectSnapMasks.Quick:
                case ObjectSnapMasks.Immediate:
                case ObjectSnapMasks.AllowTangent:
                case ObjectSnapMasks.DisablePerpendicular:
                case ObjectSnapMasks.RelativeCartesian:
                case ObjectSnapMasks.RelativePolar:
                case ObjectSnapMasks.NoneOverride:
                    return PointRefOsnapType.OsnapNone;
                default:
                    return PointRefOsnapType.Start;
            }
        }

        /// <summary>
        /// Returns the angle of the point around the circle's center from the X and Y differences,
        /// normalized by MathEx. Example: center (0,0) and point (0,5) give Atan2(5, 0) = PI/2.
        /// </summary>
        internal double NearPointByCircle(Circle circle, Point3d nearP)
        {
            var x = nearP.X - circle.Center.X;
            var y = nearP.Y - circle.Center.Y;
            return MathEx.NormalizeAngle(Math.Atan2(y, x));
        }

        /// <summary>
        /// Builds a point reference from the first snapped subentity. Polylines get an edge
        /// subentity at the matching vertex. Circles also get the angle of the point, and other
        /// objects get the snap type and the path unchanged.
        /// </summary>
        internal OsnapPointRef GetPointRef(Transaction trans, InputPointCtx inputPoint)
        {
            var osnapP = new OsnapPointRef();
            var obj = trans.GetObject(inputPoint.FullSubEntity[0].GetObjectIds()[0], OpenMode.ForRead);
            if (obj != null)
            {
                switch (obj)
                {
                    case Polyline pl:
                        var count = 0;
                        for (var i = 0; i < pl.NumberOfVertices; i++)
                        {
                            if (MathEx.IsEqual(pl.GetPoint3dAt(i), inputPoint.XPoint))
                            {
                                count = i;
                                break;
                            }
                        }
                        // A vertex match at index 0, or no match at all, is marked as the start
                        // point.
                        if (count == 0)
                        {
                            // When count is not 0, OsnapType keeps its default value.
                            osnapP.OsnapType = PointRefOsnapType.Start;
                        }
                        osnapP.IdPath = new FullSubentityPath(inputPoint.FullSubEntity[0].GetObjectIds(),
                            new SubentityId(SubentityType.Edge, count));
                        break;
                    case Circle c:
                        osnapP.OsnapType = SnapMark2OSnapType(trans, inputPoint);
                        osnapP.IdPath = inputPoint.FullSubEntity[0];
                        osnapP.NearPointParam = NearPointByCircle(c, inputPoint.XPoint);
                        break;
                    default:
                        osnapP.OsnapType = SnapMark2OSnapType(trans, inputPoint);
                        osnapP.IdPath = inputPoint.FullSubEntity[0];
                        break;
                }
            }
            else
            {
                osnapP.OsnapType = SnapMark2OSnapType(trans, inputPoint);
                osnapP.IdPath = inputPoint.FullSubEntity[0];
            }
            return osnapP;
        }

        /// <summary>
        /// Plain data holder for a snapped input point, its previous point, the snap mask and the
        /// snapped subentity paths, as read by GetPointRef and SnapMark2OSnapType.
        /// </summary>
        internal class InputPointCtx
        {
            public Point3d XPoint { get; set; }

            public Point3d LastPoint { get; set; }

            public ObjectSnapMasks SnapMarks { get; set; }

            public FullSubentityPath[] FullSubEntity { get; set; }

            public InputPointCtx(Point3d xPoint, Point3d lastPoint, ObjectSnapMasks snapMarks, FullSubentityPath[] fullSubEntity)
            {
                XPoint = xPoint;
                LastPoint = lastPoint;
                SnapMarks = snapMarks;
                FullSubEntity = fullSubEntity;
            }
        }

        /// <summary>
        /// Drag jig for continued dimensions. It moves the second extension point to the cursor and
        /// keeps the dimension line point on the original dimension line.
        /// </summary>
        internal class DimContPointDrawJig : PointDrawJigN.JigActions
        {

            private readonly RotatedDimension _rotDim;
            private readonly Line3d _line1;
            private readonly Line3d _line2;

            public DimContPointDrawJig(RotatedDimension rotDim)
            {
                _rotDim = rotDim;
                GetNormalXy(rotDim, out var vecX, out _);
                _line1 = new Line3d(rotDim.DimLinePoint, vecX);
                _line2 = new Line3d(rotDim.DimLinePoint, vecX);
            }

            public override bool Draw(WorldGeometry geometry)
            {
                return _rotDim != null && geometry.Draw(_rotDim);
            }

            public override void OnUpdate()
            { 
                // Called on each drag update with the latest cursor position.
                UpdateRotDimContinue(LastValue);
            }

            private void UpdateRotDimContinue(Point3d dragPoint)
            {
                PointOnCurve3d pt1 = _line1.GetClosestPointTo(dragPoint);
                PointOnCurve3d pt2 = _line2.GetClosestPointTo(dragPoint);
                var d1 = (pt1.Point - dragPoint).Length;
                var d2 = (pt2.Point - dragPoint).Length;
                // Both lines are built identically, so either point is the projection of the drag
                // point onto the dimension line. DimLinePoint stays on that line while XLine2Point
                // follows the cursor.
                _rotDim.DimLinePoint = d1 > d2 ? pt1.Point : pt2.Point;
                _rotDim.XLine2Point = dragPoint;
            }

            public override JigPromptPointOptions Options { get; set; }
        }

        /// <summary>
        /// Drag jig for a new dimension. On each update it snaps the dimension line to parallel
        /// existing dimensions, chooses the rotation from the nearest reference edge or the
        /// rotating area, and draws highlight vectors. It changes the shared preview dimension and
        /// XLinePoints directly.
        /// </summary>
        private class DimPointDrawJig : PointDrawJigN.JigActions
        {
            private readonly DimLinearCmd _dimCmd;
            private readonly RotatedDimension _rotDim;
            private readonly bool _isFixedRot;
            private readonly bool _isSetRot;
            private readonly XLinePoints _xLinePoints;
            public ObjectIdCollection HighlightLineIds { get; set; }
            private readonly ObjectIdCollection _refDimAppearance;

            /// <summary>
            /// The last seen ORTHOMODE value, used to detect a toggle during the drag.
            /// </summary>
            private int _curOrthoMode;
            /// <summary>
            /// The rotation at jig creation, used by the rotating-area toggle. An ORTHOMODE toggle
            /// resets it to 0.
            /// </summary>
            private double _rotateInit;
            /// <summary>
            /// Set by UpdateDimension when the nearest reference is primary or the object is a
            /// circle. It controls drawing of the measured-segment vector.
            /// </summary>
            private bool _isPrimaryHighlight;
            /// <summary>
            /// Ids of the temporary copies currently highlighted, so each one is highlighted or
            /// unhighlighted only once.
            /// </summary>
            private readonly ObjectIdCollection _highlightedIds = new ObjectIdCollection();
            private readonly List<(LineSegment3d, bool)> _angDepends;
            private readonly (LineSegment3d, LineSegment3d) _extElevLines;

            /// <summary>
            /// Color index used for every temporary vector this jig draws.
            /// </summary>
            private static int _vectorColor = 8;
            /// <summary>
            /// The measured-segment vector drawn last, used to decide when the view needs a redraw.
            /// </summary>
            private LineSegment3d _primaryHighlightLine;

            public DimPointDrawJig(RotatedDimension rotDim, XLinePoints xLinePoints, bool isFixedRot, bool isSetRot, DimLinearCmd dimLinearCmd)
            {
                _dimCmd = dimLinearCmd;
                _rotDim = rotDim;
                // XLinePoints is a class, so rotation changes made here persist in the command's
                // object across the jigs of the keyword loop.
                _xLinePoints = xLinePoints;
                _isFixedRot = isFixedRot;
                _isSetRot = isSetRot;
                _rotateInit = rotDim?.Rotation ?? 0;
                // The jig is recreated on every keyword loop. Reapplying _curAngRotate carries any
                // H, V or R choice from the command into the new jig, and _rotateInit keeps the
                // dimension's rotation from before that choice.
                _rotDim.Rotation = dimLinearCmd._curAngRotate;
                _xLinePoints.Rotation = dimLinearCmd._curAngRotate + _rotDim.HorizontalRotation;
                // Lines parallel to the primary line are marked primary here, so that snapping to
                // any of them draws the primary highlight vector.
                _angDepends = UpdateAngRot(dimLinearCmd._angDepends);
                _extElevLines = dimLinearCmd._extElevLines;
                _refDimAppearance = dimLinearCmd._dimIdCollection;
                _curOrthoMode = SystemVariable.GetInt("ORTHOMODE");
                // For a circle, the extension points are recomputed at once for the current
                // rotation.
                RotateXLineIfCircle();
            }

            public override bool Draw(WorldGeometry geometry)
            {
                if (geometry is null)
                {
                    return false;
                }
                geometry.Draw(_rotDim);
                return true;
            }

            public override void OnUpdate()
            {
                // The drag point is first pulled onto a parallel existing dimension line when it
                // is within the aperture distance. Only after that is the dimension updated, so
                // alignment with existing dimensions wins.
                var lastPt = _dimCmd.SnapToRefDim(_refDimAppearance, LastValue, _rotDim.Rotation);
                UpdateDimension(lastPt);
                // Temporary vectors are drawn only while ORTHOMODE is off. Otherwise any leftover
                // primary vector is cleared below.
                if (!SystemVariable.GetBool("ORTHOMODE"))
                {
                    if (_isPrimaryHighlight)
                    {
                        var wcsMat = CoordConverter.WcsToUcs();
                        var pt1 = _rotDim.XLine1Point.TransformBy(wcsMat);
                        var pt2 = _rotDim.XLine2Point.TransformBy(wcsMat);
                        if (_primaryHighlightLine != null)
                        {
                            // A redraw clears the previous vector only when its endpoints moved,
                            // before the new vector is drawn.
                            if (!MathEx.IsEqual(_primaryHighlightLine.StartPoint, pt1) ||
                                !MathEx.IsEqual(_primaryHighlightLine.EndPoint, pt2))
                            {
                                acedRedraw(null, 1);
                            }
                        }
                        Util.Editor().DrawVector(pt1, pt2, _vectorColor, true);
                        _primaryHighlightLine = new LineSegment3d(pt1, pt2);
                    }
                    else if (_primaryHighlightLine != null)
                    {
                        // The nearest reference is no longer primary, so the old vector is cleared
                        // once.
                        acedRedraw(null, 1);
                        _primaryHighlightLine = null;
                    }

                    // The elevation guides are drawn on every update, because redraws clear them.
                    if (_extElevLines.Item1 != null)
                    {
                        Util.Editor().DrawVector(_extElevLines.Item1.StartPoint, _extElevLines.Item1.EndPoint, _vectorColor, true);
                    }

                    if (_extElevLines.Item2 != null)
                    {
                        Util.Editor().DrawVector(_extElevLines.Item2.StartPoint, _extElevLines.Item2.EndPoint, _vectorColor, true);
                    }
                    return;
                }
                if (_primaryHighlightLine != null)
                {
                    acedRedraw(null, 1);
                    _primaryHighlightLine = null;
                }
            }

            public override JigPromptPointOptions Options { get; set; }

            /// <summary>
            /// Sets the preview's rotation and dimension line point for one drag position. A fixed
            /// rotation skips all rotation logic. Otherwise edge snapping applies when ORTHOMODE is
            /// off, and in other cases the rotating-area toggle applies. The rotation is finally
            /// reduced modulo PI.
            /// </summary>
            private void UpdateDimension(Point3d dragPoint)
            {
                _isPrimaryHighlight = false;
                // When ORTHOMODE is toggled during the drag, the rotation is reset to horizontal
                // unless the user fixed it with the R keyword. _rotateInit is zeroed so that the
                // rotating-area toggle restarts from horizontal.
                if (SystemVariable.GetInt("ORTHOMODE") != _curOrthoMode)
                {
                    _curOrthoMode = SystemVariable.GetInt("ORTHOMODE");
                    if (!_isSetRot)
                    {
                        _rotateInit = 0;
                        // 2*PI - HorizontalRotation is the same direction as -HorizontalRotation,
                        // i.e. horizontal in the current UCS, expressed as a non-negative value.
                        _rotDim.Rotation = 2 * Math.PI - _rotDim.HorizontalRotation;
                        _xLinePoints.Rotation = _rotDim.Rotation + _rotDim.HorizontalRotation;
                    }
                }

                // Called on every update, including with a fixed rotation, because the angle also
                // drives edge highlighting.
                var ang = GetAngleNearest(_angDepends, dragPoint, ref _isPrimaryHighlight);
                // The ortho value passed in is the tracked one, so highlighting turns off while
                // ORTHOMODE is on.
                LinesNeedHighlight(ang, _rotDim.XLine1Point, _rotDim.XLine2Point, _curOrthoMode);
                if (!_isFixedRot)
                {
                    // The rotating-area test works in UCS, the space of XLinePoints.
                    var centerPUcs = dragPoint.TransformBy(CoordConverter.WcsToUcs());
                    // Edge snapping is skipped when ORTHOMODE is on, when R set the rotation, and
                    // for circles. Those cases use the rotating-area toggle instead.
                    if (SystemVariable.GetInt("ORTHOMODE") == 0 && _angDepends.Count > 0 && !_isSetRot && !(_xLinePoints is XLinePointsCircle))
                    {
                        var dimXLine2P = CoordConverter.UcsToWcs().CoordinateSystem3d.Xaxis;
                        var dirLine2P = _rotDim.XLine2Point - _rotDim.XLine1Point;
                        // The angle of the direction from the first to the second extension point,
                        // measured from UCS X about the UCS Z axis.
                        double angLine2P = dimXLine2P.GetAngleTo(dirLine2P, CoordConverter.UcsZAxis());
                        // If the nearest reference edge is parallel to the extension-point
                        // direction, the dimension is aligned along the two points and the method
                        // returns early. The early return skips the DimLinePoint update at the
                        // end, so the dimension line point stays at XLine1Point for this frame.
                        if (_dimCmd.IsParallelAng(ang, angLine2P))
                        {
                            _rotDim.DimLinePoint = _rotDim.XLine1Point;
                            _rotDim.Rotation = -_rotDim.HorizontalRotation + angLine2P;
                            return;
                        }
                        // The dimension line runs perpendicular to the nearest reference edge,
                        // which is why a quarter turn is added. HorizontalRotation is subtracted
                        // so that the stored Rotation is relative to the dimension's own
                        // horizontal.
                        _rotDim.Rotation = ang + Math.PI / 2 - _rotDim.HorizontalRotation;
                        _xLinePoints.Rotation = _rotDim.Rotation + _rotDim.HorizontalRotation;
                    }
                    else 
                    {
                        if (_xLinePoints.IsInRotatingArea(centerPUcs))
                        {
                            // The rotation toggles between the initial value and the initial value
                            // plus a quarter turn. Each entry into the rotating area flips it,
                            // which switches the dimension between horizontal-like and
                            // vertical-like orientation relative to the start.
                            _rotDim.Rotation += MathEx.IsEqual(_rotDim.Rotation, _rotateInit)
                                ? Math.PI / 2
                                : -Math.PI / 2;

                            _xLinePoints.Rotation = _rotDim.Rotation + _rotDim.HorizontalRotation;
                            RotateXLineIfCircle();
                        }
                        _isPrimaryHighlight = false;
                    }
                    // A circle always counts as primary, so its diameter vector is drawn.
                    if (_xLinePoints is XLinePointsCircle)
                    {
                        _isPrimaryHighlight = true;
                    }
                }
                else
                {
                    // With a fixed rotation, only circles draw the primary vector.
                    _isPrimaryHighlight = _xLinePoints is XLinePointsCircle;
                }

                // The rotation is kept in the range [0, PI) because a linear dimension at angle a
                // and at a + PI measures the same direction. This also keeps later equality checks
                // against _rotateInit stable.
                _rotDim.Rotation %= Math.PI;
                // The dimension line follows the snapped drag point on every path that reaches
                // this line.
                _rotDim.DimLinePoint = dragPoint;
            }

            /// <summary>
            /// Measures distances to the infinite reference lines and returns the nearest line's
            /// angle from UCS X about the UCS Z axis, or 0 when the list is empty. primary is only
            /// written when a line is found. Example: references at distances 3 and 1 give the
            /// angle of the second.
            /// </summary>
            private double GetAngleNearest(List<(LineSegment3d, bool)> angDepends, Point3d pt, ref bool primary)
            {
                var distMin = double.MaxValue;
                var ang = 0d;
                foreach (var (lineP, isPrimary) in angDepends)
                {
                    var ptOnCurve = lineP.GetClosestPointTo(pt, true).Point;
                    var dist = pt.DistanceTo(ptOnCurve);
                    if (MathEx.Less(dist, distMin))
                    {
                        Vector3d xAxis = CoordConverter.UcsToWcs().CoordinateSystem3d.Xaxis;
                        ang = xAxis.GetAngleTo(lineP.Direction, CoordConverter.UcsZAxis());
                        distMin = dist;
                        primary = isPrimary;
                    }
                }
                return ang;
            }

            /// <summary>
            /// Highlights each temporary line copy whose direction differs from the nearest
            /// reference angle by a multiple of a quarter turn, and unhighlights copies that
            /// stopped matching. Only Line copies are checked.
            /// </summary>
            private void LinesNeedHighlight(double angNearest, Point3d dimPt1, Point3d dimPt2, int orthoMode)
            {
                if (HighlightLineIds == null)
                {
                    return;
                }
                using (var trans = Util.StartTransaction())
                {
                    Vector3d xAxis = CoordConverter.UcsToWcs().CoordinateSystem3d.Xaxis;
                    foreach (var id in HighlightLineIds)
                    {
                        using (var ent = TransactionHelper.GetObject<Entity>(trans, id, OpenMode.ForRead, false))
                        {
                            if (ent is Line line)
                            {
                                // The direction is flattened onto the UCS XY plane before its
                                // angle is measured, so a sloped edge compares by its plan
                                // direction.
                                var dir = (line.EndPoint - line.StartPoint).TransformBy(CoordConverter.WcsToUcs());
                                var dir0 = new Vector3d(dir.X, dir.Y, 0).TransformBy(CoordConverter.UcsToWcs());
                                var ang = xAxis.GetAngleTo(dir0, CoordConverter.UcsZAxis());
                                // Lines whose angle differs from the nearest reference angle by a
                                // multiple of 90 degrees are highlighted. The modulo result can
                                // land near PI/2 from rounding, so both 0 and PI/2 are accepted.
                                var diff = (Math.Abs(ang - angNearest)) % (Math.PI / 2);
                                // Example: a copy at angle PI with a nearest angle of PI/2 gives a
                                // difference of PI/2, whose modulo is 0, so the copy is
                                // highlighted.
                                if ((MathEx.IsEqual(diff, 0) || MathEx.IsEqual(diff, Math.PI / 2)) && orthoMode == 0)
                                {
                                    if (_highlightedIds.Contains(id))
                                    {
                                        continue;
                                    }
                                    line.Highlight();
                                    _highlightedIds.Add(id);
                                    continue;
                                }
                                if (_highlightedIds.Contains(id))
                                {
                                    line.Unhighlight();
                                    _highlightedIds.Remove(id);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Circle extension points are held in UCS and are moved into the dimension in WCS
            /// whenever the rotation changes. Points from other objects are left alone.
            /// </summary>
            private void RotateXLineIfCircle()
            {
                if (_xLinePoints is XLinePointsCircle)
                {
                    _rotDim.XLine1Point = _xLinePoints.Point1.TransformBy(CoordConverter.UcsToWcs());
                    _rotDim.XLine2Point = _xLinePoints.Point2.TransformBy(CoordConverter.UcsToWcs());
                }
            }

            /// <summary>
            /// Returns a list in which every reference parallel to the first primary line is marked
            /// primary. Value tuples are copied by ConvertAll, so the command's list keeps its
            /// flags, while both lists share the same segment objects.
            /// </summary>
            private List<(LineSegment3d, bool)> UpdateAngRot(List<(LineSegment3d, bool)> ret)
            {
                var listPrima = ret.Where(item => item.Item2).ToList();
                if (listPrima.Count <= 0)
                {
                    return ret;
                }

                var (primaLine, _) = listPrima.FirstOrDefault();
                var itemPrimaVector = primaLine.Direction;

                return new List<(LineSegment3d, bool)>(ret.ConvertAll(item =>
                {
                    if (item.Item1.Direction.IsParallelTo(itemPrimaVector))
                    {
                        item.Item2 = true;
                    }

                    return item;
                }));
            }
        }

        /// <summary>
        /// Holds the two extension points in UCS with a rotation frame. Center, MatrixRot and
        /// DiagonalRot support IsInRotatingArea, which the jig uses to toggle the dimension
        /// rotation.
        /// </summary>
        private protected class XLinePoints
        {
            public Point3d Point1 { get; set; }

            public Point3d Point2 { get; set; }

            protected double Rotation0;

            /// <summary>
            /// In this base class the setter calls the base SetRotation, which only rebuilds the
            /// rotation frame and leaves the points in place.
            /// </summary>
            public virtual double Rotation
            {
                get => Rotation0;
                set => SetRotation(value);
            }

            protected Point3d Center { get; set; }

            protected Vector3d DiagonalRot { get; set; }

            protected Matrix3d MatrixRot { get; set; }

            public XLinePoints()
            {

            }

            public XLinePoints(Point3d point1, Point3d point2)
            {
                Point1 = point1;
                Point2 = point2;
                // The center is the midpoint. The initial rotation is vertical when both points
                // share the same X, and horizontal otherwise.
                Center = point1 + point1.GetVectorTo(point2)/2;
                var ang = Math.Abs(Point1.X - Point2.X) < Tolerance.Global.EqualPoint
                    ? Math.PI / 2
                    : 0;
                // Rotation 0 means horizontal and PI/2 means vertical, the same convention the jig
                // uses for Rotation.
                SetRotation(ang);
            }

            private void SetRotation(double rotation)
            {
                Rotation0 = rotation;
                // MatrixRot turns by -rotation, which brings world vectors into the local frame in
                // which the rotation lies along X.
                MatrixRot = Matrix3d.Rotation(-rotation, Vector3d.ZAxis, Point3d.Origin);
                // DiagonalRot is the span from Point1 to Point2 in the local frame, and its halves
                // bound the rotating area.
                DiagonalRot = (Point2 - Point1).TransformBy(MatrixRot);
            }

            public bool IsInRotatingArea(Point3d pt)
            {
                var pt0 = (pt - Center).TransformBy(MatrixRot);
                // A point is in the rotating area only when it lies beyond the half-width along
                // the local X axis and inside the half-height along the local Y axis, both with a
                // tolerance margin. Example: with a diagonal of (10, 4) and the center at the
                // origin, (6, 1) qualifies but (6, 3) and (4, 1) do not.
                return Math.Abs(pt0.X) > Math.Abs(DiagonalRot.X) * 0.5 + Tolerance.Global.EqualPoint &&
                       Math.Abs(pt0.Y) < Math.Abs(DiagonalRot.Y) * 0.5 - Tolerance.Global.EqualPoint;
            }
        }

        /// <summary>
        /// Extension points for measuring a circle. The two points are opposite ends of a diameter
        /// along the current rotation, so turning the dimension moves them around the circle.
        /// </summary>
        private protected class XLinePointsCircle : XLinePoints
        {
            private readonly double _radius;

            /// <summary>
            /// The override is needed so that the setter reaches this class's own SetRotation,
            /// which moves the points. The base setter would only call the base version.
            /// </summary>
            public override double Rotation
            {
                get => Rotation0;
                set => SetRotation(value);
            }

            public XLinePointsCircle(Point3d center, double radius)
            {
                Center = center;
                _radius = radius;
                // The circle's extent box is the diameter square, used by IsInRotatingArea.
                DiagonalRot = new Vector3d(_radius * 2, _radius * 2, 0);
                // Rotation 0 puts the extension points at the left and right ends of the circle.
                SetRotation(0);
            }

            private void SetRotation(double rotation)
            {
                Rotation0 = rotation;
                MatrixRot = Matrix3d.Rotation(-rotation, Vector3d.ZAxis, Point3d.Origin);
                // Example: a radius of 5 and a rotation of PI/2 give a localDir of (0,5,0), so
                // Point1 lies above the center and Point2 below it.
                Vector3d localDir = new Vector3d(_radius, 0, 0).TransformBy(MatrixRot.Inverse());
                Point1 = Center + localDir;
                Point2 = Center - localDir;
                // When the rotation is above 90 degrees and ANGDIR is off, the points are swapped.
                // This keeps the extension point order consistent as the rotation turns.
                if (MathEx.OrLess(MathEx.NormalizeAngle(rotation), Math.PI / 2) || 
                    SystemVariable.GetBool("ANGDIR"))
                {
                    return;
                }
                (Point2, Point1) = (Point1, Point2);
            }
        }
        
        /// <summary>
        /// One curve taken from a selected object. IsCircle marks a full circle, and
        /// InNonUniformBlk marks curves that came from a non-uniformly scaled block.
        /// </summary>
        internal struct ObjectCollected
        {
            public Curve3d Curve3d;

            public bool IsCircle;

            public bool InNonUniformBlk;
        }

        /// <summary>
        /// AppendCm receives the same message resources written to the command line. Appended,
        /// called in AddDimIntoDatabase, comes from INotifyId.
        /// </summary>
        internal interface IDimLinearNotify:  INotifyId
        {
            void AppendCm(string message);
        }
    }
}
