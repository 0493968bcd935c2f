/*
 * Holds the settings a LIN provider is opened with, serialized to XML as attributes. MasterID and
 * Baudrate have no DefaultValue, so they are written even when zero. BusId and Tag are not
 * serialized, and LINProvider.open sets BusId.
 */
using System.ComponentModel;
using System.Xml.Serialization;

namespace bravelia.Comm.LIN
{
    public class LINConfiguration
    {
        [XmlAttribute]
        public byte MasterID;

        [XmlAttribute]
        [DefaultValue(0)]
        public int Channel;

        [XmlAttribute]
        public ushort Baudrate;

        [XmlAttribute]
        [DefaultValue(LinVersion._2_1)]
        public LinVersion Version;

        [XmlAttribute]
        [DefaultValue(typeof(byte), "8")]
        public byte DLC;

        [XmlAttribute]
        [DefaultValue(ChecksumType.CALC_CHECKSUM)]
        public ChecksumType ChecksumType;

        [XmlAttribute]
        [DefaultValue(0)]
        public int HardwareType;

        [XmlIgnore]
        public string BusId;

        [XmlIgnore]
        public object Tag { get; set; }

        public LINConfiguration()
        {
        }

        /// <summary>
        /// The optional parameters match each field's DefaultValue, so an instance built with them
        /// is written to XML without those attributes.
        /// </summary>
        public LINConfiguration(byte masterId, ushort baudrate, LinVersion version = LinVersion._2_1, byte dlc = 8, ChecksumType checksumType = ChecksumType.CALC_CHECKSUM, int channel = 0)
        {
            this.MasterID = masterId;
            this.Baudrate = baudrate;
            this.Channel = channel;
            this.Version = version;
            this.DLC = dlc;
            this.ChecksumType = checksumType;
        }
    }
}
