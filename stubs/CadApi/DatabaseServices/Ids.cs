// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): object ids and collections.
using System;
using System.Collections.Generic;

namespace Itjp.Ijcad.DatabaseServices
{
    public struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(Database database, long handle)
        {
            Database = database;
            Handle = handle;
        }

        public static ObjectId Null => default(ObjectId);

        public Database Database { get; }

        internal long Handle { get; }

        public bool IsNull => Database == null;

        public bool IsErased => Object?.IsErased ?? false;

        internal DBObject Object => Database?.Find(Handle);

        public bool Equals(ObjectId other)
        {
            return Database == other.Database && Handle == other.Handle;
        }

        public override bool Equals(object obj)
        {
            return obj is ObjectId id && Equals(id);
        }

        public override int GetHashCode()
        {
            return Handle.GetHashCode();
        }

        public static bool operator ==(ObjectId a, ObjectId b)
        {
            return a.Equals(b);
        }

        public static bool operator !=(ObjectId a, ObjectId b)
        {
            return !a.Equals(b);
        }

        public override string ToString()
        {
            return "(" + Handle.ToString("X") + ")";
        }
    }

    public class ObjectIdCollection : List<ObjectId>
    {
        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(IEnumerable<ObjectId> ids) : base(ids)
        {
        }
    }

    public class DBObjectCollection : List<DBObject>
    {
    }
}
