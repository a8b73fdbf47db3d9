// Stand-in of the CAD host's selection API (Itjp.Ijcad.EditorInput): selection sets, selected objects and
// the type filter.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.Geometry;

namespace Itjp.Ijcad.EditorInput
{
    public enum SelectionMethod
    {
        NonGraphical,
        PickPoint,
        Window,
        Crossing
    }

    public class SelectedObject
    {
        internal SelectedObject(ObjectId id, SelectionMethod method)
        {
            ObjectId = id;
            SelectionMethod = method;
        }

        public ObjectId ObjectId { get; }
        public SelectionMethod SelectionMethod { get; }
    }

    public struct PickPointDescriptor
    {
        internal PickPointDescriptor(Point3d pointOnLine)
        {
            PointOnLine = pointOnLine;
        }

        // The picked point in WCS.
        public Point3d PointOnLine { get; }
    }

    public sealed class PickPointSelectedObject : SelectedObject
    {
        internal PickPointSelectedObject(ObjectId id, Point3d wcsPoint) : base(id, SelectionMethod.PickPoint)
        {
            PickPoint = new PickPointDescriptor(wcsPoint);
        }

        public PickPointDescriptor PickPoint { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> _items;

        internal SelectionSet(IEnumerable<SelectedObject> items)
        {
            _items = items.ToList();
        }

        public static SelectionSet FromObjectIds(ObjectId[] ids) =>
            new SelectionSet(ids.Select(id => new SelectedObject(id, SelectionMethod.NonGraphical)));

        public int Count => _items.Count;

        public SelectedObject this[int index] => _items[index];

        public IEnumerator<SelectedObject> GetEnumerator() => _items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    // Only the entity type names (DxfCode.Start) are checked; the operators around them are an OR.
    public sealed class SelectionFilter
    {
        private readonly string[] _names;

        public SelectionFilter(TypedValue[] values)
        {
            _names = values.Where(v => v.TypeCode == (int)DxfCode.Start).Select(v => v.Value.ToString()).ToArray();
        }

        internal bool Matches(Entity entity) =>
            _names.Length == 0 || _names.Any(n => string.Equals(n, entity.DxfName, StringComparison.OrdinalIgnoreCase));
    }
}
