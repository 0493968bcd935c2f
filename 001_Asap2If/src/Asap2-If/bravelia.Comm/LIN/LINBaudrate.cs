/*
 * LIN bit rates stored as ushort values equal to the baud rate, with Description labels; NotSet is
 * 0.
 */
using System.ComponentModel;

namespace bravelia.Comm.LIN
{
    public enum LINBaudrate : ushort
    {
        [Description("Not set")]
        NotSet = 0,
        [Description("1200 Baud")]
        _1200Baud = 1200,
        [Description("2400 Baud")]
        _2400Baud = 2400,
        [Description("4800 Baud")]
        _4800Baud = 4800,
        [Description("9600 Baud")]
        _9600Baud = 9600,
        [Description("19200 Baud")]
        _19200Baud = 19200
    }
}
