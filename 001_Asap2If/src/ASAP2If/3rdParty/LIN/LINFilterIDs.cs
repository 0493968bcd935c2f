/*
 * Names a HashSet of byte LIN IDs; duplicates collapse and both constructors only forward to the
 * base.
 */
using System.Collections.Generic;

namespace bravelia.Comm.LIN
{
    public sealed class LINFilterIDs : HashSet<byte>
    {
        public LINFilterIDs()
        : base()
        {
        }

        public LINFilterIDs(IEnumerable<byte> collection)
            : base(collection)
        {
        }
    }
}
