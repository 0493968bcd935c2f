/*
 * Carries the settings a CAN provider is opened with and is written to XML with most fields as
 * attributes; a field equal to its DefaultValue is left out when serialized. The three
 * constructors fill different subsets: a channel with predefined baudrates, a channel with custom
 * FD bit timing in the nested BitRateConfig, or a serial port with ELM327 options.
 * CANProvider.open overwrites BusId, so a value set here does not survive opening.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Comm.CAN
{
    public class CANConfiguration
    {
        /// <summary>
        /// Shared by the field initializer and the DefaultValue, so a configuration left at this
        /// setting is omitted from XML and restored on load.
        /// </summary>
        private const string DEFAULT_COMPORT_CFG = "9600,8,N,1";

        [XmlAttribute]
        [DefaultValue(0)]
        public int Channel;

        [XmlAttribute]
        [DefaultValue(CANStandard.CAN20AB)]
        public CANStandard Mode;

        [XmlAttribute]
        [DefaultValue(CANBaudrate.NotSet)]
        public CANBaudrate Baudrate;

        [XmlAttribute]
        [DefaultValue(CANFDBaudrate.NotUsed)]
        public CANFDBaudrate BaudrateFD;

        [XmlAttribute]
        [DefaultValue(0)]
        public int HardwareType;

        /// <summary>
        /// Has no XmlAttribute because it is a class, so it serializes as a child element.
        /// </summary>
        [DefaultValue(null)]
        public BitRateConfig FDBitRateConfig;

        [XmlAttribute]
        [DefaultValue(null)]
        public string BusId;

        [XmlAttribute]
        [DefaultValue(null)]
        public string COMPort;

        [XmlAttribute]
        [DefaultValue(DEFAULT_COMPORT_CFG)]
        public string COMPortConfig = DEFAULT_COMPORT_CFG;

        [XmlAttribute]
        [DefaultValue(0)]
        public int ELM327Protocol;

        [XmlAttribute]
        [DefaultValue(false)]
        public bool ELM327Monitor;

        /// <summary>
        /// The initializer matches the DefaultValue; without it, a deserialized object missing the
        /// attribute would get 0.
        /// </summary>
        [XmlAttribute]
        [DefaultValue(200)]
        public int ELM327CmdTimeout = 200;

        [XmlAttribute]
        [DefaultValue(0)]
        public int TxTimeout;

        [XmlIgnore]
        public object Tag { get; set; }

        public CANConfiguration()
        {
        }

        /// <summary>
        /// Create CANConfiguration for standard CAN baudrates (no BR FD used)
        /// </summary>
        public CANConfiguration(int channel = 0, CANBaudrate baudrate = CANBaudrate.NotSet, CANFDBaudrate baudrateFD = CANFDBaudrate.NotUsed)
        {
            Channel = channel;
            Baudrate = baudrate;
            BaudrateFD = baudrateFD;
        }

        /// <summary>
        /// Create CANConfiguration for CAN FD and custom clock and BRs
        /// </summary>
        public CANConfiguration(int channel, BitRateConfig cfg)
        {
            // Baudrate and BaudrateFD are not assigned here, so they keep their field defaults.
            Channel = channel;
            FDBitRateConfig = cfg;
        }


        /// <summary>
        /// Creates configuration as parameter to opens an ELM327 device
        /// </summary>
        public CANConfiguration(string comPort, bool monitor = true, int cmdTimeout = 200, int elm327Protocol = 0x06)
        {
            // Channel and the baud fields stay at their field defaults, and COMPortConfig keeps
            // its initializer.
            COMPort = comPort;
            ELM327Monitor = monitor;
            ELM327CmdTimeout = cmdTimeout;
            ELM327Protocol = elm327Protocol;
        }

        public sealed class BitRateConfig
        {
            [XmlAttribute]
            [DefaultValue(0)]
            public int Clock;
            public BitRatePar Nominal;
            public BitRatePar Data;

            [XmlAttribute]
            [DefaultValue(false)]
            public bool NonISO;

            public BitRateConfig()
            {
            }

            /// <summary>
            /// Nominal and Data are structs, so the copy does not share timing values with src.
            /// </summary>
            public BitRateConfig(BitRateConfig src)
            {
                Clock = src.Clock;
                NonISO = src.NonISO;
                Nominal = src.Nominal;
                Data = src.Data;
            }
        }

        public struct BitRatePar
        {
            [XmlAttribute]
            public int Brp;

            [XmlAttribute]
            public int TSeg1;

            [XmlAttribute]
            public int TSeg2;

            [XmlAttribute]
            public int Sjw;
        }
    }
}
