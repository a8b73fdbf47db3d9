namespace UpdCommand.Enum
{
    /// <summary>
    /// DIM VAR ECHO
    /// </summary>
    internal enum Echo
    {
        /// <summary>
        /// 否
        /// </summary>
        Off,

        /// <summary>
        /// 是
        /// </summary>
        On
    }
}
