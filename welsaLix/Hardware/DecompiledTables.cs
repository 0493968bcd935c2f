// Decompiler lookup tables of part 005 (global namespace): their data is not in the repo, so they hold only the ids 005's code uses,
// each value worked out from the code that reads it (file and use in the comment). Partial, so other parts can add their own ids.
using System.Collections.Generic;

internal static partial class StringTable
{
    private static readonly Dictionary<int, string> alb005 = new Dictionary<int, string>
    {
        // InterfaceStatus: names raised in PropertyChanged
        { 19447, "FirmwareUpdateInProgres" }, { 19231, "FirmwareUpdateProgressPercentage" }, { 19260, "FirmwareUpdateProgressString" },
        { 19289, "SerialNumber" }, { 19306, "SerialNumberStr" }, { 19165, "ControlUnitVoltage" }, { 19168, "ControlUnitVoltageStr" },
        { 18954, "VoltageColorCode" }, { 18972, "ControlUnitCurrentStr" }, { 18989, "StatusColorCode" },
        // InterfaceStatus: serial-number text ("SN: " + serial as 8 hex digits), number formats
        { 19322, "SN: " }, { 19320, "X8" }, { 19143, "0.0" }, { 19160, "0.00" },
        // InterfaceStatus: colour codes of the status and voltage lamps (grey, red, orange, green, yellow, yellow-green)
        { 19327, "#FF808080" }, { 19319, "#FFFF0000" }, { 19087, "#FFFFA500" }, { 19079, "#FF008000" },
        { 19103, "#FF808080" }, { 19095, "#FFFF0000" }, { 19119, "#FFFFA500" }, { 19111, "#FFFFFF00" },
        { 19135, "#FF9ACD32" }, { 19127, "#FF008000" }, { 19151, "#FFFFA500" },
        // InterfaceStatus.FlashFirmware: progress texts; 19025 is the embedded firmware image (base64), lost: empty
        { 19005, "Firmware update started" }, { 19025, "" },
        { 696252, "Firmware update failed: sector initialisation" }, { 696300, "Erasing firmware" },
        { 696309, "Firmware update failed: erase" }, { 696099, "Programming firmware" },
        { 696140, "Firmware update failed: programming" }, { 696184, "Programming firmware " }, { 695962, " %" },
        { 695960, "Verifying firmware" }, { 695975, "Firmware update failed: verification" }, { 696021, "Firmware update done" },
        // IsoTp: error texts ({0} = stack letter)
        { 23531, "ISO-TP: " }, { 23524, "SetConfiguration: parameter not supported: " }, { 23299, "GetConfiguration: parameter not supported: " },
        { 23342, "GetConfiguration: invalid answer from the device" }, { 23348, ", unable to set the flow control padding" },
        { 23169, "ReadMessage: no answer data from the device" }, { 23210, "ReadMessage: no message received on stack {0}" },
        { 23234, "ReadMessage: invalid message received on stack {0}" },
        // CanCalibrationApi.read_range
        { 20682, "read_range: size is 0" },
    };

    private static readonly Dictionary<int, string> get005 = new Dictionary<int, string>
    {
        // ApiEventLogger.WriteHeader: CSV event line and heading
        { 19399, "Time;Severity;Id;Event" }, { 19411, "UCI API event log, started " }, { 19440, "" },
        // UART_KLINE error texts
        { 19848, "K-Line: " }, { 19870, "Initialize: unknown message format" }, { 19912, "GetConfiguration: invalid answer from the device" },
        { 19952, "SendMessage: unknown message format" }, { 19758, "ReadMessage: unknown message format" },
        { 19787, "ReadMessage: no format byte: " }, { 19810, "ReadMessage: format byte with CARB mode" },
        { 19591, "ReadMessage: no address bytes: " }, { 19638, "ReadMessage: no length byte: " }, { 19689, "ReadMessage: payload incomplete: " },
        { 19460, "ReadMessage: no checksum: " }, { 19519, "ReadMessage: no length: " }, { 19543, "ReadMessage: payload incomplete: " },
        { 19330, "ReadMessage: no CRC: " }, { 19367, "ReadMessage: receive timeout" }, { 19383, "ReadRawBytes: nothing received" },
    };

    public static string alb(int id)
    {
        return alb005.TryGetValue(id, out string s) ? s : string.Empty;
    }

    public static string Get(int id)
    {
        return get005.TryGetValue(id, out string s) ? s : string.Empty;
    }
}

internal static partial class ConstantTable
{
    private static readonly Dictionary<int, int> alf005 = new Dictionary<int, int>
    {
        // IsoTp / InterfaceStatus: small numbers, bytes, offsets
        { 0, 0 }, { 1, 3 }, { 4, 1 }, { 9, 2 }, { 10, 4 }, { 12, 5 }, { 14, 6 }, { 5, 8 }, { 16, 7 }, { 19, 0xFF }, { 3, 0x01 },
        { 71, 0x7F }, { 72, 0x78 }, { 80, 0x80 }, { 48, 100 },
        // IsoTp: return codes: 2 = ERR_BUFFER_EMPTY (no message, as CustomOverCAN expects 16), 26 = ERR_INVALID_MSG, 75 = ERR_NOT_SUPPORTED
        { 2, 0x10 }, { 26, 0x0A }, { 75, 0x01 },
        // IsoTp: command timeout (ms), parameter ids (0x17 bit sample point, 0x1E block size, 0x34 PAD_ENABLE ...), masks
        { 29, 1000 }, { 11, 0x22 }, { 129, 0x17 }, { 130, 0x1E }, { 131, 0xFF }, { 136, 0x23 }, { 137, 0x2B }, { 138, 0x34 },
        // IsoTp: stack letters
        { 148, 'A' }, { 147, 'B' },
        // IsoTp: command codes of stack A / B (FtdiInterface.CommandResponseByte ISOTP_A_* / ISOTP_B_*)
        { 126, 0x1202 }, { 125, 0x1302 }, { 128, 0x1203 }, { 127, 0x1303 }, { 133, 0x1204 }, { 132, 0x1304 }, { 135, 0x1205 }, { 134, 0x1305 },
        { 140, 0x1206 }, { 139, 0x1306 }, { 142, 0x1207 }, { 141, 0x1307 }, { 144, 0x1200 }, { 143, 0x1300 }, { 146, 0x1201 }, { 145, 0x1301 },
        // InterfaceStatus: ',' -> '.' in numbers; FlashFirmware: trailer (signature) length, chunk, sleeps (ms), progress 100 %
        { 233, ',' }, { 234, '.' }, { 86, 64 }, { 235, 1000 }, { 236, 100 }, { 237, 500 },
        // CanCalibrationApi: CCP bit rate, value of the unsupported GetConfiguration, error of an empty read
        { 59, 500000 }, { 65, 0 }, { 66, 0x05 },
    };

    // InterfaceStatus: voltage bands (V), mV -> V, current range (A)
    private static readonly Dictionary<int, double> ali005 = new Dictionary<int, double>
    {
        { 0, 1.0 }, { 2, 6.0 }, { 1, 9.0 }, { 3, 11.0 }, { 4, 12.0 }, { 5, 14.5 }, { 6, 15.0 }, { 7, 16.0 },
        { 8, 0.0 }, { 9, 10.0 }, { 10, 1000.0 }, { 11, 0.0 },
    };

    public static int alf(int id)
    {
        return alf005[id];
    }

    public static double ali(int id)
    {
        return ali005[id];
    }
}
