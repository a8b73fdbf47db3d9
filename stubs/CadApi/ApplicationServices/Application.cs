// Stand-in of the CAD host's application API (Itjp.Ijcad.ApplicationServices and .Core): the open
// drawings and the system variables, which belong to a drawing and start from metric defaults.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;

// The host program opens drawings and lists entities through internal members.
[assembly: InternalsVisibleTo("CadHost")]

namespace Itjp.Ijcad.ApplicationServices
{
    public sealed class Document
    {
        internal Document()
        {
            Database = new Database();
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        internal Dictionary<string, object> Variables { get; } = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["APERTURE"] = 10,
            ["ANGDIR"] = 0,
            ["CLAYER"] = "0",
            ["DIMADEC"] = 0,
            ["DIMCONTINUEMODE"] = 0,
            ["DIMDEC"] = 4,
            ["DIMDLI"] = 3.75,
            ["DIMLAYER"] = ".",
            ["DIMSTYLE"] = "Standard",
            ["ELEVATION"] = 0.0,
            ["LASTPOINT"] = new Point3d(0, 0, 0),
            ["ORTHOMODE"] = 0,
            ["PICKBOX"] = 3,
            ["SCREENSIZE"] = new Point2d(1000, 500),
            ["VIEWSIZE"] = 100.0
        };
    }

    public sealed class DocumentCollection
    {
        private Document _active;

        // A drawing is open from the start.
        public Document MdiActiveDocument => _active ?? Add();

        // Opens a new empty drawing and makes it the active one.
        internal Document Add() => _active = new Document();
    }
}

namespace Itjp.Ijcad.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();

        private static Dictionary<string, object> Variables => DocumentManager.MdiActiveDocument.Variables;

        public static object GetSystemVariable(string name)
        {
            if (!Variables.TryGetValue(name, out var value))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            // DIMDEC and DIMADEC are the current dimension style's values.
            switch (name.ToUpperInvariant())
            {
                case "DIMDEC":
                    return Style.Dimdec;
                case "DIMADEC":
                    return Style.Dimadec;
                default:
                    return value;
            }
        }

        // The value keeps the variable's type: numbers and text are converted, other types must match.
        public static void SetSystemVariable(string name, object value)
        {
            var type = GetSystemVariable(name).GetType();
            if (value == null || (value.GetType() != type && !(value is IConvertible && typeof(IConvertible).IsAssignableFrom(type))))
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            try
            {
                value = Variables[name] = Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
            }
            catch (System.Exception e) when (e is FormatException || e is InvalidCastException || e is OverflowException)
            {
                throw new Runtime.Exception(ErrorStatus.InvalidInput);
            }
            switch (name.ToUpperInvariant())
            {
                case "DIMDEC":
                    Style.Dimdec = (int)value;
                    break;
                case "DIMADEC":
                    Style.Dimadec = (int)value;
                    break;
            }
        }

        private static DimStyleTableRecord Style =>
            (DimStyleTableRecord)DocumentManager.MdiActiveDocument.Database.Dimstyle.Object;

        public static void ShowAlertDialog(string message) => DocumentManager.MdiActiveDocument.Editor.Print("\n" + message + "\n");
    }
}
