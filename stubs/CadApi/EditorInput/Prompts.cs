// Stand-in of the CAD host's prompt API (Itjp.Ijcad.EditorInput): prompt options, keywords, results,
// statuses and the editor's event arguments.
using System;
using System.Collections;
using System.Collections.Generic;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;

namespace Itjp.Ijcad.EditorInput
{
    public enum PromptStatus
    {
        None = 5000,
        Modeless = 5027,
        OK = 5100,
        Error = -5001,
        Cancel = -5002,
        Keyword = -5005,
        Other = -5006
    }

    public sealed class Keyword
    {
        internal Keyword(string globalName, string localName, string displayName)
        {
            GlobalName = globalName;
            LocalName = localName;
            DisplayName = displayName;
        }

        public string GlobalName { get; }
        public string LocalName { get; }
        public string DisplayName { get; }

        // "Display(K)" unless the display name already shows the key.
        internal string Text => DisplayName == LocalName || DisplayName.Contains("(" + LocalName + ")")
            ? DisplayName
            : DisplayName + "(" + LocalName + ")";
    }

    public sealed class KeywordCollection : IEnumerable<Keyword>
    {
        private readonly List<Keyword> _items = new List<Keyword>();

        public string Default { get; set; }

        public int Count => _items.Count;

        public void Add(string globalName, string localName, string displayName) =>
            _items.Add(new Keyword(globalName, localName, displayName ?? localName));

        public void Clear()
        {
            _items.Clear();
            Default = null;
        }

        // The keyword typed by its local or global name, any letter case.
        internal Keyword Find(string text) => _items.Find(k =>
            string.Equals(k.LocalName, text, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(k.GlobalName, text, StringComparison.OrdinalIgnoreCase));

        public IEnumerator<Keyword> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }
        public KeywordCollection Keywords { get; } = new KeywordCollection();
        public bool AppendKeywordsToMessage { get; set; } = true;

        // The default value shown as " <...>", or null.
        internal virtual string DefaultText => null;
    }

    public class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool UseBasePoint { get; set; }
        public Point3d BasePoint { get; set; }
    }

    public class PromptCornerOptions : PromptPointOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint) : base(message)
        {
            BasePoint = basePoint;
            UseBasePoint = true;
        }
    }

    /// <summary>
    /// AllowZero, AllowNegative and the integer limits are absent, so any number that parses is
    /// accepted; the host's options can reject zero, negatives and values outside the limits.
    /// </summary>
    public abstract class PromptNumericalOptions : PromptOptions
    {
        protected PromptNumericalOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool UseDefaultValue { get; set; }
    }

    public class PromptDoubleOptions : PromptNumericalOptions
    {
        public PromptDoubleOptions(string message) : base(message)
        {
        }

        public double DefaultValue { get; set; }

        internal override string DefaultText => UseDefaultValue ? Editor.Format(DefaultValue) : null;
    }

    public class PromptDistanceOptions : PromptDoubleOptions
    {
        public PromptDistanceOptions(string message) : base(message)
        {
        }
    }

    // Angles are typed and shown in decimal degrees; values are radians.
    public class PromptAngleOptions : PromptDoubleOptions
    {
        public PromptAngleOptions(string message) : base(message)
        {
        }

        public bool UseAngleBase { get; set; }

        internal override string DefaultText => UseDefaultValue ? Converter.AngleToString(DefaultValue) : null;
    }

    public class PromptIntegerOptions : PromptNumericalOptions
    {
        public PromptIntegerOptions(string message) : base(message)
        {
        }

        public int DefaultValue { get; set; }

        internal override string DefaultText => UseDefaultValue ? DefaultValue.ToString() : null;
    }

    public class PromptKeywordOptions : PromptOptions
    {
        public PromptKeywordOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
    }

    public class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message) : base(message)
        {
        }

        public bool AllowSpaces { get; set; }
        public bool UseDefaultValue { get; set; }
        public string DefaultValue { get; set; }

        internal override string DefaultText => UseDefaultValue ? DefaultValue : null;
    }

    /// <summary>
    /// SetRejectMessage and AddAllowedClass are absent, so an entity of any class is accepted; the
    /// host can restrict the pick to given classes.
    /// </summary>
    public class PromptEntityOptions : PromptOptions
    {
        public PromptEntityOptions(string message) : base(message)
        {
        }

        public bool AllowNone { get; set; }
        public bool AllowObjectOnLockedLayer { get; set; }
    }

    public class PromptNestedEntityOptions : PromptEntityOptions
    {
        public PromptNestedEntityOptions(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// This class is empty here; the host's options carry the selection messages, keywords and
    /// single-pick flags.
    /// </summary>
    public class PromptSelectionOptions
    {
    }

    public class PromptOpenFileOptions : PromptOptions
    {
        public PromptOpenFileOptions(string message) : base(message)
        {
        }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult = null)
        {
            Status = status;
            StringResult = stringResult;
        }

        public PromptStatus Status { get; }
        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, string stringResult = null, Point3d value = default(Point3d))
            : base(status, stringResult)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public sealed class PromptDoubleResult : PromptResult
    {
        internal PromptDoubleResult(PromptStatus status, string stringResult = null, double value = 0)
            : base(status, stringResult)
        {
            Value = value;
        }

        public double Value { get; }
    }

    public sealed class PromptIntegerResult : PromptResult
    {
        internal PromptIntegerResult(PromptStatus status, string stringResult = null, int value = 0)
            : base(status, stringResult)
        {
            Value = value;
        }

        public int Value { get; }
    }

    public class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, string stringResult = null,
            ObjectId objectId = default(ObjectId), Point3d pickedPoint = default(Point3d))
            : base(status, stringResult)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }
        public Point3d PickedPoint { get; }
    }

    /// <summary>
    /// Only the plain entity fields are copied; the host's result also gives the containing block
    /// references and the transform from them.
    /// </summary>
    public sealed class PromptNestedEntityResult : PromptEntityResult
    {
        internal PromptNestedEntityResult(PromptEntityResult r)
            : base(r.Status, r.StringResult, r.ObjectId, r.PickedPoint)
        {
        }
    }

    public sealed class PromptSelectionResult : PromptResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value = null) : base(status)
        {
            Value = value;
        }

        public SelectionSet Value { get; }
    }

    public sealed class PromptFileNameResult : PromptResult
    {
        internal PromptFileNameResult(PromptStatus status, string stringResult = null) : base(status, stringResult)
        {
        }
    }

    public sealed class PromptPointResultEventArgs : EventArgs
    {
        internal PromptPointResultEventArgs(PromptPointResult result)
        {
            Result = result;
        }

        public PromptPointResult Result { get; }
    }

    public sealed class PromptStringResultEventArgs : EventArgs
    {
        internal PromptStringResultEventArgs(PromptResult result)
        {
            Result = result;
        }

        public PromptResult Result { get; }
    }

    public sealed class PromptForEntityEndingEventArgs : EventArgs
    {
        internal PromptForEntityEndingEventArgs(PromptEntityResult result)
        {
            Result = result;
        }

        public PromptEntityResult Result { get; }
    }
}
