// Stands in for bravelia.ASAP2If.Properties.Settings (the library's user settings of the bus logs), members read by 001.
using bravelia.Comm.CAN;
using bravelia.Comm.LIN;

namespace bravelia.ASAP2If.Properties
{
    public sealed class Settings
    {
        static readonly Settings mDefault = new Settings();
        public static Settings Default { get { return mDefault; } }

        // log sent (CMD) and received (RES) frames
        public bool CANLogShowCMD { get; set; } = true;
        public bool CANLogShowRES { get; set; } = true;
        public bool J1939LogShowCMD { get; set; } = true;
        public bool J1939LogShowRES { get; set; } = true;
        public bool LINLogShowCMD { get; set; } = true;
        public bool LINLogShowRES { get; set; } = true;

        // empty filter: every ID is logged
        public CANFilterIDs CANIDFilter { get; set; } = new CANFilterIDs();
        public CANFilterIDs J1939IDFilter { get; set; } = new CANFilterIDs();
        public LINFilterIDs LINIDFilter { get; set; } = new LINFilterIDs();
    }
}
