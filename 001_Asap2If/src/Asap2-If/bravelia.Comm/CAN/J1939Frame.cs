namespace bravelia.Comm.CAN
{
    /// <summary>
    /// View of a CAN frame that decodes its identifier by the J1939 field layout; every property is
    /// computed again from ID on each access.
    /// </summary>
    public sealed class J1939Frame : CANFrame
    {
        #region Members

        /// <summary>
        /// Column order matches LogFileCSVHeader in J1939FrameQueue, with the text columns quoted.
        /// </summary>
        const string mCSVFormat = "{0};\"{1}\";\"{2}\";{3};{4};\"{5}\";{6};{7};{8};{9};\"{10}\";\"{11}\"";
        const string mClpFormat = "{0}\t{1}\t{2}\t{3}\t{4}\t{5}\t{6}\t{7}\t{8}\t{9}\t{10}\t{11}";

        /// <summary>
        /// Layout of the 29-bit identifier: priority in bits 26..28, EDP bit 25, DP bit 24, PF bits
        /// 16..23, PS bits 8..15, source address bits 0..7.
        /// </summary>
        const int BITPOS_PRIO = 26;
        internal const int BITPOS_EDP = 25;
        const int BITPOS_DP = 24;
        const int BITPOS_PF = 16;
        const int BITPOS_PS = 8;

        const int MASK_PRIO = 7;
        /// <summary>
        /// After shifting right by BITPOS_PS this keeps 18 bits: EDP, DP, PF and PS.
        /// </summary>
        const int MASK_PGN = 0x3FFFF;

        /// <summary>
        /// PF below 240 is PDU1, where PS is a destination address; 240 and above is PDU2, where PS
        /// is a group extension.
        /// </summary>
        const byte PDU_FMT_DELIMITER = 240;
        const int INVALID_ADDRESS = 0xFE;
        const int BROADCAST_ADDRESS = 0xFF;

        #endregion

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="frame"></param>
        public J1939Frame(CANFrame frame)
            : base(ref frame.BusID, frame.ID, frame.Data, frame.IsMasterFrame, frame.IsFD)
        {
        }

        #region Properties


        /// <summary>
        /// Get priority of CAN-ID
        /// </summary>
        public byte Priority
        {
            get { return getPriority(ID); }
        }

        /// <summary>
        /// Get extended data page of CAN-ID
        /// </summary>
        public byte ExDataPage
        {
            get { return getExDataPage(ID); }
        }

        /// <summary>
        /// Get data page of CAN-ID
        /// </summary>
        public byte DataPage
        {
            get { return getDataPage(ID); }
        }

        /// <summary>
        /// Get PDU-Format of CAN-ID
        /// </summary>
        public J1939PDUFormat PDUFormat
        {
            get { return getPDUFormat(ID); }
        }

        /// <summary>
        /// Get PDU-Specific of CAN-ID
        /// </summary>
        public byte PDUSpecific
        {
            get { return getPDUSpecific(ID); }
        }

        /// <summary>
        /// Get PGN of CAN-ID
        /// </summary>
        public uint PGN
        {
            get { return getPGN(ID); }
        }

        /// <summary>
        /// Get source address of CAN-ID
        /// </summary>
        public byte SourceAddress
        {
            get { return getSourceAddress(ID); }
        }

        #endregion

        #region Methods
        /// <returns>CSV string</returns>
        public override string toCSV()
        {
            return toString(mCSVFormat, '"');
        }

        /// <returns>Clipboard format string</returns>
        public override string toClipboard()
        {
            return toString(mClpFormat, '\t');
        }

        /// <summary>
        /// Passes the character that would break the chosen format to the ASCII column: the quote
        /// for CSV, the tab for clipboard.
        /// </summary>
        private string toString(string format, char notAllowedChar)
        {
            // Only the low 29 bits of ID are printed, the width of an extended identifier.
            return string.Format(
                format,
                this.getTimeStr(),
                this.BusID,
                (this.ID & 0x1FFFFFFFu).ToString("X"),
                this.Priority,
                this.DataPage,
                this.PDUFormat,
                this.PDUSpecific,
                this.PGN,
                this.SourceAddress,
                this.Data.Length,
                this.getDataStr(),
                this.getDataASCIIStr(notAllowedChar));
        }

        #endregion

        #region Methods static


        /// <summary>
        /// Get the priority from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>Priority (0 .. 7)</returns>
        internal static byte getPriority(uint id)
        {
            return (byte)((id >> BITPOS_PRIO) & MASK_PRIO);
        }

        /// <summary>
        /// Get the extended data page from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>Extended Data Page (0 .. 1)</returns>
        internal static byte getExDataPage(uint id)
        {
            return (byte)((id >> BITPOS_EDP) & 0x01);
        }

        /// <summary>
        /// Get the data page from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>Data Page (0 .. 1)</returns>
        internal static byte getDataPage(uint id)
        {
            return (byte)((id >> BITPOS_DP) & 0x01);
        }

        /// <summary>
        /// Get the PDU format from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>PDU_FORMAT_T</returns>
        internal static J1939PDUFormat getPDUFormat(uint id)
        {
            return ((byte)((id >> BITPOS_PF) & 0xFF) < PDU_FMT_DELIMITER ? J1939PDUFormat.PDU1 : J1939PDUFormat.PDU2);
        }

        /// <summary>
        /// Get the PDU specific from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>PDU Specific (0x00 .. 0xFF)</returns>
        internal static byte getPDUSpecific(uint id)
        {
            return (byte)((id >> BITPOS_PS) & 0xFF);
        }

        /// <summary>
        /// Get the PGN from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>PGN (0..0x3FFFF)</returns>
        internal static uint getPGN(uint id)
        {
            // For PDU1 the PS byte is a destination, so it is cleared from the PGN. Example: ID
            // 0x18EA00F9 has PF 0xEA and gives PGN 0xEA00; ID 0x18FEF100 has PF 0xFE and gives PGN
            // 0xFEF1.
            return (getPDUFormat(id) == J1939PDUFormat.PDU1) ? ((id >> BITPOS_PS) & MASK_PGN & ~0xFFu) : ((id >> BITPOS_PS) & MASK_PGN);
        }

        /// <summary>
        /// Get the source address from Identifier
        /// </summary>
        /// <param name="id">Identifier</param>
        /// <returns>Source Address (0x00 .. 0xFF)</returns>
        internal static byte getSourceAddress(uint id)
        {
            return (byte)(id & 0xFF);
        }

        #endregion
    }
}
