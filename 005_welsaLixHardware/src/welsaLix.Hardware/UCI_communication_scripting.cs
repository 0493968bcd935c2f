using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Base;
using System;
using System.Collections.Generic;

namespace welsaLix.Hardware.UCI.Communication
{
    public partial class Scripting
    {
        #region Properties (visible outside of this class)
        /// <summary>
        /// Uses the same LastError as J1850; only the prefix differs.
        /// </summary>
        public static string ErrorDescription
        {
            get { return ErrorType.LastError; }
            set { ErrorType.LastError = "Scripting: " + value; }
        }
        #endregion

        #region Methods (visible outside of this class)
        /// <summary>
        /// Upload a script file to the device.
        /// </summary>
        /// <param name="CryptedScriptFile">Full script file.</param>
        /// <returns></returns>
        public static uint UploadScript(byte[] CryptedScriptFile)
        {
            byte[] byResponsePayload;
            int iRemainingBytes;

            int iByteToBeSent;
            int iOffset = 0;
            int iSrcOffset = 0;

            uint uiStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;

            uint uiScriptCRC32;

            // Scripts shorter than 4 bytes or longer than UCI_CMD_SCRIPT_MAX_SIZE are refused
            // before anything reaches the device.
            if (CryptedScriptFile.Length < 4)
            {
                ErrorDescription = "Script is too short.";
                return (uint)ErrorType.UCI_OPERATION_FAILED;
            }

            if (CryptedScriptFile.Length > (int)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_MAX_SIZE)
            {
                ErrorDescription = "Script is too long.";
                return (uint)ErrorType.UCI_OPERATION_FAILED;
            }

            uint uExpectedCRC32;
            // The expected CRC32 covers the whole file and is computed locally before upload. It
            // is compared with the CRC32 the device reports once all chunks are sent.
            Crc32Calculator.CalculatePartial(CryptedScriptFile, 0, (uint)CryptedScriptFile.Length, out uExpectedCRC32);

            iRemainingBytes = CryptedScriptFile.Length;

            // The device script is reset before the first chunk. If the reset fails, the method
            // returns before any script data is sent.
            uiStatus = ResetScript();
            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uiStatus;
            }

            while (iRemainingBytes > 0)
            {
                // Each chunk is at most UCI_CMD_SCRIPT_CHUNK_SIZE bytes, and the last one carries
                // the remainder.
                iByteToBeSent = (iRemainingBytes <= (int)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_CHUNK_SIZE) ? iRemainingBytes : (int)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_CHUNK_SIZE;

                byte[] data = new byte[iByteToBeSent + 4];
                // Chunk framing is a 4-byte big-endian byte count followed by the bytes. Example:
                // a 600-byte chunk starts with 00 00 02 58.
                data[iOffset++] = (byte)(iByteToBeSent >> 24);
                data[iOffset++] = (byte)(iByteToBeSent >> 16);
                data[iOffset++] = (byte)(iByteToBeSent >> 8);
                data[iOffset++] = (byte)(iByteToBeSent & 0xFF);
                Array.Copy(CryptedScriptFile, iSrcOffset, data, iOffset, iByteToBeSent);

                // A failed chunk returns at once. There is no retry, and the integrity check is
                // never reached.
                uiStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_UPLOAD, data, out byResponsePayload, ErrorType.UCI_RESPONSE_TIMEOUT);
                if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
                {
                    return uiStatus;
                }

                iRemainingBytes -= iByteToBeSent;
                iSrcOffset += iByteToBeSent;
                // data is allocated anew for each chunk, so the header write index goes back to 0.
                iOffset = 0;
            };

            uiStatus = CheckIntegrity(out uiScriptCRC32);
            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uiStatus;
            }

            // A mismatch reports USB_OPERATION_UPDATE_FAILED even though every chunk was
            // acknowledged.
            if (uiScriptCRC32 != uExpectedCRC32)
            {
                ErrorDescription = "The script was not uploaded with success.";
                return (uint)ErrorType.USB_OPERATION_UPDATE_FAILED;
            }

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
        }

        /// <summary>
        /// Upload and check the signature integrity
        /// </summary>
        /// <param name="signature"></param>
        /// <returns></returns>
        public static uint UploadAndCheckSignature(byte[] signature)
        {
            byte[] byResponsePayload;

            // Only a signature of exactly UCI_CMD_SCRIPT_RSA_SIGNATURE_LEN bytes is sent; any
            // other length fails locally with RSA_INCORRECT_SIGN.
            if (signature.Length != (int)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_RSA_SIGNATURE_LEN)
            {
                ErrorDescription = "The signature is not 256 bytes length.";
                return (uint)ErrorType.RSA_INCORRECT_SIGN;
            }

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_UPLOAD_AND_CHECK_SIGNATURE, signature, out byResponsePayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Execute the script
        /// </summary>
        /// <param name="RawScriptResponsePayload"></param>
        /// <param name="ExecutionInterval_100us"></param>
        /// <param name="RawScriptArguments"></param>
        /// <param name="timeout"></param>
        /// <returns></returns>
        public static uint ExecuteScript(out byte[] RawScriptResponsePayload, uint ExecutionInterval_100us = 0, byte[] RawScriptArguments = null, uint timeout = 5000)
        {
            // Payload is a 4-byte big-endian interval followed by the arguments unchanged.
            // Example: ExecutionInterval_100us = 10 (1 ms) gives 00 00 00 0A.
            List<byte> byPayload = new List<byte>();

            // Interval.
            byPayload.Add((byte)(ExecutionInterval_100us >> 24));
            byPayload.Add((byte)(ExecutionInterval_100us >> 16));
            byPayload.Add((byte)(ExecutionInterval_100us >> 8));
            byPayload.Add((byte)(ExecutionInterval_100us & 0xFF));

            // Args. Null is allowed.
            if (RawScriptArguments != null)
            {
                byPayload.AddRange(RawScriptArguments);
            }

            // This command waits for the caller's timeout rather than UCI_RESPONSE_TIMEOUT.
            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_EXECUTE, byPayload.ToArray(), out RawScriptResponsePayload, timeout);
        }

        /// <summary>
        /// Execute the script as well as its subtask.
        /// </summary>
        /// <param name="scriptReturnCode">OUT Script return code. Generally, 0 == success. Ignored if ExecutionInterval_100us != 0.</param>
        /// <param name="ExecutionInterval_100us">Script execution interval in 100uSecond.</param>
        /// <param name="scriptArguments">Script arguments. Maximum 32 bytes.</param>
        /// <param name="scriptResponsePayload">OUT response payload. Ignored if ExecutionInterval_100us != 0.</param>
        /// <param name="timeout">Execution timeout in ms.</param>
        /// <returns></returns>
        public static uint ExecuteScript(out ErrorType.J2534_Status scriptReturnCode, out byte[] scriptResponsePayload, uint ExecutionInterval_100us = 0, byte[] scriptArguments = null, uint timeout = 5000)
        {
            uint uStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;

            scriptResponsePayload = new byte[0];
            scriptReturnCode = ErrorType.J2534_Status.ERR_FAILED;      // Init to a none-zero return code.

            byte[] byRWPayload;
            uStatus = ExecuteScript(out byRWPayload, ExecutionInterval_100us, scriptArguments, timeout);

            if (uStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uStatus;
            }

            try
            {
                // With interval 0, the response is a 4-byte return code followed by the script
                // payload. A response shorter than 4 bytes ends in the catch as ERR_FAILED. Any
                // other interval reports code 0 and an empty payload.
                if (ExecutionInterval_100us == 0)
                {
                    // Get script return code.
                    scriptReturnCode = (ErrorType.J2534_Status)Helper.GetUInt32(byRWPayload, 0);
                    scriptResponsePayload = new byte[byRWPayload.Length - 4];
                    Array.Copy(byRWPayload, 4, scriptResponsePayload, 0, scriptResponsePayload.Length);
                }
                else
                {
                    // Continuously executing. Status reflect the continuous task state.
                    scriptReturnCode = 0;
                }
            }
            catch
            {
                ErrorDescription += "The script response is too short to contains the return status.";
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR; ;
        }


        /// <summary>
        /// Execute the script as well as its subtask.
        /// </summary>
        /// <param name="scriptReturnCode">OUT Script return code. Generally, 0 == success. Ignored if ExecutionInterval_100us != 0.</param>
        /// <param name="SubFct">Subfonction identifier</param>
        /// <param name="ExecutionInterval_100us">Script execution interval in 100uSecond.</param>
        /// <param name="scriptArguments">Script arguments. Maximum 32 bytes.</param>
        /// <param name="scriptResponsePayload">OUT response payload. Ignored if ExecutionInterval_100us != 0.</param>
        /// <param name="timeout">Execution timeout in ms.</param>
        /// <returns></returns>
        public static uint ExecuteScript(out ErrorType.J2534_Status scriptReturnCode, UInt16 SubFct, out byte[] scriptResponsePayload, uint ExecutionInterval_100us = 0, byte[] scriptArguments = null, uint timeout = 5000)
        {
            uint uStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;

            scriptResponsePayload = new byte[0];
            scriptReturnCode = ErrorType.J2534_Status.ERR_FAILED;      // Init to a none-zero return code.

            List<byte> rawParam = new List<byte>();

            // The sub-function goes first as two big-endian bytes, ahead of the caller's
            // arguments. Example: 0xFFFD gives FF FD.
            rawParam.Add((byte)(SubFct >> 8));
            rawParam.Add((byte)(SubFct & 0xFF));

            if (scriptArguments != null)
            {
                rawParam.AddRange(scriptArguments);
            }
            
            byte[] byRWPayload;
            uStatus = ExecuteScript(out byRWPayload, ExecutionInterval_100us, rawParam.ToArray(), timeout);

            if (uStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uStatus;
            }

            try
            {
                // Same response layout and rules as the overload above.
                if (ExecutionInterval_100us == 0)
                {
                    // Get script return code.
                    scriptReturnCode = (ErrorType.J2534_Status)Helper.GetUInt32(byRWPayload, 0);
                    scriptResponsePayload = new byte[byRWPayload.Length - 4];
                    Array.Copy(byRWPayload, 4, scriptResponsePayload, 0, scriptResponsePayload.Length);
                }
                else
                {
                    // Continuously executing. Status reflect the continuous task state.
                    scriptReturnCode = 0;
                }
            }
            catch
            {
                ErrorDescription += "The script response is too short to contains the return status.";
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR; ;
        }

        /// <summary>
        /// Reset the script file
        /// </summary>
        /// <returns></returns>
        public static uint ResetScript()
        {
            byte[] byRWPayload;

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_RESET, new byte[0], out byRWPayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Stop the background script
        /// </summary>
        /// <returns></returns>
        public static uint StopScript()
        {
            byte[] byRWPayload;

            return FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_STOP, new byte[0], out byRWPayload, ErrorType.UCI_RESPONSE_TIMEOUT);
        }

        /// <summary>
        /// Get the 32-bit CRC of the current script.
        /// </summary>
        /// <param name="ScriptCRC32"></param>
        /// <returns></returns>
        public static uint CheckIntegrity(out uint ScriptCRC32)
        {
            ScriptCRC32 = 0;
            uint uiStatus = 0;

            byte[] byRWPayload;

            uiStatus = FtdiInterface.SendAndWaitResponse(1, (FtdiInterface.CommandResponseByte)UCICommandDefinition.UCI_Command.UCI_CMD_SCRIPT_INTEGRITY_CHECK, new byte[0], out byRWPayload, ErrorType.UCI_RESPONSE_TIMEOUT);
            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uiStatus;
            }

            // The CRC32 is taken from the first four response bytes.
            ScriptCRC32 = Helper.GetUInt32(byRWPayload, 0);

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
        }

        /// <summary>
        /// Configure a single value (should be used for leaving conditions)
        /// </summary>
        /// <param name="item"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static uint SetScriptConfig(uint item, uint value)
        {
            // Sent as a list with a count of 1.
            uint[] values = new uint[1];
            values[0] = value;
            return Scripting.SetScriptConfig(item, values);
        }

        /// <summary>
        /// Configure an item. For now, only Leaving conditions are supported, coresponding to import/export to a software. Refer to Global/definition for the item list.
        /// </summary>
        /// <param name="item">Script configuration item</param>
        /// <param name="value">Value to be set.</param>
        /// <returns></returns>
        public static uint SetScriptConfig(uint item, uint[] values)
        {
            uint uiStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;

            List<byte> txParam = new List<byte>();

            // Encode item to be set.
            txParam.AddRange(Helper.ValueToByte(item, 4));

            // Num of uint32.
            txParam.AddRange(Helper.ValueToByte((uint)values.Length, 4));

            // Encode uint32 value(s).
            for (uint i = 0; i < values.Length; i += 1)
            {
                txParam.AddRange(Helper.ValueToByte(values[i], 4));
            }

            ErrorType.J2534_Status scriptReturnCode;
            byte[] byRWPayload;

            // Sub-function 0xFFFD writes the config and GetScriptConfig uses 0xFFFE to read it.
            // Interval 0 makes the return code come back.
            uiStatus = ExecuteScript(out scriptReturnCode, 0xFFFD, out byRWPayload, 0, txParam.ToArray(), ErrorType.UCI_RESPONSE_TIMEOUT);
            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uiStatus;
            }

            // A nonzero script return code becomes ERR_FAILED; the code itself only appears in
            // ErrorDescription.
            if ((uint)scriptReturnCode != 0)
            {
                ErrorDescription = "Device reports an error when setting script config. Error code: " + scriptReturnCode.ToString();
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
        }

        /// <summary>
        /// Get the value of a single item
        /// </summary>
        /// <param name="item"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        public static uint GetScriptConfig(uint item, out uint value)
        {
            uint uiStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;
            value = uint.MaxValue;

            uint[] values;
            uiStatus = GetScriptConfig(item, out values);
            if (uiStatus != 0)
            {
                return uiStatus;
            }

            // If the device reports a count of 0, values is empty and this index throws.
            value = values[0];

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
        }

        /// <summary>
        /// Get value(s) of an item
        /// </summary>
        /// <param name="item">Script configuration item</param>
        /// <param name="values">Returned values. The length of the returned values is automatically adjust by the method.</param>
        /// <returns></returns>
        public static uint GetScriptConfig(uint item, out uint[] values)
        {
            uint uiStatus = (uint)ErrorType.J2534_Status.STATUS_NOERROR;
            uint uiOffset = 0;

            List<byte> txParam = new List<byte>();
            values = new uint[0];

            // Encode item to be get.
            txParam.AddRange(Helper.ValueToByte(item, 4));

            ErrorType.J2534_Status scriptReturnCode;
            byte[] byRWPayload;
            uiStatus = ExecuteScript(out scriptReturnCode, 0xFFFE, out byRWPayload, 0, txParam.ToArray(), ErrorType.UCI_RESPONSE_TIMEOUT);
            if (uiStatus != (uint)ErrorType.J2534_Status.STATUS_NOERROR)
            {
                return uiStatus;
            }

            if ((uint)scriptReturnCode != 0)
            {
                ErrorDescription = "Device reports an error when getting script config. Error code: " + scriptReturnCode.ToString();
                return (uint)ErrorType.J2534_Status.ERR_FAILED;
            }

            // Get number of values
            try
            {
                // ExecuteScript has already stripped the return code, so offset 0 holds the value
                // count. The array length follows this device-supplied count. A count larger than
                // the payload ends in the catch, leaving values empty.
                uint uiNumValues = Helper.GetUInt32_UpdateIdx(byRWPayload, ref uiOffset);
                List<uint> value = new List<uint>();

                for (; uiNumValues > 0; uiNumValues -= 1)
                {
                    value.Add(Helper.GetUInt32_UpdateIdx(byRWPayload, ref uiOffset));
                }
                
                values = value.ToArray();
                
            }
            catch
            {
                ErrorDescription = "Device answer is wrong, at least one length field is wrong. ";
                return (uint)ErrorType.J2534_Status.ERR_INVALID_MSG;
            }

            return (uint)ErrorType.J2534_Status.STATUS_NOERROR;
        }
        #endregion
    }
}
