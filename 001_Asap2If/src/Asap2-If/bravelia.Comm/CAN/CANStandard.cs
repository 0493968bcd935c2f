namespace bravelia.Comm.CAN
{
    /// <summary>
    /// Values are fixed explicitly; CAN20AB is zero and so is the default.
    /// </summary>
    public enum CANStandard
    {
        /// <summary>
        /// 2.0 A and B or higher
        /// </summary>
        CAN20AB = 0,
        /// <summary>
        /// 2.0 A
        /// </summary>
        CAN20A = 1,
        /// <summary>
        /// 2.0 B
        /// </summary>
        CAN20B = 2
    }
}
