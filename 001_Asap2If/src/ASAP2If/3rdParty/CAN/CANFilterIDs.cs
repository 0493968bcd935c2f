/*
 * Names a HashSet of uint CAN IDs; duplicates collapse and both constructors only forward to the
 * base.
 */
using System.Collections.Generic;

namespace bravelia.Comm.CAN
{
    public sealed class CANFilterIDs : HashSet<uint>
    {
        public CANFilterIDs()
        : base()
        {
        }

        public CANFilterIDs(IEnumerable<uint> collection)
            : base(collection)
        {
        }
    }
}
