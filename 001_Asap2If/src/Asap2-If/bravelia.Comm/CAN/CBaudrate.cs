/*
 * Lists selectable bit rates for CAN and CAN FD. Each member's value is the rate in bit/s and its
 * Description attribute is the label shown to the user.
 */
using System.ComponentModel;

namespace bravelia.Comm.CAN
{
    /// <summary>
    /// Because values equal the rate, (int)CANBaudrate._500kBit gives 500000. NotSet is 0 and
    /// carries no rate.
    /// </summary>
    public enum CANBaudrate
    {
        [Description("Not set")]
        NotSet = 0,
        [Description("10 kBit/s")]
        _10kBit = 10000,
        [Description("20 kBit/s")]
        _20kBit = 20000,
        [Description("50 kBit/s")]
        _50kBit = 50000,
        [Description("100 kBit/s")]
        _100kBit = 100000,
        [Description("125 kBit/s")]
        _125kBit = 125000,
        [Description("250 kBit/s")]
        _250kBit = 250000,
        [Description("500 kBit/s")]
        _500kBit = 500000,
        [Description("800 kBit/s")]
        _800kBit = 800000,
        [Description("1 MBit/s")]
        _1MBit = 1000000,
        [Description("2 MBit/s")]
        _2MBit = 2000000,
        [Description("4 MBit/s")]
        _4MBit = 4000000,
        [Description("8 MBit/s")]
        _8MBit = 8000000,
        [Description("10 MBit/s")]
        _10MBit = 10000000
    }

    /// <summary>
    /// Members with the same name as in CANBaudrate have the same value (for example, _2MBit is
    /// 2000000 in both), so casting through int maps between them. Rates below 500000, such as
    /// 125000, have no named member here. NotUsed is 0.
    /// </summary>
    public enum CANFDBaudrate
    {
        [Description("Not used")]
        NotUsed = 0,
        [Description("500 kBit/s")]
        _500kBit = 500000,
        [Description("1 MBit/s")]
        _1MBit = 1000000,
        [Description("2 MBit/s")]
        _2MBit = 2000000,
        [Description("4 MBit/s")]
        _4MBit = 4000000,
        [Description("8 MBit/s")]
        _8MBit = 8000000,
        [Description("10 MBit/s")]
        _10MBit = 10000000
    }
}
