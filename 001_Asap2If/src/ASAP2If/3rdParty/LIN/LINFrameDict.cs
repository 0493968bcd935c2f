/*
 * Sorted map from a bus-and-ID key to the latest LIN frame seen.
 */
using System.Collections.Generic;

namespace bravelia.Comm.LIN
{
    public sealed class LINFrameDict : SortedDictionary<ulong, LINFrame>
    {
    }
}
