/*
 * Two J1939 PDU formats; a PDU-format byte under 240 means PDU1.
 */
namespace bravelia.Comm.CAN
{
    public enum J1939PDUFormat
    {
        PDU1,
        PDU2
    }
}
