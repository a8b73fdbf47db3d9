// Stand-in of the CAD host's database API (Itjp.Ijcad.DatabaseServices): block, draw order, layer, dimension style and view records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Itjp.Ijcad.Colors;
using Itjp.Ijcad.Geometry;
using Itjp.Ijcad.Runtime;
using Exception = Itjp.Ijcad.Runtime.Exception;

namespace Itjp.Ijcad.DatabaseServices
{
    // Enumerates its live entities in the order they were appended.
    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectId DrawOrderTableId { get; internal set; }

        // Gives the entity its id and puts it on top of the draw order; without a layer it gets CLAYER.
        public ObjectId AppendEntity(Entity entity)
        {
            var id = Database.Add(entity);
            _ids.Add(id);
            (DrawOrderTableId.Object as DrawOrderTable)?.Order.Add(id);
            if (entity.LayerId.IsNull)
            {
                entity.LayerId = Database.ClayerId();
            }
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return _ids.Where(id => !id.IsErased).GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    // Bottom (drawn first) to top.
    public class DrawOrderTable : DBObject
    {
        internal readonly List<ObjectId> Order = new List<ObjectId>();

        public void MoveAbove(ObjectIdCollection entityIds, ObjectId targetId)
        {
            Order.RemoveAll(entityIds.Contains);
            Order.InsertRange(Order.IndexOf(targetId) + 1, entityIds);
        }

        public void MoveToBottom(ObjectIdCollection entityIds)
        {
            Order.RemoveAll(entityIds.Contains);
            Order.InsertRange(0, entityIds);
        }

        /// <summary>
        /// The mask is ignored and the stored order is returned; the host's table checks the mask
        /// against the SORTENTS setting.
        /// </summary>
        public ObjectIdCollection GetFullDrawOrder(byte honorSortentsMask)
        {
            return new ObjectIdCollection(Order.Where(id => !id.IsErased));
        }
    }

    // Names compare without letter case.
    public class LayerTable : DBObject
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        private ObjectId Find(string name)
        {
            return _ids.FirstOrDefault(id => !id.IsErased &&
                string.Equals(((LayerTableRecord)id.Object).Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public bool Has(string key)
        {
            return !Find(key).IsNull;
        }

        public ObjectId this[string key]
        {
            get
            {
                var id = Find(key);
                return id.IsNull ? throw new Exception(ErrorStatus.KeyNotFound, key) : id;
            }
        }

        public ObjectId Add(LayerTableRecord value)
        {
            if (Has(value.Name))
            {
                throw new Exception(ErrorStatus.DuplicateKey, value.Name);
            }
            var id = Database.Add(value);
            _ids.Add(id);
            return id;
        }
    }

    public class LayerTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    // Dimension style values (metric defaults).
    public class DimStyleTableRecord : DBObject
    {
        public string Name { get; set; }

        public int Dimdec { get; set; } = 4;

        public int Dimadec { get; set; }

        public int Dimaunit { get; set; }

        public Color Dimclre { get; set; } = Color.FromColorIndex(ColorMethod.ByBlock, 0);

        public int Dimtmove { get; set; }
    }

    public class ViewTableRecord : DBObject
    {
        public Vector3d ViewDirection { get; set; } = Vector3d.ZAxis;
    }
}
