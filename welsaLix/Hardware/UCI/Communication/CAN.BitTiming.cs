// Missing half of CAN (the first commit's CAN.cs is the other half): the channel numbers and the bit-timing calculator SetConfiguration uses.
using System;
using welsaLix.Hardware.Global;

namespace welsaLix.Hardware.UCI.Communication
{
    public partial class CAN
    {
        public const byte DEFAULT_CAN_CHANNEL = 0;
        public const byte SECONDARY_CAN_CHANNEL = 1;

        /// <summary>
        /// Bit rate -> [PRESDIV, PROPSEG, PSEG1, PSEG2], the inverse of ComputeConfigToValue_Prescaler_PropSeg_PSEG1_PSEG2:
        /// rate = 120 MHz / (PRESDIV * (1 + PROPSEG + PSEG1 + PSEG2)); segments 1..8 (PSEG2 from 2), sample point near 80 %.
        /// </summary>
        private static UInt32 ComputeValueToConfig_Prescaler_PropSeg_PSEG1_PSEG2(UInt32 bitrate, out byte[] bytes, byte bus)
        {
            const UInt32 fSystem = 120000000;
            bytes = new byte[4];
            for (UInt32 tq = 25; bitrate != 0 && tq >= 8; tq--)
            {
                if (fSystem % (bitrate * tq) != 0)
                {
                    continue;
                }
                UInt32 presdiv = fSystem / (bitrate * tq);
                UInt32 pseg2 = Math.Max(2, (tq + 2) / 5);
                UInt32 rest = tq - 1 - pseg2;
                UInt32 propseg = Math.Min(8, rest - 1);
                UInt32 pseg1 = rest - propseg;
                if (presdiv > 256 || pseg1 < 1 || pseg1 > 8 || pseg2 > 8)
                {
                    continue;
                }
                bytes = new byte[] { (byte)presdiv, (byte)propseg, (byte)pseg1, (byte)pseg2 };
                return (UInt32)ErrorType.J2534_Status.STATUS_NOERROR;
            }
            ErrorDescription = "SetConfiguration failed because no bit timing gives " + bitrate + " bit/s";
            return (UInt32)ErrorType.J2534_Status.ERR_INVALID_IOCTL_VALUE;
        }
    }
}
