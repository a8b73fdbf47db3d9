using Itjp.Ijcad.EditorInput;

namespace UpdCommand.Utility
{
    /// <summary>
    /// 使用者輸入介面
    /// </summary>
    internal interface IUserInputBase
    {
        /// <summary>
        /// 搜尋點
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptPointResult GetPoint(PromptPointOptions options);

        /// <summary>
        /// 搜尋距離
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptDoubleResult GetDistance(PromptDistanceOptions options);

        /// <summary>
        /// 搜尋角度
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptDoubleResult GetAngle(PromptAngleOptions options);

        /// <summary>
        /// Returns the keyword the user picked from the options' keyword list.
        /// </summary>
        PromptResult GetKeyword(PromptKeywordOptions options);

        PromptDoubleResult GetDouble(PromptDoubleOptions options);

        /// <summary>
        /// QSELECT
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptIntegerResult GetInteger(PromptIntegerOptions options);

        /// <summary>
        /// DTEXT EDIT
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptResult GetString(PromptStringOptions options);

        /// <summary>
        /// Asks for the opposite corner of a rectangle whose first corner is given in the options.
        /// </summary>
        PromptPointResult GetCorner(PromptCornerOptions options);

        /// <summary>
        /// Picks a single entity; the options may limit which entity types are accepted.
        /// </summary>
        PromptEntityResult GetEntity(PromptEntityOptions options);

        /// <summary>
        /// Picks an entity inside a block reference or xref as well as a top-level one.
        /// </summary>
        PromptNestedEntityResult GetNestedEntity(PromptNestedEntityOptions options);

        PromptSelectionResult GetSelection(PromptSelectionOptions options);

        /// <summary>
        /// Same as the overload above, but only entities that match the filter can be selected.
        /// </summary>
        PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filters);

        /// <summary>
        /// 搜尋點JIG
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptResult AcquirePoint(PointDrawJigN.JigActions options);

        /// <summary>
        /// 搜尋距離JIG
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptResult AcquireDistance(DistanceDrawJigN.JigActions options);

        /// <summary>
        /// 搜尋角度JIG
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptResult AcquireAngle(AngleDrawJigN.JigActions options);

        /// <summary>
        /// 搜尋文字JIG
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptResult AcquireString(StringDrawJigN.JigActions options);

        /// <summary>
        /// 搜尋檔案名稱
        /// </summary>
        /// <param name="options"></param>
        /// <returns></returns>
        PromptFileNameResult GetFileNameForOpen(PromptOpenFileOptions options);
    }
}
