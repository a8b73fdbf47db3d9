// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): enums, filter values and the object-snap reference types.
namespace Itjp.Ijcad.DatabaseServices
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    /// <summary>
    /// Only two group codes are defined here; the host's enum names every DXF group code.
    /// </summary>
    public enum DxfCode
    {
        Operator = -4,
        Start = 0
    }

    public enum SegmentType
    {
        Line = 0,
        Arc = 1,
        Coincident = 2,
        Point = 3,
        Empty = 4
    }

    public enum Poly3dType
    {
        SimplePoly = 0
    }

    /// <summary>
    /// Only the three By values exist here; the host's enum also lists each fixed line weight.
    /// </summary>
    public enum LineWeight
    {
        ByLineWeightDefault = -3,
        ByBlock = -2,
        ByLayer = -1
    }

    public enum UnitsValue
    {
        Undefined = 0
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }

    public enum SubentityType
    {
        Null = 0,
        Edge = 2
    }

    public struct SubentityId
    {
        public SubentityId(SubentityType type, int index)
        {
            Type = type;
            Index = index;
        }

        public SubentityType Type { get; }

        public int Index { get; }
    }

    public struct FullSubentityPath
    {
        private readonly ObjectId[] _ids;

        public FullSubentityPath(ObjectId[] objectIds, SubentityId subentId)
        {
            _ids = objectIds;
            SubentId = subentId;
        }

        public SubentityId SubentId { get; }

        public ObjectId[] GetObjectIds()
        {
            return _ids ?? new ObjectId[0];
        }
    }

    public enum PointRefOsnapType
    {
        OsnapNone,
        End,
        Mid,
        Center,
        Node,
        Quadrant,
        Intersection,
        Insertion,
        Perpendicular,
        Tangent,
        Nearest,
        Apparent,
        Start
    }

    public class OsnapPointRef
    {
        public PointRefOsnapType OsnapType { get; set; }

        public FullSubentityPath IdPath { get; set; }

        public double NearPointParam { get; set; }
    }
}
