using System;
using System.Collections.Generic;
using System.Diagnostics;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;

namespace welsaLix.Hardware.UCI.Communication
{
    /// <summary>
    /// Class handling ISO-TP. Contains all ISO-TP methods
    /// </summary>
    public class IsoTp
    {
        /// <summary>
        /// The setter stores a fixed prefix plus the text in ErrorType.LastError. The getter
        /// returns LastError as stored, so reads include the prefix. This is shared static state,
        /// and the last writer wins.
        /// </summary>
        public static string ErrorDescription
        {
            get
            {
                return ErrorType.LastError;
            }
            set
            {
                ErrorType.LastError = StringTable.alb(23531) + value;
            }
        }

        #region Enum Section

        /// <summary>
        /// The reachable parameters
        /// </summary>
        public enum Parameter : uint
        {
            /// <summary>
            /// CAN Baudrate. This includes CAN as well as CAN-FD
            /// </summary>
            BAUDRATE = 0x1,

            /// <summary>
            /// Read Message Block Size
            /// </summary>
            BLOCK_SIZE_RX = 0x1E,

            /// <summary>
            /// Read Message Separation Time
            /// </summary>
            SEPARATION_TIME_RX = 0x1F,

            /// <summary>
            /// Write Message Separation Time
            /// </summary>
            SEPARATION_TIME_TX = 0x23,

            PAD_VALUE = 0x2B,

            PAD_ENABLE = 0x34,

            TX_STmax_user = 0x35,

            /// <summary>
            /// Shares code 0x35 with TX_STmax_user, so the two names cannot be told apart at run
            /// time.
            /// </summary>
            TX_STmax_user_100us = 0x35,

            /// <summary>
            /// Specifies how many multi response UDSs are allowed in P2*_Server mode.
            /// </summary>
            MAX_RX_UPDATE_READ = 0x36,

            /// <summary>
            /// A multiplier for ECUs with incorrect STmin values.
            /// </summary>
            SEPARATION_TIME_MULTIPLIER = 0x37,

            /// <summary>
            /// Minimum separation time used by an ECU for transmitting CAN consecutive frames back to the Diagnostic Tool.
            /// </summary>
            TX_STmin_user_100us = 0x38,

            /// <summary>
            /// The target CAN bus to work on.
            /// </summary>
            TargetCanBus = 0x39,

            /// <summary>
            /// Signal special CAN Frame functionality on ECU through Flow Control message.
            /// </summary>
            FDMode = 0x3A,

            CANFrameSize = 0x3B,

            LOOPBACK = 0x3,

            CAN_BIT_SAMPLE_POINT = 0x17,

            CAN_SYNC_JUMP_WIDTH = 0x18,

            ISO15765_BLOCK_SIZE_TX = 0x22,

            ISO15765_WFT_MAX = 0x25,

            ISO15765_CFG_MF_TX_BUF_SIZE = 0x32,

            CALC_ST_TIME = 0x33,

            // names of Initialization (General.SoftwareReset)
            STmin = SEPARATION_TIME_RX, BlockSize = BLOCK_SIZE_RX,
            RemainingBytesTimeout = 0x3C, BcTimeout = 0x3D, BsTimeout = 0x3E, FlowControlSendMode = 0x3F,

            // names of the 008 protocol stacks: ObdOverCan, KwpOverCAN, CustomOverCAN; IsoTpSoftware (by what its switch sets)
            Baudrate = BAUDRATE, BaudRate = BAUDRATE, BaudrateValue = BAUDRATE, EnableFlowControlFilter = FlowControlSendMode,
            StMinValue = SEPARATION_TIME_RX, SeparationTime = SEPARATION_TIME_RX, StMinForceValue = TX_STmax_user, TimeoutAss = TX_STmax_user,
            CAN_BS = PAD_ENABLE, CAN_RX_ID_STMIN_TIME = SEPARATION_TIME_RX, CAN_RX_ID = BAUDRATE, RX_FLOW_CONTROL_TIME = SEPARATION_TIME_TX,
            RX_BLOCK_SIZE = BLOCK_SIZE_RX, CAN_STMIN = TX_STmax_user, CAN_STMIN_TX = TX_STmin_user_100us, CAN_BS_TX = ISO15765_BLOCK_SIZE_TX,
            CAN_WFT_MAX = ISO15765_WFT_MAX,
        }

        /// <summary>
        /// Callers only compare against IsoTpStackA, so any other value, including an undefined
        /// cast, selects the second stack's command.
        /// </summary>
        public enum TargetStack : byte
        {
            IsoTpStackA,
            IsoTpStackB,
            /// <summary>
            /// Aliases with the same values, so Stack1 and IsoTpStackA are interchangeable.
            /// </summary>
            Stack1 = IsoTpStackA,
            Stack2 = IsoTpStackB,
        }

        public const uint ERR_OK = 0;

        /// <summary>STmin (ms) the 008 stacks configure by default (CustomOverCAN sets 3).</summary>
        public const uint DefaultStMin = 3;

        /// <summary>Return codes of the ISO-TP reads: nothing received in time = J2534 ERR_BUFFER_EMPTY.</summary>
        public enum EIsoTpReturn : uint
        {
            StMinOrRxTimeout = 0x10,
        }

        #endregion

        #region ISO Function Section

        /// <summary>
        ///     Clear ISO-TP Transmit Buffers.
        /// </summary>
        /// <returns></returns>
        public static uint ClearTxBuffer(IsoTp.TargetStack targetIsoTpStack)
        {
            // Only IsoTpStackA is tested, and every other value picks the second stack's command.
            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)(((byte)targetIsoTpStack == (byte)IsoTp.TargetStack.IsoTpStackA) ? ConstantTable.alf(126) : ConstantTable.alf(125));

            // The payload is a zero-filled buffer of fixed size.
            return FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, new byte[ConstantTable.alf(4)], out _, (uint)ConstantTable.alf(29));
        }

        /// <summary>
        ///     Clear ISO-TP Receive Buffers.
        /// </summary>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint ClearRxBuffer(IsoTp.TargetStack targetIsoTpStack)
        {
            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)(((byte)targetIsoTpStack == (byte)IsoTp.TargetStack.IsoTpStackA) ? ConstantTable.alf(128) : ConstantTable.alf(127));

            return FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, new byte[ConstantTable.alf(4)], out _, (uint)ConstantTable.alf(29));
        }

        /// <summary>
        /// Set CAN Bitrate and CAN-FD Bitrate, including bit-sample-point and sync-jump-width.
        /// </summary>
        /// <param name="newBaudrate"></param>
        /// <param name="bus"></param>
        /// <returns></returns>
        public static uint SetBaudrate(CanBaudrate.CAN_BAUDRATE newBaudrate, byte bus = 0x00)
        {
            return CAN.SetBaudrate(newBaudrate, bus);
        }

        /// <summary>
        /// Set CAN-FD Bitrates
        /// </summary>
        /// <param name="newBaudrates"></param>
        /// <param name="bus"></param>
        /// <returns></returns>
        public static uint SetBaudrate_FD(CanBaudrate.CAN_BAUDRATE_FD newBaudrates, byte bus = 0x00)
        {
            return CAN.SetBaudrate_FD(newBaudrates, bus);
        }

        /// <summary>
        /// Get the configured Data Rate.
        /// </summary>
        /// <param name="dataRate"></param>
        /// <param name="bus"></param>
        /// <returns></returns>
        public static uint GetBaudrate(out uint dataRate, byte bus = 0x00)
        {
            return CAN.GetBaudrate(out dataRate, bus);
        }

        /// <summary>
        /// Get the configured CAN-FD Baudrates
        /// </summary>
        /// <param name="slowPhaseBaudrate"></param>
        /// <param name="fastPhaseBaudrate"></param>
        /// <param name="bus"></param>
        /// <returns></returns>
        public static uint GetBaudrate_FD(out uint slowPhaseBaudrate, out uint fastPhaseBaudrate, byte bus = 0x00)
        {
            return CAN.GetBaudrate_FD(out slowPhaseBaudrate, out fastPhaseBaudrate, bus);
        }

        /// <summary>
        /// Sets the specified ISO-TP parameter to the specified value for <see cref="TargetStack.IsoTpStackA"/>.
        /// Parameters not included in <see cref="Parameter"/> cannot be set.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SetConfiguration(Parameter parameter, uint value)
        {
            // This overload always targets IsoTpStackA.
            return SetConfiguration(parameter, value, TargetStack.IsoTpStackA);
        }

        /// <summary>
        /// Gets the specified ISO-TP parameter.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint GetConfiguration(Parameter parameter, out uint value)
        {
            return GetConfiguration(parameter, out value, TargetStack.IsoTpStackA);
        }

        /// <summary>
        /// Sets the specified ISO-TP parameter to the specified value.
        /// Parameters not included in <see cref="Parameter"/> cannot be set.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SetConfiguration(Parameter parameter, uint value, TargetStack targetIsoTpStack)
        {
            var arr_byTxBuffer = new List<byte>();

            var parameterValue = (int)(uint)parameter;

            // Low codes never reach the interface command. One is forwarded to the CAN layer, one
            // is accepted as a no-op, and every other low code is rejected with an error text
            // naming the parameter.
            if ((uint)parameter <= (uint)ConstantTable.alf(1))
            {
                if (parameterValue == ConstantTable.alf(4))
                {
                    // The CAN layer call always targets bus 0, whatever targetIsoTpStack was
                    // passed.
                    return CAN.SetConfiguration((CAN.Parameter)(uint)ConstantTable.alf(4), value, (byte)0);
                }

                if (parameterValue == ConstantTable.alf(1))
                {
                    return 0;
                }

                // The text ends with the enum's ToString. Several names share one code (for
                // example TX_STmax_user and TimeoutAss), so which name appears is not fixed.
                ErrorDescription = StringTable.alb(23524) + parameter;

                return (uint)ConstantTable.alf(75);
            }

            // Unsigned range test. Subtracting the base and casting to uint makes codes below the
            // base wrap to huge values, so one compare checks base <= code <= base + span. With
            // base 10 and span 3, code 9 gives 0xFFFFFFFF and fails, while code 13 gives 3 and
            // passes. Codes in this window report success and send nothing.
            if ((uint)(parameterValue - ConstantTable.alf(129)) <= (uint)ConstantTable.alf(4))
            {
                return 0;
            }

            // The switch works on the offset from a base code, so the case labels are relative. A
            // new Parameter member needs its offset added here, or it falls into default and is
            // rejected.
            switch (parameterValue - ConstantTable.alf(130))
            {
                case 22:
                case 27:
                case 28:
                    // Values above the limit are replaced by 0 rather than rejected, and the call
                    // still returns the interface status.
                    value = (value > (uint)ConstantTable.alf(4)) ? 0 : value;
                    break;
                case 0:
                case 13:
                case 24:
                case 25:
                    // Masking silently drops the high bits of a value that is too large; nothing
                    // is rejected.
                    value &= (uint)ConstantTable.alf(19);
                    break;
                case 1:
                case 5:
                    // Same silent masking, with a different mask.
                    value &= (uint)ConstantTable.alf(131);
                    break;
                case 23:
                case 26:
                case 29:
                case 30: case 31: case 32: case 33:
                    // These codes pass the value through unchanged.
                    break;

                case 4:
                case 7:
                case 20:
                case 21:
                    // These codes are accepted but not forwarded, so they return success without
                    // touching the interface.
                    return 0;

                default:
                    ErrorDescription = StringTable.alb(23524) + parameter;

                    return (uint)ConstantTable.alf(75);
            }

            // The request is the parameter code followed by the value, both encoded with the same
            // width.
            arr_byTxBuffer.AddRange(Helper.ValueToByte((uint)parameter, ConstantTable.alf(10)));
            arr_byTxBuffer.AddRange(Helper.ValueToByte(value, ConstantTable.alf(10)));

            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(133) : ConstantTable.alf(132));

            return FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, arr_byTxBuffer.ToArray(), out _, (uint)ConstantTable.alf(29));
        }

        /// <summary>
        /// Gets the specified ISO-TP parameter.
        /// Parameters not included in <see cref="Parameter"/> cannot be set.
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="value"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint GetConfiguration(Parameter parameter, out uint value, TargetStack targetIsoTpStack)
        {
            var functionStatus = 0u;

            var arrTxBuffer = new List<byte>();

            // value is zeroed first so it is defined on every early return. A malformed reply sets
            // it to uint.MaxValue instead.
            value = 0;

            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(135) : ConstantTable.alf(134));

            var parameterValue = (int)(uint)parameter;

            bool isSupported;

            if ((uint)parameter <= (uint)ConstantTable.alf(11))
            {
                if (parameterValue == ConstantTable.alf(4))
                {
                    return CAN.GetConfiguration((CAN.Parameter)(uint)ConstantTable.alf(4), out value, (byte)0);
                }

                // Same wrapped-subtraction range test as in SetConfiguration.
                isSupported = (uint)(parameterValue - ConstantTable.alf(130)) <= (uint)ConstantTable.alf(4);
            }
            else
            {
                // This readable set is kept separately from the set SetConfiguration accepts.
                // Adding a parameter means updating both places, and a code can be accepted by one
                // and refused by the other.
                isSupported = parameterValue == ConstantTable.alf(136) || parameterValue == ConstantTable.alf(137) || (uint)(parameterValue - ConstantTable.alf(138)) <= (uint)ConstantTable.alf(16);
            }

            if (!isSupported)
            {
                ErrorDescription = StringTable.alb(23299) + parameter;

                return (uint)ConstantTable.alf(75);
            }

            arrTxBuffer.AddRange(Helper.ValueToByte((uint)parameter, ConstantTable.alf(10)));

            functionStatus = FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, arrTxBuffer.ToArray(), out var returnData, (uint)ConstantTable.alf(29));

            // returnData is only parsed when the command succeeded.
            if (functionStatus != 0)
            {
                return functionStatus;
            }

            try
            {
                // The reply must hold a full uint at this offset. A null or short reply lands in
                // the catch, which reports uint.MaxValue.
                value = Helper.GetUInt32(returnData, (uint)ConstantTable.alf(10));
            }
            catch
            {
                value = uint.MaxValue;
                ErrorDescription = StringTable.alb(23342);

                functionStatus = (uint)ConstantTable.alf(16);
            }

            return functionStatus;
        }

        /// <summary>
        /// Set flow control filter(s) with given header format and identifier(s). Thus, ECU can send only messages to the diagnostic tool with a matching diagnostic address.
        /// If messages do not match the header, they will be pushed into LRU buffer.
        /// </summary>
        /// <param name="txIdentifier"></param>
        /// <param name="txExtAddr"></param>
        /// <param name="rxIdentifier"></param>
        /// <param name="rxExtAddr"></param>
        /// <param name="extendedMode"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="rxMask"></param>
        /// <param name="deviateOnCanB"></param>
        /// <param name="flowControlPadding"></param>
        /// <returns></returns>
        static uint SetFlowControlFilterFunc(uint txIdentifier, byte txExtAddr, uint rxIdentifier, byte rxExtAddr, bool extendedMode, TargetStack targetIsoTpStack, uint rxMask = 0xFFFFFFFF, bool deviateOnCanB = false, bool flowControlPadding = true)
        {
            // Request layout: rx identifier, rx mask and tx identifier in the same width, then the
            // extended-mode and CAN-B flag bytes, then the tx and rx extended addresses. The order
            // has to match what the interface parses.
            var functionStatus = 0u;

            var arrTxBuffer = new List<byte>();

            arrTxBuffer.AddRange(Helper.ValueToByte(rxIdentifier, ConstantTable.alf(10)));
            arrTxBuffer.AddRange(Helper.ValueToByte(rxMask, ConstantTable.alf(10)));
            arrTxBuffer.AddRange(Helper.ValueToByte(txIdentifier, ConstantTable.alf(10)));

            arrTxBuffer.Add((byte)((extendedMode) ? ConstantTable.alf(4) : 0));
            arrTxBuffer.Add((byte)((deviateOnCanB) ? ConstantTable.alf(4) : 0));

            arrTxBuffer.Add(txExtAddr);
            arrTxBuffer.Add(rxExtAddr);

            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(140) : ConstantTable.alf(139));

            // Padding is configured on the same stack before the filter goes out. If that fails,
            // no filter command is sent.
            functionStatus = IsoTp.SetConfiguration((Parameter)(uint)ConstantTable.alf(138), (uint)((flowControlPadding) ? ConstantTable.alf(4) : 0), targetIsoTpStack);

            if (functionStatus != 0)
            {
                // += reads the already prefixed text back, and the setter adds the prefix again in
                // front. The combined text therefore carries the prefix twice, with
                // SetConfiguration's error text ahead of the appended note.
                ErrorDescription += StringTable.alb(23348);

                return functionStatus;
            }

            functionStatus = FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, arrTxBuffer.ToArray(), out _, (uint)ConstantTable.alf(29));

            return functionStatus;
        }

        /// <summary>
        /// Set flow control filter(s) with given header format and identifier(s). Thus, ECU can send only messages to the diagnostic tool with a matching diagnostic address, for <see cref="TargetStack.IsoTpStackA"/>.
        /// If messages do not match the header, they will be pushed into LRU buffer.
        /// </summary>
        /// <param name="txIdentifier"></param>
        /// <param name="rxIdentifier"></param>
        /// <param name="flowControlPadding"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SetFlowControlFilter(uint txIdentifier, uint rxIdentifier, bool flowControlPadding = true)
        {
            // Normal addressing sends both extended address bytes as 0 and compares the full rx
            // mask.
            return IsoTp.SetFlowControlFilterFunc(txIdentifier: txIdentifier, txExtAddr: 0x00, rxIdentifier: rxIdentifier, rxExtAddr: 0x00, extendedMode: false, targetIsoTpStack: TargetStack.IsoTpStackA, rxMask: 0xFFFFFFFF, deviateOnCanB: false, flowControlPadding: flowControlPadding);
        }

        /// <summary>
        /// Set flow control filter(s) with given header format and identifier(s). Thus, ECU can send only messages to the diagnostic tool with a matching diagnostic address.
        /// If messages do not match the header, they will be pushed into LRU buffer.
        /// </summary>
        /// <param name="txIdentifier"></param>
        /// <param name="rxIdentifier"></param>
        /// <param name="rxMask"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="deviateOnCanB"></param>
        /// <param name="flowControlPadding"></param>
        /// <returns></returns>
        public static uint SetFlowControlFilter(uint txIdentifier, uint rxIdentifier, uint rxMask = 0xFFFFFFFF, TargetStack targetIsoTpStack = TargetStack.IsoTpStackA, bool deviateOnCanB = false, bool flowControlPadding = true)
        {
            return IsoTp.SetFlowControlFilterFunc(txIdentifier: txIdentifier, txExtAddr: 0x00, rxIdentifier: rxIdentifier, rxExtAddr: 0x00, extendedMode: false, targetIsoTpStack: targetIsoTpStack, rxMask: rxMask, deviateOnCanB: deviateOnCanB, flowControlPadding: flowControlPadding);
        }

        /// <summary>
        /// Set extended flow control filter(s) with given header format and identifier(s). Thus, ECU can send only messages to the diagnostic tool with a matching diagnostic address, for <see cref="TargetStack.IsoTpStackA"/>.
        /// If messages do not match the header, they will be pushed into LRU buffer.
        /// </summary>
        /// <param name="txIdentifier"></param>
        /// <param name="txExtAddr"></param>
        /// <param name="rxIdentifier"></param>
        /// <param name="rxExtAddr"></param>
        /// <param name="flowControlPadding"></param>
        /// <returns></returns>
        public static uint SetExtFlowControlFilter(uint txIdentifier, byte txExtAddr, uint rxIdentifier, byte rxExtAddr, bool flowControlPadding = true)
        {
            return IsoTp.SetFlowControlFilterFunc(txIdentifier: txIdentifier, txExtAddr: txExtAddr, rxIdentifier: rxIdentifier, rxExtAddr: rxExtAddr, extendedMode: true, targetIsoTpStack: TargetStack.IsoTpStackA, rxMask: 0xFFFFFFFF, deviateOnCanB: false, flowControlPadding: flowControlPadding);
        }

        /// <summary>
        /// Set extended flow control filter(s) with given header format and identifier(s). Thus, ECU can send only messages to the diagnostic tool with a matching diagnostic address.
        /// If messages do not match the header, they will be pushed into LRU buffer.
        /// </summary>
        /// <param name="txIdentifier"></param>
        /// <param name="txExtAddr"></param>
        /// <param name="rxIdentifier"></param>
        /// <param name="rxExtAddr"></param>
        /// <param name="rxMask"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="deviateOnCanB"></param>
        /// <param name="flowControlPadding"></param>
        /// <returns></returns>
        public static uint SetExtFlowControlFilter(uint txIdentifier, byte txExtAddr, uint rxIdentifier, byte rxExtAddr, uint rxMask = 0xFFFFFFFF, TargetStack targetIsoTpStack = TargetStack.IsoTpStackA, bool deviateOnCanB = false, bool flowControlPadding = true)
        {
            return IsoTp.SetFlowControlFilterFunc(txIdentifier: txIdentifier, txExtAddr: txExtAddr, rxIdentifier: rxIdentifier, rxExtAddr: rxExtAddr, extendedMode: true, targetIsoTpStack: targetIsoTpStack, rxMask: rxMask, deviateOnCanB: deviateOnCanB, flowControlPadding: flowControlPadding);
        }

        /// <summary>
        /// Resets the filter to accept any CAN ID.
        /// </summary>
        /// <param name="targetIsoTpStack"></param>
        /// <returns></returns>
        public static uint ResetFilter(TargetStack targetIsoTpStack)
        {
            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(142) : ConstantTable.alf(141));

            var txBuffer = new byte[ConstantTable.alf(4)];
            // Only the first byte is set, and the rest stay zero.
            txBuffer[0] = (byte)ConstantTable.alf(19);

            return FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, txBuffer, out _, (uint)ConstantTable.alf(29));
        }

        /// <summary>
        /// Send an ISO-TP message with <see cref="TargetStack.IsoTpStackA"/>.
        /// </summary>
        /// <param name="isoTpMessage">Contains the TID, eTid, NRC, payload data.</param>
        /// <param name="timeout"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SendMessage(IsoTpMessage isoTpMessage, uint timeout = 1000)
        {
            return IsoTp.SendMessage(isoTpMessage, TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Send an ISO-TP message
        /// </summary>
        /// <param name="isoTpMessage">Contains the TID, eTid, NRC, payload data.</param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SendMessage(IsoTpMessage isoTpMessage, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            return IsoTp.SendMessageFunc(isoTpMessage, extendedMode: false, targetIsoTpStack, timeout);
        }

        /// <summary>
        /// Send an extended ISO-TP message with <see cref="TargetStack.IsoTpStackA"/>.
        /// </summary>
        /// <param name="isoTpExtendedMessage">Contains the TID, eTid, NRC, payload data.</param>
        /// <param name="timeout"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SendExtMessage(IsoTpMessage isoTpExtendedMessage, uint timeout = 1000)
        {
            return IsoTp.SendExtMessage(isoTpExtendedMessage, TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Send an extended ISO-TP message.
        /// </summary>
        /// <param name="isoTpExtendedMessage">Contains the TID, eTid, NRC, payload data.</param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        public static uint SendExtMessage(IsoTpMessage isoTpExtendedMessage, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            return SendMessageFunc(isoTpExtendedMessage, extendedMode: true, targetIsoTpStack, timeout);
        }

        static uint SendMessageFunc(IsoTpMessage isoTpMessage, bool extendedMode, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            var arr_byTxBuffer = new List<byte>();

            arr_byTxBuffer.AddRange(Helper.ValueToByte(isoTpMessage.Identifier, ConstantTable.alf(10)));

            // The extended-mode and padding flags are OR-ed into one byte, so their constants must
            // use different bits.
            arr_byTxBuffer.Add((byte)((extendedMode ? ConstantTable.alf(80) : 0) | (isoTpMessage.Padding ? ConstantTable.alf(3) : 0)));

            // The extended identifier byte is sent in both modes; only the flag byte tells them
            // apart.
            arr_byTxBuffer.Add(isoTpMessage.ExtendedIdentifier);

            // Payload must not be null. The length is split into two bytes by a shift and a mask,
            // so length bits above what those two bytes hold are lost from the header while the
            // full payload is still appended.
            arr_byTxBuffer.Add((byte)(isoTpMessage.Payload.Length >> ConstantTable.alf(5)));
            arr_byTxBuffer.Add((byte)(isoTpMessage.Payload.Length & ConstantTable.alf(19)));

            arr_byTxBuffer.AddRange(isoTpMessage.Payload);

            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(144) : ConstantTable.alf(143));

            // The caller's timeout is the wait for this single command's response.
            return FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, arr_byTxBuffer.ToArray(), out _, timeout);
        }

        /// <summary>
        /// Message structure for ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        public static uint ReadMessage(out IsoTpMessage isoTpMessage, uint timeout = 1000)
        {
            return IsoTp.ReadMessage(isoTpMessage: out isoTpMessage, targetIsoTpStack: TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Message structure for ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        public static uint ReadMessage(out IsoTpMessage isoTpMessage, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            return IsoTp.ReadMessageFunc_New(out isoTpMessage, targetIsoTpStack: targetIsoTpStack, timeout);
        }

        /// <summary>
        /// Message structure for extended ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// </summary>
        /// <param name="isoTpExtendedMessage"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        public static uint ReadExtMessage(out IsoTpMessage isoTpExtendedMessage, uint timeout = 1000)
        {
            return IsoTp.ReadExtMessage(isoTpExtendedMessage: out isoTpExtendedMessage, targetIsoTpStack: TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Message structure for extended ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// </summary>
        /// <param name="isoTpExtendedMessage"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        public static uint ReadExtMessage(out IsoTpMessage isoTpExtendedMessage, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            // ReadExtMessage shares ReadMessageFunc_New with ReadMessage and passes no mode, so
            // both parse the same layout, including the extended identifier byte.
            return IsoTp.ReadMessageFunc_New(out isoTpExtendedMessage, targetIsoTpStack: targetIsoTpStack, timeout);
        }

        static uint ReadMessageFunc_New(out IsoTpMessage isoTpMessage, TargetStack targetIsoTpStack, uint timeout = 1000)
        {
            var functionStatus = 0u;

            // isoTpMessage is created up front so it is never null on any return path. Its fields
            // stay unset on failure.
            isoTpMessage = new IsoTpMessage();

            var msg = Array.Empty<byte>();

            var stopwatch = Stopwatch.StartNew();

            var commandResponseByte = (FtdiInterface.CommandResponseByte)(ushort)((targetIsoTpStack == TargetStack.IsoTpStackA) ? ConstantTable.alf(146) : ConstantTable.alf(145));

            // At least one poll is made, even with a timeout of 0. An empty reply means nothing
            // has arrived yet and is polled again. Each poll can itself wait up to timeout, so the
            // total can exceed timeout by about one poll.
            do
            {
                functionStatus = FtdiInterface.SendAndWaitResponse(ConstantTable.alf(4), commandResponseByte, new byte[ConstantTable.alf(4)], out msg, timeout);

                if (functionStatus != 0)
                {
                    return functionStatus;
                }

                // A null reply is treated as an error of its own, separate from an empty one.
                if (msg == null)
                {
                    ErrorDescription = StringTable.alb(23169);

                    return (uint)ConstantTable.alf(26);
                }
            }
            while (msg.Length == 0x00 && stopwatch.ElapsedMilliseconds < timeout);

            // Still empty after the time ran out. The error text marks the stack with a character
            // chosen per stack.
            if (msg.Length == 0x00)
            {
                ErrorDescription = string.Format(StringTable.alb(23210), (char)(targetIsoTpStack == TargetStack.IsoTpStackA ? ConstantTable.alf(148) : ConstantTable.alf(147)));

                return (uint)ConstantTable.alf(2);
            }

            // The reply is read at fixed offsets: identifier at 0, then the extended identifier, a
            // length field and the payload. A reply shorter than header plus declared length makes
            // Array.Copy throw, and that is mapped to an error below.
            try
            {
                isoTpMessage.Identifier = Helper.GetUInt32(msg, 0);

                var byPadding = msg[ConstantTable.alf(10)];

                isoTpMessage.ExtendedIdentifier = msg[ConstantTable.alf(12)];

                var ushtPayloadLength = Helper.GetUInt16(msg, (uint)ConstantTable.alf(14));

                isoTpMessage.Payload = new byte[ushtPayloadLength];

                Array.Copy(msg, ConstantTable.alf(5), isoTpMessage.Payload, 0, ushtPayloadLength);
            }
            catch (Exception)
            {
                ErrorDescription = string.Format(StringTable.alb(23234), (char)(targetIsoTpStack == TargetStack.IsoTpStackA ? ConstantTable.alf(148) : ConstantTable.alf(147)));

                return (uint)ConstantTable.alf(26);
            }

            stopwatch.Stop();
            stopwatch = null;

            return 0;
        }

        /// <summary>
        /// Message structure for ISOTP with <see cref="TargetStack.IsoTpStackA"/> containing the TID, eTid, NRC, payload data.
        /// <br/><br/>
        /// <i>* This function will block welsaLix from executing any command or task basically until it receives a message, therefore use it with caution. It's extra treatment is to suppress NRCi78 messages,
        /// since some ECUs send any amount of it until they can process the received request.</i>
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        [Obsolete(message: "This method is obsolete. Use UdsOverCan or KwpOverCan for proper timing management.", error: false)]
        public static uint ReadMessage_w78(out IsoTpMessage isoTpMessage, uint timeout = 5000)
        {
            return IsoTp.ReadMessage_w78(out isoTpMessage, targetIsoTpStack: TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Message structure for ISOTP containing the TID, eTid, NRC, payload data.
        /// <br/><br/>
        /// <i>* This function will block welsaLix from executing any command or task basically until it receives a message, therefore use it with caution. It's extra treatment is to suppress NRCi78 messages,
        /// since some ECUs send any amount of it until they can process the received request.</i>
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        [Obsolete(message: "This method is obsolete. Use UdsOverCan or KwpOverCan for proper timing management.", error: false)]
        public static uint ReadMessage_w78(out IsoTpMessage isoTpMessage, TargetStack targetIsoTpStack, uint timeout = 5000)
        {
            var stopwatch = Stopwatch.StartNew();

            var functionStatus = 0u;

            do
            {
                // Each inner read polls for up to the full timeout on its own, so one pass can
                // already use up the whole budget before the pending check runs.
                functionStatus = IsoTp.ReadMessage(out isoTpMessage, targetIsoTpStack: targetIsoTpStack, timeout);

                if (functionStatus != 0)
                {
                    break;
                }

                // The payload must hold at least one byte, because an empty payload throws
                // IndexOutOfRangeException here and nothing catches it. A first byte other than
                // the marker constant counts as a normal response and ends the wait with status 0.
                if (isoTpMessage.Payload[0] != ConstantTable.alf(71))
                {
                    functionStatus = 0;

                    break;
                }

                // A negative response whose code is not the pending code ends with a non-zero
                // status. isoTpMessage still holds that response, so callers can read the code.
                // The payload must reach this index.
                if (isoTpMessage.Payload[ConstantTable.alf(9)] != ConstantTable.alf(72))
                {
                    functionStatus = (uint)ConstantTable.alf(4);

                    break;
                }

                // Each pending response restarts the clock, so the wait goes on for as long as the
                // ECU keeps sending them. For any timeout above 0 the loop condition is
                // practically always true right after Restart, so the loop is left only through
                // the breaks above. With a timeout of 0 the check fails at once, and the first
                // pending response comes back with status 0.
                stopwatch.Restart();
            }
            while (stopwatch.ElapsedMilliseconds < timeout);

            stopwatch.Stop();
            stopwatch = null;

            return functionStatus;
        }

        /// <summary>
        /// Message structure for extended ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// <br/><br/>
        /// <i>* This function will block welsaLix from executing any command or task basically until it receives a message, therefore use it with caution. It's extra treatment is to suppress NRCi78 messages,
        /// since some ECUs send any amount of it until they can process the received request.</i>
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        [Obsolete(message: "This method is obsolete. Use UdsOverCan or KwpOverCan for proper timing management.", error: false)]
        public static uint ReadExtMessage_w78(out IsoTpMessage isoTpMessage, uint timeout = 5000)
        {
            return IsoTp.ReadExtMessage_w78(out isoTpMessage, targetIsoTpStack: TargetStack.IsoTpStackA, timeout);
        }

        /// <summary>
        /// Message structure for extended ISOTP <see cref="IsoTpMessage"/> containing the TID, eTid, NRC, payload data.
        /// <br/><br/>
        /// <i>* This function will block welsaLix from executing any command or task basically until it receives a message, therefore use it with caution. It's extra treatment is to suppress NRCi78 messages,
        /// since some ECUs send any amount of it until they can process the received request.</i>
        /// </summary>
        /// <param name="isoTpMessage"></param>
        /// <param name="targetIsoTpStack"></param>
        /// <param name="timeout"></param>
        /// <returns>A message of type <see cref="IsoTpMessage"/>.</returns>
        [Obsolete(message: "This method is obsolete. Use UdsOverCan or KwpOverCan for proper timing management.", error: false)]
        public static uint ReadExtMessage_w78(out IsoTpMessage isoTpMessage, TargetStack targetIsoTpStack, uint timeout = 5000)
        {
            var stopwatch = Stopwatch.StartNew();

            var functionStatus = 0u;

            do
            {
                functionStatus = IsoTp.ReadExtMessage(out isoTpMessage, targetIsoTpStack: targetIsoTpStack, timeout);

                if (functionStatus != 0)
                {
                    break;
                }

                if (isoTpMessage.Payload[0] != ConstantTable.alf(71))
                {
                    functionStatus = 0;

                    break;
                }

                if (isoTpMessage.Payload[ConstantTable.alf(9)] != ConstantTable.alf(72))
                {
                    functionStatus = (uint)ConstantTable.alf(4);

                    break;
                }

                // Same restart rule as in ReadMessage_w78. A stream of pending responses keeps
                // this loop running, and a timeout of 0 returns the first pending response with
                // status 0.
                stopwatch.Restart();
            }
            while (stopwatch.ElapsedMilliseconds < timeout);

            stopwatch.Stop();
            stopwatch = null;

            return functionStatus;
        }

        /// <summary>
        /// Resets the filter to accept any CAN ID.
        /// </summary>
        /// <returns></returns>
        [Obsolete(message: "This method is obsolete. Reset Filter with target isotp stack to be used instead.", error: false)]
        public static uint ResetFilter()
        {
            return IsoTp.ResetFilter(TargetStack.IsoTpStackA);
        }

        /// <summary>
        /// Set CAN Bitrate, including bit-sample-point and sync-jump-width.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="bus"></param>
        /// <returns></returns>
        [Obsolete(message: "This method is obsolete. SetBaudrate(CanBaudrate.CAN_BAUDRATE newBaudrate, byte bus = 0) to be used instead.", error: false)]
        public static uint SetBaudrate(uint value, byte bus = 0x00)
        {
            // The uint is cast without a range check, so undefined values reach CAN.SetBaudrate
            // unchanged.
            return IsoTp.SetBaudrate((CanBaudrate.CAN_BAUDRATE)value, bus);
        }

        /// <summary>
        /// Clear ISO-TP Transmit Buffers.
        /// </summary>
        /// <returns></returns>
        [Obsolete(message: "This method is obsolete. ClearTxBuffer(TargetStack targetIsoTpStack) to be used instead.", error: false)]
        public static uint ClearTxBuffer(byte bus = 0x00)
        {
            // Bus 0 maps to IsoTpStackA. Every other byte value ends up on the second stack's
            // command, since callers only test for IsoTpStackA.
            return ClearTxBuffer((TargetStack)bus);
        }

        /// <summary>
        /// Clear ISO-TP Receive Buffers.
        /// </summary>
        /// <returns>0 in stCmd_INTERFACE.status if the operation was successful.</returns>
        [Obsolete(message: "This method is obsolete. ClearRxBuffer(TargetStack targetIsoTpStack) to be used instead.", error: false)]
        public static uint ClearRxBuffer(byte bus = 0x00)
        {
            return ClearRxBuffer((TargetStack)bus);
        }

        #endregion
    }
}
