/*
 * Holds the outcome of a CCP/XCP call as a plain mutable record: the calling function's name, an
 * error category, a raw error code, the command byte and a text description. Every field starts at
 * an empty or zero value, so a new instance reads as NoError until a caller sets it.
 */
using System;
using System.ComponentModel;

namespace welsaLix.Protocols
{
    /// <summary>
    /// CcpXcpError sums up what happened after a ccp/xcp related method has been called.
    /// </summary>
    public class CcpXcpError
    {
        /// <summary>
        /// The values are not consecutive: no members exist for 2 to 8, so casting an arbitrary
        /// byte can yield a value with no name. Each member's readable text sits in its Description
        /// attribute and is read through reflection.
        /// </summary>
        public enum ErrorCategory : byte
        {
            [Description("No error.")]
            NoError = 0,

            [Description("An hardware or firmware error occured.")]
            ToolError = 1,

            [Description("Response command counter does not match request command counter.")]
            CcpXcpCounterMismatch = 9,

            [Description("Response command does not match request command.")]
            CcpXcpServiceMismatch = 10,

            [Description("Response is negative.")]
            CcpXcpNegativeResponse = 11,

            [Description("Response payload contains invalid data.")]
            CcpXcpInvalidPayload = 12,

            [Description("Response can id does not match slave can id.")]
            CcpXcpInvalidResponseId = 13,

            /// <summary>
            /// 255, the largest byte value, sets exceptions apart from tool and protocol errors.
            /// </summary>
            [Description("A .NET exception was raised.")]
            Exception = 255,
        }
        // MEMBERS--------------------------------------------------------------------------------
        private string _function = string.Empty;
        private ErrorCategory _errorType = ErrorCategory.NoError;
        /// <summary>
        /// Zero is both the default and a possible real code, so a zero here does not by itself
        /// show that a code was set.
        /// </summary>
        private byte _errorCode = 0;
        /// <summary>
        /// The command byte the error relates to; it is 0 until assigned.
        /// </summary>
        private byte _command = 0;
        private string _description = string.Empty;

        // ACCESSOR-------------------------------------------------------------------------------
        public string Function
        {
            get { return _function; }
            set { _function = value; }
        }

        public ErrorCategory ErrorType
        {
            get { return _errorType; }
            set { _errorType = value; }
        }

        public byte ErrorCode
        {
            get { return _errorCode; }
            set { _errorCode = value; }
        }

        public byte Command
        {
            get { return _command; }
            set { _command = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }
    }
}
