using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using welsaLix.Hardware.UCI.Communication;
using welsaLix.Hardware.Global;
using welsaLix.Hardware;

namespace welsaLix.Hardware.Legacy
{
    /// <summary>
    /// Implementation of the CCP protocol over a CAN interface.
    /// </summary>
    public class CanCalibrationProtocol

    {

        #region CCP

        /// <summary>
        /// CAN bus that every send, read, buffer clear and filter call in this class goes to; set
        /// once by the constructor.
        /// </summary>
        private byte canChannel_busNumber;
        /// <summary>
        /// Per-instance target description: the station address for CONNECT and DISCONNECT,
        /// tester_ID as the identifier of every outgoing frame, slave_ID as the only identifier a
        /// reply may carry, and the isconnected flag kept by Connect and Disconnect.
        /// </summary>
        private CcpSlave slave;
        /// <summary>
        /// Static, so all instances share one command buffer and one counter; ctr is advanced by
        /// SendCommands on success and by the batch builders for each frame, and SetCommandCounter
        /// overwrites it.
        /// </summary>
        private static CcpSlaveCommand slaveCommand;
        /// <summary>
        /// Overwritten by each SendCommands call that gets a reply with the right identifier and
        /// length; data then holds the five reply bytes at payload positions 3 to 7.
        /// </summary>
        private CcpSlaveResponse slaveResponse;
        /// <summary>
        /// Reply wait used by SendCommands, truncated to a whole uint there; Init sets it before
        /// each command.
        /// </summary>
        private double timeout;
        /// <summary>
        /// Replaced by a fresh object in every Init, so it describes only what happened since the
        /// last Init.
        /// </summary>
        private CcpXcpError ccpError = new CcpXcpError();
        private double Timeout
        {
            get
            {
                return timeout;
            }
            set
            {
                timeout = value;
            }
        }
        private CcpXcpError CcpError
        {
            get
            {
                return ccpError;
            }
            set
            {
                ccpError = value;
            }
        }

        //Modes 
        private enum CcpModes : byte
        {
            /// <summary>
            /// Values are the command bytes placed in payload byte 0; ReadRangeMethod and
            /// WriteRangeMethod reuse them so their members can be cast straight back to this enum.
            /// </summary>
            CONNECT = 0x01 ,
            SET_MTA = 0x02,
            DNLOAD = 0x03 ,
            /// <summary>
            /// The _6 variants carry exactly six data bytes with no size byte, filling payload
            /// bytes 2 to 7.
            /// </summary>
            DNLOAD_6 = 0x23 ,
            UPLOAD = 0x04,
            SHORT_UP = 0x0F ,
            DISCONNECT = 0x07,
            GET_CCP_VERSION = 0x1B,
            EXCHANGE_ID = 0x17,
            GET_SEED =0x12 ,
            UNLOCK = 0x13,
            PROGRAM = 0x18,
            PROGRAM_6 = 0x22,
            CLEAR_MEMORY = 0x10,
            BUILD_CHKSUM = 0x0E,
            
        }
        //Data Structures
        public struct CcpSlave
        {
            /// <summary>
            /// Sent low byte first by Connect and Disconnect, whatever the endianness settings say.
            /// </summary>
            public UInt16 slave_station_addr; // station address 
            public UInt32 tester_ID; // tester CAN ID
            public UInt32 slave_ID; // slave CAN ID
            public UInt32 slave_baudrate;
            public byte identification_length;
            public byte slave_datatype;
            public byte ressource_mask;
            public byte protection_mask;
            public byte[] identification_hex;
            public string identification_str;
            /// <summary>
            /// Set by Connect from the send result and cleared by Disconnect only when its command
            /// succeeds.
            /// </summary>
            public bool isconnected;
        };
        public struct CcpSlaveCommand
        {
          
            /// <summary>
            /// Written to payload byte 0 and copied into CcpError.Command by SendCommands so errors
            /// name the command.
            /// </summary>
            public byte command;
            /// <summary>
            /// Payload byte 1; SendCommands accepts a reply only if its own counter byte equals
            /// this value.
            /// </summary>
            public byte ctr;
            /// <summary>
            /// Copied to payload bytes 2 onward, so at most six bytes fit in the 8-byte frame.
            /// </summary>
            public byte[] data;
        };
        public struct CcpSlaveResponse
        {
            /// <summary>
            /// Reply payload byte 0, stored as received.
            /// </summary>
            public byte response;
            /// <summary>
            /// Reply payload byte 1; any nonzero value makes SendCommands fail with SERVER_ERR_INFO
            /// and this value as the error code.
            /// </summary>
            public byte commandReturnCode;
            public byte ctr;
            /// <summary>
            /// Reply payload bytes 3 to 7, always five bytes even when the command returns fewer.
            /// </summary>
            public byte[] data;
        };
        /// <summary>
        /// CCP error codes.
        /// </summary>
        public enum CcpErrorCode : byte
        {
            /// <summary>
            /// ok
            /// </summary>
            NoError = 0x00,
            /// <summary>
            /// busy in processing DAQ list
            /// </summary>
            DaqProcessorOverLoad = 0x01,
            /// <summary>
            /// error in transmission (timeout)
            /// </summary>
            TxTimeout = 0x02, 
            /// <summary>
            /// for example command not allowed in current state
            /// </summary>
            CommandProcessorBusy = 0x10,
            DaqProcessorBusy = 0x11,
            InternalTimeout = 0x12,
            KeyRequest = 0x18,
            SessionStatusRequest = 0x19,
            ColdStartRequest = 0x20,
            CalDataInitRequest = 0x21,
            DaqListInitRequest = 0x22,
            CodeUpdateRequest = 0x23,
            UnknownCommand = 0x30,
            /// <summary>
            /// error in command syntax
            /// </summary>
            CommandSyntax = 0x31,
            /// <summary>
            /// e.g. node range or mta, DAQ-list number, ODT number, ODT entry 
            /// out of range
            /// </summary>
            ParameterOutOfRange = 0x32,
            /// <summary>
            /// seed/key required
            /// </summary>
            AccessDenied = 0x33,
            OverLoad = 0x34,
            /// <summary>
            /// ressource already blocked by seed/key
            /// </summary>
			AccessLocked = 0x35,
            /// <summary>
            /// service not implemented or failed reprogramming not successful
            /// </summary>
            ResourceOrFunctionNotAvailable = 0x36
        };
        //Functions
        /// <summary>CCP Connect command. Establish an CCP session.</summary>
        /// <returns>Success</returns>
        public bool Connect()
        {
            Init("CCP_Connect", true, GeneralSettings.CalibrationProtocolLongTimeout);
            slaveCommand.command = (byte)CcpModes.CONNECT;  //Connect Mode ;
            // Resetting the counter starts the session's numbering at 0, so the CONNECT reply must
            // echo 0 and later commands count up from there.
            slaveCommand.ctr = 0;
            // Station address low byte first, e.g. 0x0123 goes out as 0x23 0x01.
            slaveCommand.data = new byte[2] { (byte)(slave.slave_station_addr & 0xff), (byte)((slave.slave_station_addr & 0xff00) >> 8) };
            // The flag mirrors only this send's result, so a failed CONNECT also clears a flag
            // left from an earlier session.
            slave.isconnected = SendCommands();
            return slave.isconnected;
        }
        /// <summary>
        /// End an existing CCP session.
        /// </summary>
        /// <param name="disconnectionMode">
        /// 0 = return to normal mode after disconnect
        /// 1 = return to normal mode without calibration after disconnect
        /// 2 = run communication watchdog (check alive) after disconnect
        /// </param>
        /// <returns>
        /// Success
        /// </returns>
        public bool Disconnect(byte disconnectionMode = 1)
        {
            Init("CCP_Disconnect", true, GeneralSettings.CalibrationProtocolLongTimeout);
            slaveCommand.command = (byte)CcpModes.DISCONNECT; // disconnect
            // Byte 0 is the disconnection mode, byte 1 a zero, then the station address low byte
            // first, matching the layout Connect uses.
            slaveCommand.data = new byte[4] { disconnectionMode, 0, (byte)(slave.slave_station_addr & 0xff), (byte)((slave.slave_station_addr & 0xff00) >> 8) };
            if(SendCommands()) slave.isconnected = false;
            // The result reports the flag rather than the send, so it is true whenever the flag
            // ends up false, including when it was already false before this call.
            return slave.isconnected == false;
        }
        /// <summary>
        /// Read the CCP version.
        /// </summary>
        /// <param name="ccpVersion">CCP version string.</param>
        /// <returns>Success</returns>
        public bool GetCcpVersion(out string ccpVersion)
        {
            Init("CCP_GET_CCP_VERSION",  true, GeneralSettings.CalibrationProtocolLongTimeout);

            ccpVersion = "unknown";

            slaveCommand.command = (byte)CcpModes.GET_CCP_VERSION;

            slaveCommand.data = new byte[2];

            // Sends 2 and 1 as the requested version bytes.
            slaveCommand.data[0] = 0x02;
            slaveCommand.data[1] = 0x01;

            if (!SendCommands()) return false;

            // Formats the first two reply data bytes as two hex digits each, e.g. 0x02 and 0x01
            // give "02.01"; on any failure the out value stays "unknown".
            ccpVersion = string.Format("{0:X2}.{1:X2}",slaveResponse.data[0], slaveResponse.data[1]);

            return true;
        }
        /// <summary>
        /// Read the slave device ID information.
        /// </summary>
        /// <param name="slaveIdentificationInfo">Information about the slave.</param>
        /// <returns>Success</returns>
        public bool ExchangeId(out CcpSlaveIdentificationInfo slaveIdentificationInfo)
        {
            Init("CCP_EXCHANGE_ID", true, GeneralSettings.CalibrationProtocolLongTimeout);
            // A new info object is handed back even when the command fails, with all four bytes
            // left at zero.
            slaveIdentificationInfo = new CcpSlaveIdentificationInfo();
            slaveCommand.command = (byte)CcpModes.EXCHANGE_ID;
            slaveCommand.data = new byte[1];
            if (!SendCommands()) return false;
            if (slaveResponse.data.Length < 4)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                CcpError.Description = string.Format("EXCHANGE_ID: response length messed up", new object[0]);
                return false;
            }
            // The first four reply data bytes map in order to id length, id data type, resource
            // availability mask and resource protection mask; the fifth is not used.
            slaveIdentificationInfo.LengthOfSlaveDeviceId = slaveResponse.data[0];
            slaveIdentificationInfo.DataTypeSlaveId = slaveResponse.data[1];
            slaveIdentificationInfo.ResourceAvailabilityMask = slaveResponse.data[2];
            slaveIdentificationInfo.ResourceProtectionMask = slaveResponse.data[3];
            return true;
        }
        /// <summary>
        /// CCP Get Seed command. Obtain seed for key calculation.
        /// </summary>
        /// <param name="ressourceMask">
        /// Bit 0 = CAL/PAG
        /// Bit 1 = DAQ
        /// Bit 2 = STIM
        /// Bit 3 = PGM
        /// Other bits are reserved.
        /// </param>
        /// <param name="protectionStatus">
        /// Bit 0 = CAL/PAG is protected
        /// Bit 1 = DAQ is protected
        /// Bit 2 = STIM is protected
        /// Bit 3 = PGM is protected
        /// Other bits are reserved.
        /// </param>
        /// <param name="seed">Seed to be used for key calculation.</param>
        /// <returns>Success</returns>
        public bool GetSeed(byte ressourceMask, out byte protectionStatus, out byte[] seed)
        {
            Init("CCP_GET_SEED", true, GeneralSettings.CalibrationProtocolLongTimeout);
            // The out values are preset so every failure path returns a zero status and a fresh
            // four-byte seed array.
            seed = new byte[4];
            protectionStatus = 0;
            slaveCommand.command = (byte)CcpModes.GET_SEED;
            slaveCommand.data = new byte[1];

            slaveCommand.data[0] = ressourceMask;

            if (!SendCommands()) return false;
            if (slaveResponse.data.Length != 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                CcpError.Description = string.Format("GET_SEED: response length messed up", new object[0]);
                return false;
            }
            // Reply data byte 0 is the protection status and the next four are the seed, kept in
            // the order received.
            protectionStatus = slaveResponse.data[0];
            seed[0] = slaveResponse.data[1];
            seed[1] = slaveResponse.data[2];
            seed[2] = slaveResponse.data[3];
            seed[3] = slaveResponse.data[4];
            return true;
        }
        /// <summary>
        /// CCP Unlock command.
        /// Caution: Only the host (who knows the algorithmn to calculate the key)  can unlock the slaves data resource.
        /// </summary>
        /// <param name="key">Key calculated with new seed.</param>
        /// <param name="privilegeStatus">
        /// Bit 0 = CAL/PAG level is privileged
        /// Bit 1 = DAQ level is privileged
        /// Bit 2 = STIM level is privileged
        /// Bit 3 = PGM level is privileged
        /// Other bits are reserved.
        /// </param>
        /// <returns>Success</returns>
        public bool Unlock(byte[] key, out byte privilegeStatus)
        {
            Init("CCP_UNLOCK", true, GeneralSettings.CalibrationProtocolLongTimeout);
            privilegeStatus = 0;
            slaveCommand.command = (byte)CcpModes.UNLOCK; 
            // The key is copied into the command, and SendCommands places it in payload bytes 2
            // onward, so the key must be six bytes or fewer to fit the frame.
            slaveCommand.data = key.ToArray();
            if (!SendCommands()) return false;
            if (slaveResponse.data.Length < 1)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                CcpError.Description = string.Format("UNLOCK: response length messed up", new object[0]);
                return false;
            }
            // The first reply data byte is the privilege status bit field described above.
            privilegeStatus = slaveResponse.data[0];
            return true;
        }
        /// <summary>
        /// CCP unsegmented Upload command. Maximum data size dependent on
        /// CCP protocol layer parameter field message payload size. Normally 5 data bytes.
        /// </summary>
        /// <param name="memoryAddress">Memory address for upload command.</param>
        /// <param name="memorySize">Memory size for upload command.</param>
        /// <param name="dataRecord">Data from the upload command.</param>
        /// <returns>Success</returns>
        public bool ShortUpload(UInt32 memoryAddress, byte memorySize, out byte[] dataRecord)
        {
            Init("CCP_SHORT_UP", true, GeneralSettings.CalibrationProtocolLongTimeout);

            dataRecord = new byte[0];
            // The limit of five matches the five reply data bytes that SendCommands extracts from
            // a frame.
            if (memorySize > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("SHORT_UP: memory size > 5 {0}", memorySize);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.SHORT_UP; 
            slaveCommand.data = new byte[6];
            slaveCommand.data[0] = memorySize;
            // The extension address comes from the static txExtAddr, not from a parameter, so
            // SetTxExtAddr or the constructor decides it.
            slaveCommand.data[1] = txExtAddr;
            // Address byte order follows addressBigEndian: 0x12345678 goes out as 12 34 56 78 when
            // true and as 78 56 34 12 when false.
            slaveCommand.data[2] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 24 : 0));
            slaveCommand.data[3] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 16 : 8));
            slaveCommand.data[4] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 8 : 16));
            slaveCommand.data[5] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 0 : 24));
            if (!SendCommands()) return false;
            try
            { 
                // Only the first memorySize of the five reply data bytes are kept; a size of 0
                // yields an empty array.
                dataRecord = new byte[memorySize];
                Array.Copy(slaveResponse.data, 0, dataRecord, 0, dataRecord.Length);
            }
            catch (Exception )
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                return false;
            }
            return true;
        }
        /// <summary>
        /// CCP Set_MTA command for setting up the internal 32 bit MTA pointer.
        /// </summary>
        /// <param name="memoryAddress">Starting memory address.</param>
        /// <param name="mtaNumber">Unused parameter. Must be 0. </param>
        /// <param name="addressExtension">Unused parameter. Must be 0.</param>
        /// <returns>Success</returns>
        public bool SetMta(UInt32 memoryAddress, byte mtaNumber = 0, byte addressExtension = 0)
        {
            // Reads with UPLOAD and both write paths call this first, because UPLOAD, DNLOAD and
            // PROGRAM carry no address of their own and work from this pointer.
            Init("CCP_SET_MTA", true, GeneralSettings.CalibrationProtocolLongTimeout);
            slaveCommand.command = (byte)CcpModes.SET_MTA;
            slaveCommand.data = new byte[6];
            slaveCommand.data[0] = mtaNumber;
            slaveCommand.data[1] = addressExtension;
            // Same four-byte address layout and byte order as ShortUpload.
            slaveCommand.data[2] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 24 : 0));
            slaveCommand.data[3] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 16 : 8));
            slaveCommand.data[4] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 8 : 16));
            slaveCommand.data[5] = (byte)(memoryAddress >> ((addressBigEndian == true) ? 0 : 24));
            return SendCommands();
        }
        /// <summary>
        /// CCP unsegmented Upload command. Maximum data size dependent on
        /// CCP protocol layer parameter field message payload size. Normally 5 data bytes.
        /// </summary>
        /// <param name="memorySize">Memory size for upload command.</param>
        /// <param name="dataRecord">Data from the upload command.</param>
        /// <returns> Success </returns>
        public bool Upload(byte memorySize, out byte[] dataRecord)
        {
            Init("CCP_UP", true, GeneralSettings.CalibrationProtocolLongTimeout);
            dataRecord = new byte[0];
            if (memorySize > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("UP: memory size > 5 {0}", memorySize);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.UPLOAD;
            // Only the size is sent; the address comes from the pointer set earlier by SetMta, so
            // a read range using this command must start with SetMta.
            slaveCommand.data = new byte[1];
            slaveCommand.data[0] = memorySize;
            if (!SendCommands()) return false;
            try
            {
                // Keeps the first memorySize of the five reply bytes, as ShortUpload does.
                dataRecord = new byte[memorySize];
                Array.Copy(slaveResponse.data, 0, dataRecord, 0, dataRecord.Length);
            }
            catch (Exception )
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Dowload command. Copies data to slave memory.
        /// </summary>
        /// <param name="data">Data to be downloaded. Max 5 bytes.</param>
        /// <returns>Success</returns>
        public bool Download(byte[] data)
        {
            Init("CCP_DNLOAD", true, GeneralSettings.CalibrationProtocolLongTimeout);
            // Five is the most that fits after the size byte in the six command data bytes of a
            // frame.
            if (data.Length > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("DNLOAD: payload size > 5 {0}", data.Length);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.DNLOAD; 
            slaveCommand.data = new byte[data.Length + 1];
            // Layout is the size byte followed by the data, e.g. {0xAA, 0xBB} becomes 02 AA BB in
            // payload bytes 2 to 4.
            slaveCommand.data[0] = (byte)data.Length;
            Array.Copy(data, 0, slaveCommand.data, 1, data.Length);
            return SendCommands();
        }
        /// <summary>
        /// Dowload_6 command. Copies data to slave memory. The difference between this and the regular Download command is the data size (6 vs [1-5]).
        /// </summary>
        /// <param name="data">Data to be downloaded. Exactly 6 bytes.</param>
        /// <returns>Success</returns>
        public bool Download_6(byte[] data)
        {
            Init("CCP_DNLOAD_6", true, GeneralSettings.CalibrationProtocolLongTimeout);
            if (data.Length != 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("DNLOAD_6: payload size != 6 {0}", data.Length);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.DNLOAD_6;
            // Copied whole with no size byte, since this command fixes the length at six.
            slaveCommand.data = data.ToArray();
            return SendCommands();
        }
        /// <summary>
        /// Program command. Initiate program sequence after top level command chain
        /// Program_Start, Program_Clear, Program/Program_6, Program_Reset
        /// </summary>
        /// <param name="data">Data to be programmed into the slave memory.</param>
        /// <returns>Success</returns>
        public bool Program(byte[] data)
        {
            Init("CCP_Program", true, GeneralSettings.CalibrationProtocolLongTimeout);
            if (data.Length > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("Program: payload size > 5 {0}", data.Length);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.PROGRAM; 
            // Same size-then-data layout as Download; only the command byte differs.
            slaveCommand.data = new byte[data.Length + 1];
            slaveCommand.data[0] = (byte)data.Length;
            Array.Copy(data, 0, slaveCommand.data, 1, data.Length);
            return SendCommands();
        }
        /// <summary>
        /// Program_6 command. Initiate program sequence after top level command chain
        /// Program_Start, Program_Clear, Program/Program_6, Program_Reset
        /// </summary>
        /// <param name="data">Data to be programmed into the slave memory.</param>
        /// <returns>Success</returns>
        public bool Program_6(byte[] data)
        {
            Init("CCP_Program_6", true, GeneralSettings.CalibrationProtocolLongTimeout);
            if (data.Length != 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = string.Format("Program_6: payload size != 6 {0}", data.Length);
                return false;
            }
            slaveCommand.command = (byte)CcpModes.PROGRAM_6;
            // Same six-byte layout as Download_6, with no size byte.
            slaveCommand.data = data.ToArray();
            return SendCommands();
        }
        /// <summary>
        /// Calculates the data checksum of the given memorySize. Note that the CCP command BUILD_CHKSUM's memoryStart is defined by the previously used Set_MTA command.
        /// </summary>
        /// <param name="memorySize">Data size for checksum calculation. Data size is relative to startAddress.</param>
        /// <param name="checksumData">Data checksum calculated by ECU.</param>
        /// <returns>Success</returns>
        public bool BuildChecksum(UInt32 memorySize, out byte[] checksumData)
        {
            // Waits five times the long timeout for the reply, the same allowance ClearMemory
            // uses.
            Init("CCP_BUILD_CHKSUM", true, GeneralSettings.CalibrationProtocolLongTimeout * 5 );

            checksumData = new byte[0];

            slaveCommand.command = (byte)CcpModes.BUILD_CHKSUM;
            slaveCommand.data = new byte[4]; 
            // The size follows dataBigEndian, not addressBigEndian: 0x00010000 goes out as 00 01
            // 00 00 when true and as 00 00 01 00 when false.
            slaveCommand.data[0] = (byte)(memorySize >> ((dataBigEndian == true) ? 24 : 0));
            slaveCommand.data[1] = (byte)(memorySize >> ((dataBigEndian == true) ? 16 : 8));
            slaveCommand.data[2] = (byte)(memorySize >> ((dataBigEndian == true) ? 8 : 16));
            slaveCommand.data[3] = (byte)(memorySize >> ((dataBigEndian == true) ? 0 : 24));

            if (!SendCommands()) return false;
           
            if (slaveResponse.data.Length < 2)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                CcpError.Description = string.Format("BUILD_CHKSUM: FUNCTION_NOT_ALLOWED", new object[0]);
                return false;
            }
            try 
            {
                // Reply data byte 0 gives the checksum length and the following bytes the
                // checksum: a length of 2 copies data[1] and data[2], while a length above 4 runs
                // past the five data bytes, Array.Copy throws, and the catch turns that into a
                // false return.
                checksumData = new byte[slaveResponse.data[0]];
                Array.Copy(slaveResponse.data, 1, checksumData, 0, checksumData.Length);
            }
            catch (Exception)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Clears a calibration memory. Must be the first command issued during a programming sequence.
        /// </summary>
        /// <param name="memorySize">Memory size to be cleared.</param>
        /// <returns>Success</returns>
        public bool ClearMemory(UInt32 memorySize)
        {
           Init("CCP_CLEAR_MEMORY", true, GeneralSettings.CalibrationProtocolLongTimeout * 5);
            slaveCommand.command = (byte)CcpModes.CLEAR_MEMORY; 
            slaveCommand.data = new byte[4];
            // Same four-byte size layout as BuildChecksum, ordered by dataBigEndian.
            slaveCommand.data[0] = (byte)(memorySize >> ((dataBigEndian == true) ? 24 : 0));
            slaveCommand.data[1] = (byte)(memorySize >> ((dataBigEndian == true) ? 16 : 8));
            slaveCommand.data[2] = (byte)(memorySize >> ((dataBigEndian == true) ? 8 : 16));
            slaveCommand.data[3] = (byte)(memorySize >> ((dataBigEndian == true) ? 0 : 24));
            return SendCommands();
        }
        /// <summary>
        /// CAN Connect.
        /// </summary>
        /// <param name="stationAddress"></param>
        /// <param name="testerTxID"></param>
        /// <param name="EcuTxId"></param>
        /// <param name="busNumber"></param>
        /// <param name="baudrate"></param>
        /// <param name="FramePayloadSize"></param>
        /// <param name="isBigEndian"></param>
        /// <param name="extAddr"></param>
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId) : this(stationAddress, testerTxID, EcuTxId, GeneralSettings.DefaultBusNumber, GeneralSettings.Speed, GeneralSettings.CalibrationProtocolPayloadSize, GeneralSettings.IsBigEndian, GeneralSettings.ExtAddr) { }
        /// <summary>
        /// Each shorter constructor forwards to the full one below, filling the missing arguments
        /// from GeneralSettings.
        /// </summary>
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize, bool isBigEndian) : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, FramePayloadSize, isBigEndian, GeneralSettings.ExtAddr) { }
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId, byte busNumber) : this(stationAddress, testerTxID, EcuTxId, busNumber, GeneralSettings.Speed, GeneralSettings.CalibrationProtocolPayloadSize, GeneralSettings.IsBigEndian, GeneralSettings.ExtAddr) { }
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId, byte busNumber, uint baudrate) : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, GeneralSettings.CalibrationProtocolPayloadSize, GeneralSettings.IsBigEndian, GeneralSettings.ExtAddr) { }
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize) : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, FramePayloadSize, GeneralSettings.IsBigEndian, GeneralSettings.ExtAddr) { }
        /// <summary>
        /// Station address, identifiers, bus and baud rate stay with this instance, but extension
        /// address, payload sizes and both endianness flags are static fields, so constructing one
        /// instance overwrites them for every instance.
        /// </summary>
        public CanCalibrationProtocol(UInt16 stationAddress, UInt32 testerTxID, UInt32 EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize, bool isBigEndian, byte extAddr)
        {
            slave.slave_station_addr = stationAddress;
            slave.tester_ID = testerTxID;
            slave.slave_ID = EcuTxId;
            canChannel_busNumber = busNumber;
            slave.slave_baudrate = baudrate;
            txExtAddr = extAddr;
            // Reads and writes start with the same frame payload size; sized commands reserve
            // payload byte 2 for the size and Upload and ShortUpload reject more than five, so
            // values up to 5 are the usable range.
            readPayloadSize = FramePayloadSize;
            writePayloadSize = FramePayloadSize;
            addressBigEndian = isBigEndian;
            dataBigEndian = isBigEndian;
        }
       
        /// <summary>
        /// Builds text from CcpError's category: NO_ERROR gets a fixed success text, LOST_CONNECT
        /// returns the stored text unchanged, SERVER_ERR_INFO appends the slave's return code by
        /// CcpErrorCode name when defined or in hex otherwise (e.g. 0x33 gives AccessDenied, an
        /// undefined 0x7E gives 7E), and other categories return whatever description was stored.
        /// </summary>
        public string GetErrorDescription()
        {
            switch (CcpError.ErrorType)
            {
                case CcpXcpError.ErrorCategory.NO_ERROR:
                    CcpError.Description = "The calibration protocol initialization was successful.";
                    break;
                case CcpXcpError.ErrorCategory.LOST_CONNECT:
                    return CcpError.Description;
                case CcpXcpError.ErrorCategory.SERVER_ERR_INFO:
                    // The appended line is written back into CcpError.Description, so calling
                    // again before the next Init appends it a second time.
                    if (Enum.IsDefined(typeof(CcpErrorCode), CcpError.ErrorCode))
                        CcpError.Description = CcpError.Description + Environment.NewLine + "Error Code: " + ((CcpErrorCode)CcpError.ErrorCode).ToString();
                    else
                        CcpError.Description = CcpError.Description + Environment.NewLine + "Error Code: " + CcpError.ErrorCode.ToString("X");
                    break;
            }
            return CcpError.Description;
        }
        public int GetErrorCode()
        {
            return -1;
        }
        /// <summary>
        /// Overwrites the shared counter; the next SendCommands expects its reply to echo this
        /// value.
        /// </summary>
        public void SetCommandCounter(byte counter)
        {
           slaveCommand.ctr = counter;
        }
        /// <summary>
        /// Used as payload byte 1 of ShortUpload and byte 3 of accelerated read frames; static, so
        /// it applies to all instances.
        /// </summary>
        public void SetTxExtAddr(byte extAddr)
        {
            txExtAddr = extAddr; 
        }
        /// <summary>
        /// Governs the four address bytes in SHORT_UP, SET_MTA and the accelerated read frames.
        /// </summary>
        public void SetAddressEndianess(bool isBigEndian)
        {
            addressBigEndian = isBigEndian; 
        }
        /// <summary>
        /// Governs the four size bytes in BUILD_CHKSUM and CLEAR_MEMORY.
        /// </summary>
        public void SetDataEndianess(bool isBigEndian)
        {
            dataBigEndian = isBigEndian; 
        }
        /// <summary>
        /// Switches ReadRange and WriteRange between batched MultiTxCheckRx exchanges and one
        /// command per round trip; the field is static, so all instances follow the last call.
        /// </summary>
        public void UseHardwareAcceleration(bool UseHardwareAcceleration)
        {
            useHardwareAcceleration = UseHardwareAcceleration;
        }
        /// <summary>
        /// Sets the baudrate and tx''rx heaer filter for CCP ID.
        /// </summary>
        /// <returns> Max Speed (kbs)</returns>
        public UInt32 SetFilterAndBaudrate(UInt32 baudrate)
        {

            // A nonzero result from the IsoTp baud-rate call is raised as an exception rather than
            // returned.
            if (IsoTp.SetConfiguration(IsoTp.Parameter.BAUDRATE, baudrate) != 0)
                throw new Exception("IsoTp baudrate");
            // Returns CAN.SetFilter's result for a filter built from mask 0xFFFFFFFF and the
            // tester identifier on this instance's bus.
            return CAN.SetFilter(0xFFFFFFFF, slave.tester_ID, false, canChannel_busNumber);
            
        }

        /// <summary>
        /// Performs one request and response round trip: builds an 8-byte frame as command,
        /// counter, then data, sends it, reads one frame within Timeout, and accepts it only if it
        /// carries slave_ID, is 8 bytes long, echoes the counter and has return code 0. The counter
        /// advances only on full success; every failure leaves a category in CcpError and returns
        /// false.
        /// </summary>
        private bool SendCommands()
        {
          
            // Recorded first so that any error raised below names the command that caused it.
            CcpError.Command = slaveCommand.command;

            // Unused payload bytes stay zero, e.g. Upload with size 5 sends command, counter, 05
            // and five zero bytes.
            CanMessage cm = new CanMessage { Identifier = slave.tester_ID, Payload = new byte[8] };
            cm.Payload[0] = slaveCommand.command; 
            cm.Payload[1] = slaveCommand.ctr;
            Array.Copy(slaveCommand.data, 0, cm.Payload, 2, slaveCommand.data.Length );

            // Any nonzero result from this send or the read below is reported as LOST_CONNECT,
            // with the CAN layer's text and the Init function name.
            if (CAN.SendMessage(cm, 100, canChannel_busNumber) != 0)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.LOST_CONNECT;
                CcpError.Description = CAN.ErrorDescription + " in Function " + CcpError.Function;
                return false;
            }
            CanMessage cmRx;
            if (CAN.ReadMessage(out cmRx, (uint)(this.Timeout), canChannel_busNumber) != 0)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.LOST_CONNECT;
                CcpError.Description = CAN.ErrorDescription + " in Function " + CcpError.Function;
                return false;
            }
            // Only one frame is read, so a frame from another identifier arriving first fails the
            // command with INVALID_RESPONSE instead of being skipped.
            if (cmRx.Identifier != slave.slave_ID)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_RESPONSE;
                CcpError.Description = "Received wrong Rx-Identifier 0x" + slave.slave_ID.ToString("X") + "(is=0x" + cmRx.Identifier.ToString("X") + ") in Function " + CcpError.Function + Environment.NewLine;
                CcpError.Description += "Rx-Identifier: 0x" + cmRx.Identifier.ToString("X") + " Payload: 0x" + BitConverter.ToString(cmRx.Payload);
                return false;
            }
            if (cmRx.Payload.Length != 8)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                return false;
            }
            // Response fields are stored before the counter and return-code checks, so
            // slaveResponse holds this reply even when the method returns false below.
            slaveResponse.response = cmRx.Payload[0];
            slaveResponse.commandReturnCode = cmRx.Payload[1];
            slaveResponse.ctr = cmRx.Payload[2];
            slaveResponse.data = new byte[5];
            Array.Copy(cmRx.Payload, 3, slaveResponse.data, 0, 5);
            if (slaveResponse.ctr != slaveCommand.ctr)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CTR;
                CcpError.Description = string.Format("Wrong CTR (is {0} should be {1})", slaveCommand.ctr, slaveResponse.ctr) + " in Function " + CcpError.Function;
                return false;
            }
            // The nonzero return code is kept as ErrorCode so GetErrorDescription can name it.
            if (slaveResponse.commandReturnCode != 0)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.SERVER_ERR_INFO;
                CcpError.ErrorCode = slaveResponse.commandReturnCode;
                return false;
            }
            // Byte arithmetic wraps here, so after 255 the next expected counter is 0.
            slaveCommand.ctr++;
            return true;
        }
        /// <summary>
        /// Resets the error record and timeout for the next command; clearing both CAN buffers
        /// first discards frames left over from earlier exchanges, so the next read sees only the
        /// new reply.
        /// </summary>
        private void Init(string functionName, bool clearBuffers, double timeout)
        {
            CcpError = new CcpXcpError();
            CcpError.Function = functionName;
            if (clearBuffers)
            {
                CAN.ClearRxBuffer(canChannel_busNumber);
                CAN.ClearTxBuffer(canChannel_busNumber);
            }
            this.Timeout = timeout;
        }
        #endregion
        //Public classes and functions -->>
         #region Identification
        public class CcpSlaveIdentificationInfo
        {
            /// <summary>
            /// Holds the four EXCHANGE_ID reply bytes in the order ExchangeId reads them.
            /// </summary>
            private byte lengthOfSlaveDeviceId;
            private byte dataTypeSlaveId;
            private byte resourceAvailabilityMask;
            private byte resourceProtectionMask;
            public byte LengthOfSlaveDeviceId
            {
                get
                {
                    return lengthOfSlaveDeviceId;
                }
                set
                {
                    lengthOfSlaveDeviceId = value;
                }
            }
            public byte DataTypeSlaveId
            {
                get
                {
                    return dataTypeSlaveId;
                }
                set
                {
                    dataTypeSlaveId = value;
                }
            }
            public byte ResourceAvailabilityMask
            {
                get
                {
                    return resourceAvailabilityMask;
                }
                set
                {
                    resourceAvailabilityMask = value;
                }
            }
            public byte ResourceProtectionMask
            {
                get
                {
                    return resourceProtectionMask;
                }
                set
                {
                    resourceProtectionMask = value;
                }
            }
        }
        #endregion
        #region DataMovementFunctions

        /// <summary>
        /// Static and shared by all instances, like the fields below; this is the extension address
        /// written into ShortUpload and accelerated read frames.
        /// </summary>
        static byte txExtAddr = 0x0;
        /// <summary>
        /// Bytes requested per read frame; the last frame of a range is shortened to what is left.
        /// </summary>
        static byte readPayloadSize = GeneralSettings.CalibrationProtocolPayloadSize;
        /// <summary>
        /// Bytes per sized write frame; DNLOAD_6 and PROGRAM_6 use six instead.
        /// </summary>
        static byte writePayloadSize = GeneralSettings.CalibrationProtocolPayloadSize;
        static bool addressBigEndian = GeneralSettings.IsBigEndian;
        static bool dataBigEndian = GeneralSettings.IsBigEndian;
        static bool useHardwareAcceleration = GeneralSettings.CAN_acceleration;
        /// <summary>
        /// The one-command-per-frame loops sleep only when this is above 44 milliseconds; at 0 they
        /// send frames back to back.
        /// </summary>
        static byte interFrameDelay = 0x00;
        /// <summary>
        /// Read batches are capped at 54 request frames; with 5-byte frames one exchange covers up
        /// to 270 bytes.
        /// </summary>
        static uint maxFramesPerExchange = 18 * 3;
        public enum Parameter : uint
        {
            BAUDRATE = 0,
            MTA_ENDIANESS = 1,
            DATA_ENDIANESS = 2,
            READ_PAYLOADSIZE = 3,
            WRITE_PAYLOADSIZE = 4,
            EXT_ADDR = 5,
        };
        /// <summary>
        /// Values are the CCP command bytes, so a member can be written directly into payload byte
        /// 0.
        /// </summary>
        public enum ReadRangeMethod : byte
        {
            UPLOAD = (byte)CcpModes.UPLOAD,
            SHORTUP = (byte)CcpModes.SHORT_UP,
        };
        /// <summary>
        /// The _6 members fall back to their sized counterparts for a final chunk shorter than six
        /// bytes.
        /// </summary>
        public enum WriteRangeMethod : byte
        {
            DNWLOAD = (byte)CcpModes.DNLOAD,
            PROGRAM = (byte)CcpModes.PROGRAM,
            DNWLOAD_6 = (byte)CcpModes.DNLOAD_6,
            PROGRAM_6 = (byte)CcpModes.PROGRAM_6,
        };
        public struct CcpAddress
        {
            public uint address;
            public byte EXT_addr;
            public bool big_endian;
        }
        /// <summary>
        /// Read data from the calibration memory.
        /// </summary>
        /// <param name="startAddress">Staring address of the read operation.</param>
        /// <param name="method">Protocol-dependent argument that defines the data transfer method.</param>
        /// <param name="size">Size of bytes to read from memory.</param>
        /// <param name="dataFromECU">Array of data to be returned from the function.</param>
        /// <param name="bw">Background worker for progress bar updates.</param>
        /// <param name="rx_timeout">Communication timeout setting.</param>
        /// <returns>Read operation fails/succeeds</returns>

        public uint ReadRange(UInt32 startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout)
        {

            // This overload calls no Init itself; the helpers reached below call SetMta or Init,
            // and for a size of 0 the error is written into the record left by the previous
            // command.
            if (useHardwareAcceleration) return AcceleratedReadRange(startAddress, method, size, out dataFromECU, bw, rx_timeout);

            return CAN_ccpReadRange(startAddress, method, size, out dataFromECU, bw, rx_timeout);
        }
        
        /// <summary>
        /// Read data from the calibration memory.
        /// </summary>
        /// <param name="startAddress">Staring address of the read operation.</param>
        /// <param name="endAddress">Ending address of the read operation.</param>
        /// <param name="method">Protocol-dependent argument that defines the data transfer method.</param>
        /// <param name="dataFromECU">Array of data to be returned from the function.</param>
        /// /// <param name="bw">Background worker for progress bar updates.</param>
        /// <param name="rx_timeout">Communication timeout setting.</param>
        /// <returns>Read operation fails/succeeds</returns>
        public uint ReadRange(UInt32 startAddress, UInt32 endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout)
        {
            if (useHardwareAcceleration)
            {
                // Clears both buffers before the helper starts; the helper calls Init again after
                // its optional SetMta.
                Init("CAN_accelerated_ReadRange", true, GeneralSettings.CalibrationProtocolLongTimeout);
                return AcceleratedReadRange(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
            }
			Init("CAN_ReadRange", true, GeneralSettings.CalibrationProtocolLongTimeout);
            return CAN_ccpReadRange(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
        }
        private uint AcceleratedReadRange(UInt32 startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout)
        {
            if (size == 0)
            {
                dataFromECU = new byte[0];
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = String.Format("Error reading Memory size is 0", new object[0]);
                return (uint)MessageResult.MR_ERROR_INVALID_PARAMETER;
            }
            // endAddress is inclusive: start 0x1000 and size 16 give 0x100F.
            uint endAddress = startAddress + size - 1;
            return AcceleratedReadRange(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
        }
		
        /// <summary>
        /// Reads an inclusive address range in batches: BuildReadMessages prepares request frames
        /// from i, MultiTxCheckRx sends them and returns the replies, and CollectReadData appends
        /// each reply's data, until i passes endAddress. i tracks the next address to request and
        /// collectAddress the next address to store, so both walk the same range in step.
        /// </summary>
        private uint AcceleratedReadRange(UInt32 startAddress, UInt32 endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout)
        {
            UInt32 i = startAddress;
            CanMessage[] txMessages;
            List<byte> dataFromEcuList = new List<byte>();
            uint progressValue = 0;
            UInt32 collectAddress = startAddress;
            uint write = 0;
            dataFromECU = new byte[0];
            // UPLOAD frames rely on the slave's pointer, so it is set once to the start address
            // before any batch; SHORT_UP frames carry their own address.
            if (method == ReadRangeMethod.UPLOAD)
                if (SetMta(startAddress) == false) return (uint)MessageResult.MR_ERROR_LIB_CALL;
            // Called after SetMta so the error record names this function and the buffers are
            // empty for the batch traffic.
            Init("CAN_accelerated_ReadRange", true, GeneralSettings.CalibrationProtocolLongTimeout);

            byte[] tx_compare = new byte[2] { 0xFF, 0x00 };
            byte[] rx_compare = new byte[2] { 0xFF, 0xFF };
            MultiTxCheckRx txRxCheck = new MultiTxCheckRx(tx_compare, rx_compare, welsaLix.Hardware.UCI.Communication.CAN.WaitAndCheckRxJudgement.ZeroDontCare, canChannel_busNumber);
            txRxCheck.Prepare();
            while (i <= endAddress)
            {
                BuildReadMessages(out txMessages, ref i, endAddress, method);
                CanMessage[] receivedMessages;

                write = txRxCheck.DoExchange(txMessages, out receivedMessages);
                if (write != 0)
                {
                    CcpError.ErrorType = CcpXcpError.ErrorCategory.LOST_CONNECT;
                    CcpError.Description = txRxCheck.GetLastError();

                    if (write == 26)  // 0x1a for NRC
                    {
                        CcpError.ErrorType = CcpXcpError.ErrorCategory.SERVER_ERR_INFO;
                        // On a negative response the last received frame holds the return code in
                        // payload byte 1, as in SendCommands; it is shown by CcpErrorCode name
                        // when defined and in hex otherwise.
                        byte code = receivedMessages[receivedMessages.Length-1].Payload[1];
                        if (Enum.IsDefined(typeof(CcpErrorCode), code))
                            CcpError.Description += Environment.NewLine + "Error Code: " + ((CcpErrorCode)code).ToString();
                        else CcpError.Description += Environment.NewLine + "Error Code: " + code.ToString("X");
                    }

                    return write;
                }
                // Progress runs from 0 to 48 across the range: reading 16 bytes from 0x1000, once
                // a batch reaches 0x1010, i - start is 16 and progress is 16 * 48 / 16 = 48.
                progressValue = (uint)((i - startAddress) * 48) / (uint)((endAddress - startAddress) + 1);
                if (bw != null)
                    bw.ReportProgress((int)progressValue);
                CollectReadData(dataFromEcuList, ref collectAddress, endAddress, receivedMessages);
            }
            dataFromECU = dataFromEcuList.ToArray();
            return (uint)MessageResult.MR_NOERROR;
        }
        private uint CAN_ccpReadRange(UInt32 startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout )
        {
            if (size == 0)
            {
                dataFromECU = new byte[0];
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = String.Format("Error reading Memory size is 0", new object[0]);
                return (uint)MessageResult.MR_ERROR_INVALID_PARAMETER;
            }
            // endAddress is inclusive, as in the accelerated overload above.
            uint endAddress = startAddress + size - 1;
            return CAN_ccpReadRange(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
        }
        /// <summary>
        /// Reads an inclusive range one command per round trip through Upload or ShortUpload,
        /// shrinking the last frame to the bytes left; 0x1000 to 0x100B with frame size 5 reads 5,
        /// 5 and then 2 bytes.
        /// </summary>
        private uint CAN_ccpReadRange(UInt32 startAddress, UInt32 endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout )
        {
            UInt32 i = startAddress;
            byte frameSize = readPayloadSize;
            dataFromECU = new byte[0];
            if (method == ReadRangeMethod.UPLOAD)
                if (SetMta(startAddress) == false) return (uint)MessageResult.MR_ERROR_LIB_CALL;
			// Called after SetMta so later errors name this function; SetMta's own error record is
			// already checked above.
			Init("CAN_ReadRange", true, GeneralSettings.CalibrationProtocolLongTimeout);
            uint progressValue;
            byte[] dataRecord;
            List<byte> dataFromEcuList = new List<byte>();
            while (i <= endAddress)
            {
                // When fewer than frameSize bytes remain, e.g. i = 0x100A and end 0x100B, the size
                // becomes 2; this only happens at the tail, so it is never restored.
                if ((endAddress - i) < frameSize)
                    frameSize = (byte)((endAddress - i) + 1);
                if (method == ReadRangeMethod.UPLOAD)
                {
                    if (Upload(frameSize, out dataRecord) == false)
                        return (uint)MessageResult.MR_ERROR_LIB_CALL;
                }
                else
                {
                    if (ShortUpload(i, frameSize, out dataRecord) == false)
                        return (uint)MessageResult.MR_ERROR_LIB_CALL;
                }
                // Thread.Sleep takes milliseconds, so the delay between frames is interFrameDelay
                // ms once it exceeds the 44 threshold.
                if (interFrameDelay > 44) Thread.Sleep(interFrameDelay);
                i += frameSize;
                progressValue = (uint)((i - startAddress) * 48) / (uint)((endAddress - startAddress) + 1);
                if (bw != null)
                    bw.ReportProgress((int)progressValue);

                // Each record has frameSize bytes, so after every command succeeds the list holds
                // endAddress - startAddress + 1 bytes.
                dataFromEcuList.AddRange(dataRecord);
            }
            dataFromECU = dataFromEcuList.ToArray();
            return (uint)MessageResult.MR_NOERROR;
        }

        /// <summary>
        /// Builds one batch of read request frames starting at write, advancing write past each
        /// frame and stopping after maxFramesPerExchange frames or once write passes endAddress.
        /// Each frame uses the SHORT_UP layout: method byte, counter, size, extension address and
        /// four address bytes ordered by addressBigEndian. The shared counter is advanced for each
        /// frame before sending, so the next single command expects the counter that follows the
        /// batch.
        /// </summary>
        private void BuildReadMessages(out CanMessage[] cm, ref UInt32 write, UInt32 endAddress, ReadRangeMethod method)
        {
            cm = new CanMessage[0];
            List<CanMessage> cmlist = new List<CanMessage>();
            byte frameSize = readPayloadSize;
            for (UInt32 i = 0; i < maxFramesPerExchange; i = i + 1)
            {
                // With readPayloadSize 5, the range 0x100 to 0x10B gives frames of 5 bytes at
                // 0x100, 5 at 0x105 and 2 at 0x10A; write is then 0x10C and the loop stops.
                if ((endAddress - write) < frameSize)
                    frameSize = (byte)((endAddress - write) + 1);
                CanMessage canMessage = new CanMessage();
                canMessage.Payload = new byte[8];
                canMessage.Identifier = slave.tester_ID;
                canMessage.Payload[0] = (byte)method;
                canMessage.Payload[1] = slaveCommand.ctr;
                slaveCommand.ctr++;
                canMessage.Payload[2] = frameSize;
                canMessage.Payload[3] = txExtAddr;
                canMessage.Payload[4] = (byte)(write >> ((addressBigEndian == true) ? 24 : 0));
                canMessage.Payload[5] = (byte)(write >> ((addressBigEndian == true) ? 16 : 8));
                canMessage.Payload[6] = (byte)(write >> ((addressBigEndian == true) ? 8 : 16));
                canMessage.Payload[7] = (byte)(write >> ((addressBigEndian == true) ? 0 : 24));
                write = write + frameSize;
                cmlist.Add(canMessage);
                if (write > endAddress)
                    break;
            }
            cm = cmlist.ToArray();
        }

        /// <summary>
        /// Copies data from each reply frame starting at payload byte 3, taking up to
        /// readPayloadSize bytes per frame and stopping within a frame once write passes
        /// endAddress, so a final short frame adds only the bytes still inside the range. With
        /// readPayloadSize 5 the bytes taken are payload 3 to 7, the rest of the 8-byte frame after
        /// response, return code and counter.
        /// </summary>
        private void CollectReadData(List<byte> byte_list, ref UInt32 write, UInt32 endAddress, CanMessage[] cm)
        {
            for (int i = 0; i < cm.Length; i = i + 1)
            {
                for (UInt32 k = 0; k < readPayloadSize; k = k + 1)
                {
                    byte_list.Add(cm[i].Payload[3 + (int)k]);
                    write = write + 1;
                    if (write > endAddress)
                        break;
                }
            }
        }
        /// <summary>
        /// Write data to the calibration memory.
        /// </summary>
        /// <param name="startAddress">Staring address of the write operation.</param>
        /// <param name="data">Data to be written to calibration memory</param>
        /// <param name="method">Protocol-dependent argument that defines the data transfer method.</param>
        /// <param name="bw">Background worker for progress bar updates.</param>
        /// <param name="rx_timeout">Communication timeout setting.</param>
        /// <returns>Write operation fails/succeeds.</returns>
        public uint WriteRange(UInt32 startAddress,  byte[] data, WriteRangeMethod method, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout )
        {
            //  0x03 is Download and 0x23 is Download_6, 0x18 is Program and 0x22 is Program_6
            if (data == null || data.Length == 0)
            {
                // A null or empty array is rejected before any bus traffic and without Init, so
                // the error goes into the record left by the previous command.
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_LENGTH;
                CcpError.Description = "Error, size of input data array (write) is wrong.";
                return (uint)MessageResult.MR_ERROR_LIB_CALL;
            }

            // Both paths first point the slave at startAddress with SetMta and then send data-only
            // frames.
            if ( useHardwareAcceleration ) return AcceleratedWriteRange(startAddress, data, method, bw, rx_timeout );
            
            return CAN_ccpWriteRange(startAddress, data, method, bw, rx_timeout);
        }
        
        /// <summary>
        /// Writes data from startAddress in batches: after one SetMta, BuildWriteMessages prepares
        /// up to three DNLOAD or PROGRAM frames from position i, and MultiTxCheckRx sends them and
        /// checks the replies. The frames carry no address, so every chunk relies on the pointer
        /// set at the start.
        /// </summary>
        private uint AcceleratedWriteRange(UInt32 startAddress, byte[] data, WriteRangeMethod method, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout)
        {
            uint dataSize = (uint)data.Length;
            uint progressValue = 0;
            UInt32 i = 0;
            uint txError = 0;

            if (SetMta(startAddress) == false) return (uint)MessageResult.MR_ERROR_LIB_CALL;
			Init("CAN_WriteRange", true, GeneralSettings.CalibrationProtocolLongTimeout);
            byte[] tx_compare = new byte[2] { 0xFF, 0x00 };
            byte[] rx_compare = new byte[2] { 0xFF, 0xFF };
            MultiTxCheckRx txRxCheck = new MultiTxCheckRx(tx_compare, rx_compare, welsaLix.Hardware.UCI.Communication.CAN.WaitAndCheckRxJudgement.ZeroDontCare, canChannel_busNumber);
            txRxCheck.Prepare();
            while (i < dataSize)
            {
                BuildWriteMessages(out CanMessage[] cmList, data, ref i, method);
                CanMessage[] receivedMessages;
                txError = txRxCheck.DoExchange(cmList, out receivedMessages);
                if (txError != 0)
                {
                    CcpError.ErrorType = CcpXcpError.ErrorCategory.LOST_CONNECT;
                    CcpError.Description = txRxCheck.GetLastError();

                    if (txError == 26)  // 0x1a for NRC
                    {
                        CcpError.ErrorType = CcpXcpError.ErrorCategory.SERVER_ERR_INFO;
                        // On a negative response the return code from the last received frame is
                        // stored as ErrorCode, so GetErrorDescription can name it.
                        CcpError.ErrorCode = receivedMessages[receivedMessages.Length - 1].Payload[1];
                    }
                    return txError;
                }
                // Progress tops out just under 48: writing 13 bytes ends at 13 * 48 / 14 = 44.
                progressValue = (uint)(i * 48) / (uint)(dataSize + 1);
                if (bw != null)
                    bw.ReportProgress((int)progressValue);
            }
            return (uint)MessageResult.MR_NOERROR;
        }
        /// <summary>
        /// Fills up to three write frames from data, starting at i and advancing it past every byte
        /// used. cmdMode is the payload index where data begins: 3 for DNLOAD and PROGRAM, whose
        /// byte 2 is the size, and 2 for the _6 commands, whose six data bytes overwrite the size
        /// just written at byte 2.
        /// </summary>
        private void BuildWriteMessages(out CanMessage[] cm, byte[] data, ref UInt32 i, WriteRangeMethod method)
        {
            byte txFrameSize = writePayloadSize;
            byte cmdMode = 0x03;
            cm = new CanMessage[0];
            List<CanMessage> cmList = new List<CanMessage>();
            if ((CcpModes)method == CcpModes.PROGRAM_6 || (CcpModes)method == CcpModes.DNLOAD_6)
            {
                txFrameSize = 6;
                cmdMode = 0x02;
            }
            for (int k = 0; k < 3; k++)
            {
                // A tail shorter than the frame size shrinks the frame, e.g. 13 bytes with
                // DNLOAD_6 give frames of 6, 6 and then 1.
                if ((data.Length - i) < (txFrameSize))
                    txFrameSize = (byte)(data.Length - i);
                // A short tail cannot use a _6 command, so the method drops to its sized form and
                // data moves back to index 3; method is a local copy, so the next call starts
                // again from the caller's method.
                if (CcpModes.PROGRAM_6 == (CcpModes)method && txFrameSize < 6)
                {
                    method = (WriteRangeMethod)CcpModes.PROGRAM;
                    cmdMode = 3;
                }
                if (CcpModes.DNLOAD_6 == (CcpModes)method && txFrameSize < 6)
                {
                    method = (WriteRangeMethod)CcpModes.DNLOAD;
                    cmdMode = 3;
                }
                CanMessage cMsg = new CanMessage();
                cMsg.Payload = new byte[8];
                ////prepare the CAN message payload //
                cMsg.Identifier = slave.tester_ID;
                cMsg.Payload[0] = (byte)method;
                cMsg.Payload[1] = slaveCommand.ctr;
                // The counter advances for each frame as it is built, matching the order the
                // replies must echo.
                slaveCommand.ctr++;
                cMsg.Payload[2] = txFrameSize;
                for (UInt32 j = 0; j < txFrameSize; j = j + 1)
                {
                    // Copies txFrameSize bytes into consecutive payload slots from cmdMode, e.g. a
                    // 5-byte DNLOAD chunk fills payload bytes 3 to 7.
                    cMsg.Payload[(int)(cmdMode + j)] = data[i++];
                }
                cmList.Add(cMsg);
                if (i >= data.Length)
                    break;
            }
            cm = cmList.ToArray();
        }
        /// <summary>
        /// Writes data one command per round trip after a single SetMta to startAddress, handing
        /// each chunk to Download, Program, Download_6 or Program_6 by method. Chunks are
        /// writePayloadSize bytes, or six for the _6 methods, and the final chunk shrinks to what
        /// is left, falling back from a _6 method to its sized form; 8 bytes with PROGRAM_6 send
        /// one 6-byte PROGRAM_6 and then a 2-byte PROGRAM.
        /// </summary>
        private uint CAN_ccpWriteRange(UInt32 startAddress, byte[] data, WriteRangeMethod method, BackgroundWorker bw = null, uint rx_timeout = GeneralSettings.TxRxTimeout )
        {
            UInt32 i = 0;

            if (SetMta(startAddress) == false)
                return (uint)MessageResult.MR_ERROR_LIB_CALL;
			Init("CAN_WriteRange", true, GeneralSettings.CalibrationProtocolLongTimeout);

            int rangeSize = data.Length;
            uint progressValue;
            byte frameSize = writePayloadSize;
            if ((CcpModes)method == CcpModes.PROGRAM_6 || (CcpModes)method == CcpModes.DNLOAD_6)
            {
                frameSize = 6;
            }
            // A new buffer is allocated only when the size shrinks, so earlier chunks reuse one
            // array that Array.Copy overwrites in full each time.
            byte[] write_writeArray = new byte[frameSize];
            while (rangeSize > 0)
            {
                if (rangeSize < frameSize)
                {
                    frameSize = (byte)rangeSize;
                    write_writeArray = new byte[frameSize];
                    if (CcpModes.PROGRAM_6 == (CcpModes)method && frameSize < 6)
                        method = (WriteRangeMethod)CcpModes.PROGRAM;
                    if (CcpModes.DNLOAD_6 == (CcpModes)method && frameSize < 6)
                        method = (WriteRangeMethod)CcpModes.DNLOAD;
                }
                Array.Copy(data, i, write_writeArray, 0, (int)(frameSize));
                switch ((CcpModes)method)
                {
                    case CcpModes.DNLOAD ////command 3
                        :
                        {
                            if (Download(write_writeArray) == false)
                                return (uint)MessageResult.MR_ERROR_LIB_CALL;
                            break;
                        }
                    case CcpModes.PROGRAM ////command 24
                        :
                        {
                            if (Program(write_writeArray) == false)
                                return (uint)MessageResult.MR_ERROR_LIB_CALL;
                            break;
                        }
                    case CcpModes.DNLOAD_6 ////command 35
                        :
                        {
                            if (Download_6(write_writeArray) == false)
                                return (uint)MessageResult.MR_ERROR_LIB_CALL;
                            break;
                        }
                    case CcpModes.PROGRAM_6 ////command 34
                        :
                        {
                            if (Program_6(write_writeArray) == false)
                                return (uint)MessageResult.MR_ERROR_LIB_CALL;
                            break;
                        }
                    // Reached only when method holds a value outside the four write commands, such
                    // as an integer cast to WriteRangeMethod.
                    default:
                        {
                            CcpError.Description = "Error in writerange, allowed methods for program: Copy, Copy_6, Program, Program_6";
                            return (uint)MessageResult.MR_ERROR_LIB_CALL;
                        }
                }
                if (interFrameDelay > 44) Thread.Sleep(interFrameDelay);
                i += frameSize;
                rangeSize -= frameSize;
                
                // Same 0 to 48 scale as the accelerated write, e.g. 8 bytes finish at 8 * 48 / 9 =
                // 42.
                progressValue = (uint)(i * 48) / (uint)(data.Length + 1);
                if (bw != null)
                    bw.ReportProgress((int)progressValue);
            }
           return (uint)MessageResult.MR_NOERROR;
        }
        #endregion
        #region AdditionalMemoryFunctions

        /// <summary>
        /// Custom CAN commmand. Use with care!
        /// </summary>
        /// <param name="commandCode">First byte of command. Up to user</param>
        /// <param name="commandPayload">Payload to send. 1-6 data bytes.</param>
        /// <param name="commandResponse">Response to command received.</param>
        /// <param name="customTimeout">Optional, custom timeout value</param>
        /// <returns>Success</returns>
        public bool CustomCommand(byte commandCode, byte[] commandPayload, out byte[] commandResponse, uint customTimeout = 10000)
        {
            // Sends any one-frame command through SendCommands, so it takes part in the counter
            // and return-code checks like the built-in commands.
            commandResponse = new byte[0];
            Init("CustomCommmand: 0x" + commandCode.ToString("X2"), true, customTimeout);
            // Six is the room left in the 8-byte frame after the command and counter bytes.
            if (commandPayload.Length > 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.INVALID_CMD_PARAMETER;
                CcpError.Description = String.Format("CustomCommand: command payload size > 6 byte{0}", commandPayload.Length);
                return false;
            }
            slaveCommand.command = commandCode;
            slaveCommand.data = commandPayload;
            if (!SendCommands()) return false;
            // The response is the five reply data bytes, copied into a new array so later commands
            // cannot change it.
            commandResponse = slaveResponse.data.ToArray();
            return true;
        }


        #endregion
    }
}
