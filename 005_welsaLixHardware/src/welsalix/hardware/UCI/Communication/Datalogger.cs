using System;
using System.Collections.Generic;
using System.Linq;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.Communication
{
    public class Datalogger
    {
        static uint TX_CAN_ID = 0;
        static Comm_layer comm_layer = Comm_layer.ISOTP_EXT;
        static byte ext_addr = 0;
        static bool padding = true;
        static bool is_identity_set = false;
        static readonly uint MAX_MODE_23_BYTES_PER_MESSAGE = (uint)((FtdiInterface.MAX_OUT_INSIDE_DATA_LEN - 6) / 2);
        static bool crypto_set = true;
        static byte ROL_setting = 0;

        /// <summary>
        /// Comm layer type that is used for the TX CAN frames
        /// </summary>
        public enum Comm_layer : int
        {
            ISOTP_NORM = 0,
            ISOTP_EXT = 1,
            TP20 = 2
        };

        /// <summary>
        /// Description of the last error
        /// </summary>
        public static string UCIErrorDescription
        {
            get
            {
                return ErrorType.LastError;
            }
            set
            {
                ErrorType.LastError = value;
            }
        }

        /// <summary>
        /// Set the TX ID and type of transport layer which will be used by the logger reply functions.
        /// </summary>
        /// <param name="TX_CAN_ID">CAN ID to be used for the TX CAN frames</param>
        /// <param name="Comm_layer">comm layer type that is used for the TX CAN frames</param>
        /// <param name="ext_addr">extended address, used when the transport layer is ISOTP_EXT</param>
        /// <param name="padding">pad the TX CAN frames</param>
        /// <returns>the result of this operation</returns>
        public static uint set_transport_layer(uint TX_CAN_ID, Comm_layer Comm_layer, byte ext_addr = 0, bool padding = true)
        {
            uint retCode = FtdiInterface.COMM_OK;

            // update protocol parameters
            Datalogger.TX_CAN_ID = TX_CAN_ID;
            Datalogger.comm_layer = Comm_layer;
            Datalogger.ext_addr = ext_addr;
            Datalogger.is_identity_set = true;
            Datalogger.padding = padding;

            List<byte> data = new List<byte>();
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_SET_IDENTIFY;
            data.Add((byte)(cmd1 >> 8));
            data.Add((byte)(cmd1 & 0xFF));
            data.Add((byte)(TX_CAN_ID >> 24));
            data.Add((byte)(TX_CAN_ID >> 16));
            data.Add((byte)(TX_CAN_ID >> 8));
            data.Add((byte)(TX_CAN_ID & 0xFF));
            data.Add((byte)Comm_layer);
            data.Add(ext_addr);
            data.Add((byte)(padding ? 1 : 0));

            byte[] response;
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES, data.ToArray(), out response);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        /// <summary>
        /// Set crypto settings that are used by the logging functions
        /// </summary>
        /// <param name="_crypt">use crypto</param>
        /// <param name="_ROL_final">value of ROL</param>
        public static void set_crypto_param(bool _crypt, byte _ROL_final)
        {

            crypto_set = _crypt;
            ROL_setting = _ROL_final;
        }

        /// <summary>
        /// Set the prefix, midfix or suffix parts that are not fetched from the ECU (not listed).
        /// Set one or more of them, or all if wanted. Data will be sent before ECU data except suffix.
        /// </summary>
        /// <param name="prefix">bytes that will be sent before ECU data (not fetched)</param>
        /// <param name="midfix">bytes that will be sent inside the ECU data but only once</param>
        /// <param name="suffix">bytes that will be sent after the ECU data (not fetched)</param>
        /// <returns>response from UCI logger</returns>
        public static uint set_premidsuffix(byte[] prefix, byte[] midfix, byte[] suffix)
        {
            uint retCode = FtdiInterface.COMM_OK;

            if (prefix.Length > (FtdiInterface.MAX_OUT_INSIDE_DATA_LEN - 6))
            {
                return FtdiInterface.ERR_CHECK_IN_DATA_BOUNDARY;
            }

            if (midfix.Length > (FtdiInterface.MAX_OUT_INSIDE_DATA_LEN - 6))
            {
                return FtdiInterface.ERR_CHECK_IN_DATA_BOUNDARY;
            }

            if (suffix.Length > (FtdiInterface.MAX_OUT_INSIDE_DATA_LEN - 6))
            {
                return FtdiInterface.ERR_CHECK_IN_DATA_BOUNDARY;
            }

            List<byte> data = new List<byte>();
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_PREMIDSUFFIX;
            data.Add((byte)(cmd1 >> 8));
            data.Add((byte)(cmd1 & 0xFF));

            data.Add((byte)prefix.Length);
            data.Add((byte)midfix.Length);
            data.Add((byte)suffix.Length);

            for (int i = 0; i < prefix.Length; i += 1)
            {
                data.Add(prefix[i]);
            }

            for (int i = 0; i < midfix.Length; i += 1)
            {
                data.Add(midfix[i]);
            }

            for (int i = 0; i < suffix.Length; i += 1)
            {
                data.Add(suffix[i]);
            }

            byte[] response;
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES, data.ToArray(), out response);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        #region "KWP logger functions"

        /// <summary>
        /// KWP2000 Mode 21 - Log mode.
        /// </summary>
        /// <param name="DID">identifier</param>
        /// <param name="transMode">transmission mode</param>
        /// <param name="maxNbResp">max number of responses</param>
        /// <returns>the result of this operation</returns>
        public static uint KWP_log_mode_21(uint DID, KWP_transMode transMode = KWP_transMode.notSpecified, byte maxNbResp = 1)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + 1 + 4];
            uint index = 0;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_KWP_LOG_MODE_21;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)transMode;
            tx_data[index++] = maxNbResp;
            tx_data[index++] = flags;
            tx_data[index++] = (byte)(DID >> 24);
            tx_data[index++] = (byte)(DID >> 16);
            tx_data[index++] = (byte)(DID >> 8);
            tx_data[index++] = (byte)(DID & 0xFF);

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        /// <summary>
        /// KWP2000 Mode 22 - Log mode.
        /// </summary>
        /// <param name="DID">identifier</param>
        /// <param name="transMode">transmission mode</param>
        /// <param name="maxNbResp">max number of responses</param>
        /// <returns>the result of this operation</returns>
        public static uint KWP_log_mode_22(uint DID, KWP_transMode transMode = KWP_transMode.notSpecified, byte maxNbResp = 1)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + 1 + 4];
            uint index = 0;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_KWP_LOG_MODE_22;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)transMode;
            tx_data[index++] = maxNbResp;
            tx_data[index++] = flags;
            tx_data[index++] = (byte)(DID >> 24);
            tx_data[index++] = (byte)(DID >> 16);
            tx_data[index++] = (byte)(DID >> 8);
            tx_data[index++] = (byte)(DID & 0xFF);

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }
        #endregion

        #region "UDS logger functions"

        /// <summary>
        /// UDS 0x22 ReadDataByIdentifier - Log single values mode.
        /// </summary>
        /// <param name="DID">identifier array</param>
        /// <returns>the result of this operation</returns>
        public static uint UDS_log_mode_22(uint[] DID)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + DID.Length * 4];
            uint index = 0;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_UDS_LOG_MODE_22;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)DID.Length;
            tx_data[index++] = flags;

            foreach (uint identifier in DID)
            {
                tx_data[index++] = (byte)(identifier >> 24);
                tx_data[index++] = (byte)(identifier >> 16);
                tx_data[index++] = (byte)(identifier >> 8);
                tx_data[index++] = (byte)(identifier & 0xFF);
            }

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        #endregion

        #region "KWP 2C functions"

        /// <summary>
        /// KWP2000 Mode 2C - Dynamically define Local Identifier and stores it into RAM of the device.
        /// </summary>
        /// <param name="dynamicIdentifier">identifier</param>
        /// <param name="defineType">define mode</param>
        /// <param name="format">address and length format</param>
        /// <returns>the result of this operation</returns>
        public static uint KWP_prepare_mode_2C(dynamicIdentifier_cfg dynamicIdentifier,
            KWP_mode_2C_defineType defineType = KWP_mode_2C_defineType.defineByCommonIdentifier, 
            addrAndLenFormatId format = addrAndLenFormatId.S1A3_WO_FMTID)
        {
            uint retCode = FtdiInterface.COMM_OK;
            List<byte> data = new List<byte>();
            byte[] response;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_KWP_PREPARE_MODE_2C;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            uint format_value = (uint)format;

            data.Add((byte)(cmd1 >> 8));
            data.Add((byte)(cmd1 & 0xFF));
            data.Add((byte)defineType);
            data.Add((byte)flags);
            data.Add((byte)(format_value >> 24));
            data.Add((byte)(format_value >> 16));
            data.Add((byte)(format_value >> 8));
            data.Add((byte)(format_value & 0xFF));

            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 24));
            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 16));
            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 8));
            data.Add((byte)(dynamicIdentifier.definedIdentifier & 0xFF));

            data.Add((byte)dynamicIdentifier.DID.Length);

            foreach (DID_config identifier in dynamicIdentifier.DID)
            {
                data.Add((byte)(identifier.DID_address >> 24));
                data.Add((byte)(identifier.DID_address >> 16));
                data.Add((byte)(identifier.DID_address >> 8));
                data.Add((byte)(identifier.DID_address & 0xFF));
                data.Add((byte)(identifier.SourceStartOffset & 0xFF));
                data.Add((byte)(identifier.InGroupOrder & 0xFF));
                data.Add((byte)(identifier.ByteCount >> 24));
                data.Add((byte)(identifier.ByteCount >> 16));
                data.Add((byte)(identifier.ByteCount >> 8));
                data.Add((byte)(identifier.ByteCount & 0xFF));
            }

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                data.ToArray(), out response);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        #endregion

        #region "UDS 0x2C functions"

        /// <summary>
        /// UDS 0x2C DynamicallyDefineDataIdentifier - Define and store internally the identifier in RAM of the device.
        /// </summary>
        /// <param name="dynamicIdentifier">identifier</param>
        /// <param name="defineType">define mode</param>
        /// <param name="format">address and length format</param>
        /// <returns>the result of this operation</returns>
        public static uint UDS_prepare_mode_2C(dynamicIdentifier_cfg dynamicIdentifier,
            UDS_mode_2C_defineType defineType = UDS_mode_2C_defineType.defineByIdentifier,
            addrAndLenFormatId format = addrAndLenFormatId.S4A4_WI_FMTID)
        {
            uint retCode = FtdiInterface.COMM_OK;
            List<byte> data = new List<byte>();
            byte[] response;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_UDS_PREPARE_MODE_2C;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            uint format_value = (uint)format;

            data.Add((byte)(cmd1 >> 8));
            data.Add((byte)(cmd1 & 0xFF));
            data.Add((byte)defineType);
            data.Add((byte)flags);
            data.Add((byte)(format_value >> 24));
            data.Add((byte)(format_value >> 16));
            data.Add((byte)(format_value >> 8));
            data.Add((byte)(format_value & 0xFF));

            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 24));
            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 16));
            data.Add((byte)(dynamicIdentifier.definedIdentifier >> 8));
            data.Add((byte)(dynamicIdentifier.definedIdentifier & 0xFF));

            data.Add((byte)dynamicIdentifier.DID.Length);

            foreach (DID_config identifier in dynamicIdentifier.DID)
            {
                data.Add((byte)(identifier.DID_address >> 24));
                data.Add((byte)(identifier.DID_address >> 16));
                data.Add((byte)(identifier.DID_address >> 8));
                data.Add((byte)(identifier.DID_address & 0xFF));
                data.Add((byte)(identifier.SourceStartOffset & 0xFF));
                data.Add((byte)(identifier.ByteCount >> 24));
                data.Add((byte)(identifier.ByteCount >> 16));
                data.Add((byte)(identifier.ByteCount >> 8));
                data.Add((byte)(identifier.ByteCount & 0xFF));
            }

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                data.ToArray(), out response);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }
        #endregion

        #region "UDS 0x2A functions"

        /// <summary>
        /// UDS 0x2A ReadDataByPeriodicIdentifier - Log the periodical data mode.
        /// </summary>
        /// <param name="dynamicIdentifiers">identifiers</param>
        /// <param name="rate">transmission mode</param>
        /// <returns>the result of this operation</returns>
        public static uint UDS_log_mode_2A(dynamicIdentifier_cfg[] dynamicIdentifiers, UDS_mode_2A_transmMode rate)
        {
            IsoTpMessage txMsg = new IsoTpMessage();
            uint index = 0;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            txMsg.Identifier = TX_CAN_ID;
            txMsg.Payload = new byte[dynamicIdentifiers.Length + 3];
            txMsg.Padding = padding;

            // UDS 2A
            txMsg.Payload[index++] = (byte)FtdiInterface.LoggerCmd1Types.LOGGER_UDS_LOG_MODE_2A;

            // rate
            txMsg.Payload[index++] = (byte)rate;

            foreach (dynamicIdentifier_cfg dynamicIdentifier in dynamicIdentifiers)
            {
                txMsg.Payload[index++] = (byte)dynamicIdentifier.definedIdentifier;
            }

            if (IsoTp.SendMessage(txMsg, 99) != IsoTp.ERR_OK)
            {
                UCIErrorDescription += ErrorType.GetLastHardwareErrorDescription();
                return 1;
            }
            else
            {
                return FtdiInterface.COMM_OK;
            }
        }
        #endregion

        #region "GM 2C functions"

        /// <summary>
        /// GM 2C - Prepares the logging mode.
        /// </summary>
        /// <param name="request_cfg">identifier to define</param>
        /// <returns>the result of this operation</returns>
        public static uint GM_prepare_mode_2C(dynamicIdentifier_cfg request_cfg)
        {
            uint retCode = FtdiInterface.COMM_OK;
            List<byte> data = new List<byte>();
            byte[] response;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            // compose a request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_GM_PREPARE_MODE_2C;

            data.Add((byte)(cmd1 >> 8));
            data.Add((byte)(cmd1 & 0xFF));

            data.Add((byte)(request_cfg.definedIdentifier >> 24));
            data.Add((byte)(request_cfg.definedIdentifier >> 16));
            data.Add((byte)(request_cfg.definedIdentifier >> 8));
            data.Add((byte)(request_cfg.definedIdentifier & 0xFF));

            data.Add((byte)request_cfg.DID.Length);

            foreach (DID_config identifier in request_cfg.DID)
            {
                data.Add((byte)(identifier.DID_address >> 24));
                data.Add((byte)(identifier.DID_address >> 16));
                data.Add((byte)(identifier.DID_address >> 8));
                data.Add((byte)(identifier.DID_address & 0xFF));
            }

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                data.ToArray(), out response);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }
        #endregion

        #region "GM AA functions"

        /// <summary>
        /// GM AA - Logging mode request.
        /// </summary>
        /// <param name="request_cfg_array">identifiers to log</param>
        /// <param name="rate">transmission rate</param>
        /// <returns>the result of this operation</returns>
        public static uint GM_log_mode_AA(dynamicIdentifier_cfg[] request_cfg_array, GM_mode_AA_transMode rate = GM_mode_AA_transMode.sendOneResponse)
        {
            IsoTpMessage txMsg = new IsoTpMessage();
            uint index = 0;

            // check identity
            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            txMsg.Identifier = TX_CAN_ID;
            txMsg.Payload = new byte[request_cfg_array.Length + 3];
            txMsg.Padding = true;

            // GM AA
            txMsg.Payload[index++] = (byte)FtdiInterface.LoggerCmd1Types.LOGGER_GM_LOG_MODE_AA;

            // rate
            txMsg.Payload[index++] = (byte)rate;

            foreach (dynamicIdentifier_cfg dynamicIdentifier in request_cfg_array)
            {
                txMsg.Payload[index++] = (byte)dynamicIdentifier.definedIdentifier;
            }

            if (IsoTp.SendMessage(txMsg, 99) != IsoTp.ERR_OK)
            {
                UCIErrorDescription += ErrorType.GetLastHardwareErrorDescription();
                return 1;
            }
            else
            {
                return FtdiInterface.COMM_OK;
            }
        }
        #endregion

        #region "KWP and UDS 23 functions, groups logging"

        /// <summary>
        /// Logger mode 23 config - continious logging of prepared ranges of data
        /// </summary>
        /// <param name="mode23_cfg">addresses</param>
        /// <param name="mode23_groups">groups of address that were prepared</param>
        /// <returns>the result of this operation</returns>
        public static uint logger_prepare_mode_23(mode_23_cfg mode23_cfg, out mode_23_groups[] mode23_groups)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + 1 + 1 +
                mode23_cfg.request_addr.Length * 8];
            uint index = 0;

            mode23_groups = null;

            // check address
            if (mode23_cfg.request_addr.Length > MAX_MODE_23_BYTES_PER_MESSAGE)
            {
                UCIErrorDescription = @"ECU configuration interface supports "
                    + @"less than " + MAX_MODE_23_BYTES_PER_MESSAGE.ToString();
                
                return 1;
            }

            // compose a prepare request
            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_PREPARE_MODE_23;
            byte flags = (byte)0;

            if (crypto_set == true)
            {
                flags = (byte)(flags | 0x01);
            }

            flags = (byte)(flags | ((ROL_setting & 0x0F) << 1));

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)(mode23_cfg.request_addr.Length);
            tx_data[index++] = flags;
            tx_data[index++] = (byte)(mode23_cfg.max_addr_distance >> 8);
            tx_data[index++] = (byte)(mode23_cfg.max_addr_distance & 0xFF);

            for (int i = 0; i < mode23_cfg.request_addr.Length; i += 1)
            {
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].address >> 24);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].address >> 16);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].address >> 8);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].address & 0xFF);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].size >> 24);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].size >> 16);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].size >> 8);
                tx_data[index++] = (byte)(mode23_cfg.request_addr[i].size & 0xFF);
            }

            // send a prepare request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
                return retCode;
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
                return retCode;
            }

            //**************************************
            // read a groups back
            cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_GROUPS_MODE_23;
            tx_data = new byte[1 + 1 + 1];
            tx_data[0] = (byte)(cmd1 >> 8);
            tx_data[1] = (byte)(cmd1 & 0xFF);
            index = 1 + 1 + 1;

            byte[] response;
            uint grp_real_data_len = 0;
            uint grp_tx_end_index = 0;
            uint grp_rx_index = 0;
            List<mode_23_groups> grp_list = new List<mode_23_groups>();

            do
            {
                // send a groups request and handle responce
                retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                    FtdiInterface.CommandResponseByte.LOGGER_RES,
                    tx_data, out response);

                if (retCode == FtdiInterface.ERR_RX_ID)
                {
                    UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
                    return retCode;
                }
                else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
                {
                    UCIErrorDescription = @"Communication problems with welsaLix hardware";
                    return retCode;
                }

                index = 1 + 1 + 1;

                grp_real_data_len = response[index++];
                grp_tx_end_index = response[index++];

                if (grp_real_data_len == 0)
                {
                    break;
                }

                for (grp_rx_index = 0; grp_rx_index < grp_real_data_len; grp_rx_index += 1)
                {
                    mode_23_groups mode23_grp = new mode_23_groups();
                    mode23_grp.address_base = GetNextUint32(response, ref index);
                    mode23_grp.total_size = GetNextUint32(response, ref index);
                    mode23_grp.nb_addr_in_this_group = GetNextUint32(response, ref index);
                    mode23_grp.AOS = new mode_23_AOS[mode23_grp.nb_addr_in_this_group];
                    for (int i = 0; i < mode23_grp.AOS.Length; i += 1)
                    {
                        mode23_grp.AOS[i].addressx = GetNextUint32(response, ref index);
                        mode23_grp.AOS[i].Offset = GetNextUint32(response, ref index);
                        mode23_grp.AOS[i].sizex = GetNextUint32(response, ref index);
                    }
                    grp_list.Add(mode23_grp);
                }
            }
            while (grp_tx_end_index > 0);

            mode23_groups = grp_list.ToArray();

            //**************************************
            return retCode;
        }

        /// <summary>
        /// Logger KWP mode 23 - continious logging of a prepared continious ranges of data
        /// </summary>
        /// <param name="group">group of addresses that was prepared</param>
        /// <param name="format">address and length format</param>
        /// <param name="transMode">transmission mode</param>
        /// <param name="maxNbResp">max number of responses</param>
        /// <returns>the result of this operation</returns>
        public static uint KWP_log_mode_23(mode_23_groups group,
            addrAndLenFormatId format = addrAndLenFormatId.S1A4_WO_FMTID,
            KWP_transMode transMode = KWP_transMode.notSpecified, byte maxNbResp = 1)
        {
            return KWP_log_mode_23(group.address_base, group.total_size, format, transMode, maxNbResp);
        }

        /// <summary>
        /// Logger KWP mode 23 - continious logging of a user specified continious range of data
        /// </summary>
        /// <param name="address">start address</param>
        /// <param name="size">size of the range</param>
        /// <param name="format">address and length format</param>
        /// <param name="transMode">transmission mode</param>
        /// <param name="maxNbResp">max number of responses</param>
        /// <returns>the result of this operation</returns>
        public static uint KWP_log_mode_23(uint address, uint size,
            addrAndLenFormatId format = addrAndLenFormatId.S1A4_WO_FMTID,
            KWP_transMode transMode = KWP_transMode.notSpecified, byte maxNbResp = 1)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + 1 + 4 + 4 + 4 + 4];
            uint index = 0;

            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_KWP_LOG_MODE_23;

            uint format_value = (uint)format; 

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)(transMode);
            tx_data[index++] = (byte)(maxNbResp);
            tx_data[index++] = (byte)(0);
            tx_data[index++] = (byte)(format_value >> 24);
            tx_data[index++] = (byte)(format_value >> 16);
            tx_data[index++] = (byte)(format_value >> 8);
            tx_data[index++] = (byte)(format_value & 0xFF);
            tx_data[index++] = (byte)(address >> 24);
            tx_data[index++] = (byte)(address >> 16);
            tx_data[index++] = (byte)(address >> 8);
            tx_data[index++] = (byte)(address & 0xFF);
            tx_data[index++] = (byte)(size >> 24);
            tx_data[index++] = (byte)(size >> 16);
            tx_data[index++] = (byte)(size >> 8);
            tx_data[index++] = (byte)(size & 0xFF);

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        /// <summary>
        /// Logger UDS mode 23 - continious logging of a prepared continious ranges of data
        /// </summary>
        /// <param name="group">group of addresses that was prepared</param>
        /// <param name="format">address and length format</param>
        /// <returns>the result of this operation</returns>
        public static uint UDS_log_mode_23(mode_23_groups group,
            addrAndLenFormatId format = addrAndLenFormatId.S4A4_WI_FMTID)
        {
            return UDS_log_mode_23(group.address_base, group.total_size, format);
        }

        /// <summary>
        /// Logger UDS mode 23 - continious logging of a user specified continious range of data
        /// </summary>
        /// <param name="address">start address</param>
        /// <param name="size">size of the range</param>
        /// <param name="format">address and length format</param>
        /// <returns>the result of this operation</returns>
        public static uint UDS_log_mode_23(uint address, uint size,
            addrAndLenFormatId format = addrAndLenFormatId.S4A4_WI_FMTID)
        {
            uint retCode = FtdiInterface.COMM_OK;
            byte[] tx_data = new byte[1 + 1 + 1 + 1 + 1 + 4 + 4 + 4 + 4];
            uint index = 0;

            if (!is_identity_set)
            {
                UCIErrorDescription = @"Identifier is not set.";
                return 1;
            }

            UInt16 cmd1 = (UInt16)FtdiInterface.LoggerCmd1Types.LOGGER_UDS_LOG_MODE_23;

            uint format_value = (uint)format; 

            tx_data[index++] = (byte)(cmd1 >> 8);
            tx_data[index++] = (byte)(cmd1 & 0xFF);
            tx_data[index++] = (byte)(0);
            tx_data[index++] = (byte)(format_value >> 24);
            tx_data[index++] = (byte)(format_value >> 16);
            tx_data[index++] = (byte)(format_value >> 8);
            tx_data[index++] = (byte)(format_value & 0xFF);
            tx_data[index++] = (byte)(address >> 24);
            tx_data[index++] = (byte)(address >> 16);
            tx_data[index++] = (byte)(address >> 8);
            tx_data[index++] = (byte)(address & 0xFF);
            tx_data[index++] = (byte)(size >> 24);
            tx_data[index++] = (byte)(size >> 16);
            tx_data[index++] = (byte)(size >> 8);
            tx_data[index++] = (byte)(size & 0xFF);

            // send a request and handle responce
            retCode = FtdiInterface.SendAndWaitResponse(FtdiInterface.LoggerBase,
                FtdiInterface.CommandResponseByte.LOGGER_RES,
                tx_data, out tx_data);

            if (retCode == FtdiInterface.ERR_RX_ID)
            {
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
            }
            else if (retCode == FtdiInterface.ERR_RECEIVE_TIMEOUT)
            {
                UCIErrorDescription = @"Communication problems with welsaLix hardware";
            }

            return retCode;
        }

        #endregion

        #region "private methods"

        /// <summary>
        /// extract uint32 from array and increment index
        /// </summary>
        /// <param name="buffer">array</param>
        /// <param name="index">array index, will be incremented</param>
        /// <returns>the big-endian value</returns>
        static private uint GetNextUint32(byte[] buffer, ref uint index)
        {
            return (uint)((buffer[index++] << 8 | buffer[index++]) << 16
                | (buffer[index++] << 8 | buffer[index++]));
        }

        public enum addrAndLenFormatId : uint
        {
            S1A2_WO_FMTID = 0x00000012,      // 1 byte length, 2 bytes address, no FMTID
            S1A3_WO_FMTID = 0x00000013,      // 1 byte length, 3 bytes address, no FMTID
            S1A4_WO_FMTID = 0x00000014,      // 1 byte length, 4 bytes address, no FMTID
            S2A2_WO_FMTID = 0x00000022,      // 2 bytes length, 2 bytes address, no FMTID
            S2A3_WO_FMTID = 0x00000023,      // 2 bytes length, 3 bytes address, no FMTID
            S2A4_WO_FMTID = 0x00000024,      // 2 bytes length, 4 bytes address, no FMTID
            S3A2_WO_FMTID = 0x00000032,      // 3 bytes length, 2 bytes address, no FMTID
            S3A3_WO_FMTID = 0x00000033,      // 3 bytes length, 3 bytes address, no FMTID
            S3A4_WO_FMTID = 0x00000034,      // 3 bytes length, 4 bytes address, no FMTID
            S4A2_WO_FMTID = 0x00000042,      // 4 bytes length, 2 bytes address, no FMTID
            S4A3_WO_FMTID = 0x00000043,      // 4 bytes length, 3 bytes address, no FMTID
            S4A4_WO_FMTID = 0x00000044,      // 4 bytes length, 4 bytes address, no FMTID

            S1A4_WI_FMTID = 0x00000014 | 0x00100000,      // 1 byte length, 4 bytes address, with FMTID
            S2A2_WI_FMTID = 0x00000022 | 0x00100000,      // 2 bytes length, 2 bytes address, with FMTID
            S2A3_WI_FMTID = 0x00000023 | 0x00100000,      // 2 bytes length, 3 bytes address, with FMTID
            S2A4_WI_FMTID = 0x00000024 | 0x00100000,      // 2 bytes length, 4 bytes address, with FMTID
            S3A2_WI_FMTID = 0x00000032 | 0x00100000,      // 3 bytes length, 2 bytes address, with FMTID
            S3A3_WI_FMTID = 0x00000033 | 0x00100000,      // 3 bytes length, 3 bytes address, with FMTID
            S3A4_WI_FMTID = 0x00000034 | 0x00100000,      // 3 bytes length, 4 bytes address, with FMTID
            S4A2_WI_FMTID = 0x00000042 | 0x00100000,      // 4 bytes length, 2 bytes address, with FMTID
            S4A3_WI_FMTID = 0x00000043 | 0x00100000,      // 4 bytes length, 3 bytes address, with FMTID
            S4A4_WI_FMTID = 0x00000044 | 0x00100000,      // 4 bytes length, 4 bytes address, with FMTID

            F1S1A2_PORSCHE = 0x00000012 | 0x00010000,
            F1S1A4_PORSCHE = 0x00000014 | 0x00010000,
        }

        public struct mode_23_address
        {
            public UInt32 address;
            public UInt32 size;            
        }

        public struct mode_23_cfg
        {
            public UInt16 max_addr_distance;
            public mode_23_address[] request_addr;
        }

        public struct mode_23_AOS
        {
            public uint addressx;
            public uint Offset;
            public uint sizex;
        }

        public struct mode_23_groups
        {
            public UInt32 address_base;
            public UInt32 total_size;
            public UInt32 nb_addr_in_this_group;
            public mode_23_AOS[] AOS;
        }

        /// <summary>
        /// KWP transmission modes
        /// </summary>
        public enum KWP_transMode
        {
            notSpecified = 0x00,    //<! not specified
            single = 0x01,          //<! single mode 
            slow = 0x02,            //<! slow rate
            medium = 0x03,          //<! medium rate
            fast = 0x04,            //<! fast rate
            stop = 0x05,            //<! stop sending
        };

        /// <summary>
        /// KWP mode 2C - Define type
        /// </summary>
        public enum KWP_mode_2C_defineType
        {
            defineByLocalIdentifier = 0x01,     //!< defineByLocalIdentifier
            defineByCommonIdentifier = 0x02,    //!< defineByCommonIdentifier
            defineByMemoryAddress = 0x03,       //!< defineByMemoryAddress
            clearDynamicallyDefinedLocalIdentifier = 0x04,  //!< clearDynamicallyDefinedLocalIdentifier
        };

        /// <summary>
        /// UDS mode 2A - Transmission rates
        /// </summary>
        public enum UDS_mode_2A_transmMode
        {
            sendAtSlowRate = 0x01,      //!< 0x01 sendAtSlowRate
            sendAtMediumRate = 0x02,    //!< 0x02 sendAtMediumRate
            sendAtFastRate = 0x03,      //!< 0x03 sendAtFastRate
            stopSending = 0x04,         //!< 0x04 stopSending
        };

        /// <summary>
        /// UDS mode 2C - Define type
        /// </summary>
        public enum UDS_mode_2C_defineType
        {
            defineByIdentifier = 0x01,      //!< defineByIdentifier
            defineByMemoryAddress = 0x02,   //!< defineByMemoryAddress
            clearDynamicallyDefinedDataIdentifier = 0x03,   //!< clearDynamicallyDefinedDataIdentifier
        };

        /// <summary>
        /// GM mode AA - Transmission rates
        /// </summary>
        public enum GM_mode_AA_transMode
        {
            stopSending = 0x00,         //!< 0x00 stopSending
            sendOneResponse = 0x01,     //!< 0x01 sendOneResponse
            scheduleAtSlowRate = 0x02,  //!< 0x02 scheduleAtSlowRate
            scheduleAtMediumRate = 0x03,//!< 0x03 scheduleAtMediumRate
            scheduleAtFastRate = 0x04,  //!< 0x04 scheduleAtFastRate
        };

        public struct DID_config
        {
            public UInt32 DID_address;
            public UInt32 ByteCount;
            public UInt32 SourceStartOffset;
            public UInt32 InGroupOrder;
        }

        public struct dynamicIdentifier_cfg
        {
            public UInt32 definedIdentifier;
            public UInt32 effectiveDataLength;
            public DID_config[] DID;
        };
        #endregion
    }
}
