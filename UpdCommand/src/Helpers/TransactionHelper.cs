/*
 * Extension methods on Transaction that open objects of the active drawing, found through
 * Util.Database, and add new entities to a block table record. The type-checked open turns a wrong
 * type into null instead of an exception.
 */
using Itjp.Ijcad.DatabaseServices;
using UpdCommand.Utility;

namespace UpdCommand.Helpers
{
    /// <summary>
    /// トランザクションの拡張メソッド
    /// </summary>
    internal static class TransactionHelper
    {
        /// <summary>
        /// 現在の空間のブロックテーブルレコードを開く
        /// </summary>
        public static BlockTableRecord CurrentSpace(this Transaction trans, OpenMode mode)
        {
            // The as-cast gives null if the current space id opens something other than a block
            // table record.
            return trans.GetObject(Util.Database().CurrentSpaceId, mode) as BlockTableRecord;
        }

        /// <summary>
        /// オブジェクトを開き、指定の型でなければ null を返す
        /// </summary>
        public static T GetObject<T>(this Transaction trans, ObjectId id, OpenMode mode, bool openErased = false, bool forceOnLocked = false) where T : DBObject
        {
            // Only the type test is softened: a wrong type gives null, while any exception from
            // the underlying GetObject still propagates.
            return trans.GetObject(id, mode, openErased, forceOnLocked) as T;
        }

        /// <summary>
        /// 新しいエンティティを空間に追加し、トランザクションに登録する
        /// </summary>
        public static void AddNewlyCreatedDBObject(this Transaction trans, DBObject obj, bool add, BlockTableRecord space)
        {
            // AppendEntity must come first because it makes the object database-resident, which
            // the transaction's registration needs. A DBObject that is not an Entity throws
            // InvalidCastException here before anything is registered.
            space.AppendEntity((Entity)obj);
            trans.AddNewlyCreatedDBObject(obj, add);
        }
    }
}
