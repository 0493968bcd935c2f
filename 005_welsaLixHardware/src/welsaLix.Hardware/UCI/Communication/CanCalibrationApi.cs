using System;
using System.ComponentModel;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.Legacy;

namespace welsaLix.Hardware.UCI.Communication
{
    /// <summary>
    /// CCP Light layer
    /// </summary>
    public class CanCalibrationApi
    {
        #region access_method

        /// <summary>
        /// Values are passed through by number as the read command code.
        /// </summary>
        public enum ReadRangeMethod : byte
        {
            UPLOAD = 0x4,
            SHORTUP = 0xF
        }

        /// <summary>
        /// Values are passed through by number as the write command code.
        /// </summary>
        public enum WriteRangeMethod : byte
        {
            DNWLOAD = 0x3,
            PROGRAM = 0x18
        }

        #endregion

        private static uint UCI_TX_ID;

        private static uint UCI_RX_ID;

        /// <summary>
        /// Reads and writes the shared ErrorType.LastError, so any layer that sets it changes what
        /// this returns.
        /// </summary>
        public static string ErrorDescription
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
        /// Clear buffer.
        /// </summary>
        /// <returns></returns>
        public static uint ClearTxBuffer() => CAN.ClearTxBuffer(0);

        /// <summary>
        /// Clear buffer.
        /// </summary>
        /// <returns></returns>
        public static uint ClearRxBuffer() => CAN.ClearRxBuffer(0);

        #region parameter configuration

        // not supported at CCP level
        public enum Parameter : uint
        {
            MTA_ENDIANESS = 0,
            DATA_ENDIANESS = 1
        }

        /// <summary>
        /// Both arguments are ignored and the call always returns 0.
        /// </summary>
        public static uint SetConfiguration(Parameter MyParameter, uint value)
        {
            // not supported at CCP level
            return 0;
        }

        /// <summary>
        /// The bus argument is ignored, and value is always set to the same constant.
        /// </summary>
        public static uint GetConfiguration(Parameter MyParameter, out uint value, byte bus = 0x00)
        {
            // not supported at CCP level
            value = (uint)ConstantTable.alf(65);
            return 0;
        }

        #endregion parameter configuration

        #region filtering CAN message

        /// <summary>
        /// Sets ID for TX and RX and the RX filter.
        /// </summary>
        /// <param name="UCI_TX_ID"></param>
        /// <param name="UCI_RX_ID"></param>
        /// <param name="UCI_RX_mask"></param>
        /// <returns></returns>
        public static uint SetFilter(uint UCI_TX_ID, uint UCI_RX_ID, uint UCI_RX_mask)
        {
            // assumes there is no extended mode
            CanCalibrationApi.UCI_TX_ID = UCI_TX_ID;
            // These static IDs are shared by every caller and are read later by read_range and
            // write_range.
            CanCalibrationApi.UCI_RX_ID = UCI_RX_ID;

            // Only the receive side gets a hardware filter; the transmit ID is just stored.
            // Standard (non-extended) identifiers are assumed.
            var uciRxFilterResult = CAN.SetFilter(UCI_RX_mask, UCI_RX_ID, false, 0);

            return uciRxFilterResult;
        }

        public static uint ResetFilter()
        {
            // Blocks all reception on channel 0 and undoes any filter set by SetFilter.
            return CAN.SetFiltersBlockAll(0);
        }

        #endregion filtering CAN message

        /// <summary>
        /// Sends a CAN message
        /// </summary>
        /// <param name="ccpMessage">CAN message.</param>
        /// <param name="timeout">Timeout in ms.</param>
        /// <returns></returns>
        public static uint SendMessage(CanMessage ccpMessage, uint timeout = 1000)
        {
            // Always sends on channel 0.
            var sendResult = CAN.SendMessage(ccpMessage, timeout, 0);

            return sendResult;
        }

        /// <summary>
        /// Reads available CAN messages with timeout.
        /// </summary>
        /// <param name="ccpMessage">CAN message.</param>
        /// <param name="timeout">Timeout in ms.</param>
        /// <returns></returns>
        public static uint ReadMessage(out CanMessage ccpMessage, uint timeout = 1000)
        {
            // Always reads from channel 0.
            var readMessagesResult = CAN.ReadMessage(out ccpMessage, timeout, 0);

            return readMessagesResult;
        }

        /// <summary>
        /// Reads a message from the underlying DLL without waiting for a timeout.
        /// </summary>
        /// <param name="CCP_MSG"></param>
        /// <returns></returns>
        public static uint ReadMessageDllOnly(out CanMessage CCP_MSG)
        {
            var readMessagesResult = CAN.ReadMessageNoTimeout(out CCP_MSG, (uint)ConstantTable.alf(29), 0);

            return readMessagesResult;
        }

        #region XCal functions

        /// <summary>
        /// Read a user-defined range of memory.
        /// </summary>
        /// <param name="start_address"></param>
        /// <param name="size"></param>
        /// <param name="address_ext"></param>
        /// <param name="method"></param>
        /// <param name="nb_byte_to_read">Maximum number of bytes to be sent to ECU.</param>
        /// <param name="data_from_ECU"></param>
        /// <param name="bw"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [Obsolete("This method is obsolete. Higher layer to be used instead.")]
        public static uint read_range(uint start_address, uint size, byte address_ext, ReadRangeMethod method, byte nb_byte_to_read, out byte[] data_from_ECU, BackgroundWorker bw = null, uint timeout = 1000)
        {
            // Returns early so an empty request never reaches the end-address math, where size 0
            // would give start minus one. The caller still gets an empty, non-null array.
            if (size == 0)
            {
                // nothing to do
                data_from_ECU = new byte[0];

                ErrorDescription = StringTable.alb(20682);

                return (uint)ConstantTable.alf(66);
            }

            // End address is inclusive, so start 0x1000 with size 16 gives 0x100F. The sum is
            // unsigned and can wrap when start plus size runs past the 32-bit range.
            uint endAddress = start_address + size - 1;

            return CanCalibrationApi.read_range(start_address, address_ext, endAddress, method, nb_byte_to_read, out data_from_ECU, bw, timeout);
        }

        /// <summary>
        /// Read a user-defined range of memory.
        /// </summary>
        /// <param name="start_address"></param>
        /// <param name="address_ext"></param>
        /// <param name="end_address"></param>
        /// <param name="method"></param>
        /// <param name="nb_byte_to_read">Number of byte to be sent to ECU.</param>
        /// <param name="retrieved_data"></param>
        /// <param name="bw"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        [Obsolete("This method is obsolete. Higher layer to be used instead.")]
        public static uint read_range(uint start_address, byte address_ext, uint end_address, ReadRangeMethod method, byte nb_byte_to_read, out byte[] retrieved_data, BackgroundWorker bw = null, uint timeout = 1000)
        {
            // A new protocol object is built on every call with the IDs last stored by SetFilter.
            // Before SetFilter runs, both IDs are still 0.
            CanCalibrationProtocol xcp = new CanCalibrationProtocol((ushort)0, UCI_TX_ID, UCI_RX_ID, (byte)0, (uint)ConstantTable.alf(59), nb_byte_to_read, true);
            xcp.SetTxExtAddr(address_ext);
            // The enum is converted by its byte value, not its name, so ReadRangeMethod here must
            // keep the same numbers as the protocol's ReadRangeMethod.
            return xcp.ReadRange(start_address, end_address, (CanCalibrationProtocol.ReadRangeMethod)(byte)method, out retrieved_data, bw, timeout);
        }

        #endregion XCal functions

        #region UCI functions

        /// <summary>
        /// Write a user-defined range of memory.
        /// </summary>
        /// <param name="start_address"></param>
        /// <param name="ext_address"></param>
        /// <param name="program_data"></param>
        /// <param name="method"></param>
        /// <param name="nb_byte_to_write"></param>
        /// <param name="timeout">Acceptable timeout. It has to be larger due to erasing delay.</param>
        /// <returns></returns>
        [Obsolete("This method is obsolete. Higher layer to be used instead.")]
        public static uint write_range(uint start_address, byte ext_address, byte[] program_data, WriteRangeMethod method, byte nb_byte_to_write = 5, uint timeout = 10000)
        {
            CanCalibrationProtocol xcp = new CanCalibrationProtocol((ushort)0, UCI_TX_ID, UCI_RX_ID, (byte)0, (uint)ConstantTable.alf(59), nb_byte_to_write, true);
            xcp.SetTxExtAddr(ext_address);
            // Converted by byte value, so WriteRangeMethod here must keep the same numbers as the
            // protocol's WriteRangeMethod.
            return xcp.WriteRange(start_address, program_data, (CanCalibrationProtocol.WriteRangeMethod)(byte)method, null, timeout);
        }

        #endregion UCI functions
    }
}
