using Itjp.Ijcad.DatabaseServices;

namespace UpdCommand.Utility
{
    /// <summary>
    /// 通知 ID
    /// </summary>
    internal interface INotifyId
    {
        /// <summary>
        /// 通知 ObjectId
        /// </summary>
        /// <param name="id"></param>
        /// <remarks>新增，is a newly appended entity</remarks>
        void Appended(ObjectId id);

        /// <summary>
        /// 通知 ObjectId
        /// </summary>
        /// <param name="id"></param>
        /// <remarks>修改，is a newly modified entity</remarks>
        void Modified(ObjectId id);

        /// <summary>
        /// 通知 ObjectId
        /// </summary>
        /// <param name="id"></param>
        /// <remarks>刪除，is a newly erased entity</remarks>
        void Erased(ObjectId id);
    }
}
