/*
 * Shortcuts to the active drawing's editor, database and transactions, plus a per-drawing history
 * of dimensions created by commands. Every accessor looks up MdiActiveDocument on each call, so
 * its result follows whichever drawing is active at that moment. The history is a dictionary keyed
 * by Database, with stacks created on first access. SetLastDimId pushes onto the stack and
 * RemoveCurrentLastDimId pops from it, while the two Get methods only read it.
 */
using System.Collections.Generic;
using System.Linq;
using Itjp.Ijcad.ApplicationServices.Core;
using Itjp.Ijcad.DatabaseServices;
using Itjp.Ijcad.EditorInput;
using Itjp.Ijcad.Geometry;

namespace UpdCommand.Utility
{
    /// <summary>
    /// 作業中の図面、エディタと図面ごとの寸法履歴
    /// </summary>
    internal static class Util
    {
        /// <summary>
        /// 図面ごとの作成した寸法の履歴 (ObjectId と WCS の指示点、最新が先頭)
        /// </summary>
        public static DimHistory LastDimIds { get; } = new DimHistory();

        public static Editor Editor()
        {
            // If no drawing is active, MdiActiveDocument is null and this throws
            // NullReferenceException; BaseCommand.Init tests for that case.
            return Application.DocumentManager.MdiActiveDocument.Editor;
        }

        public static Database Database()
        {
            return Application.DocumentManager.MdiActiveDocument.Database;
        }

        public static Transaction StartTransaction()
        {
            // Each call starts a new transaction on the database active at that moment, and the
            // caller must dispose it.
            return Database().TransactionManager.StartTransaction();
        }

        /// <summary>
        /// 履歴のキーのうち指定の図面を返す (なければ null)
        /// </summary>
        public static object GetCurrentDatabaseKey(Database db, IEnumerable<Database> keys)
        {
            return keys.FirstOrDefault(key => key == db);
        }

        public static void SetLastDimId((ObjectId, Point3d) dim)
        {
            // The pushed entry becomes the one that GetCurrentLastDim and RemoveCurrentLastDimId
            // see next.
            LastDimIds.GetValue(Database()).Push(dim);
        }

        public static void RemoveCurrentLastDimId()
        {
            var history = LastDimIds.GetValue(Database());
            // Popping an empty stack would throw InvalidOperationException, so an empty history is
            // left as it is.
            if (history.Count > 0)
            {
                history.Pop();
            }
        }

        public static (ObjectId, Point3d) GetCurrentLastDim()
        {
            var history = LastDimIds.GetValue(Database());
            // An empty history gives the pair (ObjectId.Null, Point3d.Origin) instead of throwing
            // from Peek, so callers test the id with IsNull.
            return history.Count > 0 ? history.Peek() : (ObjectId.Null, Point3d.Origin);
        }

        /// <summary>
        /// 履歴のうち、削除されていない最新の回転寸法
        /// </summary>
        public static (ObjectId, Point3d) GetRotDimFromStack()
        {
            // The transaction is only read from and is disposed without Commit. A Stack enumerates
            // newest first, so with the history [aligned, rotated A, rotated B], newest first, the
            // result is rotated A. Null and erased ids are skipped before GetObject is called.
            using (var tr = StartTransaction())
            {
                foreach (var dim in LastDimIds.GetValue(Database()))
                {
                    if (!dim.Item1.IsNull && !dim.Item1.IsErased && tr.GetObject(dim.Item1, OpenMode.ForRead) is RotatedDimension)
                    {
                        return dim;
                    }
                }
            }
            return (ObjectId.Null, Point3d.Origin);
        }

        /// <summary>
        /// 図面をキーにした寸法履歴
        /// </summary>
        internal class DimHistory : Dictionary<Database, Stack<(ObjectId, Point3d)>>
        {
            /// <summary>
            /// Creates and stores an empty stack the first time a drawing is seen, so callers never
            /// get null for a drawing.
            /// </summary>
            public Stack<(ObjectId, Point3d)> GetValue(Database db)
            {
                if (!TryGetValue(db, out var history))
                {
                    history = new Stack<(ObjectId, Point3d)>();
                    Add(db, history);
                }
                return history;
            }
        }
    }
}
