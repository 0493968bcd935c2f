using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;

namespace welsaLix.Protocols.Communication
{
    /// <summary>
    /// CCP master over CAN. Each command is one 8-byte frame from tester_ID, and it expects one
    /// 8-byte reply from slave_ID carrying the same counter. Range reads and writes either send
    /// single commands or send batches of frames through MultiTxCheckRx.
    /// </summary>
    public class CanCalibrationProtocol
    {
        /// <summary>
        /// The address extension.
        /// This address extention could be change by class method 'SetTxExtAddr()'.
        /// </summary>
        private byte _extAddr = 0x00;

        /// <summary>
        /// The read frame payload size for CAN. Filled up with zero's if not used.
        /// </summary>
        private byte _readFramePayloadSize = 5;

        /// <summary>
        /// The write frame payload size for CAN. Filled up with zero's if not used.
        /// </summary>
        private byte _writeFramePayloadSize = 5;

        /// <summary>
        /// The address endianess. 'true' means big endianess.
        /// This address endianess could be change by class method 'SetAddressEndianess(bool)'.
        /// </summary>
        private bool _isBigEndianMainAddress = true;
        /// <summary>
        /// The data endianess. 'true' means big endianess.
        /// This data endianess could be change by class method 'SetDataEndianess(bool)'.
        /// </summary>
        private bool _isBigEndianData = true;
        /// <summary>
        /// use hardware accelaeration for uploads
        /// not supported by all cables
        /// some cable drivers has problems with transmissions more than 1000 Bytes
        /// </summary>
        private static bool _UseHardwareAcceleration = true;

        /// <summary>
        /// Delay in millisecond. No delay by default
        /// add delay to prevent bus overload
        /// Should be added to standard delays (T1, T2, T3, T4)
        /// </summary>
        private static byte _delay = 0;

        private enum CcpCommandCode : byte
        {
            Connect2 = 1,
            SetMta2 = 2,
            Download2 = 3,
            Upload2 = 4,
            StartStopDaq = 5,
            Disconnect2 = 6,
            GetStatus = 7,
            SetStatus = 8,
            GetDaqClock = 9,
            SetCalPage = 12,
            GetCalPage = 13,
            BuildChecksum2 = 14,
            GetSeed2 = 15,
            Unlock2 = 16,
            ExchangeId2 = 17,
            Program6 = 18,
            MoveMemory = 19,
            DiagService = 20,
            GetCcpVersion2 = 21,
            ClearMemory2 = 22,
            SelectCalPage = 23,
            ProgramReset = 24,
            GetDaqProcessorInfo = 25,
            GetDaqResolution = 27,
            DaqAllocate = 32,
            DaqAllocateOdt = 33,
            DaqAllocateEntries = 34,
            Reserved = 35,
        }

        /// <summary>
        /// Each value is the command byte placed in byte 0 of every read frame.
        /// </summary>
        public enum ReadRangeMethod : byte
        {
            UPLOAD = 0x04,
            SHORTUP = 0x0F,
        }

        /// <summary>
        /// Each value is the command byte of a write frame. The _6 forms carry six data bytes
        /// without a length byte.
        /// </summary>
        public enum WriteRangeMethod : byte
        {
            DNWLOAD = 0x03,
            PROGRAM = 0x18,
            DNWLOAD_6 = 0x23,
            PROGRAM_6 = 0x22,
        }

        public enum CcpErrorCode : byte
        {

            NoError = 0x00,             // no error detected
            DaqProcessorOverLoad = 0x01, // the request caused a DAQ queue over load

            TxTimeout = 0x02,      // Tx block transfer was aborted due to unexpected response.

            CommandProcessorBusy = 0x10, // the received message was discarded because the command processor was busy
            DaqProcessorBusy = 0x11, // the received message was discarded because the DAQ processor was busy
            InternalTimeout = 0x12, // a timeout condition occurred within the slave during the processing of the command
            KeyRequest = 0x18, // the access mode requires a security key exchange before command execution
            SessionStatusRequest = 0x19, // the command failed because the slave is not in a proper session status state
            ColdStartRequest = 0x20, // the requested function requires a slave cold start
            CalDataInitRequest = 0x21, // the function requires a calibration initialization
            DaqListInitRequest = 0x22, // the function requires a DAQ resource re-initialization (SET_DAQ_POINTER)
            CodeUpdateRequest = 0x23, // a code update request has been signaled from the boot task

            UnknownCommand = 0x30, // the received command is undefined in the slave device
            CommandSyntax = 0x31, // the command was recognized but the syntax was incorrect
            ParameterOutOfRange = 0x32, // an parameter(s) [segment, address range] was out of range
            AccessDenied = 0x33, // the requested function is protected by password or mode(e.g.calibration)
            OverLoad = 0x34, // command rejected because of overload(e.g.data flash access)
            AccessLocked = 0x35, // command rejected because of locking state (resource not available in this state)
            ResourceOrFunctionNotAvailable = 0x36, //The command was recognized and syntax was correct, but the command cannot be processed

        }

        public struct CcpAddress
        {
            public uint address;
            public byte EXT_addr;
            public bool big_endian;
        }

        public struct CcpSlave
        {
            public ushort slave_station_addr;
            public uint tester_ID;
            public uint slave_ID;
            public uint slave_baudrate;
            public byte identification_length;
            public byte slave_datatype;
            public byte ressource_mask;
            public byte protection_mask;
            public byte[] identification_hex;
            public string identification_str;
            public bool isconnected;
        }

        public struct CcpSlaveCommand
        {
            public byte command;
            public byte ctr;
            public byte[] data;
        }

        /// <summary>
        /// Filled from the reply frame by SendAndReceiveMessage. data always holds five bytes
        /// there.
        /// </summary>
        public struct CcpSlaveResponse
        {
            public byte response;
            public byte commandReturnCode;
            public byte ctr;
            public byte[] data;
        }

        public enum Parameter : uint
        {
            BAUDRATE = 0x00000000,
            MTA_ENDIANESS = 0x00000001,
            DATA_ENDIANESS = 0x00000002,
            READ_PAYLOADSIZE = 0x00000003,
            WRITE_PAYLOADSIZE = 0x00000004,
            EXT_ADDR = 0x00000005,
        }

        private CcpSlave myCCP_slave;
        /// <summary>
        /// Static, so every instance shares this command buffer and its counter. Commands from two
        /// instances therefore draw from one CTR sequence.
        /// </summary>
        private static CcpSlaveCommand myCCP_slaveCommand;
        private CcpSlaveResponse myCCP_slaveResponse;
        private byte _busNumber;

        public class CcpSlaveIdentificationInfo
        {
            public byte LengthOfSlaveDeviceId { get; set; }
            public byte DataTypeSlaveId { get; set; }
            public byte ResourceAvailabilityMask { get; set; }
            public byte ResourceProtectionMask { get; set; }
        }

        private double Timeout { get; set; }

        private static uint MAX_BYTES_PER_BULK_FRAME = 2000;

        private CcpXcpError CcpError { get; set; } = new CcpXcpError();
        /// <summary>
        /// Defaults: bus 0, 1000000 baud, payload 5 bytes, big endian, address extension 0.
        /// </summary>
        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId)
           : this(stationAddress, testerTxID, EcuTxId, 0x00, 1000000, 5, true, 0x00)
        {

        }

        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId, byte busNumber)
           : this(stationAddress, testerTxID, EcuTxId, busNumber, 1000000, 5, true, 0x00)
        {

        }

        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId, byte busNumber, uint baudrate)
           : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, 5, true, 0x00)
        {

        }

        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize)
           : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, FramePayloadSize, true, 0x00)
        {

        }

        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize, bool isBigEndian)
           : this(stationAddress, testerTxID, EcuTxId, busNumber, baudrate, FramePayloadSize, isBigEndian, 0x00)
        {

        }

        public CanCalibrationProtocol(ushort stationAddress, uint testerTxID, uint EcuTxId, byte busNumber, uint baudrate, byte FramePayloadSize, bool isBigEndian, byte extAddr)
        {
            myCCP_slave.slave_station_addr = stationAddress;
            myCCP_slave.tester_ID = testerTxID;
            myCCP_slave.slave_ID = EcuTxId;
            _busNumber = busNumber;
            // Only stored here; nothing in this constructor configures the bus.
            myCCP_slave.slave_baudrate = baudrate;
            _extAddr = extAddr;
            // One payload size serves both reading and writing. Both must stay at 5 or below for
            // the frame layouts built here.
            _readFramePayloadSize = FramePayloadSize;
            _writeFramePayloadSize = FramePayloadSize;
            // One flag sets both address and data endianness. SetAddressEndianess and
            // SetDataEndianess change them separately.
            _isBigEndianMainAddress = isBigEndian;
            _isBigEndianData = isBigEndian;
        }


        public string GetErrorDescription()
        {
            // SlaveProtocolError appends the named CCP code, or the hex value when CcpErrorCode
            // has no name for it. CommunicationError returns the text stored when the error
            // happened.
            switch (CcpError.ErrorType)
            {
                case CcpXcpError.ErrorCategory.Uninitialized:
                    CcpError.Description = "System and/or hardware is not initialized properly";
                    break;
                case CcpXcpError.ErrorCategory.CommunicationError:
                    return CcpError.Description;
                case CcpXcpError.ErrorCategory.SlaveProtocolError:
                    if (Enum.IsDefined(typeof(CcpErrorCode), CcpError.ErrorCode))
                        CcpError.Description = CcpError.Description + Environment.NewLine + "CCP Error Code: " +
                                               (CcpErrorCode)CcpError.ErrorCode;
                    else
                        CcpError.Description = CcpError.Description + Environment.NewLine + "Unknown CCP Error Code: " +
                                               CcpError.ErrorCode.ToString("X4");
                    break;
            }

            return CcpError.Description;
        }

        public int GetErrorCode()
        {
            return -1;
        }

        private string GetCmdReturnCodeDescr(byte err_code)
        {
            return null;
        }
        public void SetCommandCounter(byte counter)
        {
            myCCP_slaveCommand.ctr = counter;
        }

        public void SetTxExtAddr(byte extAddr)
        {
            _extAddr = extAddr; ;
        }
        public void SetAddressEndianess(bool isBigEndian)
        {
            _isBigEndianMainAddress = isBigEndian;
        }

        public void SetDataEndianess(bool isBigEndian)
        {
            _isBigEndianData = isBigEndian;
        }

        /// <summary>
        /// The flag is static, so switching it here changes the read and write path for every
        /// instance.
        /// </summary>
        public void UseHardwareAcceleration(bool UseHardwareAcceleration)
        {
            _UseHardwareAcceleration = UseHardwareAcceleration;
        }

        public uint SetFilterAndBaudrate(uint baudrate)
        {
            // A refused baud rate throws rather than returning a code. The return value is the
            // result of the filter call.
            if (IsoTp.SetConfiguration(IsoTp.Parameter.BaudRate, baudrate) != 0)
                throw new Exception("Unable to set IsoTp baudrate");
            return CAN.SetFilter(uint.MaxValue, myCCP_slave.tester_ID, false, _busNumber);
        }

        private bool SendAndReceiveMessage()
        {
            CcpError.Command = myCCP_slaveCommand.command;
            CanMessage txFrame = new CanMessage();
            //Send the commands
            txFrame.Identifier = myCCP_slave.tester_ID;
            txFrame.Payload = new byte[8];
            txFrame.Payload[0] = myCCP_slaveCommand.command;
            txFrame.Payload[1] = myCCP_slaveCommand.ctr;
            // data fills bytes 2 to 7, so it may hold at most 6 bytes; a longer array makes
            // Array.Copy throw ArgumentException. Unused bytes stay zero.
            Array.Copy(myCCP_slaveCommand.data, 0, txFrame.Payload, 2, myCCP_slaveCommand.data.Length);

            if (CAN.SendMessage(txFrame, 7, _busNumber) != 0)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.CommunicationError;
                CcpError.Description = CAN.ErrorDescription + "\nFunction: " + CcpError.Function;
                return false;
            }

            //Read back the response
            CanMessage rxFrame;
            // Timeout is a double and is truncated here.
            if (CAN.ReadMessage(out rxFrame, (uint)Timeout, _busNumber) != 0)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.CommunicationError;
                CcpError.Description = CAN.ErrorDescription + "\nFunction: " + CcpError.Function;
                return false;
            }

            // A frame with another identifier fails the command; it is not skipped while waiting.
            if (rxFrame.Identifier != myCCP_slave.slave_ID)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.WrongResponse;
                CcpError.Description = $@"Expecting response identifier 0x{myCCP_slave.slave_ID:X} " +
                                       $@"but received identifier 0x{rxFrame.Identifier:X}" + $@"for function {CcpError.Function}";
                return false;
            }

            if (rxFrame.Payload.Length != 8)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                return false;
            }

            // Reply layout: byte 0 is the packet id, byte 1 the return code, byte 2 the echoed
            // counter and bytes 3 to 7 the data. After this, data always holds exactly five bytes.
            myCCP_slaveResponse.response = rxFrame.Payload[0];
            myCCP_slaveResponse.commandReturnCode = rxFrame.Payload[1];
            myCCP_slaveResponse.ctr = rxFrame.Payload[2];
            myCCP_slaveResponse.data = new byte[5];
            Array.Copy(rxFrame.Payload, 3, myCCP_slaveResponse.data, 0, 5);

            // A different counter means the reply belongs to another command.
            if (myCCP_slaveResponse.ctr != myCCP_slaveCommand.ctr)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = String.Format("Expected CTR = {0} rcv {1}", myCCP_slaveCommand.ctr, myCCP_slaveResponse.ctr) + "\nFunction: " + CcpError.Function;
                return false;
            }
            if (myCCP_slaveResponse.commandReturnCode != 0x00)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.SlaveProtocolError;
                CcpError.ErrorCode = myCCP_slaveResponse.commandReturnCode;
                return false;
            }
            // The counter advances only after a fully accepted reply. A failed command leaves it
            // unchanged, so the next command reuses the same CTR.
            myCCP_slaveCommand.ctr++;
            return true;
        }

        private void SetPerformanceParameters(string func, bool clearBuffers, double tout)
        {
            // A fresh error object for each command, so GetErrorDescription reports only the
            // latest one.
            CcpError = new CcpXcpError
            {
                Function = func
            };
            // Clearing both buffers drops leftover frames, so an old reply is not read as the
            // answer to this command.
            if (clearBuffers)
            {
                CAN.ClearRxBuffer(_busNumber);
                CAN.ClearTxBuffer(_busNumber);
            }
            Timeout = tout;
        }
        /// <summary>
        /// This function issues the connect command.
        /// </summary>
        /// <returns></returns>
        public bool Connect()
        {
            SetPerformanceParameters("CCP_Connect", true, 50000);
            myCCP_slaveCommand.command = 0x01;
            myCCP_slaveCommand.ctr = 0;
            // The station address goes low byte first, whatever the endianness flags say: 0x1234
            // is sent as 34 12. The counter restarts at 0 for the new session.
            myCCP_slaveCommand.data = new byte[2] { (byte)(myCCP_slave.slave_station_addr & 0x00FF), (byte)((myCCP_slave.slave_station_addr & 0xFF00) >> 8) };
            myCCP_slave.isconnected = SendAndReceiveMessage();
            return myCCP_slave.isconnected;
        }
        /// <summary>
        /// This function issues the disconnect command.
        /// </summary>
        /// <param name="disconnectionMode"></param>
        /// <returns></returns>
        public bool Disconnect(byte disconnectionMode = 0x01)
        {
            SetPerformanceParameters("CCP_Disconnect", true, 50000);
            myCCP_slaveCommand.command = 0x07;
            // The mode, a zero byte, then the station address low byte first, as in Connect.
            myCCP_slaveCommand.data = new byte[4] { disconnectionMode, 0x00, (byte)(myCCP_slave.slave_station_addr & 0x00FF), (byte)((myCCP_slave.slave_station_addr & 0xFF00) >> 8) };
            if (SendAndReceiveMessage())
                myCCP_slave.isconnected = false;
            // Also true when the exchange fails but no connection was recorded before.
            return (myCCP_slave.isconnected == false);
        }
        /// <summary>
        /// This function retrieve the CCP Version.
        /// </summary>
        /// <param name="ccpVersion"> the version as major.minor ex. 1.02 </param>
        /// <returns></returns>
        public bool GetCcpVersion(out string ccpVersion)
        {
            SetPerformanceParameters("CCP_GetVersion", true, 50000);
            ccpVersion = "0.0";
            myCCP_slaveCommand.command = 0x1B;
            myCCP_slaveCommand.data = new byte[2] { 0x02, 0x01 };
            if (!SendAndReceiveMessage())
                return false;
            // Major as a plain decimal, minor as two digits: reply bytes 2 and 1 give "2.01".
            ccpVersion = string.Format("{0:D}.{1:D2}", myCCP_slaveResponse.data[0], myCCP_slaveResponse.data[1]);
            return true;
        }
        /// <summary>
        /// This function exchanges the identity of the tester and the slave.
        /// </summary>
        /// <param name="slaveIdentificationInfo"></param>
        /// <returns></returns>
        public bool ExchangeId(out CcpSlaveIdentificationInfo slaveIdentificationInfo)
        {
            SetPerformanceParameters("CCP_ExchangeId", true, 50000);
            slaveIdentificationInfo = new CcpSlaveIdentificationInfo();
            myCCP_slaveCommand.command = 0x17;
            myCCP_slaveCommand.data = new byte[1] { 0x00 };
            if (!SendAndReceiveMessage())
                return false;
            if (myCCP_slaveResponse.data.Length < 4)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = String.Format("Invalid number of identification data returned");
                return false;
            }
            slaveIdentificationInfo.LengthOfSlaveDeviceId = myCCP_slaveResponse.data[0];
            slaveIdentificationInfo.DataTypeSlaveId = myCCP_slaveResponse.data[1];
            slaveIdentificationInfo.ResourceAvailabilityMask = myCCP_slaveResponse.data[2];
            slaveIdentificationInfo.ResourceProtectionMask = myCCP_slaveResponse.data[3];
            return true;
        }
        /// <summary>
        /// GetSeed is used to request and retrieve the seed from the ECU that matches the resource-type.
        /// The seed is used to calculate the key in order to unlock the permission to a specific resource type.
        /// </summary>
        /// <param name="ressourceMask"> one byte (bit mask) selects the resource </param>
        /// <param name="protectionStatus"> the current protection status for the selected resource. </param>
        /// <param name="seed"> the bytes of the seed. </param>
        /// <returns></returns>
        public bool GetSeed(byte ressourceMask, out byte protectionStatus, out byte[] seed)
        {
            SetPerformanceParameters("CCP_GetSeed", true, 50000);
            seed = new byte[4];
            protectionStatus = 0;
            myCCP_slaveCommand.command = 0x12;
            myCCP_slaveCommand.data = new byte[1] { ressourceMask };
            if (!SendAndReceiveMessage())
                return false;
            if (myCCP_slaveResponse.data.Length != 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = String.Format("Invalid number of bytes returned");
                return false;
            }
            // Byte 0 of the reply data is the protection status, and bytes 1 to 4 are the seed.
            protectionStatus = myCCP_slaveResponse.data[0];
            seed[0] = myCCP_slaveResponse.data[1];
            seed[1] = myCCP_slaveResponse.data[2];
            seed[2] = myCCP_slaveResponse.data[3];
            seed[3] = myCCP_slaveResponse.data[4];
            return true;
        }
        /// <summary>
        /// UNLOCK is used to unlock the privileges to a specific resource. PROGRAM and ERASE are regarded as specific resources.
        /// UNLOCK uses the key calculated from the seed returned by GET_SEED.Memory protection for a resource must be unlocked before program or erase of the corresponding section can be performed
        /// </summary>
        /// <param name="key"></param>
        /// <param name="privilegeStatus"></param>
        /// <returns></returns>
        public bool Unlock(byte[] key, out byte privilegeStatus)
        {
            SetPerformanceParameters("CCP_Unlock", true, 50000);
            privilegeStatus = 0;
            myCCP_slaveCommand.command = 0x13;
            // The key is copied, so later changes to the caller's array do not reach the frame.
            // More than 6 key bytes make the send throw.
            myCCP_slaveCommand.data = key.ToArray();
            if (!SendAndReceiveMessage())
                return false;
            if (myCCP_slaveResponse.data.Length < 1)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = String.Format("Invalid number of bytes returned");
                return false;
            }
            privilegeStatus = myCCP_slaveResponse.data[0];
            return true;
        }
        /// <summary>
        /// Upload 1-5 bytes of data taken from MTA 0 to master. After SHORT_UP, MTA 0 is incremented by MTA.
        /// </summary>
        /// <param name="memoryAddress"> 32-bit address to which the data is to be written. Inverted Byte Sequence for big endian
        /// Little Endian  Intel B3 B2 B1 B0
        /// Big Endian     Moto B0 B1 B2 B3 
        /// </param>
        /// <param name="memorySize">  size of data block to be uploaded (in bytes)
        /// 1-6 1 for S12, else 5
        /// </param>
        /// <param name="dataRecord"> Memory address of the location where the uploaded data is stored in PC</param>
        /// <returns></returns>
        public bool ShortUpload(uint memoryAddress, byte memorySize, out byte[] dataRecord)
        {
            SetPerformanceParameters("CCP_ShortUpload", true, 50000);
            dataRecord = new byte[0];
            // Sizes 0 to 5 pass, and 0 gives an empty record. Five bytes is the most one reply
            // carries.
            if (memorySize > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Memory size must be different from {memorySize} and less than 6 bytes");
                return false;
            }
            myCCP_slaveCommand.command = 0x0F;
            // The address bytes follow the address endianness flag. Example for 0x12345678: big
            // endian sends 12 34 56 78, little endian sends 78 56 34 12.
            myCCP_slaveCommand.data = new byte[6]
            {
                memorySize, _extAddr,
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 24 : 0)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 16 : 8)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 8 : 16)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 0 : 24)),
            };
            if (!SendAndReceiveMessage())
                return false;
            try
            {
                dataRecord = new byte[memorySize];
                Array.Copy(myCCP_slaveResponse.data, 0, dataRecord, 0, dataRecord.Length);
            }
            catch (Exception)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Posicionate the ECU memory containing the code. Load the MTA with a memory address 
        /// </summary>
        /// <param name="memoryAddress"> 32-bit address to be loaded into MTA. Inverted Byte Sequence for big endian
        /// Little Endian  Intel B3 B2 B1 B0
        /// Big Endian     Moto B0 B1 B2 B3 </param>
        /// <param name="mtaNumber"> set MTA number (0 or 1) the value 0 must be always specified. MTA 1 only substituted by 0 </param>
        /// <param name="addressExtension"></param>
        /// <returns></returns>
        public bool SetMta(uint memoryAddress, byte mtaNumber = 0x00, byte addressExtension = 0x00)
        {
            SetPerformanceParameters("CCP_SetMta", true, 50000);
            myCCP_slaveCommand.command = 0x02;
            // Same address byte order as ShortUpload. The extension comes from the argument, not
            // from _extAddr.
            myCCP_slaveCommand.data = new byte[6]
            {
                mtaNumber, addressExtension,
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 24 : 0)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 16 : 8)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 8 : 16)),
                (byte)(memoryAddress >> (_isBigEndianMainAddress ? 0 : 24))
            };
            return SendAndReceiveMessage();
        }
        /// <summary>
        ///  Upload up to 5 bytes of data to the master from the slave. 
        /// </summary>
        /// <param name="memorySize">amount of data to be uploaded (in bytes)
        /// S12 1.
        /// Others: 5
        /// </param>
        /// <param name="dataRecord"> Memory address of the location where the uploaded data is stored in PC</param>
        /// <returns></returns>
        public bool Upload(byte memorySize, out byte[] dataRecord)
        {
            SetPerformanceParameters("CCP_Upload", true, 50000);
            dataRecord = new byte[0];
            // Same limit as ShortUpload: 0 to 5 bytes, read from MTA 0.
            if (memorySize > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Negative Number, O or more than 5 bytes is not permitted");
                return false;
            }
            myCCP_slaveCommand.command = 0x04;
            myCCP_slaveCommand.data = new byte[1] { memorySize };
            if (!SendAndReceiveMessage())
                return false;
            try
            {
                dataRecord = new byte[memorySize];
                Array.Copy(myCCP_slaveResponse.data, 0, dataRecord, 0, dataRecord.Length);
            }
            catch (Exception)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                return false;
            }
            return true;
        }
        /// <summary>
        /// Download up to 5 bytes of data to the slave from the master.
        /// </summary>
        /// <param name="data"> data to be transferd to master </param>
        /// <returns></returns>
        public bool Download(byte[] data)
        {
            SetPerformanceParameters("CCP_Download", true, 50000);
            if (data.Length > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Negative Number, O or more than 5 bytes is not permitted");
                return false;
            }
            myCCP_slaveCommand.command = 0x03;
            myCCP_slaveCommand.data = new byte[data.Length + 1];
            // The length byte comes first, then up to 5 data bytes, filling the six data positions
            // of the frame.
            myCCP_slaveCommand.data[0] = (byte)data.Length;
            Array.Copy(data, 0, myCCP_slaveCommand.data, 1, data.Length);
            return SendAndReceiveMessage();
        }
        public bool Download_6(byte[] data)
        {
            SetPerformanceParameters("CCP_Download_6", true, 50000);
            if (data.Length != 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Empty packet { data.Length} or no exactly  6 bytes not permitted");
                return false;
            }
            myCCP_slaveCommand.command = 0x23;
            // Exactly six bytes and no length byte, filling bytes 2 to 7 of the frame.
            myCCP_slaveCommand.data = data.ToArray();
            return SendAndReceiveMessage();
        }

        /// <summary>
        /// Programs 1-5 bytes of data at loaded MTA 0 to the slave. 
        /// After PROGRAM, MTA 0 is incremented by the number of bytes programmed. 
        /// Based on the status of the STUDIO_S bit (CONNECT response), a Signed/Unsigned check is performed, 
        /// and the size of program data must be compatible with the element size.
        /// </summary>
        /// <param name="data">A data block of up to 5 bytes which is to be programmed at the address specified by the MTA Different 8, 16, 32 bit variables can be selected</param>
        /// <returns></returns>
        public bool Program(byte[] data)
        {
            SetPerformanceParameters("CCP_Program", true, 50000);
            if (data.Length > 5)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Negative Number, O or more than 5 bytes is not permitted");
                return false;
            }
            myCCP_slaveCommand.command = 0x18;
            myCCP_slaveCommand.data = new byte[data.Length + 1];
            // The length byte comes first, then up to 5 bytes, as in Download.
            myCCP_slaveCommand.data[0] = (byte)data.Length;
            Array.Copy(data, 0, myCCP_slaveCommand.data, 1, data.Length);
            return SendAndReceiveMessage();
        }

        /// <summary>
        /// Programs 6 bytes of data at loaded MTA 0 to the slave. 
        /// After PROGRAM, MTA 0 is incremented by the number of bytes programmed. 
        /// Based on the status of the STUDIO_S bit (CONNECT response), a Signed/Unsigned check is performed, 
        /// and the size of program data must be compatible with the element size.
        /// </summary>
        /// <param name="data">A data block of 6 bytes which is to be programmed at the address specified by the MTA Different 8, 16, 32 bit variables can be selected</param>
        /// <returns></returns>
        public bool Program_6(byte[] data)
        {
            SetPerformanceParameters("CCP_Program_6", true, 50000);
            if (data.Length != 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Empty packet { data.Length} or no exactly  6 bytes not permitted");
                return false;
            }
            myCCP_slaveCommand.command = 0x22;
            myCCP_slaveCommand.data = data.ToArray();
            return SendAndReceiveMessage();
        }

        /// <summary>
        /// Request checksum computation over address range starting at MTA0. 
        /// The block size is memorySize.
        /// </summary>
        /// <param name="memorySize"> The block size over which the address values are present. </param>
        /// <param name="checksumData"> Should always contain at least two bytes of data. Based on the CHECKSUM_TYPE bytes, x number of checksum bytes may be available. To check the actual number of checksum size bytes available, look for the Byte count.</param>
        /// <returns></returns>
        public bool BuildChecksum(uint memorySize, out byte[] checksumData)
        {
            SetPerformanceParameters("CCP_BuildChecksum", true, 50000);
            checksumData = new byte[0];
            myCCP_slaveCommand.command = 0x0E;
            // The size follows the data endianness flag, not the address one.
            myCCP_slaveCommand.data = new byte[4]
            {
                (byte)(memorySize >> (_isBigEndianData ? 24 : 0)),
                (byte)(memorySize >> (_isBigEndianData ? 16 : 8)),
                (byte)(memorySize >> (_isBigEndianData ? 8 : 16)),
                (byte)(memorySize >> (_isBigEndianData ? 0 : 24))
            };
            if (!SendAndReceiveMessage())
                return false;
            if (myCCP_slaveResponse.data.Length < 2)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = String.Format($"Insufficent number of return bytes");
                return false;
            }
            try
            {
                // data[0] is the checksum byte count and the checksum follows from data[1]. A
                // count above 4 reads past the five reply bytes; the copy throws and the result is
                // reported as ErroneousParameter.
                checksumData = new byte[myCCP_slaveResponse.data[0]];
                Array.Copy(myCCP_slaveResponse.data, 1, checksumData, 0, checksumData.Length);
            }
            catch (Exception)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Command is used to perform a target specific memory clearing routine. 
        /// </summary>
        /// <param name="memorySize"> the size parameter</param>
        /// <returns></returns>
        public bool ClearMemory(uint memorySize)
        {
            SetPerformanceParameters("CCP_ClearMemory", true, 50000);
            myCCP_slaveCommand.command = 0x10;
            myCCP_slaveCommand.data = new byte[4]
            {
                (byte)(memorySize >> (_isBigEndianData ? 24 : 0)),
                (byte)(memorySize >> (_isBigEndianData ? 16 : 8)),
                (byte)(memorySize >> (_isBigEndianData ? 8 : 16)),
                (byte)(memorySize >> (_isBigEndianData ? 0 : 24))
            };
            return SendAndReceiveMessage();
        }

        /// <summary>
        /// Custom command method for using user specific function from ECU
        /// </summary>
        /// <param name="commandCode"> function code as send in command </param>
        /// <param name="commandPayload"> data to exchange </param>
        /// <param name="commandResponse"> function response as received in response </param>
        /// <param name="customTimeOut"> timeout time to wait, default 10s </param>
        /// <returns></returns>
        public bool CustomCommand(byte commandCode, byte[] commandPayload, out byte[] commandResponse, uint customTimeout= 10000)
        {
            commandResponse = new byte[0];
            // The given timeout is used directly. The default 10000 is lower than the 50000 used
            // by the built-in commands.
            SetPerformanceParameters("CCP_CustomCommand_" + commandCode.ToString("X2") + "h", true, customTimeout);

            if (commandPayload.Length > 6)
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = String.Format($"Empty packet { commandPayload.Length} is not permitted");
                return false;
            }

            //Build the frame
            myCCP_slaveCommand.command = commandCode; 
            // Stored as given, not copied. At most 6 bytes fit the frame.
            myCCP_slaveCommand.data = commandPayload; 

            if(!SendAndReceiveMessage())
                return false;

            // All five reply data bytes are returned; the command itself decides how many carry
            // meaning.
            commandResponse = myCCP_slaveResponse.data.ToArray(); 

            return true;
        }

        /// <summary>
        /// Upload up to 5/6 bytes of data to the master from the slave. 
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="size">No. of bytes to read from the ECU</param>
        /// <param name="dataFromEcu">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <returns></returns>
        public uint ReadRange(uint startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU,
                              BackgroundWorker bw = null,
                              uint rx_timeout =1000
            )
        {
            // Chooses between batched frames and one command per chunk. The static flag applies to
            // all instances.
            if (_UseHardwareAcceleration)
                return ReadRange_Accelareted(startAddress, method, size, out dataFromECU, bw, rx_timeout);
            else
                return ReadRange_Standard(startAddress, method, size, out dataFromECU, bw, rx_timeout);
        }

        /// <summary>
        /// Upload up to 5/6 bytes of data to the master from the slave. 
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="endAddress">End Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="dataFromEcu">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <returns></returns>
        public uint ReadRange(uint startAddress, uint endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = 1000)
        {
            if (_UseHardwareAcceleration)
            {
                SetPerformanceParameters("CCP_ReadRange", true, rx_timeout);
                return ReadRange_Accelareted(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
            }
            SetPerformanceParameters("CCP_ReadRange", true, rx_timeout);
            return ReadRange_Standard(startAddress, endAddress, method, out dataFromECU, bw, rx_timeout);
        }

        /// <summary>
        /// New! Upload up to 5/6 bytes of data to the master from the slave. 
        /// Hw accelerate.
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="size">No. of bytes to read from the ECU</param>
        /// <param name="dataFromEcu">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <returns></returns>
        private uint ReadRange_Accelareted(uint startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = 1000)
        {
            if (size == 0)
            {
                dataFromECU = new byte[0];
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = string.Format("Read size '0' not permitted");
                return 5;
            }

            // The end address is inclusive. Example: start 0x1000 and size 16 give end 0x100F.
            // Size 0 is refused above because the end would fall before the start.
            uint _endAddress = startAddress + size - 1;
            return ReadRange_Accelareted(startAddress, _endAddress, method, out dataFromECU, bw, rx_timeout);
        }

        /// <summary>
        /// New! Upload up to 5/6 bytes of data to the master from the slave. 
        /// Hw accelerate.
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="endAddress">End Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="dataFromECU">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <param name="rx_timeout"></param>
        /// <returns></returns>
        private uint ReadRange_Accelareted(uint startAddress, uint endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = 5000)
        {
            uint _startAddress = startAddress;
            CanMessage[] txFrames;
            List<byte> allData = new List<byte>();
            uint progress = 0;
            uint rx_buffer = startAddress;
            uint exchangeResult = 0;
            dataFromECU = new byte[0];
            // UPLOAD reads from MTA 0, so the pointer is loaded first, while SHORTUP frames carry
            // the address themselves. SetMta is called with address extension 0 here, not
            // _extAddr.
            if (method == ReadRangeMethod.UPLOAD)
            {
                // UPLOAD based needs set MTA 0
                if (!SetMta(startAddress))
                    return 1;
            }

            // SetMta ran its own setup with a 50000 timeout and a new error object. This call must
            // follow it to restore rx_timeout and clear the buffers before the batch.
            SetPerformanceParameters("CCP_ReadRange", true, rx_timeout);
            byte[] ta = { 0xFF, 0x00 };
            byte[] tb = { 0xFF, 0xFF };
            MultiTxCheckRx multiTxCheckRX = new MultiTxCheckRx(ta, tb, CAN.WaitAndCheckRxJudgement.RxAllTheSame, _busNumber);
            multiTxCheckRX.Prepare();
            while (startAddress <= endAddress)
            {
                CreateBuilkFrames(out txFrames, ref startAddress, endAddress, method);
                CanMessage[] rxFrames;
                exchangeResult = multiTxCheckRX.DoExchange(txFrames, out rxFrames);
                if (exchangeResult != 0)
                {
                    CcpError.ErrorType = CcpXcpError.ErrorCategory.CommunicationError;
                    CcpError.Description = multiTxCheckRX.GetLastError();
                    // Result 3 means the slave answered with an error, and its return code is byte
                    // 1 of the last received frame. Other non-zero results stay communication
                    // errors and are passed back as they are.
                    if (exchangeResult == 3)
                    {
                        CcpError.ErrorType = CcpXcpError.ErrorCategory.SlaveProtocolError;
                        // An unnamed code prints in four hex digits, for example 0x3F as "003F".
                        var error_code = rxFrames[rxFrames.Length - 1].Payload[1];
                        if (Enum.IsDefined(typeof(CcpErrorCode), error_code))
                            CcpError.Description = CcpError.Description + Environment.NewLine + "CCP Error Code: " +
                                                   (CcpErrorCode)error_code;
                        else
                            CcpError.Description = CcpError.Description + Environment.NewLine + "Unknown CCP Error Code: " +
                                                   error_code.ToString("X4");
                    }
                    return exchangeResult;
                }
                // Progress is scaled to 0..90. Example: range 0 to 999 with 500 bytes read gives
                // 500 * 90 / 1000 = 45.
                progress = (uint)((startAddress - _startAddress) * 90) / (uint)(endAddress - _startAddress + 1);
                if (bw != null)
                    bw.ReportProgress((int)progress);
                FillUpBytesArray(allData, ref rx_buffer, endAddress, rxFrames);
            }

            dataFromECU = allData.ToArray();
            return 0;
        }

        /// <summary>
        /// New! Upload up to 5/6 bytes of data to the master from the slave. 
        /// Non Hw accelerate.
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="size">No. of bytes to read from the ECU</param>
        /// <param name="dataFromEcu">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <param name="rx_timeout"></param>
        /// <returns></returns>
        private uint ReadRange_Standard(uint startAddress, ReadRangeMethod method, uint size, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = 1000)
        {
            if (size == 0)
            {
                dataFromECU = new byte[0];
                CcpError.ErrorType = CcpXcpError.ErrorCategory.ErroneousParameter;
                CcpError.Description = string.Format("Read size '0' not permitted");
                return 5;
            }
            // The end address is inclusive, as in the accelerated path: start 0x1000 and size 16
            // give 0x100F.
            uint _endAddress = startAddress + size - 1;
            return ReadRange_Standard(startAddress, _endAddress, method, out dataFromECU, bw, rx_timeout);
        }

        /// <summary>
        /// New! Upload up to 5/6 bytes of data to the master from the slave. 
        /// Non Hw accelerate.
        /// </summary>
        /// <param name="startAddress">Memory address of calibration section on the ECU </param>
        /// <param name="endAddress">End Memory address of calibration section on the ECU </param>
        /// <param name="method">Read method</param>
        /// <param name="dataFromECU">Memory address of the location where the uploaded data is stored in PC</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <param name="rx_timeout"></param>
        /// <returns></returns>
        private uint ReadRange_Standard(uint startAddress, uint endAddress, ReadRangeMethod method, out byte[] dataFromECU, BackgroundWorker bw = null, uint rx_timeout = 1000)
        {
            uint _startAddress = startAddress;
            uint _n = _readFramePayloadSize;
            uint progressPercent = 0;
            dataFromECU = new byte[0];
            if (method == ReadRangeMethod.UPLOAD)
            {
                // UPLOAD based needs set MTA 0
                if (!SetMta(startAddress))
                    return 1;
            }

            SetPerformanceParameters("CCP_ReadRange", true, rx_timeout);

            byte[] fromECU;
            List<byte> allData = new List<byte>();
            while (startAddress <= endAddress)
            {
                //Last one can be shorter than the payload size
                if ((endAddress - startAddress) < _n)
                    _n = endAddress - startAddress + 1;
                if (method == ReadRangeMethod.UPLOAD)
                {
                    if (!Upload((byte)_n, out fromECU))
                        return 1;
                }
                else
                {
                    if (!ShortUpload(startAddress, (byte)_n, out fromECU))
                        return 1;
                }
                // Sleeps only when the delay exceeds 95 ms, so the default 0 never pauses.
                if (_delay > 95) Thread.Sleep(_delay);
                startAddress += _n;
                // Same scaling as the accelerated path: 10 of 20 bytes read gives 10 * 90 / 20 =
                // 45.
                progressPercent = (uint)((startAddress - _startAddress) * 90) / (uint)(endAddress - _startAddress + 1);
                if (bw != null)
                    bw.ReportProgress((int)progressPercent);
                allData.AddRange(fromECU);
            }

            dataFromECU = allData.ToArray();
            return 0;
        }
        /// <summary>
        /// create frames for bulk reading
        /// </summary>
        /// <param name="txFrames"> generated frames </param>
        /// <param name="startAddress"> from memory address </param>
        /// <param name="endAddress"> to memory address (incl.) </param>
        /// <param name="readMethod"> read method Upload or Short Up </param>
        private void CreateBuilkFrames(out CanMessage[] txFrames, ref uint startAddress, uint endAddress, ReadRangeMethod readMethod)
        {
            txFrames = new CanMessage[0];

            List<CanMessage> localtxFrames = new List<CanMessage>();

            byte _n = _readFramePayloadSize;

            CanMessage txFrame;

            // At most MAX_BYTES_PER_BULK_FRAME (2000) frames per batch. startAddress advances by
            // reference, so the caller's next batch continues where this one stopped.
            for (uint seq = 0; seq < MAX_BYTES_PER_BULK_FRAME; seq += 1)
            {
                // The last frame shrinks to the bytes that remain. Example: payload 5 and range
                // 0x100 to 0x10B give frames at 0x100 (5), 0x105 (5) and 0x10A (2).
                if ((endAddress - startAddress) < _n)
                    _n = (byte)(endAddress - startAddress + 1);

                txFrame = new CanMessage();
                txFrame.Payload = new byte[8];
                txFrame.Identifier = myCCP_slave.tester_ID;
                txFrame.Payload[0] = (byte)readMethod;
                // Every frame takes its own counter value, so one batch uses consecutive CTRs. The
                // shared counter is left one past the last frame.
                txFrame.Payload[1] = myCCP_slaveCommand.ctr++;
                txFrame.Payload[2] = _n;
                txFrame.Payload[3] = _extAddr;
                //frame transmitted according to specification
                txFrame.Payload[4] = (byte)(startAddress >> (_isBigEndianMainAddress ? 24 : 0));
                txFrame.Payload[5] = (byte)(startAddress >> (_isBigEndianMainAddress ? 16 : 8));
                txFrame.Payload[6] = (byte)(startAddress >> (_isBigEndianMainAddress ? 8 : 16));
                txFrame.Payload[7] = (byte)(startAddress >> (_isBigEndianMainAddress ? 0 : 24));

                startAddress += (uint)_n;


                localtxFrames.Add(txFrame);

                if (startAddress > endAddress)
                    break;
            }
            txFrames = localtxFrames.ToArray();
        }

        /// <summary>
        /// fill up bytes array from responses
        /// </summary>
        /// <param name="allData"> return byte list  </param>
        /// <param name="rx_buffer"> startAddress for return data </param>
        /// <param name="rxFrames"> responses from ECU </param>
        private void FillUpBytesArray(List<byte> allData, ref uint rx_buffer, uint endAddress, CanMessage[] rxFrames)
        {
            for (int i = 0; i < rxFrames.Length; i++)
            {
                for (uint j = 0; j < _readFramePayloadSize; j++)
                {
                    // Reply data starts at byte 3, so _readFramePayloadSize must stay at 5 or
                    // below or the index passes the 8-byte payload. Replies are consumed in the
                    // order the frames were built.
                    allData.Add(rxFrames[i].Payload[3 + (int)j]);
                    rx_buffer++;
                    // Only the last frame of the range is short. The loop stops after the
                    // requested bytes so that filler bytes beyond endAddress are not kept.
                    if (rx_buffer > endAddress)
                        break;
                }
            }
        }

        /// <summary>
        /// Copy datafrom a pc buffer to a Ecu Memory Start Address
        /// </summary>
        /// <param name="startAddress">destination memory start address</param>
        /// <param name="data">data buffer to transfer to ECU</param>
        /// <param name="method">Write method</param>
        /// <param name="bw">The background worker, can be null</param>
        /// <returns></returns>
        public uint WriteRange(uint startAddress, byte[] data, WriteRangeMethod method, BackgroundWorker bw = null, uint rx_timeout = 1000)
        {
            // Null or empty data is refused before SetMta, so nothing is sent to the slave.
            if ((data == null) || (data.Length == 0))
            {
                CcpError.ErrorType = CcpXcpError.ErrorCategory.UnExpectedProtocolError;
                CcpError.Description = $"Refusing to write in slave memory null or empty data";
                return 1;
            }
            if (_UseHardwareAcceleration)
                return WriteRange_Accelareted(startAddress, data, method, bw, rx_timeout);
            return WriteRange_Standard(startAddress, data, method, bw, rx_timeout);
        }
        private uint WriteRange_Accelareted(uint startAddress, byte[] data, WriteRangeMethod bf_command, BackgroundWorker bw = null, uint tm_out = 1000)
        {
            CanMessage[] _txFrames;
            uint _byte_counter = 0;
            uint progress = 0;
            uint exchangeResult = 0;
            // Writes always go to MTA 0, so the pointer is loaded before any frame is sent. Its
            // address extension is the default 0.
            if (!SetMta(startAddress))
                return 1;
            // Must come after SetMta for the same reason as in reading: SetMta left the timeout at
            // 50000.
            SetPerformanceParameters("CCP_WriteRange", true, tm_out);
            byte[] ta = { 0xFF, 0x00 };
            byte[] tb = { 0xFF, 0xFF };
            MultiTxCheckRx multiTxCheckRX = new MultiTxCheckRx(ta, tb, CAN.WaitAndCheckRxJudgement.RxAllTheSame, _busNumber);
            multiTxCheckRX.Prepare();
            while (_byte_counter < data.Length)
            {
                CreateBuilkFrames(out _txFrames, data, ref _byte_counter, bf_command);
                CanMessage[] rxFrames;
                exchangeResult = multiTxCheckRX.DoExchange(_txFrames, out rxFrames);
                if (exchangeResult != 0)
                {
                    CcpError.ErrorType = CcpXcpError.ErrorCategory.CommunicationError;
                    CcpError.Description = multiTxCheckRX.GetLastError();
                    if (exchangeResult == 3)
                    {
                        CcpError.ErrorType = CcpXcpError.ErrorCategory.SlaveProtocolError;
                        CcpError.ErrorCode = rxFrames[rxFrames.Length - 1].Payload[1];
                    }
                    return exchangeResult;
                }
                // Dividing by Length + 1 keeps the value below 90: all 100 of 100 bytes gives 9000
                // / 101 = 89.
                progress = (uint)(_byte_counter * 90) / (uint)(data.Length + 1);
                if (bw != null)
                    bw.ReportProgress((int)progress);
            }
            return 0;

        }

        private void CreateBuilkFrames(out CanMessage[] _txFrames, byte[] data, ref uint _byte_counter, WriteRangeMethod method)
        {
            _txFrames = new CanMessage[0];
            List<CanMessage> localtxFrames = new List<CanMessage>();
            byte _n = _writeFramePayloadSize;
            byte _skip = 3;
            CanMessage txFrame;
            if ((method == WriteRangeMethod.PROGRAM_6) || (method == WriteRangeMethod.DNWLOAD_6))
            {
                _n = 6;
                // For the six-byte commands the data starts at offset 2. The first data byte then
                // overwrites the length written at Payload[2], so the frame becomes command,
                // counter and six data bytes.
                _skip = 2;
            }

            // At most 2500 frames per batch. _byte_counter advances by reference, so the caller
            // resumes at the first unsent byte.
            for (uint seq = 0; seq < 2500; seq += 1)
            {
                if ((data.Length - _byte_counter) < _n)
                    _n = (byte)(data.Length - _byte_counter);
                // When fewer than six bytes remain, the rest goes out as PROGRAM or DNWLOAD with a
                // length byte. Example: 13 bytes with PROGRAM_6 give frames of 6, 6 and then 1
                // byte.
                if ((method == WriteRangeMethod.PROGRAM_6) && (_n < 6))
                {
                    method = WriteRangeMethod.PROGRAM;
                    _skip = 3;
                }
                if ((method == WriteRangeMethod.DNWLOAD_6) && (_n < 6))
                {
                    method = WriteRangeMethod.DNWLOAD;
                    _skip = 3;
                }
                txFrame = new CanMessage();
                txFrame.Payload = new byte[8];
                txFrame.Identifier = myCCP_slave.tester_ID;
                txFrame.Payload[0] = (byte)method;
                txFrame.Payload[1] = myCCP_slaveCommand.ctr++;
                // With _skip 3 this length byte stays. 3 + _n must not exceed 8, so a
                // _writeFramePayloadSize above 5 runs past the 8-byte payload for the five-byte
                // commands.
                txFrame.Payload[2] = _n;

                for (uint i = 0; i < _n; i++)
                    txFrame.Payload[_skip + i] = data[_byte_counter++];

                localtxFrames.Add(txFrame);

                if (_byte_counter >= data.Length)
                    break;
            }
            _txFrames = localtxFrames.ToArray();
        }

        private uint WriteRange_Standard(uint startAddress, byte[] data, WriteRangeMethod method, BackgroundWorker bw = null, uint tm_out = 1000)
        {
            uint _byte_counter = 0;
            uint progress = 0;
            if (!SetMta(startAddress))
                return 1;
            SetPerformanceParameters("CCP_WriteRange", true, tm_out);
            int _size = data.Length;
            uint payLoadSize = _writeFramePayloadSize;
            byte[] bytesToProgram;
            if ((method == WriteRangeMethod.PROGRAM_6) || (method == WriteRangeMethod.DNWLOAD_6))
                payLoadSize = 6;
            bytesToProgram = new byte[payLoadSize];
            while (_size > 0)
            {
                // The last chunk is trimmed to what remains. A six-byte method switches to its
                // five-byte form when it cannot be filled.
                if (_size < payLoadSize)
                {
                    payLoadSize = (uint)_size;
                    bytesToProgram = new byte[payLoadSize];
                    if ((method == WriteRangeMethod.PROGRAM_6) && (payLoadSize < 6))
                        method = WriteRangeMethod.PROGRAM;
                    if ((method == WriteRangeMethod.DNWLOAD_6) && (payLoadSize < 6))
                        method = WriteRangeMethod.DNWLOAD;
                }
                Array.Copy(data, _byte_counter, bytesToProgram, 0, payLoadSize);
                switch (method)
                {
                    case WriteRangeMethod.DNWLOAD:
                        if (!Download(bytesToProgram))
                            return 1;
                        break;
                    case WriteRangeMethod.PROGRAM:
                        if (!Program(bytesToProgram))
                            return 1;
                        break;
                    case WriteRangeMethod.DNWLOAD_6:
                        if (!Download_6(bytesToProgram))
                            return 1;
                        break;
                    case WriteRangeMethod.PROGRAM_6:
                        if (!Program_6(bytesToProgram))
                            return 1;
                        break;
                    // Only reached for values outside WriteRangeMethod.
                    default:
                        CcpError.Description = $"Unknown Write Method {method}";
                        return 1;
                }
                if (_delay > 95) Thread.Sleep(_delay);
                _byte_counter += payLoadSize;
                _size -= (int)payLoadSize;
                progress = (uint)(_byte_counter * 90) / (uint)(data.Length + 1);
                if (bw != null)
                    bw.ReportProgress((int)progress);
            }
            return 0;
        }


    }
}
