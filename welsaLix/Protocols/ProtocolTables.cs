// Decompiler lookups of part 008 (StringTable.nf, NumericConstants.nj) and welsaLix.Global.Interface, declared nowhere in the
// first commit: only the ids 008 uses, each value worked out from the code that reads it (file and use in the comment).
using System.Collections.Generic;

internal static partial class StringTable
{
    private static readonly Dictionary<int, string> nf008 = new Dictionary<int, string>
    {
        // CodingSerializer: %APPDATA%\welsaLix\Coding\ (the program's AppData folder, as 004 PasswordFiles names it)
        { 3788, "welsaLix" }, { 3832, "Coding" },
        // ObdOverCan.ErrorCodes 0xF0..0xF5: the manufacturer-specific negative response codes
        { 7589, "Vehicle manufacturer specific conditions not correct (F0)" }, { 7620, "Vehicle manufacturer specific conditions not correct (F1)" },
        { 7661, "Vehicle manufacturer specific conditions not correct (F2)" }, { 7691, "Vehicle manufacturer specific conditions not correct (F3)" },
        { 7722, "Vehicle manufacturer specific conditions not correct (F4)" }, { 7771, "Vehicle manufacturer specific conditions not correct (F5)" },
        // IsoTpSoftware: separator before the hardware error text; number format of "Payload too big"; extended address check
        { 21115, ": " }, { 21150, ": " }, { 24107, ": " }, { 23936, "D" },
        { 23718, "CAN Rx: extended address of the frame does not match the reception address" },
    };

    public static string nf(int id)
    {
        return nf008.TryGetValue(id, out string s) ? s : string.Empty;
    }
}

internal partial class NumericConstants
{
    private static readonly Dictionary<int, int> nj008 = new Dictionary<int, int>
    {
        // IsoTpSoftware: message buffer (ISO 15765-2 length limit 4095), default flow-control id, STmin sent in its flow control (ms)
        { 78, 4095 }, { 79, 0x7E0 }, { 80, 0 },
        // IsoTpSoftware: Tx/Rx timeouts in 1 ms ticks (N_Bs / N_Cr 1000 ms), also the poll timeout of each CAN read
        { 7, 1000 },
        // IsoTpSoftware.SendIsotpMessageCore returns (J2534): stack busy = ERR_BUFFER_FULL, too long / empty = ERR_INVALID_MSG
        { 17, 0x11 }, { 15, 0x0A }, { 3, 0x0A },
    };

    public static int nj(int id)
    {
        return nj008[id];
    }
}

namespace welsaLix.Global
{
    /// <summary>The K-line UART interfaces of the UCI (Kw1281OverKline).</summary>
    public enum Interface : uint
    {
        Interface1 = 0,
    }
}
