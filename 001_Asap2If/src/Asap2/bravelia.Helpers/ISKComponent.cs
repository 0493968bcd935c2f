/*
 * Bit flags for CCP, XCP and UDS; CCP | UDS is 5.
 */
using bravelia.ASAP2;
using System;

namespace bravelia.Helpers
{
    [Flags]
    public enum SKType
    {
        Unknown = 0,
        CCP = 0x01,
        XCP = 0x02,
        UDS = 0x04
    }

}
