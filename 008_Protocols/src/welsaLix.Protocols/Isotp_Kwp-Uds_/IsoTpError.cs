/*
 * Records the outcome of a KWP or UDS call: error category, function name, error code, service,
 * the raw message and a description, all freely settable. The enum has seven distinct values plus
 * many alias names mapped onto them, so different naming schemes reduce to the same byte.
 * IsoTpLimitedMessage renders at most the first twelve message bytes as hex text.
 */
using System;
using System.ComponentModel;

namespace welsaLix.Protocols
{
    /// <summary>
    /// IsoTpError sums up what happened after a kwp or uds method has been called.
    /// </summary>
    public class IsoTpError
    {
        /// <summary>
        /// Several names share each value, so converting a value back to its name may give an alias
        /// instead of the primary member.
        /// </summary>
        public enum ErrorCategory : byte
        {
            [Description("No error.")]
            NoError = 0,

            [Description("An hardware or firmware error occured.")]
            ToolError = 1,

            [Description("Response does not start by 'service > 40h' or '7Fh'.")]
            KwpUdsInvalidFormat = 2,

            [Description("Response service does not match request service.")]
            KwpUdsServiceMismatch = 10,

            [Description("Response is a '7F'.")]
            KwpUdsNegativeResponse = 11,

            [Description("Response payload contains invalid data.")]
            KwpUdsInvalidPayload = 12,

            [Description("A .NET exception was raised.")]
            Exception = 255,

            // the names each protocol class uses, by role (ObdOverCan / KwpOverCAN / CustomOverCAN / KwpOverKline)
            None = NoError,
            /// <summary>
            /// Each of these lines maps a group of names onto one primary member; for example,
            /// Timeout equals KwpUdsInvalidFormat (2), so a switch cannot have case labels for
            /// both.
            /// </summary>
            Isotp = ToolError, IsotpLayerUnknowError = ToolError, CAN = ToolError, Hardware = ToolError,
            IsotpUnknownMessage = KwpUdsInvalidFormat, WrongResponseFormat = KwpUdsInvalidFormat, PartialResponseIsotp = KwpUdsInvalidFormat, Timeout = KwpUdsInvalidFormat,
            IsotpUnknownService = KwpUdsServiceMismatch, UnexpectedServiceResponse = KwpUdsServiceMismatch, WrongService = KwpUdsServiceMismatch, Format = KwpUdsServiceMismatch,
            IsotpNegativeResponse = KwpUdsNegativeResponse, KwpErrorMessage = KwpUdsNegativeResponse, NegativeResponseIsotp = KwpUdsNegativeResponse, Negative = KwpUdsNegativeResponse,
            IsotpInvalidResponseFormat = KwpUdsInvalidPayload, WrongResponseLength = KwpUdsInvalidPayload, PositiveResponseEmpty = KwpUdsInvalidPayload, NotRequested = KwpUdsInvalidPayload,
            /// <summary>
            /// All four names here equal Exception (255), the same as the primary member.
            /// </summary>
            IsotpResponseParsing = Exception, LibraryError = Exception, BadFormatIsoTpMessage = Exception, Internal = Exception,
        }
        // MEMBERS--------------------------------------------------------------------------------
        private string _function = string.Empty;
        private ErrorCategory _errorType = ErrorCategory.NoError;
        /// <summary>
        /// Starts at 0, which also stands for no error code until a caller assigns one.
        /// </summary>
        private byte _isotpErrorCode = 0;
        private byte _isotpService = 0;
        /// <summary>
        /// Starts as an empty array rather than null, so IsoTpLimitedMessage works on a new
        /// instance; a null assigned here makes that getter throw.
        /// </summary>
        private byte[] _isotpMessage = new byte[0];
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

        public byte IsotpErrorCode
        {
            get { return _isotpErrorCode; }
            set { _isotpErrorCode = value; }
        }

        public byte IsotpService
        {
            get { return _isotpService; }
            set { _isotpService = value; }
        }

        public byte[] IsotpMessage
        {
            get { return _isotpMessage; }
            set { _isotpMessage = value; }
        }

        public string Description
        {
            get { return _description; }
            set { _description = value; }
        }

        public string IsoTpLimitedMessage
        {
            get
            {
                // The byte count is capped at 12: a 20-byte message shows its first twelve bytes
                // as hyphen-separated hex pairs such as 62-F1-90 followed by " [...]", an 8-byte
                // message shows all eight with no suffix, and an empty array gives an empty
                // string.
                return BitConverter.ToString(IsotpMessage, 0, IsotpMessage.Length > 12 ? 12 : IsotpMessage.Length)
                       + (IsotpMessage.Length > 12 ? " [...]" : string.Empty);
            }
        }
    }
}
