// Stand-in of the CAD host program: a console command line on a new empty drawing. It loads
// UpdCommand.dll (from its own folder, or the path given as argument), runs its [CommandMethod]
// commands by name and offers the host commands that make input for them. Input: Console.In
// (one answer a line), output: Console.Out. End of input ends it.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using Itjp.Ijcad.ApplicationServices;
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;

namespace CadHost
{
    /// <summary>
    /// Main binds each host command to the one drawing it opens and adds every plug-in command to
    /// the same case-insensitive table, so a plug-in command with the same name as a host command
    /// replaces it. It then reads command names until input ends, skipping empty or cancelled
    /// answers. An exception from a command is printed, with a reflection call's wrapper exception
    /// unwrapped to its inner exception, and the loop goes on.
    /// </summary>
    public static class Program
    {
        // Each call opens a new empty drawing, so the plug-in's per-drawing state and the system
        // variables start clean.
        public static int Main(string[] args)
        {
            // The host has its native library loaded (by its soname), so a plug-in binds to it from
            // any folder, also from a shadow copy.
            dlopen(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "libgccore.so"), 2);
            var doc = Application.DocumentManager.Add();
            var ed = doc.Editor;
            var commands = new Dictionary<string, Action>(StringComparer.OrdinalIgnoreCase)
            {
                ["LINE"] = () => DrawLine(doc),
                ["PLINE"] = () => DrawPolyline(doc),
                ["CIRCLE"] = () => DrawCircle(doc),
                ["ARC"] = () => DrawArc(doc),
                ["DIMALIGNED"] = () => DimAligned(doc),
                ["DIMANGULAR"] = () => DimAngular(doc),
                ["DIMANGULAR2L"] = () => DimAngular2Lines(doc),
                ["DIMORDINATE"] = () => DimOrdinate(doc),
                ["SELECT"] = () => Select(ed),
                ["SETVAR"] = () => SetVar(ed),
                ["LIST"] = () => List(doc)
            };
            LoadCommands(args.Length > 0 ? args[0] : null, commands, ed);

            while (true)
            {
                var r = ed.GetString(new PromptStringOptions("\nCommand"));
                if (ed.InputEnded)
                {
                    break;
                }
                if (r.Status != PromptStatus.OK || r.StringResult.Length == 0)
                {
                    continue;
                }
                if (!commands.TryGetValue(r.StringResult, out var command))
                {
                    ed.WriteMessage("\nUnknown command \"" + r.StringResult + "\".");
                    continue;
                }
                try
                {
                    command();
                }
                catch (Exception e)
                {
                    ed.WriteMessage("\n" + ((e as TargetInvocationException)?.InnerException ?? e).Message);
                }
            }
            ed.WriteMessage("\n");
            return 0;
        }

        [DllImport("libdl.so.2")]
        private static extern IntPtr dlopen(string fileName, int flags);

        // Instance commands get one instance of their class per drawing, made at first use.
        private static void LoadCommands(string path, Dictionary<string, Action> commands, Editor ed)
        {
            Assembly asm;
            try
            {
                asm = path == null ? Assembly.Load("UpdCommand") : Assembly.LoadFrom(path);
            }
            catch (FileNotFoundException e)
            {
                ed.WriteMessage("\n" + e.Message);
                return;
            }
            var instances = new Dictionary<Type, object>();
            const BindingFlags all = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance |
                                     BindingFlags.Static | BindingFlags.DeclaredOnly;
            foreach (var type in asm.GetTypes())
            {
                foreach (var method in type.GetMethods(all))
                {
                    foreach (var a in method.GetCustomAttributes<Itjp.Ijcad.Runtime.CommandMethodAttribute>())
                    {
                        commands[a.GlobalName] = () =>
                        {
                            object target = null;
                            if (!method.IsStatic && !instances.TryGetValue(type, out target))
                            {
                                instances[type] = target = Activator.CreateInstance(type, true);
                            }
                            method.Invoke(target, null);
                        };
                    }
                }
            }
        }

        private static bool GetPoint(Editor ed, string message, out Point3d p, bool allowNone = false)
        {
            var r = ed.GetPoint(new PromptPointOptions(message) { AllowNone = allowNone });
            p = r.Value;
            return r.Status == PromptStatus.OK;
        }

        private static bool GetPoints(Editor ed, out Point3d[] points, params string[] messages)
        {
            points = new Point3d[messages.Length];
            for (var i = 0; i < messages.Length; i++)
            {
                if (!GetPoint(ed, messages[i], out points[i]))
                {
                    return false;
                }
            }
            return true;
        }

        // Points are typed in the UCS: the entity is made in UCS coordinates and moved to the WCS.
        private static void Add(Document doc, Entity entity)
        {
            entity.SetDatabaseDefaults();
            entity.TransformBy(doc.Editor.CurrentUserCoordinateSystem);
            using (var tr = doc.Database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)tr.GetObject(doc.Database.CurrentSpaceId, OpenMode.ForWrite);
                space.AppendEntity(entity);
                tr.AddNewlyCreatedDBObject(entity, true);
                tr.Commit();
            }
        }

        private static void DrawLine(Document doc)
        {
            if (!GetPoint(doc.Editor, "\nSpecify first point", out var p1))
            {
                return;
            }
            while (GetPoint(doc.Editor, "\nSpecify next point", out var p2, true))
            {
                Add(doc, new Line(p1, p2));
                p1 = p2;
            }
        }

        private static void DrawPolyline(Document doc)
        {
            if (!GetPoint(doc.Editor, "\nSpecify start point", out var p))
            {
                return;
            }
            var points = new List<Point3d> { p };
            PromptPointResult r;
            while (true)
            {
                var o = new PromptPointOptions("\nSpecify next point") { AllowNone = true };
                if (points.Count > 2)
                {
                    o.Keywords.Add("C", "C", "Close");
                }
                r = doc.Editor.GetPoint(o);
                if (r.Status != PromptStatus.OK)
                {
                    break;
                }
                points.Add(r.Value);
            }
            if (points.Count < 2)
            {
                return;
            }
            var pl = new Polyline();
            for (var i = 0; i < points.Count; i++)
            {
                pl.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }
            pl.Closed = r.Status == PromptStatus.Keyword;
            pl.TransformBy(Matrix3d.Displacement(new Vector3d(0, 0, p.Z)));
            Add(doc, pl);
        }

        private static void DrawCircle(Document doc)
        {
            if (!GetPoint(doc.Editor, "\nSpecify center point", out var c))
            {
                return;
            }
            var r = doc.Editor.GetDistance(new PromptDistanceOptions("\nSpecify radius"));
            if (r.Status == PromptStatus.OK)
            {
                Add(doc, new Circle(c, Vector3d.ZAxis, r.Value));
            }
        }

        // Counter-clockwise from the start point to the end point's direction.
        private static void DrawArc(Document doc)
        {
            if (GetPoints(doc.Editor, out var p, "\nSpecify center point", "\nSpecify start point", "\nSpecify end point"))
            {
                Add(doc, new Arc(p[0], Vector3d.ZAxis, p[0].DistanceTo(p[1]), Angle(p[0], p[1]), Angle(p[0], p[2])));
            }
        }

        private static double Angle(Point3d from, Point3d to)
        {
            var a = Math.Atan2(to.Y - from.Y, to.X - from.X);
            return a < 0 ? a + 2 * Math.PI : a;
        }

        private static void DimAligned(Document doc)
        {
            if (GetPoints(doc.Editor, out var p, "\nSpecify first extension line origin",
                "\nSpecify second extension line origin", "\nSpecify dimension line location"))
            {
                Add(doc, new AlignedDimension(p[0], p[1], p[2], "", doc.Database.Dimstyle));
            }
        }

        private static void DimAngular(Document doc)
        {
            if (GetPoints(doc.Editor, out var p, "\nSpecify angle vertex", "\nSpecify first angle endpoint",
                "\nSpecify second angle endpoint", "\nSpecify dimension arc line location"))
            {
                Add(doc, new Point3AngularDimension(p[0], p[1], p[2], p[3], "", doc.Database.Dimstyle));
            }
        }

        private static void DimAngular2Lines(Document doc)
        {
            if (GetPoints(doc.Editor, out var p, "\nSpecify first line start", "\nSpecify first line end",
                "\nSpecify second line start", "\nSpecify second line end", "\nSpecify dimension arc line location"))
            {
                Add(doc, new LineAngularDimension2(p[0], p[1], p[2], p[3], p[4], "", doc.Database.Dimstyle));
            }
        }

        // X or Y chooses the datum; otherwise a leader more vertical than horizontal measures X.
        private static void DimOrdinate(Document doc)
        {
            if (!GetPoint(doc.Editor, "\nSpecify feature location", out var feature))
            {
                return;
            }
            bool? usingXAxis = null;
            var o = new PromptPointOptions("\nSpecify leader endpoint");
            o.Keywords.Add("X", "X", "Xdatum");
            o.Keywords.Add("Y", "Y", "Ydatum");
            PromptPointResult r;
            while ((r = doc.Editor.GetPoint(o)).Status == PromptStatus.Keyword)
            {
                usingXAxis = r.StringResult == "X";
            }
            if (r.Status != PromptStatus.OK)
            {
                return;
            }
            var leader = r.Value;
            var x = usingXAxis ?? Math.Abs(leader.Y - feature.Y) >= Math.Abs(leader.X - feature.X);
            Add(doc, new OrdinateDimension(x, feature, leader, "", doc.Database.Dimstyle) { Origin = Point3d.Origin });
        }

        // Fills the pick-first set.
        private static void Select(Editor ed)
        {
            var r = ed.GetSelection(new PromptSelectionOptions());
            ed.SetImpliedSelection(r.Status == PromptStatus.OK ? r.Value : SelectionSet.FromObjectIds(new ObjectId[0]));
        }

        // The new value is converted to the type of the current one.
        private static void SetVar(Editor ed)
        {
            var n = ed.GetString(new PromptStringOptions("\nEnter variable name"));
            if (n.Status != PromptStatus.OK || n.StringResult.Length == 0)
            {
                return;
            }
            var name = n.StringResult.ToUpperInvariant();
            var current = Application.GetSystemVariable(name);
            var v = ed.GetString(new PromptStringOptions("\nEnter new value for " + name)
            {
                DefaultValue = Convert.ToString(current, CultureInfo.InvariantCulture),
                UseDefaultValue = true
            });
            if (v.Status != PromptStatus.OK)
            {
                return;
            }
            object value = v.StringResult;
            if (current is Point3d || current is Point2d)
            {
                var c = v.StringResult.Trim('(', ')').Split(',')
                    .Select(s => double.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture)).ToArray();
                value = current is Point2d ? (object)new Point2d(c[0], c[1])
                    : new Point3d(c[0], c[1], c.Length > 2 ? c[2] : 0);
            }
            Application.SetSystemVariable(name, value);
        }

        private static void List(Document doc)
        {
            foreach (var e in doc.Database.ModelSpaceEntities())
            {
                doc.Editor.WriteMessage("\n" + e);
            }
        }
    }
}
