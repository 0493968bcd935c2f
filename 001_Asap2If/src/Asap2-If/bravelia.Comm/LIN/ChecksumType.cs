/*
 * Selects classic or enhanced LIN checksum calculation, numbered 0 and 1.
 */
namespace bravelia.Comm.LIN
{
    public enum ChecksumType
    {
        CALC_CHECKSUM = 0,
        CALC_CHECKSUM_ENHANCED = 1
    }
}
