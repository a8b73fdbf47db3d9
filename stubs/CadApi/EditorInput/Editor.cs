// Stand-in of the CAD host's editor (Itjp.Ijcad.EditorInput.Editor): the command line of a drawing.
// Each prompt is printed to Console.Out and answered by one line of Console.In: "x,y[,z]" a point in
// the UCS (z omitted = ELEVATION), a keyword by its name, an empty line Enter, "^C" or the end of the
// input Esc, any other text Other where the prompt accepts it (else the prompt is asked again).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Itjp.Ijcad.ApplicationServices;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.GraphicsInterface;

namespace Itjp.Ijcad.EditorInput
{
    public sealed class Editor
    {
        private enum Kind
        {
            Cancel,
            Enter,
            Keyword,
            Text
        }

        private readonly Document _doc;
        private bool _atLineStart = true;
        private SelectionSet _pickFirst;

        internal Editor(Document doc)
        {
            _doc = doc;
        }

        public event EventHandler<PromptPointResultEventArgs> PromptedForPoint;
        public event EventHandler<PromptStringResultEventArgs> PromptedForString;
        public event EventHandler<PromptForEntityEndingEventArgs> PromptForEntityEnding;

        public Matrix3d CurrentUserCoordinateSystem { get; set; } = Matrix3d.Identity;

        // Set once Console.In has no more lines.
        internal bool InputEnded { get; private set; }

        public void WriteMessage(string message) => Print(message);

        public void WriteMessage(string format, params object[] args) => Print(string.Format(format, args));

        // Temporary vectors are not shown by this host.
        public void DrawVector(Point3d from, Point3d to, int color, bool drawHighlighted)
        {
        }

        /// <summary>
        /// A fresh record is returned on each call, so it holds only the default view direction;
        /// the host returns the view currently shown, with its centre and size.
        /// </summary>
        public ViewTableRecord GetCurrentView() => new ViewTableRecord();

        public PromptPointResult GetPoint(PromptPointOptions options) => ReadPoint(options, options.AllowNone, false);

        public PromptPointResult GetCorner(PromptCornerOptions options) => GetPoint(options);

        public PromptDoubleResult GetDouble(PromptDoubleOptions options) => ReadDouble(options, 1);

        /// <summary>
        /// Only a typed number is read here; the host's prompt also accepts two picked points and
        /// measures the distance between them.
        /// </summary>
        public PromptDoubleResult GetDistance(PromptDistanceOptions options) => ReadDouble(options, 1);

        /// <summary>
        /// Only a typed number of degrees is read here; the host's prompt also accepts two picked
        /// points and takes the angle between them.
        /// </summary>
        public PromptDoubleResult GetAngle(PromptAngleOptions options) => ReadDouble(options, Math.PI / 180);

        public PromptIntegerResult GetInteger(PromptIntegerOptions options)
        {
            var v = options.DefaultValue;
            var s = Read(options, options.AllowNone, options.UseDefaultValue, false, t =>
            {
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i))
                {
                    return false;
                }
                v = i;
                return true;
            }, out var text);
            return new PromptIntegerResult(s, text, v);
        }

        // Enter gives the default keyword where there is one.
        public PromptResult GetKeywords(PromptKeywordOptions options)
        {
            var s = Read(options, options.AllowNone, options.Keywords.Default != null, false, t => false, out var text);
            return s == PromptStatus.OK ? new PromptResult(s, options.Keywords.Default)
                : new PromptResult(s == PromptStatus.Keyword ? PromptStatus.OK : s, text);
        }

        // PromptedForString gets the text as typed (empty for Enter); the result has the default instead.
        public PromptResult GetString(PromptStringOptions options)
        {
            // The whole line is taken and AllowSpaces is not read, so a space never ends the
            // answer; the host ends a string at a space unless AllowSpaces is set.
            var s = Read(options, false, true, false, t => true, out var text);
            PromptedForString?.Invoke(this, new PromptStringResultEventArgs(new PromptResult(s, text)));
            return new PromptResult(s, s == PromptStatus.OK && text.Length == 0 && options.UseDefaultValue
                ? options.DefaultValue : text);
        }

        public PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options)
        {
            // The typed line is returned as the name with no dialog and no check that the file
            // exists; the host can show a file dialog instead.
            var s = Read(options, false, false, false, t => true, out var text);
            return new PromptFileNameResult(s, text);
        }

        // Picks the nearest entity within the pick distance of the typed point; asks again after a miss.
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            // AllowObjectOnLockedLayer is not checked, so entities on locked layers are picked
            // too; the host rejects them unless it is set.
            while (true)
            {
                var r = ReadPoint(options, options.AllowNone, false);
                var e = r.Status == PromptStatus.OK ? Pick(r.Value, null) : null;
                var er = r.Status != PromptStatus.OK ? new PromptEntityResult(r.Status, r.StringResult)
                    : e == null ? new PromptEntityResult(PromptStatus.Error, null, ObjectId.Null, r.Value)
                    : new PromptEntityResult(PromptStatus.OK, null, e.ObjectId, r.Value);
                PromptForEntityEnding?.Invoke(this, new PromptForEntityEndingEventArgs(er));
                if (er.Status != PromptStatus.Error)
                {
                    return er;
                }
            }
        }

        /// <summary>
        /// This is GetEntity's result with no containers or transform; the host's nested pick
        /// reaches into block references and reports those.
        /// </summary>
        public PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options) =>
            new PromptNestedEntityResult(GetEntity(options));

        public PromptSelectionResult GetSelection(PromptSelectionOptions options) => GetSelection(options, null);

        // Points pick entities one by one until Enter.
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            // Only picked points select here, and the options are not read; the host's prompt also
            // takes windows, crossings, fences and keywords.
            var picked = new List<SelectedObject>();
            var po = new PromptPointOptions("\nSelect objects") { AllowNone = true };
            while (true)
            {
                var r = ReadPoint(po, true, false);
                if (r.Status == PromptStatus.Cancel)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel);
                }
                if (r.Status == PromptStatus.None)
                {
                    return picked.Count == 0 ? new PromptSelectionResult(PromptStatus.Error)
                        : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(picked));
                }
                var e = Pick(r.Value, filter);
                if (e != null && picked.All(o => o.ObjectId != e.ObjectId))
                {
                    picked.Add(new PickPointSelectedObject(e.ObjectId, r.Value.TransformBy(CurrentUserCoordinateSystem)));
                }
                Print(e == null ? "\n0 found" : "\n1 found");
            }
        }

        // The pick-first set: Error with no value when it is empty.
        public PromptSelectionResult SelectImplied() =>
            _pickFirst == null || _pickFirst.Count == 0 ? new PromptSelectionResult(PromptStatus.Error)
                : new PromptSelectionResult(PromptStatus.OK, _pickFirst);

        public void SetImpliedSelection(SelectionSet selection) => _pickFirst = selection;

        public void SetImpliedSelection(ObjectId[] ids) => _pickFirst = SelectionSet.FromObjectIds(ids);

        // Entities that touch the window (corners in the UCS) and match the filter.
        public PromptSelectionResult SelectCrossingWindow(Point3d pt1, Point3d pt2, SelectionFilter filter)
        {
            // The window is approximated by the circle through both corners, so entities just
            // outside the middle of an edge can be found; the host tests the rectangle itself.
            var a = pt1.TransformBy(CurrentUserCoordinateSystem);
            var b = pt2.TransformBy(CurrentUserCoordinateSystem);
            var centre = a + (b - a) / 2;
            var found = _doc.Database.ModelSpaceEntities()
                .Where(e => (filter == null || filter.Matches(e)) && e.PickDistance(centre) <= a.DistanceTo(b) / 2)
                .Select(e => new SelectedObject(e.ObjectId, SelectionMethod.Crossing)).ToList();
            return found.Count == 0 ? new PromptSelectionResult(PromptStatus.Error)
                : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(found));
        }

        // Runs the jig's sampler for one answer and returns what it acquired.
        public PromptResult Drag(Jig jig)
        {
            // The sampler runs once and the jig is drawn at most once; the host's Drag repeats
            // sampling and redrawing as the cursor moves until input ends.
            var prompts = new EditorJigPrompts(this);
            if (jig.Sampler(prompts) == SamplerStatus.OK && jig is DrawJig drawJig)
            {
                drawJig.WorldDraw(new WorldDraw());
            }
            return prompts.Result ?? new PromptResult(PromptStatus.Cancel);
        }

        // Writes to Console.Out; a leading "\n" is dropped at the start of a line.
        internal void Print(string text)
        {
            if (_atLineStart && text.StartsWith("\n"))
            {
                text = text.Substring(1);
            }
            if (text.Length > 0)
            {
                Console.Out.Write(text);
                _atLineStart = text.EndsWith("\n");
            }
        }

        internal static string Format(double d) => d.ToString("0.########", CultureInfo.InvariantCulture);

        private object Variable(string name) => _doc.Variables[name];

        private Entity Pick(Point3d ucsPoint, SelectionFilter filter)
        {
            var p = ucsPoint.TransformBy(CurrentUserCoordinateSystem);
            var best = Convert.ToDouble(Variable("PICKBOX")) * Convert.ToDouble(Variable("VIEWSIZE")) /
                       ((Point2d)Variable("SCREENSIZE")).Y;
            Entity found = null;
            foreach (var e in _doc.Database.ModelSpaceEntities())
            {
                var d = e.PickDistance(p);
                // On a tie the entity drawn last (on top) wins.
                if (d <= best && (filter == null || filter.Matches(e)))
                {
                    best = d;
                    found = e;
                }
            }
            return found;
        }

        private PromptPointResult ReadPoint(PromptOptions options, bool allowNone, bool allowOther)
        {
            var p = Point3d.Origin;
            var s = Read(options, allowNone, false, allowOther, t => TryPoint(t, out p), out var text);
            if (s == PromptStatus.OK)
            {
                _doc.Variables["LASTPOINT"] = p;
            }
            var r = new PromptPointResult(s, text, s == PromptStatus.OK ? p : Point3d.Origin);
            PromptedForPoint?.Invoke(this, new PromptPointResultEventArgs(r));
            return r;
        }

        private PromptDoubleResult ReadDouble(PromptDoubleOptions options, double scale) =>
            ReadDouble(options, options.AllowNone, options.UseDefaultValue, options.DefaultValue, false, scale);

        private PromptDoubleResult ReadDouble(PromptOptions options, bool allowNone, bool useDefault, double value,
            bool allowOther, double scale)
        {
            var s = Read(options, allowNone, useDefault, allowOther, t =>
            {
                if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var d))
                {
                    return false;
                }
                value = d * scale;
                return true;
            }, out var text);
            return new PromptDoubleResult(s, text, value);
        }

        /// <summary>
        /// Only absolute "x,y[,z]" is understood; relative "@" and polar "distance&lt;angle" input,
        /// which the host accepts, is rejected here.
        /// </summary>
        private bool TryPoint(string text, out Point3d p)
        {
            p = Point3d.Origin;
            var parts = text.Split(',');
            var v = new[] { 0.0, 0.0, Convert.ToDouble(Variable("ELEVATION")) };
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }
            for (var i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v[i]))
                {
                    return false;
                }
            }
            p = new Point3d(v[0], v[1], v[2]);
            return true;
        }

        // Asks until the answer is usable. OK with an empty text = Enter taken as the default.
        // The text is the keyword's global name, the other input or what was typed.
        private PromptStatus Read(PromptOptions options, bool allowNone, bool useDefault, bool allowOther,
            Func<string, bool> parse, out string text)
        {
            while (true)
            {
                switch (Ask(options, out text))
                {
                    case Kind.Cancel:
                        return PromptStatus.Cancel;
                    case Kind.Keyword:
                        return PromptStatus.Keyword;
                    case Kind.Enter:
                        if (useDefault)
                        {
                            return PromptStatus.OK;
                        }
                        if (allowNone)
                        {
                            return PromptStatus.None;
                        }
                        break;
                    default:
                        if (parse(text))
                        {
                            return PromptStatus.OK;
                        }
                        if (allowOther)
                        {
                            return PromptStatus.Other;
                        }
                        break;
                }
                Print("\nInvalid input.");
            }
        }

        // Prints "message [kw1(K)/...] <default>: " and reads one line.
        private Kind Ask(PromptOptions options, out string text)
        {
            var m = (options.Message ?? "").TrimEnd();
            var colon = ":";
            if (m.EndsWith(":") || m.EndsWith("\uff1a"))
            {
                colon = m.Substring(m.Length - 1);
                m = m.Substring(0, m.Length - 1).TrimEnd();
            }
            var keywords = options.Keywords;
            if (options.AppendKeywordsToMessage && keywords.Count > 0)
            {
                m += " [" + string.Join("/", keywords.Select(k => k.Text)) + "]";
            }
            var dflt = keywords.Default != null ? keywords.Find(keywords.Default)?.Text ?? keywords.Default
                : options.DefaultText;
            if (dflt != null)
            {
                m += " <" + dflt + ">";
            }
            Print(m + colon + " ");

            var line = Console.In.ReadLine();
            if (line == null)
            {
                InputEnded = true;
                text = null;
                return Kind.Cancel;
            }
            // A terminal echoes the answer itself; redirected input is echoed so that the output reads well.
            if (Console.IsInputRedirected)
            {
                Print(line + "\n");
            }
            else
            {
                _atLineStart = true;
            }
            text = line.Trim();
            if (text == "^C")
            {
                text = null;
                return Kind.Cancel;
            }
            if (text.Length == 0)
            {
                return Kind.Enter;
            }
            var keyword = keywords.Find(text);
            if (keyword == null)
            {
                return Kind.Text;
            }
            text = keyword.GlobalName;
            return Kind.Keyword;
        }

        private sealed class EditorJigPrompts : JigPrompts
        {
            private readonly Editor _ed;

            internal EditorJigPrompts(Editor ed)
            {
                _ed = ed;
            }

            internal PromptResult Result { get; private set; }

            private static bool Has(JigPromptOptions o, UserInputControls c) => (o.UserInputControls & c) != 0;

            // The typed UCS point is returned in WCS.
            public override PromptPointResult AcquirePoint(JigPromptPointOptions options)
            {
                var r = _ed.ReadPoint(options, Has(options, UserInputControls.NullResponseAccepted),
                    Has(options, UserInputControls.AcceptOtherInputString));
                if (r.Status == PromptStatus.OK)
                {
                    r = new PromptPointResult(PromptStatus.OK, null, r.Value.TransformBy(_ed.CurrentUserCoordinateSystem));
                }
                Result = r;
                return r;
            }

            /// <summary>
            /// Only a typed number is read here, and the base point is unused; the host's jig
            /// measures distance and angle from the base point to the cursor.
            /// </summary>
            public override PromptDoubleResult AcquireDistance(JigPromptDistanceOptions options) =>
                AcquireDouble(options, 1);

            public override PromptDoubleResult AcquireAngle(JigPromptAngleOptions options) =>
                AcquireDouble(options, Math.PI / 180);

            public override PromptResult AcquireString(JigPromptStringOptions options)
            {
                var none = Has(options, UserInputControls.NullResponseAccepted);
                var s = _ed.Read(options, none, !none, false, t => true, out var text);
                Result = new PromptResult(s, text);
                return Result;
            }

            private PromptDoubleResult AcquireDouble(JigPromptOptions options, double scale)
            {
                var r = _ed.ReadDouble(options, Has(options, UserInputControls.NullResponseAccepted), false, 0,
                    Has(options, UserInputControls.AcceptOtherInputString), scale);
                Result = r;
                return r;
            }
        }
    }
}
