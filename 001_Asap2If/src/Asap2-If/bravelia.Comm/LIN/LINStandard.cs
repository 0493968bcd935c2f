namespace bravelia.Comm.LIN
{
    /// <summary>
    /// No explicit values, so _1_3 is zero and the default; reordering changes the stored numbers.
    /// </summary>
    public enum LinVersion
    {
        /// <summary>
        /// LIN 1.3
        /// </summary>
        _1_3,
        /// <summary>
        /// LIN 2.0
        /// </summary>
        _2_0,
        /// <summary>
        /// LIN 2.1
        /// </summary>
        _2_1
    }
}
