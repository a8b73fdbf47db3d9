/*
 * Wraps a DBObjectCollection so that disposing the wrapper disposes every object added to Objects.
 * The collection is neither cleared nor disposed, so its objects must not be used afterwards.
 */
using System;
using Itjp.Ijcad.DatabaseServices;

namespace UpdCommand.Helpers
{
    /// <summary>
    /// 分解した一時オブジェクトの入れ物: 破棄のときに中のオブジェクトも破棄する
    /// </summary>
    internal class DbObjectCollectionEx : IDisposable
    {
        public DBObjectCollection Objects { get; } = new DBObjectCollection();

        public void Dispose()
        {
            foreach (DBObject obj in Objects)
            {
                obj.Dispose();
            }
        }
    }
}
