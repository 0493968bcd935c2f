/*
 * Records the outcome of a CCP/XCP exchange: a category, the function and command involved, a raw
 * error code and a text. Every member defaults to no error, zero or an empty string.
 */
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using System;

namespace welsaLix.Hardware.Legacy
{
    public class CcpXcpError
    {
        /// <summary>
        /// Unassigned members count up from the one before, so ToolError is 1 and the entries from
        /// CcpXcpCounterMismatch to CcpXcpInvalidResponseId are 9 to 13. The upper-case names are
        /// aliases with the same values; LOST_CONNECT and INVALID_CMD_PARAMETER both equal
        /// ToolError, so ToString on that value may return any of the three names.
        /// </summary>
        public enum ErrorCategory : byte
        {
            NoError = 0,
            ToolError,
            CcpXcpCounterMismatch = 9,
            CcpXcpServiceMismatch,
            CcpXcpNegativeResponse,
            CcpXcpInvalidPayload,
            CcpXcpInvalidResponseId,
            Exception = 0xFF,
            // names of the 005 CanCalibrationProtocol
            NO_ERROR = NoError, LOST_CONNECT = ToolError, INVALID_CMD_PARAMETER = ToolError, INVALID_CTR = CcpXcpCounterMismatch,
            INVALID_RESPONSE = CcpXcpServiceMismatch, SERVER_ERR_INFO = CcpXcpNegativeResponse, INVALID_LENGTH = CcpXcpInvalidPayload
        }

        private ErrorCategory m_errorType = ErrorCategory.NoError;

        public String Function { get; set; } = "";
        public ErrorCategory ErrorType
        {
            get
            {
                return m_errorType;
            }

            set
            {
                m_errorType = value;
            }
        }
        public byte ErrorCode { get; set; } = 0x00;
        public byte Command { get; set; } = 0x00;

        public String Description { get; set; } = "";
    }
}
