// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): the drawing, its objects and transactions.
using System;
using System.Collections.Generic;
using System.Linq;
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.GraphicsInterface;
using Itjp.Ijcad.Runtime;
using Exception = Itjp.Ijcad.Runtime.Exception;

namespace Itjp.Ijcad.DatabaseServices
{
    // A new empty drawing: model space with its draw order, layer "0" and the dimension style "Standard".
    public sealed class Database
    {
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _next = 1;
        internal readonly List<Transaction> Open = new List<Transaction>();

        public Database()
        {
            var space = new BlockTableRecord();
            CurrentSpaceId = Add(space);
            space.DrawOrderTableId = Add(new DrawOrderTable());
            var layers = new LayerTable();
            LayerTableId = Add(layers);
            layers.Add(new LayerTableRecord { Name = "0" });
            Dimstyle = Add(new DimStyleTableRecord { Name = "Standard" });
            _next = 0x20; // the drawing's own objects start here
            TransactionManager = new TransactionManager(this);
        }

        public TransactionManager TransactionManager { get; }

        public ObjectId CurrentSpaceId { get; }

        public ObjectId LayerTableId { get; }

        public ObjectId Dimstyle { get; set; }

        // No child styles per dimension type: the parent style serves all.
        public ObjectId GetDimensionStyleChildId(RXClass dimClass, ObjectId parentStyle)
        {
            return parentStyle;
        }

        public DimStyleTableRecord GetDimensionStyleChildData(RXClass dimClass)
        {
            return (DimStyleTableRecord)((DBObject)Dimstyle.Object).Clone();
        }

        // Live entities of model space in draw order (bottom first).
        internal IEnumerable<Entity> ModelSpaceEntities()
        {
            var order = (DrawOrderTable)((BlockTableRecord)CurrentSpaceId.Object).DrawOrderTableId.Object;
            return order.Order.Select(id => id.Object as Entity).Where(e => e != null && !e.IsErased);
        }

        // The layer named by CLAYER, else "0".
        internal ObjectId ClayerId()
        {
            var layers = (LayerTable)LayerTableId.Object;
            var name = Application.GetSystemVariable("CLAYER") as string;
            return layers[name != null && layers.Has(name) ? name : "0"];
        }

        internal ObjectId Add(DBObject obj)
        {
            var id = new ObjectId(this, _next++);
            _objects[id.Handle] = obj;
            obj.ObjectId = id;
            return id;
        }

        internal DBObject Find(long handle)
        {
            return _objects.TryGetValue(handle, out var obj) ? obj : null;
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;

        internal TransactionManager(Database db)
        {
            _db = db;
        }

        public Transaction StartTransaction()
        {
            return new Transaction(_db);
        }
    }

    // Nested transactions are allowed: a committed inner one hands its adds and erases to the outer one;
    // disposing without Commit rolls them back.
    public class Transaction : IDisposable
    {
        private readonly Database _db;
        private readonly List<DBObject> _added = new List<DBObject>();
        private readonly List<DBObject> _erased = new List<DBObject>();
        private bool _done;

        internal Transaction(Database db)
        {
            _db = db;
            db.Open.Add(this);
        }

        internal static Transaction Top(Database db)
        {
            return db == null || db.Open.Count == 0 ? null : db.Open[db.Open.Count - 1];
        }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return GetObject(id, mode, false, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return GetObject(id, mode, openErased, false);
        }

        /// <summary>
        /// Mode and forceOpenOnLockedLayers are ignored here, so an object opened ForRead can still
        /// be changed or erased and a locked layer never refuses ForWrite. The host API throws in
        /// both cases.
        /// </summary>
        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayers)
        {
            var obj = id.Object;
            if (obj == null)
            {
                throw new Exception(id.IsNull ? ErrorStatus.NullObjectId : ErrorStatus.KeyNotFound);
            }
            if (obj.IsErased && !openErased)
            {
                throw new Exception(ErrorStatus.WasErased);
            }
            return obj;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add)
            {
                _added.Add(obj);
            }
        }

        internal void Erased(DBObject obj)
        {
            _erased.Add(obj);
        }

        public void Commit()
        {
            if (_done)
            {
                return;
            }
            var i = End();
            if (i > 0)
            {
                _db.Open[i - 1]._added.AddRange(_added);
                _db.Open[i - 1]._erased.AddRange(_erased);
            }
        }

        public void Abort()
        {
            if (_done)
            {
                return;
            }
            End();
            _erased.ForEach(o => o.IsErased = false);
            _added.ForEach(o => o.IsErased = true);
        }

        public void Dispose()
        {
            Abort();
        }

        private int End()
        {
            _done = true;
            var i = _db.Open.IndexOf(this);
            _db.Open.RemoveAt(i);
            return i;
        }
    }

    public abstract class DBObject : Drawable, IDisposable
    {
        public ObjectId ObjectId { get; internal set; }

        public ObjectId Id => ObjectId;

        public Database Database => ObjectId.Database;

        public bool IsErased { get; internal set; }

        // Inside a transaction, its rollback restores the object.
        public void Erase()
        {
            if (!IsErased)
            {
                IsErased = true;
                Transaction.Top(Database)?.Erased(this);
            }
        }

        // A free copy: not in any database.
        public virtual object Clone()
        {
            var copy = (DBObject)MemberwiseClone();
            copy.ObjectId = ObjectId.Null;
            copy.IsErased = false;
            return copy;
        }

        // Database-resident objects stay in the drawing; free ones are left to the collector.
        public void Dispose()
        {
        }
    }
}
