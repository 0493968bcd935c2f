using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace welsaLix.Hardware.UCI.Communication
{
    public partial class DAP
    {
        ///DAP configuration parameter
        public enum DAP_PARAMETER : UInt32
        {
            /// <summary>
            /// These values are sent as the 32-bit parameter id by set_config and get_config, so
            /// their order fixes the ids 0 to 6.
            /// </summary>
            DAP_NB_INIT_CLOCK = 0,
            DAP_NB_LEADING_CLOCK,
            DAP_NB_WAIT_START_BIT_CLOCK,
            DAP_NB_TRAILING_CLOCK,
            DAP_CONTINUOUS_CLOCK,
            DAP_TRANSFERT_MODE,
            DAP_NB_WORDS_TARGET
        }

        ///Stop watch for RX timeout
        static System.Diagnostics.Stopwatch SW = new Stopwatch();

        static public string UCIErrorDescription
        {
            get { return ErrorType.LastError; }
            // The setter adds the "DAP: " prefix and the getter returns the stored text with it.
            // Setting "x" reads back as "DAP: x".
            set { ErrorType.LastError = "DAP: " + value; }
        }


        /// <summary>
        /// The payload is 5 bytes: clock_hz as 4 bytes, then the voltage in tenths of a volt, e.g.
        /// 33 for 3.3 V. The reply content is not used.
        /// </summary>
        public static UInt32 init(UInt32 clock_hz, byte target_voltage)
        {
            ///init data array
            byte[] sendbuf = new byte[sizeof(UInt32) + sizeof(byte)];
            //Command has two parameters : 
            uint idx = 0;
            //1 :  DAP clock frequency, in Hz : 4 bytes
            Helper.AppendUint32ToByteArray_UpdateIdx(ref sendbuf, ref idx, clock_hz);
            //2: Target voltage, in tenth of V : 1 byte
            sendbuf[idx++] = target_voltage;

            //send and wait response
            uint status = 0;
            byte[] rep = new byte[0];
            // A zero status means the DAP acknowledged the request.
            status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_INIT_REQ, sendbuf, out rep);
            if (status != 0)
            {
                return status;
            }

            return status;
        }


        /// <summary>
        /// Fill the DAP TX buffer with multiple DAP data and send the associated command and buffer to DAP
        /// </summary>
        /// <param name="DAP_CMD"></param>
        /// <param name="DAP_multi_data"></param>
        /// <returns></returns>
        public static UInt32 load_multidata(byte DAP_CMD, List<byte[]> DAP_multi_data, byte specific_tx_data_bits_count = 255)
        {
            ///cumule data bytes
            List<byte> sendbuf = new List<byte>();
            ///Data are given in LSB, swap to MSB
            foreach (byte[] singledata in DAP_multi_data)
            {
                // Each word is reversed on its own while the word order is kept. For example,
                // {0x01,0x02},{0x03} becomes 02 01 03.
                sendbuf.AddRange(singledata.Reverse().ToArray());
            }
            return send_telegram(DAP_CMD, sendbuf.ToArray(), specific_tx_data_bits_count);
        }

        /// <summary>
        /// Fill the DAP TX buffer with 1 DAP data and send the associated command and buffer to DAP
        /// </summary>
        /// <param name="DAP_CMD"></param>
        /// <param name="DAP_single_data"></param>
        /// <returns></returns>
        public static UInt32 load_singledata(byte DAP_CMD, byte[] DAP_single_data, byte specific_tx_data_bits_count = 255)
        {
            ///Data are given in LSB, swap to MSB
            byte[] sendbuf = DAP_single_data.Reverse().ToArray();

            // The caller's array is left unchanged; Reverse builds a new one.
            return send_telegram(DAP_CMD, sendbuf, specific_tx_data_bits_count);
        }

        /// <summary>
        /// Send a DAP command with data to DAP
        /// </summary>
        /// <param name="DAP_CMD"></param>
        /// <param name="DAP_data"></param>
        /// <returns></returns>
        public static UInt32 send_telegram(byte DAP_CMD, byte[] DAP_data, byte specific_tx_data_bits_count = 255)
        {
            ///commands send data are given by group of 8 bits in LSB.
            ///calculate byte count of the actual data
            byte DAP_data_byte_count = (byte)DAP_data.Length;
            // 0xFF marks "whole bytes": the bit field stays 0xFF, so a 255-bit transfer cannot be
            // requested through specific_tx_data_bits_count.
            byte DAP_bit_count_MSB = 0xFF;

            // Bit counts round up to whole bytes, e.g. 13 bits gives 13 / 8 = 1 plus 1 for the 5
            // left over, so 2 data bytes are copied and 13 is sent as the bit count.
            if (specific_tx_data_bits_count != 0xFF)
            {
                ///data count can be given just in bits using specific_tx_data_bit_count
                ///calculate bytes count of the data
                DAP_data_byte_count = (byte)(specific_tx_data_bits_count / 8); //no remind by test below
                                                                               ///check if the data remind needs 1 aditionnal byte
                if ((specific_tx_data_bits_count % 8) != 0) DAP_data_byte_count += 1;
                ///set first number of bits to transmit
                DAP_bit_count_MSB = specific_tx_data_bits_count;
            }

            ///init data array
            byte[] sendbuf = new byte[DAP_data_byte_count + 2];

            //index for buffer reading
            uint idx = 0;

            //Send data for already swapped words.
            //init data array
            sendbuf[idx++] = DAP_CMD;
            sendbuf[idx++] = DAP_bit_count_MSB;
            // DAP_data must hold at least DAP_data_byte_count bytes or Array.Copy throws. Its
            // length is carried in one byte, so it must stay below 256.
            System.Array.Copy(DAP_data, 0, sendbuf, idx, DAP_data_byte_count);

            uint status = 0;
            byte[] rep = new byte[0];

            // The timeout is longer here (5000) than the default used by the other requests.
            status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_CMD_REQ, sendbuf, out rep, 5000);
            if (status != 0)
            {
                return status;
            }

            return status;
        }

        /// <summary>
        /// Ask DAP to send back 1 word contains in its RX buffer
        /// </summary>
        /// <param name="received_data"></param>
        /// <param name="CRC_in_resp"></param>
        /// <returns></returns>
        public static UInt32 rx(out byte[] received_data, bool CRC_in_resp = true, UInt32 timeout = 1500)
        {
            ///global return status
            UInt32 status = 0;

            ///data buffer send to DAP
            byte[] sendbuf = new byte[0];

            ///Returned data
            byte RX_bit_count_MSB = 0;
            received_data = new byte[0];

            UInt32 data_idx = 0;

            ///do-while used instead of timer interruption
            SW.Restart();
            // timeout bounds both each single request and the whole polling loop. SW is static, so
            // all rx callers share one stopwatch.
            do
            {
                ///data buffer received from DAP
                byte[] repbuf;

                ///get the statut and number of bits in RX buffer
                status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_RX_REQ, sendbuf, out repbuf, timeout);
                if (status != 0)
                {
                    ///Bit count in RX DAP buffer = received telegram is in timeout
                    return status;
                }
                else
                {
                    ///Analyze result
                    try
                    {
                        // The first reply byte is the number of valid bits that follow. The data
                        // starts at repbuf[1].
                        RX_bit_count_MSB = repbuf[0];
                        ///status check
                        if (RX_bit_count_MSB == 0)
                        {
                            ///no data in RX DAP buffer
                            UCIErrorDescription = ErrorType.globalErrorDescriptionDAP_RX_EMPTY;
                            // continue in a do-while jumps to the timeout test, so an empty RX
                            // buffer is polled again until timeout ms have passed on SW. If it
                            // stays empty, FAILED and the RX_EMPTY text are returned.
                            status = (UInt32)ReturnStatus.FAILED;

                            ///try again only if timeout is not yet reached
                            continue;
                        }
                        else
                        {
                            ///Bit count in RX DAP buffer
                            UCIErrorDescription = ErrorType.globalErrorDescriptionNo;
                            status = (UInt32)ReturnStatus.OK;
                        }



                        //calculate byte count of the actual data
                        byte TargetRxByteCount = (byte)(RX_bit_count_MSB / 8); //no remind by test below
                        // A partial last byte arrives aligned to the top bits and is shifted down
                        // to the bottom. For example, 13 bits gives 1 full byte, then the second
                        // byte >> 3 keeps its 5 bits.
                        byte TargetRxBitsRemind = (byte)(RX_bit_count_MSB % 8);

                        //init data array, the data remind needs 1 aditionnal byte
                        received_data = new byte[TargetRxByteCount + ((TargetRxBitsRemind != 0) ? 1 : 0)];

                        //first byte of the reply is the bit count
                        while (TargetRxByteCount-- > 0)
                        {
                            received_data[data_idx] = repbuf[data_idx + 1];
                            data_idx += 1;
                        }
                        if (TargetRxBitsRemind != 0)
                        {
                            received_data[data_idx] = repbuf[data_idx + 1];

                            //align the remaining bits in LSB
                            received_data[data_idx] = (byte)(received_data[data_idx] >> (8 - TargetRxBitsRemind));
                        }
                    }
                    catch (System.Exception)
                    {
                        // A reply shorter than its announced bit count makes the copy index run
                        // past repbuf. That exception is reported as a wrong data size instead of
                        // being thrown.
                        UCIErrorDescription = ErrorType.globalErrorDescriptionWrongDataSize;
                        status = (UInt32)ReturnStatus.STATUS_INVALID_PARAMTER;
                    }
                    // Any non-empty reply, valid or not, ends the loop. Only an empty buffer is
                    // retried.
                    break;
                }

            }
            while (SW.ElapsedMilliseconds < timeout);
            SW.Stop();

            return status;
        }

        /// <summary>
        /// Ask DAP to send back a continuous stream of word, contains in RX buffer
        /// First word is stream length
        /// </summary>
        /// <param name="received_data"></param>
        /// <returns></returns>
        public static UInt32 rx_block(out byte[] received_data, UInt32 timeout = 5000)
        {
            ///return status
            UInt32 status = 0;

            ///data buffer send to DAP
            byte[] sendbuf = new byte[0];

            ///Returned data
            received_data = new byte[0];

            ///data buffer received from DAP
            byte[] repbuf;

            //get the statut and number of bits in RX buffer
            status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_RX_REQ, sendbuf, out repbuf, timeout);
            if (status != 0)
            {
                return status;
            }

            //Analyze result
            try
            {
                //value contains the received byte count, 16 bits large
                uint value = 0;

                // The first two reply bytes are a big-endian byte count, e.g. 0x01, 0x2C gives 300
                // bytes, read from repbuf[2] onward.
                value = repbuf[0];
                value = value << 8;
                value |= repbuf[1];

                // Unlike rx, an empty buffer is not polled again. FAILED is returned at once.
                if (value == 0)
                {
                    UCIErrorDescription = ErrorType.globalErrorDescriptionDAP_RX_EMPTY;
                    return (UInt32)ReturnStatus.FAILED;
                }
                else
                {
                    UCIErrorDescription = ErrorType.globalErrorDescriptionNo;
                }

                //init data array
                received_data = new byte[value];

                for (int i = 0; i < received_data.Length; i += 1)
                {
                    received_data[i] = repbuf[2 + i];
                }
            }
            catch (System.Exception)
            {
                UCIErrorDescription = ErrorType.globalErrorDescriptionWrongDataSize;
                status = (UInt32)ReturnStatus.STATUS_INVALID_PARAMTER;
            }

            return status;

        }

        /// <summary>
        /// Clear the DAP TX ring buffer
        /// </summary>
        /// <returns></returns>
        public static UInt32 clear_TX_buffer()
        {
            byte[] sendbuf = new byte[0];

            byte[] rep;

            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_CLR_TX_BUFFER, sendbuf, out rep);
        }

        /// <summary>
        /// Clear the DAP RX ring buffer
        /// </summary>
        /// <returns></returns>
        public static UInt32 clear_RX_buffer()
        {
            byte[] sendbuf = new byte[0];

            byte[] rep;

            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_CLR_RX_BUFFER, sendbuf, out rep);
        }

        /// <summary>
        /// Set DAP configuration parameters
        /// DAP_NB_INIT_CLOCK             - Block size in uint32 target units - Default : 3
        /// DAP_NB_LEADING_CLOCK          - Low pulses (bclk) number before start bit - Default : 1
        /// DAP_NB_WAIT_START_BIT_CLOCK   - High pulses (bclk) number to wait start bit before timeout (0 infinite) - Default : 0
        /// DAP_NB_TRAILING_CLOCK         - Low pulses (bclk) number after stop bit - Default : 1
        /// DAP_CONTINUOUS_CLOCK          - 0 = DAP clock useful only, 1 = DAP clock continus
        /// DAP_TRANSFERT_MODE            - DAP_SWAPPED_WORD_MODDE(0) : Word swapped, DAP_SWAPPED_BYTE_MODE(1) : word not byte swapped, DAP_DIRECT_MODE(2) : no adjustment
        /// DAP_NB_WORDS_TARGET           - Number of words (16b) transferred on block command
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="new_value"></param>
        /// <returns></returns>
        public static UInt32 set_config(DAP_PARAMETER parameter, UInt32 new_value)
        {
            ///build cmd data = 1 parameter (4b) + new_value (4b)
            byte[] cmd = new byte[sizeof(UInt32) + sizeof(UInt32)];
            // The parameter id goes in the first 4 bytes and the value in the next 4, 8 bytes in
            // all.
            Helper.AppendUint32ToByteArray(ref cmd, 0, (UInt32)parameter);
            Helper.AppendUint32ToByteArray(ref cmd, 4, new_value);

            byte[] reply;

            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_SET_CONFIG_REQ, cmd, out reply);
        }

        /// <summary>
        /// Get DAP configuration parameters
        /// DAP_NB_INIT_CLOCK             - Block size in uint32 target units - Default : 3
        /// DAP_NB_LEADING_CLOCK          - Low pulses (bclk) number before start bit - Default : 1
        /// DAP_NB_WAIT_START_BIT_CLOCK   - High pulses (bclk) number to wait start bit before timeout (0 infinite) - Default : 0
        /// DAP_NB_TRAILING_CLOCK         - Low pulses (bclk) number after stop bit - Default : 1
        /// DAP_CONTINUOUS_CLOCK          - 0 = DAP clock useful only, 1 = DAP clock continus
        /// DAP_TRANSFERT_MODE            - DAP_SWAPPED_WORD_MODDE(0) : Word swapped, DAP_SWAPPED_BYTE_MODE(1) : word not byte swapped, DAP_DIRECT_MODE(2) : no adjustment
        /// DAP_NB_WORDS_TARGET           - Number of words (16b) transferred on block command
        /// </summary>
        /// <param name="parameter"></param>
        /// <param name="current_value"></param>
        /// <returns></returns>
        public static UInt32 get_config(DAP_PARAMETER parameter, out UInt32 current_value)
        {
            UInt32 status = 0;
            current_value = 0;

            ///build cmd data = 1 parameter (4b)
            byte[] cmd = new byte[sizeof(UInt32) + sizeof(UInt32)];
            // The second 4 bytes are sent as zeros so the request has the same 8-byte shape as
            // set_config.
            Helper.AppendUint32ToByteArray(ref cmd, 0, (UInt32)parameter);

            byte[] reply;

            status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_GET_CONFIG_REQ, cmd, out reply);
            if (status != 0)
            {
                return status;
            }

            // The value is taken from the second 32-bit field of the reply, offset 4, not offset
            // 0.
            current_value = Helper.GetUInt32(reply, 4);
            return 0;
        }

        /// <summary>
        /// Send a data to target trough its write special interface (programm flash area)
        /// </summary>
        /// <param name="part_of_data_to_send"></param>
        /// <param name="start_address"></param>
        /// <param name="nb_words_by_block"></param>
        /// <param name="swap_words"></param>
        /// <returns></returns>
        public static UInt32 write_block(byte[] part_of_data_to_send, UInt32 start_address, UInt32 nb_words_by_block, bool swap_words = false)
        {
            ///data buffer send to DAP
            List<byte> sendbuf = new List<byte>();

            ///check validity
            if (part_of_data_to_send.Length > MaxBlockSize)
            {
                UCIErrorDescription = ErrorType.globalErrorDescriptionWrongDataSize;
                // Oversized data is rejected before anything is sent, with status 0xa.
                return 0xa;
            }

            ///calculate target block count
            byte nb_block = (byte)((part_of_data_to_send.Length / 4) / nb_words_by_block);

            ///special code... 0 = 0x100
            if (nb_words_by_block == 0x100) nb_words_by_block = 0;

            ///add block word count (min 1 word = 4 bytes, max 0x100 x 4 bytes), address is a 32 bit address (and not a word 16 bits address)
            ///* rx data = second field is never used
            sendbuf.Add(0);
            // Header layout: two zero bytes, word count per block, block count, then start_address
            // most significant byte first, so 8 bytes precede the data.
            sendbuf.Add(0);
            sendbuf.Add((byte)nb_words_by_block);
            sendbuf.Add(nb_block);
            sendbuf.Add((byte)(start_address >> 24));
            sendbuf.Add((byte)(start_address >> 16));
            sendbuf.Add((byte)(start_address >> 8));
            sendbuf.Add((byte)(start_address & 0xFF));

            // The swap works on a copy, so the caller's array is never modified.
            byte[] temp_buf = new byte[part_of_data_to_send.Length];
            Array.Copy(part_of_data_to_send, temp_buf, temp_buf.Length);
            ///swap words
            if (swap_words)
            {
                byte[] w = new byte[4];
                // The length must be a multiple of 4, or the last word reads past the array and
                // throws.
                for (int i = 0; i < temp_buf.Length; i += 4)
                {
                    w[0] = temp_buf[i + 3];
                    w[1] = temp_buf[i + 2];
                    w[2] = temp_buf[i + 1];
                    w[3] = temp_buf[i + 0];
                    temp_buf[i + 0] = w[0];
                    temp_buf[i + 1] = w[1];
                    temp_buf[i + 2] = w[2];
                    temp_buf[i + 3] = w[3];
                }
            }
            ///add data block to the send buffer
            sendbuf.AddRange(temp_buf);
            byte[] repbuf;
            return FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.DAP_BLOCK_WR_REQ, sendbuf.ToArray(), out repbuf);
        }

        /// <summary>
        /// Send a command to DAP, add start character and data count
        /// </summary>
        /// <param name="pattern_ID"></param>
        /// <param name="pattern_parameter"></param>
        /// <returns></returns>
        public static UInt32 set_special_sequence(UInt16 pattern_ID, UInt32[] pattern_parameter)
        {
            byte[] sequence_response;
            UInt32 SequenceStatus;
            // Only the low 8 bits of pattern_ID are sent. The status and response are discarded.
            return set_special_sequence((byte)pattern_ID, pattern_parameter, out sequence_response, out SequenceStatus);
        }

        /// <summary>
        /// Send a sequence and wait DAP to execute it
        /// </summary>
        /// <param name="pattern_ID"></param>
        /// <param name="pattern_parameter"></param>
        /// <param name="sequence_response"></param>
        /// <param name="SequenceStatus"></param>
        /// <returns></returns>
        public static UInt32 set_special_sequence(byte pattern_ID, UInt32[] pattern_parameter, out byte[] sequence_response, out UInt32 SequenceStatus)
        {
            UInt32 status = 0;

            ///build sequence command : pattern ID (2b) + parameters (32b)
            byte[] cmd = new byte[2 + pattern_parameter.Length * sizeof(UInt32)];

            // Parameters start right after the one-byte ID. The buffer is sized with 2 header
            // bytes, so it always ends with one zero byte after the last parameter.
            int index = 1;

            sequence_response = new byte[0];
            SequenceStatus = 0;

            ///add pattern ID to send buffer
            cmd[0] = pattern_ID;

            //add sequence parameters to send buffer
            for (int i = 0; i < pattern_parameter.Length; i++)
            {
                // Each parameter is written most significant byte first, e.g. 0x12345678 as 12 34
                // 56 78.
                cmd[index] = (byte)(pattern_parameter[i] >> 24);
                cmd[index + 1] = (byte)(pattern_parameter[i] >> 16);
                cmd[index + 2] = (byte)(pattern_parameter[i] >> 8);
                cmd[index + 3] = (byte)(pattern_parameter[i] & 0xFF);
                index += 4;
            }

            ///reception buffer
            byte[] recueved_data;

            ///send sequence command
            status = FtdiInterface.SendAndWaitResponse(1, FtdiInterface.CommandResponseByte.UCI_SEQUENCE_REQ, cmd, out recueved_data);
            if (status != 0)
            {
                // On a failed exchange the error text comes from FtdiInterface, and
                // sequence_response stays empty.
                UCIErrorDescription = FtdiInterface.GetUCICommandErrorDescription();
                return status;
            }

            //first 4 bytes are sequence status
            SequenceStatus = Helper.GetUInt32(recueved_data, 0);

            ///next bytes are sequence response
            sequence_response = new byte[recueved_data.Length - 4];
            // The reply must hold at least the 4 status bytes, or the response array gets a
            // negative size and throws. Everything after them is copied as the sequence response.
            for (uint i = 4; i < recueved_data.Length; i++)
            {
                sequence_response[i - 4] = recueved_data[i];
            }

            ///return operation status
            return 0;
        }

    }
}
