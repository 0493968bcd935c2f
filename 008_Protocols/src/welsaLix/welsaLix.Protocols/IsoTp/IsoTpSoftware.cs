/*
 * Implements ISO-TP (ISO 15765-2) segmentation in software on top of the raw CAN driver, keeping
 * all state in static fields so one transfer at a time is tracked. Sending copies the payload into
 * can_message, picks the single-frame or first-frame state, and SendIsotpMessageReal then calls
 * StackTask about once per millisecond until the state returns to idle. StackTask first drains the
 * driver's receive queue through ProcessRxMessage, which dispatches on the PCI nibble to build
 * incoming messages in rx_can_message or apply flow control to the sender, and then runs TxTask
 * for the current state. Reading polls the same StackTask until a finished message sits in
 * rxMessages. Timers count polling ticks rather than reading a clock.
 */
namespace welsaLix.Protocols;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
public class IsoTpSoftware
{
    private enum ResponseCode
    {
        Value1 = 1,
        Value30 = 30,
        Value31 = 31,
        Value35 = 35,
        Value43 = 43,
        Value50 = 50,
        Value51 = 51,
        Value52 = 52,
        Value53 = 53,
        Value54 = 54,
        Value55 = 55,
        Value56 = 56,
    };
    /// <summary>
    /// Working buffer for one ISO-TP message. Payload is a fixed-capacity array, PayloadLen is the
    /// real message length, and PayloadIdx is the next byte to send or to fill.
    /// </summary>
    public struct ISOTP_MSG
    {
        public byte[] Payload;
        public uint PayloadIdx;
        public uint PayloadLen;
        public byte ExtAddr;
        public uint CAN_ID;
    };
    /// <summary>
    /// TX_SF, TX_FF, TX_CF and TX_FC are the states in which TxTask sends a frame. RX_FC and RX_CF
    /// wait for the peer and are the only states in which RxTask runs its timeout. TX_FC means this
    /// side has received a first frame and must reply with flow control.
    /// </summary>
    private enum ISOTP_Stack_State
    {
        ISOTP_IDLE = 0,
        ISOTP_TX_SF = 1,
        ISOTP_TX_FF = 2,
        ISOTP_TX_FC = 3,
        ISOTP_TX_CF = 4,
        ISOTP_RX_FC = 5,
        ISOTP_RX_CF = 6,
    };
    /// <summary>
    /// Outgoing message. It is a struct, so the helpers change this field directly rather than a
    /// copy.
    /// </summary>
    static ISOTP_MSG can_message;
    /// <summary>
    /// Reassembly buffer. A finished message is queued by value, which copies the array reference,
    /// and ReInitRx then gives this field a new array so the queued copy keeps its bytes.
    /// </summary>
    static ISOTP_MSG rx_can_message;
    static string last_error = string.Empty;
    /// <summary>
    /// Send capacity. SendIsotpMessageCore rejects any payload longer than the array allocated with
    /// this size.
    /// </summary>
    static uint N_DATA_LENGTH = (uint)NumericConstants.nj(78);
    /// <summary>
    /// Receive capacity. SF and FF lengths above the array allocated with this size are rejected.
    /// </summary>
    static uint N_RX_DATA_LENGTH = (uint)NumericConstants.nj(78);
    static Queue<ISOTP_MSG> rxMessages = new Queue<ISOTP_MSG>();
    /// <summary>
    /// Flag that is 0 or 1 and is also added to indexes. When it is 1, every frame starts with an
    /// address byte, so the PCI byte and all data shift by one and each frame holds one data byte
    /// less.
    /// </summary>
    static uint can_use_extended_addressing = 0;
    /// <summary>
    /// Flag that is 0 or 1. When it is 1, SF, CF and FC frames are allocated at 8 bytes and the
    /// unused tail stays zero.
    /// </summary>
    static uint can_use_padding = 0;
    /// <summary>
    /// Block size taken from the last received flow-control frame. Tx_FrameCounter is raised before
    /// it is compared, so a block size of 0 never matches and the sender never stops to wait for
    /// another FC.
    /// </summary>
    static uint TX_BlockSize = 0;
    /// <summary>
    /// Number of ticks between consecutive frames. Every received FC overwrites it, clamped between
    /// TX_STmin_user and TX_STmax_user.
    /// </summary>
    static uint SEPARATION_TIME_TX = 1;

    /// <summary>
    /// CAN identifier used for the flow-control frames this stack sends.
    /// </summary>
    static uint can_Tx_FcId = (uint)NumericConstants.nj(79);
    /// <summary>
    /// STmin byte written into outgoing flow-control frames; it is truncated to 8 bits there.
    /// </summary>
    static uint can_Rx_ST_us = (uint)NumericConstants.nj(80);
    /// <summary>
    /// Block-size byte written into outgoing flow-control frames; it is truncated to 8 bits there.
    /// </summary>
    static uint can_Rx_BlockSize = 0;
    /// <summary>
    /// Maximum ticks a transmit state may take before it gives up and returns to idle.
    /// </summary>
    static uint TxTimeout_ms = (uint)NumericConstants.nj(7);
    /// <summary>
    /// Maximum ticks spent in RX_FC or RX_CF before RxTask resets the whole stack.
    /// </summary>
    static uint RxTimeout_ms = (uint)NumericConstants.nj(7);
    /// <summary>
    /// Upper clamp for the separation time taken from received FC frames. 0xffffffff leaves it
    /// unbounded.
    /// </summary>
    static uint TX_STmax_user = 0xffffffff;
    static uint TX_STmin_user = 1;
    /// <summary>
    /// Address byte that incoming frames must carry in byte 0 while extended mode is on. Frames
    /// with another value are dropped.
    /// </summary>
    static byte can_defined_Rx_ExtAddr = 0;
    /// <summary>
    /// Address byte copied into each outgoing message and placed first in every frame sent for it.
    /// </summary>
    static byte can_defined_Tx_ExtAddr = 0;
    static byte RAW_CAN_BUS = 0;
    /// <summary>
    /// Sequence nibble for the next consecutive frame sent. It starts at 1 after the FF and wraps
    /// from 15 to 0.
    /// </summary>
    static uint Tx_BlockCounter = 1;
    /// <summary>
    /// Sequence nibble expected in the next incoming consecutive frame, with the same 1-based start
    /// and the same wrap.
    /// </summary>
    static uint BlockCounter = 1;
    /// <summary>
    /// Consecutive frames sent since the last flow control, compared with TX_BlockSize.
    /// </summary>
    static uint Tx_FrameCounter = 0;

    /// <summary>
    /// Ticks spent in the current transmit state. It resets after each successful send.
    /// </summary>
    static uint TimerTx = 0;
    static uint TimerRx = 0;
    /// <summary>
    /// Volatile so that each polling loop reads the state fresh on every iteration.
    /// </summary>
    static volatile ISOTP_Stack_State stackState = ISOTP_Stack_State.ISOTP_IDLE;
    /// <summary>
    /// Set by a WAIT flow-control frame. While it is 1, TxTask sends no consecutive frames.
    /// </summary>
    static uint has_WAIT_or_OVERFLOW = 0;
    /// <summary>
    /// TxTask does nothing while this is 0. It starts at 1 and init sets it to 1 again.
    /// </summary>
    static uint init_done = 1;

    public static string getError()
    {
        return last_error;
    }
    /// <summary>
    /// Drops the previous outgoing payload by allocating a new array, resets the sequence counter
    /// and clears the driver's transmit queue. It returns 1 with last_error set when the driver
    /// call fails. The zero PayloadLen it leaves behind is how SendIsotpMessageReal detects an
    /// aborted transfer.
    /// </summary>
    static uint ReInitTx()
    {
        can_message.Payload = new byte[N_DATA_LENGTH];
        can_message.PayloadIdx = 0;
        can_message.PayloadLen = 0;
        Tx_BlockCounter = 1;
        return ClearTxBufferCore();
    }
    static uint ClearTxBufferCore()
    {
        if (CAN.ClearTxBuffer(RAW_CAN_BUS) != 0)
        {
            last_error = ErrorType.GetLastHardwareErrorDescription();
            return 1;
        }
        return 0;
    }
    /// <summary>
    /// Unlike ReInitTx, this touches only the in-memory buffer and never the driver.
    /// </summary>
    static void ReInitRx()
    {
        rx_can_message.Payload = new byte[N_RX_DATA_LENGTH];
        rx_can_message.PayloadIdx = 0;
        rx_can_message.PayloadLen = 0;
        BlockCounter = 1;
    }
    static void ReInitRxMsgBuffer()
    {
        rxMessages.Clear();
    }
    static uint ClearRxBufferCore()
    {
        if (CAN.ClearRxBuffer(RAW_CAN_BUS) != 0)
        {
            last_error = ErrorType.GetLastHardwareErrorDescription();
            return 1;
        }
        return 0;
    }

    /// <summary>
    /// Clear message TX buffers
    /// </summary>
    public static void ClearTxBuffer()
    {
        // The driver status from ReInitTx is not returned here; a failure shows only through
        // getError.
        ReInitTx();
    }
    /// <summary>
    /// Clear message RX buffers
    /// </summary>
    public static void ClearRxBuffer()
    {
        // Clears in this order: frames waiting in the driver, then any half-built message, then
        // messages already completed but not read. After this call no earlier reception can
        // surface.
        ClearRxBufferCore();
        ReInitRx();
        ReInitRxMsgBuffer();
    }
    /// <summary>
    /// Set Configuration Parameter. This function is used only for stack parameter not CAN layer. To configure CAN use CAN.SetConfiguration
    /// </summary>
    /// <param name="parameter"> parameter to configure</param>
    /// <param name="value">Parameter value to set</param>
    public static uint SetConfiguration(IsoTp.Parameter parameter, uint value)
    {
        uint ret = 0;
        switch (parameter)
        {
            // This parameter drives the padding flag; any value above 1 is stored as 1.
            case IsoTp.Parameter.CAN_BS:
                {
                    can_use_padding = value > 1 ? 1 : value;
                    break;
                }
            case IsoTp.Parameter.CAN_RX_ID_STMIN_TIME:
                {
                    can_Rx_ST_us = value;
                    break;
                }
            // The value is passed to the driver as the bus bitrate; nothing is stored here.
            case IsoTp.Parameter.CAN_RX_ID:
                {
                    if (CAN.SetConfiguration(CAN.Parameter.BITRATE, value, RAW_CAN_BUS) != 0)
                    {
                        last_error = "SetConfiguration ERROR: Unable sessing bitrate " + value + " for CAN bus " + RAW_CAN_BUS + StringTable.nf(21115);
                        last_error += ErrorType.GetLastHardwareErrorDescription();
                        return 1;
                    }
                    break;
                }
            case IsoTp.Parameter.RX_FLOW_CONTROL_TIME:
                {
                    SEPARATION_TIME_TX = value;
                    break;
                }
            case IsoTp.Parameter.RX_BLOCK_SIZE:
                {
                    can_Rx_BlockSize = value;
                    break;
                }
            case IsoTp.Parameter.CAN_STMIN:
                {
                    // Sets only the upper clamp for separation times taken from received FC
                    // frames.
                    TX_STmax_user = value;
                    break;
                }
            case IsoTp.Parameter.CAN_STMIN_TX:
                {

                    // Multiplies by 5 and keeps the low byte. For example, 3 gives 15, but 60
                    // gives 300 & 0xFF = 44.
                    SEPARATION_TIME_TX = (5 * value) & 0xFF;
                    TX_STmin_user = (5 * value) & 0xFF;
                    TX_STmax_user = (5 * value) & 0xFF;
                    break;
                }
            // Accepted without effect, so callers get 0 instead of the unsupported-parameter code.
            case IsoTp.Parameter.CAN_BS_TX:
            case IsoTp.Parameter.CAN_WFT_MAX:
                {
                    break;
                }
            default:
                {
                    ret = 15;
                    break;
                }
        }
        return ret;
    }
    /// <summary>
    /// Mirrors SetConfiguration but has its own return cases. CAN_STMIN_TX, CAN_BS_TX and
    /// CAN_WFT_MAX are accepted but always read back as 0.
    /// </summary>
    public static uint GetConfiguration(IsoTp.Parameter parameter, out uint value)
    {
        uint ret = 0;
        // Set before the switch so the accepted-but-unstored parameters and the unsupported case
        // report 0.
        value = 0;
        switch (parameter)
        {
            case IsoTp.Parameter.CAN_BS:
                {
                    value = can_use_padding;
                    break;
                }
            case IsoTp.Parameter.CAN_RX_ID_STMIN_TIME:
                {
                    value = can_Rx_ST_us;
                    break;
                }
            case IsoTp.Parameter.CAN_RX_ID:
                {
                    if (CAN.GetConfiguration(CAN.Parameter.BITRATE, out value, RAW_CAN_BUS) != 0)
                    {
                        last_error = "GetConfiguration ERROR: Unable getting bitrate for CAN bus " + RAW_CAN_BUS + StringTable.nf(21150);
                        last_error += ErrorType.GetLastHardwareErrorDescription();
                        return 1;
                    }
                    break;
                }
            case IsoTp.Parameter.RX_FLOW_CONTROL_TIME:
                {
                    value = SEPARATION_TIME_TX;
                    break;
                }
            case IsoTp.Parameter.RX_BLOCK_SIZE:
                {
                    value = can_Rx_BlockSize;
                    break;
                }
            case IsoTp.Parameter.CAN_STMIN:
                {
                    value = TX_STmax_user;
                    break;
                }
            case IsoTp.Parameter.CAN_STMIN_TX:
            case IsoTp.Parameter.CAN_BS_TX:
            case IsoTp.Parameter.CAN_WFT_MAX:
                {
                    break;
                }
            default:
                {
                    ret = 15;
                    break;
                }
        }
        return ret;
    }
    /// <summary>
    /// Initialize soft ISOTP/CAN stack
    /// </summary>
    /// <param name="rx_id">Rx can id filter</param>
    /// <param name="rx_mask">Rx can mask filter</param>
    /// <param name="fc_id">Flowcontrol id</param>
    /// <param name="bdrate">Bitrate</param>
    /// <param name="RAWCanBus">Used CAN bus (0 or 1)</param>
    public static uint Init(uint rx_id, uint rx_mask, uint fc_id, uint bdrate, byte RAWCanBus)
    {
        RAW_CAN_BUS = (byte)(RAWCanBus & 0x01);
        SetFlowControlFilterCore(rx_id, rx_mask, fc_id);
        if (SetBaudRate(bdrate) != 0)
        {
            return 1;
        }
        return init();
    }
    /// <summary>
    /// Sets the Flow Control Filter (standard)
    /// </summary>
    public static uint SetFlowControlFilter(uint txIdentifier, uint rxIdentifier, bool flowControlPadding = true)
    {
        // An all-ones mask passes only frames whose identifier matches rxIdentifier exactly.
        // txIdentifier becomes the identifier of outgoing flow-control frames.
        return SetFlowControlFilterCore(rxIdentifier, 0xffffffff, txIdentifier);
    }
    /// <summary>
    /// Sets the Flow Control Filter (Extended)
    /// </summary>
    public static uint SetExtFlowControlFilter(uint txIdentifier, byte TX_EXT_ADDR, uint rxIdentifier, byte RX_EXT_ADDR, bool flowControlPadding = true)
    {
        // Also switches the stack to extended addressing and stores both address bytes before
        // installing the filter.
        return SetExtFlowControlFilterCore(rxIdentifier, 0xffffffff, txIdentifier, TX_EXT_ADDR, RX_EXT_ADDR);
    }
    public static uint ResetFilter()
    {
        return ResetFilterCore();
    }
    /// <summary>
    /// Both flags are clamped so any nonzero value above 1 is stored as 1.
    /// </summary>
    public static void set_ExtMode(uint new_value) { can_use_extended_addressing = new_value > 1 ? 1 : new_value; }
    public static void set_Padding(uint new_value) { can_use_padding = new_value > 1 ? 1 : new_value; }
    public static void set_welsaLix_Tx_FcId(uint new_value) { can_Tx_FcId = new_value; }
    public static void set_welsaLix_Rx_ST_100us(uint new_value) { can_Rx_ST_us = new_value; }
    public static void set_welsaLix_Rx_BlockSize(uint new_value) { can_Rx_BlockSize = new_value; }
    public static void set_TxTimeout_1ms(uint new_value) { TxTimeout_ms = new_value; }
    public static void set_RxTimeout_1ms(uint new_value) { RxTimeout_ms = new_value; }
    public static void set_welsaLix_Tx_StMaxUser_1ms(uint new_value) { TX_STmax_user = new_value; }
    public static void set_welsaLix_Tx_StMinUser_1ms(uint new_value) { TX_STmin_user = new_value; }
    /// <summary>
    /// Sets the separation time and both clamps from one byte. If bits 4–7 are all set, as in 0xF3,
    /// the time is fixed at 5 ticks with no upper bound. Otherwise the low byte is used for all
    /// three, so 0x14 gives 20.
    /// </summary>
    public static void set_J2534_SEPARATION_TIME_TX(uint new_value)
    {
        if ((new_value & 0xF0) == 0xF0)
        {
            TX_STmax_user = 0xffffffff;
            TX_STmin_user = 5;
            SEPARATION_TIME_TX = 5;
        }
        else if ((new_value & 0xF8) == 0xF8)
        {
            TX_STmax_user = 0xffffffff;
            TX_STmin_user = new_value & 0xFF;
            SEPARATION_TIME_TX = new_value & 0xFF;
        }
        else
        {
            TX_STmax_user = new_value & 0xFF;
            TX_STmin_user = new_value & 0xFF;
            SEPARATION_TIME_TX = new_value & 0xFF;
        }
    }
    /// <summary>
    /// Multiplies by 5 and keeps the low byte. For example, 60 is stored as 44, so
    /// get_SEPARATION_TIME_MULTIPLIER then returns 44 / 5 = 8, not 60.
    /// </summary>
    public static void set_SEPARATION_TIME_MULTIPLIER(uint new_value)
    {
        TX_STmax_user = (5 * new_value) & 0xFF;
        TX_STmin_user = (5 * new_value) & 0xFF;
        SEPARATION_TIME_TX = (5 * new_value) & 0xFF;

    }
    /// <summary>
    /// Unlike Init, this stores the value without masking it to bit 0.
    /// </summary>
    public static void set_usedCanBus(byte bus) { RAW_CAN_BUS = bus; }


    public static uint get_ExtMode() { return can_use_extended_addressing; }
    public static uint get_Padding() { return can_use_padding; }
    public static uint get_welsaLix_Tx_FcId() { return can_Tx_FcId; }
    public static uint get_welsaLix_Rx_ST_100us() { return can_Rx_ST_us; }
    public static uint get_welsaLix_Rx_BlockSize() { return can_Rx_BlockSize; }
    public static uint get_TxTimeout_1ms() { return TxTimeout_ms; }
    public static uint get_RxTimeout_1ms() { return RxTimeout_ms; }
    public static uint get_welsaLix_Tx_StMaxUser_1ms() { return TX_STmax_user; }
    public static uint get_welsaLix_Tx_StMinUser_1ms() { return TX_STmin_user; }
    public static uint get_J2534_SEPARATION_TIME_TX() { return SEPARATION_TIME_TX; }

    public static uint get_SEPARATION_TIME_MULTIPLIER() { return SEPARATION_TIME_TX / 5; }
    public static uint get_TX_STmax_user() { return TX_STmax_user; }
    public static uint get_TX_STmin_user() { return TX_STmin_user; }
    /// <summary>
    /// Send IsoTp/CAN message
    /// </summary>
    /// <param name="isoTpMessage">message to send </param>
    /// <param name="timeout_us">timeout</param>
    public static uint SendMessage(IsoTpMessage isoTpMessage, uint timeout_us = 1000)
    {
        if (can_use_extended_addressing == 1)
        {
            last_error = "NCF_STACK_BUSY_TRANSMITTING_EXT : Extended addressing mode is enabled. Use Flexray\\IsoTp_Interface::SendExtMessage function instead.";
            return 6;
        }
        return SendIsotpMessageReal(isoTpMessage, timeout_us);
    }
    /// <summary>
    /// Send IsoTp/CAN message using extended addressing (Enable in Flexray\IsoTp_Interface::set_ExtMode(y)) 
    /// </summary>
    public static uint SendExtMessage(IsoTpMessage isoTpMessage, uint timeout_us = 1000)
    {
        if (can_use_extended_addressing == 0)
        {
            last_error = "NCF_STACK_BUSY_TRANSMITTING_EXT : Extended addressing mode is disabled. Use Flexray\\IsoTp_Interface::SendMessage or Enable extended addressing in this function (set_ExtMode(1))";
            return 6;
        }
        return SendIsotpMessageReal(isoTpMessage, timeout_us);
    }
    /// <summary>
    /// Read IsoTp received message out from stack internal queue. 
    /// Default setup is extended addressing disabled. Use Flexray\IsoTp_Interface::set_ExtMode(1) to enable it.
    /// </summary>
    /// <param name="isoTpMessage">output buffer</param>
    /// <param name="timeout">timeout for wait function</param>
    public static uint ReadMessage(out IsoTpMessage isoTpMessage, uint timeout = 1000)
    {
        isoTpMessage = new IsoTpMessage();

        if (can_use_extended_addressing == 1)
        {
            last_error = "NCF_STACK_BUSY_RECEIVING_EXT : Extended addressing mode is enabled. Use Flexray\\IsoTp_Interface::ReadExtMessage function instead";
            return 6;
        }
        return ReadIsotpMessageReal(out isoTpMessage, timeout);
    }
    public static uint ReadExtMessage(out IsoTpMessage isoTpExtendedMessage, uint timeout = 1000)
    {
        isoTpExtendedMessage = new IsoTpMessage();
        if (can_use_extended_addressing == 0)
        {
            last_error = "NCF_STACK_BUSY_RECEIVING_EXT : Extended addressing mode is disabled. Use Flexray\\IsoTp_Interface::ReadMessage or enable it using set_ExtMode(1) function";
            return 6;
        }
        return ReadIsotpMessageReal(out isoTpExtendedMessage, timeout);
    }
    /// <summary>
    /// Sends the single frame. The layout is an optional address byte, then the length byte, then
    /// the data. For example, a 5-byte payload without padding gives a 6-byte frame, and with
    /// padding an 8-byte frame with zeros at the end. If the driver send fails, the state stays
    /// TX_SF, so the next tick retries until TxTimeout_ms is exceeded.
    /// </summary>
    private static void TxTaskFunc_TX_SF()
    {
        CanMessage Message = new CanMessage();
        byte can_msg_Idx = 0;
        uint i = 0;
        uint pl_idx = can_message.PayloadIdx;
        // The byte cast cannot lose data here, because TX_SF is chosen only for payloads of at
        // most 7 bytes.
        byte pl_len = (byte)can_message.PayloadLen;

        TimerTx++;
        if (TimerTx > TxTimeout_ms)
        {
            last_error = "SF: CAN Tx timeout";
            TimerTx = 0;
            ClearTxBuffer();
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
            return;
        }
        Message.Identifier = can_message.CAN_ID;
        Message.Payload = new byte[(can_use_padding == 1) ? 8 : pl_len + 1 + can_use_extended_addressing];
        if (can_use_extended_addressing == 1)
        {
            Message.Payload[can_msg_Idx++] = can_message.ExtAddr;
        }
        Message.Payload[can_msg_Idx++] = (byte)can_message.PayloadLen;
        for (i = 0; i < pl_len; i++)
        {
            Message.Payload[can_msg_Idx++] = can_message.Payload[pl_idx++];
        }

        if (CAN.SendMessage(Message, 150, RAW_CAN_BUS) != 0)
        {
            last_error = "SF: CAN Tx error";
            last_error += ErrorType.GetLastHardwareErrorDescription();
            return;
        }
        TimerTx = 0;
        stackState = ISOTP_Stack_State.ISOTP_IDLE;
    }
    /// <summary>
    /// Sends the first frame. It always has 8 bytes: optional address, PCI nibble 1 with the top 4
    /// bits of a 12-bit length, the low length byte, then 6 data bytes (5 in extended mode). The
    /// state then moves to RX_FC, where nothing more is sent until the peer's flow control arrives.
    /// </summary>
    static void TxTaskFunc_TX_FF()
    {
        CanMessage Message = new CanMessage();
        byte can_msg_Idx = 0;
        uint i = 0;
        uint pl_idx = can_message.PayloadIdx;
        byte pl_len = (byte)(6 - can_use_extended_addressing);

        TimerTx++;
        if (TimerTx > TxTimeout_ms)
        {
            last_error = "FF: CAN Tx timeout";
            TimerTx = 0;
            ClearTxBuffer();
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
            return;
        }
        Message.Identifier = can_message.CAN_ID;
        Message.Payload = new byte[8];
        if (can_use_extended_addressing == 1)
        {
            Message.Payload[can_msg_Idx++] = can_message.ExtAddr;
        }
        // Builds the 12-bit length. For example, 300 = 0x12C gives the bytes 0x11 and 0x2C.
        Message.Payload[can_msg_Idx++] = (byte)((1 << 4) | (can_message.PayloadLen >> 8));
        Message.Payload[can_msg_Idx++] = (byte)(can_message.PayloadLen & 0xff);
        for (i = 0; i < pl_len; i++)
        {
            Message.Payload[can_msg_Idx++] = can_message.Payload[pl_idx++];
        }


        if (CAN.SendMessage(Message, 150, RAW_CAN_BUS) != 0)
        {
            last_error = "FF: CAN Tx error";
            last_error += ErrorType.GetLastHardwareErrorDescription();
            return;
        }
        // Advances by the number of data bytes the FF carried, so the first CF continues from
        // there.
        can_message.PayloadIdx += (uint)((can_use_extended_addressing == 0) ? 6 : 5);
        TimerTx = 0;
        Tx_BlockCounter = 1;
        Tx_FrameCounter = 0;
        stackState = ISOTP_Stack_State.ISOTP_RX_FC;
    }
    /// <summary>
    /// Sends one consecutive frame per call once the separation time has passed. It returns to
    /// RX_FC after TX_BlockSize frames, or to idle when all bytes are sent. A failed driver send
    /// leaves every counter untouched, so the same frame is retried.
    /// </summary>
    static void TxTaskFunc_TX_CF()
    {
        CanMessage Message = new CanMessage();
        byte can_msg_Idx = 0;
        uint i = 0;
        uint pl_idx = can_message.PayloadIdx;
        uint can_l_cf_length = 7 - can_use_extended_addressing;
        int remaining = (int)(can_message.PayloadLen - can_message.PayloadIdx);

        TimerTx++;
        if (TimerTx > TxTimeout_ms)
        {
            last_error = "CF: CAN Tx timeout";
            TimerTx = 0;
            ClearTxBuffer();
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
            return;
        }
        // Holds the frame until enough ticks have passed. With SEPARATION_TIME_TX = 5, ticks 1 to
        // 4 return here and tick 5 sends.
        if (TimerTx < SEPARATION_TIME_TX)
        {
            return;
        }

        // Shortens the last frame to the bytes that are left. For example, a 20-byte payload
        // leaves 14 after the FF, which gives two full CFs of 7.
        can_l_cf_length = remaining < (int)can_l_cf_length ? (uint)remaining : can_l_cf_length;

        Message.Identifier = can_message.CAN_ID;
        Message.Payload = new byte[(can_use_padding == 1) ? 8 : (1 + can_use_extended_addressing + can_l_cf_length)];
        if (can_use_extended_addressing == 1)
        {
            Message.Payload[can_msg_Idx++] = can_message.ExtAddr;
        }
        // PCI nibble 2 followed by the 4-bit sequence number.
        Message.Payload[can_msg_Idx++] = (byte)(((2 << 4) & 0xF0) | (Tx_BlockCounter & 0x0F));
        for (i = 0; i < can_l_cf_length; i++)
        {
            Message.Payload[can_msg_Idx++] = (byte)((remaining-- <= 0) ? 0xAA : can_message.Payload[pl_idx++]);
        }
        if (CAN.SendMessage(Message, 150, RAW_CAN_BUS) != 0)
        {
            last_error = "CF: CAN Tx error";
            last_error += ErrorType.GetLastHardwareErrorDescription();
            return;
        }
        TimerTx = 0;
        can_message.PayloadIdx += (uint)((can_use_extended_addressing == 0) ? 7 : 6);
        Tx_BlockCounter++;
        Tx_BlockCounter &= 0x0F;
        remaining = (int)(can_message.PayloadLen - can_message.PayloadIdx);
        Tx_FrameCounter++;
        if (Tx_FrameCounter == TX_BlockSize)
        {
            stackState = ISOTP_Stack_State.ISOTP_RX_FC;
        }
        // Checked after the block-size test so that completion wins when the final frame also ends
        // a block.
        if (remaining <= 0)
        {
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
        }

    }
    /// <summary>
    /// Answers a received first frame with a clear-to-send flow-control frame (0x30) carrying the
    /// configured block size and STmin, sent on can_Tx_FcId. On success the state becomes RX_CF,
    /// where RxTask waits for the peer's consecutive frames.
    /// </summary>
    static void TxTaskFunc_TX_FC()
    {
        CanMessage Message = new CanMessage();
        byte can_msg_Idx = 0;

        TimerTx++;
        if (TimerTx > TxTimeout_ms)
        {
            last_error = "FC: CAN Tx timeout";
            TimerTx = 0;
            ClearTxBuffer();
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
            return;
        }
        TimerTx++;
        if (TimerTx < SEPARATION_TIME_TX - 1)
        {
            return;
        }
        TimerTx = 0;
        Message.Payload = new byte[(can_use_padding == 1) ? 8 : 3 + can_use_extended_addressing];
        if (can_use_extended_addressing == 1)
        {
            // The address byte comes from the outgoing message buffer, not from the frame that was
            // received.
            Message.Payload[can_msg_Idx++] = can_message.ExtAddr;
        }
        Message.Identifier = can_Tx_FcId;
        Message.Payload[can_msg_Idx++] = 0x30;
        Message.Payload[can_msg_Idx++] = (byte)can_Rx_BlockSize;
        Message.Payload[can_msg_Idx++] = (byte)can_Rx_ST_us;
        if (CAN.SendMessage(Message, 150, RAW_CAN_BUS) != 0)
        {
            last_error = "FC: CAN Tx error";
            last_error += ErrorType.GetLastHardwareErrorDescription();
            return;
        }
        stackState = ISOTP_Stack_State.ISOTP_RX_CF;
    }
    /// <summary>
    /// One polling tick. Reception runs first, so an FC or CF that has just arrived changes the
    /// state before the transmit step. The transmit step is skipped while idle.
    /// </summary>
    static void StackTask()
    {
        RxTask();
        if (stackState == ISOTP_Stack_State.ISOTP_IDLE)
            return;
        TxTask();
    }
    static void TxTask()
    {
        if (init_done == 0)
            return;
        switch (stackState)
        {
            case ISOTP_Stack_State.ISOTP_TX_SF:
                TxTaskFunc_TX_SF();
                break;
            case ISOTP_Stack_State.ISOTP_TX_FF:
                TxTaskFunc_TX_FF();
                break;
            case ISOTP_Stack_State.ISOTP_TX_CF:
                // Stays in TX_CF without counting ticks until a CTS flow control clears the wait
                // flag.
                if (has_WAIT_or_OVERFLOW == 1)
                {
                    break; // wait until flow control allows sending
                }
                TxTaskFunc_TX_CF();
                break;
            case ISOTP_Stack_State.ISOTP_TX_FC:
                TxTaskFunc_TX_FC();
                break;
            default:
                break;
        }
    }
    /// <summary>
    /// Counts timeout ticks only while waiting for the peer. On timeout, init resets every buffer
    /// and counter and drops any partial message. It then drains every frame the driver has ready.
    /// </summary>
    static void RxTask()
    {
        CanMessage M = default(CanMessage);

        if ((stackState == ISOTP_Stack_State.ISOTP_RX_FC) || (stackState == ISOTP_Stack_State.ISOTP_RX_CF))
        {
            TimerRx++;
            if (TimerRx >= RxTimeout_ms)
            {
                last_error = "NCF_NO_PCI_FRAME_RECEIVED_TOO_LONG CAN Rx process timeout state(" + stackState.ToString() + ")";
                init();
                return;
            }
        }
        while (CAN.ReadMessageNoTimeout(out M, (uint)NumericConstants.nj(7), RAW_CAN_BUS) == 0)
        {
            ProcessRxMessage(M);
        }
    }
    private static uint isoTpMsgAvailable()
    {
        return (uint)rxMessages.Count;
    }
    private static void rxIsoTpMsg(ISOTP_MSG M)
    {
        rxMessages.Enqueue(M);
    }
    /// <summary>
    /// Clears both directions first, which also discards received messages that were not yet read.
    /// It then queues the payload and polls StackTask until idle. The limit is checked against
    /// elapsed milliseconds despite the parameter name.
    /// </summary>
    private static uint SendIsotpMessageReal(IsoTpMessage isoTpMessage, uint timeout_us = 1000)
    {
        uint ret = 0;
        last_error = string.Empty;
        ClearRxBuffer();
        ClearTxBuffer();
        ret = SendIsotpMessageCore(isoTpMessage);
        if (ret != 0)
        {
            return ret;
        }

        Stopwatch timer = new Stopwatch();
        timer.Start();
        while (stackState != ISOTP_Stack_State.ISOTP_IDLE)
        {
            Thread.Sleep(1);
            StackTask();
            if (timer.ElapsedMilliseconds > timeout_us)
            {
                // Appended rather than assigned, so an error text set by a state function during
                // the polling is kept.
                last_error += "Tx timeout. Could partially send.";
                return 1;
            }
        }
        // A transfer that times out inside a state function, or that receives an overflow FC, runs
        // ReInitTx and zeroes PayloadLen. It still reaches idle, so this check reports it as a
        // failure.
        if (can_message.PayloadLen == 0)
        {
            return 1;
        }
        return 0;
    }

    private static uint SendIsotpMessageCore(IsoTpMessage isoTpMessage)
    {
        return SendIsotpMessageCore(isoTpMessage.Identifier, isoTpMessage.Payload);
    }

    /// <summary>
    /// Rejects the call if a transfer is in progress, if the payload is empty, or if it is larger
    /// than the buffer, each with its own code and last_error text. Otherwise it copies the payload
    /// and picks the first state. Nothing is sent until StackTask runs.
    /// </summary>
    private static uint SendIsotpMessageCore(uint identifier, byte[] payload)
    {
        byte max_cf_len = 7;
        uint i = 0;
        uint payload_proc = 0;
        uint ret = 0;
        if (stackState != ISOTP_Stack_State.ISOTP_IDLE)
        {
            last_error = "non call pack (in TX mode)";
            return (uint)NumericConstants.nj(17);
        }
        // can_message.Payload was just reallocated by ClearTxBuffer, so this compares against the
        // full capacity.
        if (payload.Length > can_message.Payload.Length)
        {
            last_error = "Payload too big " + payload.Length.ToString(StringTable.nf(23936)) + " reserved space " + can_message.Payload.Length;
            return (uint)NumericConstants.nj(15);
        }
        if (payload.Length == 0)
        {
            last_error = "No Data to send";
            return (uint)NumericConstants.nj(3);
        }
        ReInitTx();
        can_message.CAN_ID = identifier;
        can_message.ExtAddr = can_defined_Tx_ExtAddr;
        can_message.PayloadLen = (uint)payload.Length;
        for (i = 0; i < payload.Length; i++)
        {
            can_message.Payload[payload_proc++] = payload[i];
        }
        if (can_use_extended_addressing == 1)
        {
            max_cf_len--;
        }
        TimerTx = 0;
        // Up to 7 bytes, or 6 in extended mode, fit in a single frame. For example, 7 bytes go as
        // an SF and 8 bytes start with an FF.
        if (payload.Length <= max_cf_len)
        {
            stackState = ISOTP_Stack_State.ISOTP_TX_SF;
        }
        else
        {
            stackState = ISOTP_Stack_State.ISOTP_TX_FF;
        }
        return ret;
    }
    /// <summary>
    /// Polls StackTask until reassembly has queued a message, then hands over the oldest one. On
    /// timeout it returns 1 and leaves the queue and any partial message in place.
    /// </summary>
    private static uint ReadIsotpMessageReal(out IsoTpMessage isoTpMessage, uint timeout = 1000)
    {
        Stopwatch timer = new Stopwatch();
        isoTpMessage = new IsoTpMessage();
        timer.Start();
        while (isoTpMsgAvailable() == 0)
        {
            Thread.Sleep(1);
            StackTask();
            if (timer.ElapsedMilliseconds > timeout)
            {
                last_error += "Rx timeout. Could be partially received.";
                return 1;
            }
        }

        qIsotpMsgCore(out isoTpMessage);
        return 0;
    }

    /// <summary>
    /// Resets the driver filter before installing the new one, so only this identifier and mask
    /// stay active. Bit 0 of the bus is kept for the filter call.
    /// </summary>
    private static uint SetFlowControlFilterCore(uint rxIdentifier, uint mask, uint txIdentifier)
    {
        ResetFilterCore();
        if (CAN.SetFilter(mask, rxIdentifier, false, (byte)((uint)RAW_CAN_BUS & 0x1)) != 0)
        {
            last_error = ErrorType.GetLastHardwareErrorDescription();
            return 1;
        }
        can_Tx_FcId = txIdentifier;
        return 0;
    }

    private static uint ResetFilterCore()
    {
        if (CAN.ResetFilter((byte)RAW_CAN_BUS) != 0)
        {
            last_error = ErrorType.GetLastHardwareErrorDescription();
            return 1;
        }
        return 0;
    }

    private static uint SetBaudRate(uint bdrate)
    {
        uint ret = 0;
        if (CAN.SetConfiguration(CAN.Parameter.BITRATE, bdrate, (byte)RAW_CAN_BUS) != 0)
        {
            last_error = "SetConfiguration ERROR: Unable sessing bitrate " + bdrate + " for CAN bus " + RAW_CAN_BUS + StringTable.nf(24107);
            last_error += ErrorType.GetLastHardwareErrorDescription();
            return 1;
        }
        return ret;
    }
    /// <summary>
    /// Full reset of both directions and of all counters and timers. RxTask also calls it after a
    /// receive timeout. It always returns 0.
    /// </summary>
    static uint init()
    {
        ClearRxBuffer();
        ClearTxBuffer();
        stackState = ISOTP_Stack_State.ISOTP_IDLE;
        Tx_BlockCounter = 1;
        BlockCounter = 1;
        Tx_FrameCounter = 0;
        TimerTx = 0;
        TimerRx = 0;
        init_done = 1;
        has_WAIT_or_OVERFLOW = 0;
        return 0;
    }
    /// <summary>
    /// Extended mode is switched on before the filter is set, so frames arriving afterwards are
    /// parsed with the address offset.
    /// </summary>
    static uint SetExtFlowControlFilterCore(uint rxIdentifier, uint mask, uint txIdentifier, byte TX_EXT_ADDR, byte RX_EXT_ADDR)
    {
        set_ExtMode(1);
        setDefaultTxRxExtAddr(RX_EXT_ADDR, TX_EXT_ADDR);
        SetFlowControlFilterCore(rxIdentifier, mask, txIdentifier);
        return 0;
    }
    /// <summary>
    /// Checks that the frame reaches the PCI byte and, in extended mode, that byte 0 matches the
    /// expected address. It then routes by bits 4–6 of the PCI byte. For example, 0x21 masks to
    /// 0x20 and goes to consecutive-frame handling, while 0x45 masks to 0x40 and clears the whole
    /// receive side.
    /// </summary>
    static void ProcessRxMessage(CanMessage Message)
    {
        if (Message.Payload == null || Message.Payload.Length < 1 + can_use_extended_addressing)
        {
            last_error = "CAN Rx: frame too short";
            return;
        }
        UInt32 PCIByte = Message.Payload[0 + can_use_extended_addressing]; 
        PCIByte = PCIByte & 0x70; //Clear Low 4 bits

        if ((can_use_extended_addressing == 1) && (Message.Payload[0] != can_defined_Rx_ExtAddr))
        {
            last_error = StringTable.nf(23718);
            return;
        }

        switch (PCIByte)
        {
            case 0x0:
                ProcessRxMessageSingleFrame(Message);
                break;
            case 0x10:
                ProcessRxMessageFirstFrame(Message);
                break;
            case 0x20:
                ProcessRxMessageConsecutiveFrame(Message);
                break;
            case 0x30:
                ProcessRxMessageFlowControl(Message);
                break;
            default:
                ClearRxBuffer();
                break;
        }
    }
    /// <summary>
    /// The whole PCI byte is taken as the length, which is valid because the type nibble of an SF
    /// is 0. The length must fit both the frame and the buffer. The message is queued at once and
    /// the state is set to idle.
    /// </summary>
    static void ProcessRxMessageSingleFrame(CanMessage Message)
    {
        uint i = 0;
        uint PayloadIdxStart = 0 + 1 + can_use_extended_addressing;
        uint sfLength = Message.Payload[0 + can_use_extended_addressing];
        if (sfLength > (uint)Message.Payload.Length - PayloadIdxStart || sfLength > (uint)rx_can_message.Payload.Length)
        {
            last_error = "SF: invalid length " + sfLength;
            return;
        }
        rx_can_message.CAN_ID = Message.Identifier;
        rx_can_message.PayloadLen = sfLength;
        rx_can_message.ExtAddr = Message.Payload[0];
        rx_can_message.PayloadIdx = 0;
        for (i = 0; i < rx_can_message.PayloadLen; i++)
        {
            rx_can_message.Payload[rx_can_message.PayloadIdx++] = Message.Payload[PayloadIdxStart++];
        }
        rxIsoTpMsg(rx_can_message);
        ReInitRx();
        stackState = ISOTP_Stack_State.ISOTP_IDLE;

    }
    /// <summary>
    /// Requires a full 8-byte frame. It decodes the 12-bit length, for example 0x10 0x14 gives 20,
    /// and stores the first 6 data bytes (5 in extended mode). Setting TX_FC makes the next TxTask
    /// reply with flow control.
    /// </summary>
    static void ProcessRxMessageFirstFrame(CanMessage Message)
    {
        uint i = 0;
        int PayloadIdxStart = (int)(0 + 2 + can_use_extended_addressing);
        if (Message.Payload.Length < 8)
        {
            last_error = "FF: frame too short";
            return;
        }
        uint ffLength = (uint)(Message.Payload[0 + can_use_extended_addressing] & 0x0F);
        ffLength = ffLength << 8;
        ffLength |= Message.Payload[1 + can_use_extended_addressing];
        if (ffLength > (uint)rx_can_message.Payload.Length || (6 - can_use_extended_addressing) > (uint)rx_can_message.Payload.Length)
        {
            last_error = "FF: invalid length " + ffLength;
            return;
        }
        rx_can_message.CAN_ID = Message.Identifier;
        rx_can_message.PayloadLen = ffLength;
        rx_can_message.ExtAddr = Message.Payload[0];
        rx_can_message.PayloadIdx = 0;
        for (i = 0; i < (6 - can_use_extended_addressing); i++)
        {
            rx_can_message.Payload[rx_can_message.PayloadIdx++] = Message.Payload[PayloadIdxStart++];
        }
        BlockCounter = 1;
        stackState = ISOTP_Stack_State.ISOTP_TX_FC;
    }
    /// <summary>
    /// Accepts the frame only if its sequence nibble matches BlockCounter. It copies up to 7 bytes
    /// (6 in extended mode) and stops early at the frame end, the buffer end or the announced
    /// length. When the message is complete it is queued and the state returns to idle.
    /// </summary>
    static void ProcessRxMessageConsecutiveFrame(CanMessage Message)
    {
        uint i = 0;
        int PayloadIdxStart = (int)(0 + 1 + can_use_extended_addressing);
        uint BlockCounterRx = (uint)(Message.Payload[0 + can_use_extended_addressing] & 0x0F);
        TimerRx = 0;
        // A gap or repeat aborts reassembly entirely. For example, if 1 is expected and 2 arrives,
        // ClearRxBuffer drops the frame and everything collected so far.
        if ((BlockCounterRx & 0x0F) != (BlockCounter & 0x0F))
        {
            last_error = "NCF_UNEXPECTED_CF_BYTE: Expected CF# = " + BlockCounter.ToString("X2") + " received CF# = " + BlockCounterRx.ToString("X2");
            ClearRxBuffer();
            return;
        }
        for (i = 0; i < (7 - can_use_extended_addressing); i++)
        {
            if (PayloadIdxStart >= Message.Payload.Length || rx_can_message.PayloadIdx >= rx_can_message.Payload.Length)
            {
                break;
            }

            rx_can_message.Payload[rx_can_message.PayloadIdx++] = Message.Payload[PayloadIdxStart++];
            if (rx_can_message.PayloadIdx >= rx_can_message.PayloadLen)
            {
                break;
            }

        }
        BlockCounter++;
        BlockCounter &= 0x0F;
        if (rx_can_message.PayloadIdx >= rx_can_message.PayloadLen)
        {
            rxIsoTpMsg(rx_can_message);
            ReInitRx();
            stackState = ISOTP_Stack_State.ISOTP_IDLE;
        }

    }
    /// <summary>
    /// Applies the peer's flow control to the sending side. Status 0 (CTS) resumes consecutive
    /// frames, 1 (WAIT) pauses them, and 2 (overflow) aborts the send. Any other status still
    /// updates the block size and the separation time.
    /// </summary>
    static void ProcessRxMessageFlowControl(CanMessage Message)
    {
        byte PCIByte;
        byte PCIByte2;
        if (Message.Payload.Length < 3 + can_use_extended_addressing)
        {
            last_error = "FC: frame too short";
            return;
        }
        PCIByte = (byte)(Message.Payload[0 + can_use_extended_addressing]);
        PCIByte2 = (byte)Message.Payload[2 + can_use_extended_addressing]; // Value should be 0-7F

        // Each FC starts a new block, so counting toward TX_BlockSize restarts here.
        Tx_FrameCounter = 0;
        TimerRx = 0;

        switch (PCIByte - 0x30)
        {
            case 0: // continue to send
                has_WAIT_or_OVERFLOW = 0;
                stackState = ISOTP_Stack_State.ISOTP_TX_CF;
                break;
            case 1: // wait
                has_WAIT_or_OVERFLOW = 1;
                break;
            case 2: // overflow
                last_error = "Neg Ack from polled node";
                ReInitTx();
                stackState = ISOTP_Stack_State.ISOTP_IDLE;
                return;
        }

        TX_BlockSize = Message.Payload[1 + can_use_extended_addressing];
        // Values above 0x7F become 1 tick, and 0 also becomes 1. The result is then clamped to the
        // user limits. For example, STmin 0x14 with the default limits gives 20 ticks between CFs.
        if (PCIByte2 > 0x7F)
        {
            SEPARATION_TIME_TX = 1;
        }
        else
        {
            SEPARATION_TIME_TX = PCIByte2;
        }
        SEPARATION_TIME_TX = SEPARATION_TIME_TX == 0 ? (uint)0x01 : SEPARATION_TIME_TX;
        if (SEPARATION_TIME_TX < TX_STmin_user)
        {
            SEPARATION_TIME_TX = TX_STmin_user;
        }
        if (SEPARATION_TIME_TX > TX_STmax_user)
        {
            SEPARATION_TIME_TX = TX_STmax_user;
        }
    }
    /// <summary>
    /// Returns 1 if the queue is empty. Resize trims the fixed-capacity array to PayloadLen, so the
    /// caller receives exactly the message bytes.
    /// </summary>
    static uint qIsotpMsgCore(out IsoTpMessage isoTpMessage)
    {
        isoTpMessage = new IsoTpMessage();
        if (rxMessages.Count == 0)
        {
            return 1;
        }
        ISOTP_MSG M = rxMessages.Dequeue();
        Array.Resize(ref M.Payload, (int)M.PayloadLen);
        isoTpMessage.Identifier = M.CAN_ID;
        isoTpMessage.Payload = M.Payload;
        isoTpMessage.ExtendedIdentifier = M.ExtAddr;
        return 0;
    }
    /// <summary>
    /// Takes the receive address first, so callers must pass RX before TX.
    /// </summary>
    static void setDefaultTxRxExtAddr(byte rxExt, byte txExt)
    {
        can_defined_Rx_ExtAddr = rxExt;
        can_defined_Tx_ExtAddr = txExt;
    }
}
