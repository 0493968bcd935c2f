// Decompiler lookup tables of part 003 (welsaLixCAN, WelsaLixMaster, LogByIdMaster): their data is not in the repo, so they hold
// only the ids 003's code uses, each value worked out from the code that reads it (use in the comment).
using System.Collections.Generic;
using welsaLix.Hardware.UCI.Communication;
using welsaLix.Hardware.UCI.InputOutput;

namespace welsaLix.Common.Comm
{
    /// <summary>Numeric constants (rm: int, rp: double).</summary>
    internal static class ResourceRegistry
    {
        private static readonly Dictionary<int, int> ints = new Dictionary<int, int>
        {
            { 1, 0 }, { 4, 1 },                             // false / true, 0 / 1 (flags, "frame read" result)
            { 30, 1000 },                                   // ms <-> s, k <-> unit, µs per ms (RestrictBusLoad), CAN timeouts [ms]
            { 54, 1000000 },                                // µs per s (SpinWaitMS), bit/s per Mbit/s (CAN FD data rate)
            { 17, (int)ADC.Position.VJACK },                // supply read before the bench power-up
            { 8, (int)ADC.Position.VCU },                   // supply at the control unit
            { 51, 6000 }, { 52, 9000 }, { 53, 16500 },      // supply limits [mV]: none below 6 V, too low below 9 V, too high above 16.5 V
            { 55, 5000 },                                   // General.WaitForReconnection timeout [ms]
            { 56, 100 },                                    // bench power-up PWM ramp [ms] without a WELSALIX config
            { 57, (int)IsoTp.Parameter.SEPARATION_TIME_TX },// log by patch: separation time of the ISO-TP transmitter
            { 24, 100 },                                    // settle time after opening / before closing the bus [ms]
            { 37, 16 },                                     // CAN.ReadMessageNoTimeout: nothing received (J2534 ERR_BUFFER_EMPTY)
            { 43, 255 },                                    // longest address span merged into one read-memory request [bytes]
            { 58, 0xFFFF },                                 // MDF 3 record size limit (16-bit record size)
            { 50, 1 << 20 },                                // MDF 4 record size used per record group
        };

        private static readonly Dictionary<int, double> doubles = new Dictionary<int, double>
        {
            { 0, 0.0 },                                     // initial rate
            { 5, 1000.0 },                                  // mV -> V
            { 6, 1.0 },                                     // one second (rates, bus-load limit)
        };

        public static int rm(int id) => ints[id];

        public static double rp(int id) => doubles[id];
    }

    /// <summary>Strings: message texts ({n} = their arguments) and the parts of names built by welsaLixCAN.</summary>
    internal static class EmbeddedResourceLoader
    {
        private static readonly Dictionary<int, string> strings = new Dictionary<int, string>
        {
            { 5482, "welsaLix/{0}{1}" },                    // CANConfiguration.BusId: bus type, channel number
            { 5860, "UCI CAN{0}" },                         // channel name of the bus log
            // CanBaudrate.CAN_BAUDRATE_FD name: "Slow" + nominal ("500K" / "1Mb") + "_" + "Fast{n}Mb"
            { 5651, "Slow" }, { 5633, "{0}{1}" }, { 5656, "Mb" }, { 5662, "K" }, { 5870, "_" }, { 5653, "Fast{0}Mb" },
            { 5496, "The interface does not answer (error {0})" },
            { 5440, "The supply voltage cannot be read (error {0})" },
            { 5705, "No supply voltage ({0:0.0} V)" },
            { 5714, "Supply voltage too low ({0:0.0} V)" },
            { 5688, "Supply voltage too high ({0:0.0} V)" },
            { 5415, "The target cannot be powered up (error {0})" },
            { 5430, "The ISO-TP bit rate cannot be set (error {0})" },
            { 5407, "The ISO-TP filter Tx 0x{0:X} / Rx 0x{1:X} cannot be set (error {2})" },
            { 5601, "The ISO-TP separation time cannot be set (error {0})" },
            { 5572, "The supply relay cannot be switched (error {0})" },
            { 5837, "No CAN FD bit rate for {0} / {1} bit/s" },
            { 5842, "The CAN FD bit rate {0} / {1} bit/s cannot be set (error {2})" },
            { 5813, "The CAN bit rate {0} cannot be set (error {1})" },
            { 5762, "The CAN filters cannot be set (error {0})" },
            { 5197, "Request mode {0} is not supported" },  // LogByIdMaster.Connect
            { 5205, "DIRECT_DIDs needs the DID to define" }, // LogByIdMaster.CreateHeadlinePrefix
        };

        public static string ri(int id) => strings[id];

        public static string GetString(int id) => strings[id];
    }

    /// <summary>Texts of the b-Flash masters (WelsaLixMaster).</summary>
    internal static class Resources
    {
        /// <summary>Resource key of the connection error (TryConnect).</summary>
        public const string Error_Connect = "Error_Connect";
        public const string JumpOutofRange = "The ECU does not answer the tester present of the firewall unlock";
        public const string FlashChecksumErasure = "The diagnostic firewall checksum unlock is not implemented";
    }
}
