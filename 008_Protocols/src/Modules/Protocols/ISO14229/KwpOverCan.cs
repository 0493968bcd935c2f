/*
 * Wraps diagnostic request and response services over an ISO-TP CAN link. Each service wrapper
 * resets the per-call error state through Init, builds a request payload whose first byte is the
 * service identifier, and hands it to SendRawCommand. SendRawCommand transmits through the
 * hardware ISO-TP layer, using plain or extended addressing as ExtendedMode selects.
 * RawReadForService then waits for the reply, rejecting malformed, mismatched or negative
 * responses and following pending replies, after which the wrapper checks lengths and echoed bytes
 * and copies the rest out. The last failure stays in KwpError for GetErrorDescription and
 * GetErrorCode, and the Timeout and FirstTimeout fields written by Init are read by the receive
 * loop, so Init has to run before a send. The constructors fix the addressing and padding, and
 * SetFilterAndBaudrate pushes them into the ISO-TP layer.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using welsaLix.Hardware.Global;

namespace welsaLix.Protocols
{
    /// <summary>
    ///  KWP 2000 Over CAN wrapper for diagnostic services implementing the ISO 14229.
    /// </summary>
    public class KwpOverCAN
    {
        #region Global definitions

        /// <summary>
        /// Diagnostic services
        /// </summary>
        public enum KwpDiagnosticService : byte
        {
            /// <summary>
            /// Each value is the service identifier byte placed at payload index 0 of a request.
            /// SendRawCommand passes that first byte to RawReadForService, which compares it with
            /// the service that ServiceResponse extracts from the reply.
            /// </summary>
            ClearEmissionRelatedDiagnosticInformation = 0x04,
            DiagnosticSessionControl = 0x10,
            ECUReset = 0x11,
            ClearDiagnosticInformation = 0x14,
            ReadDiagnosticTroubleCodesByStatus = 0x18,
            ReadEcuIdentification = 0x1A,
            ReadDataByLocalIdentifier = 0x21,
            ReadDataByCommonIdentifier = 0x22,
            ReadMemoryByAddress = 0x23,
            SecurityAccess = 0x27,
            StartRoutineByLocalIdentifier = 0x31,
            StopRoutineByLocalIdentifier = 0x32,
            RequestRoutineResultsByLocalIdentifier = 0x33,
            RequestDownload = 0x34,
            RequestUpload = 0x35,
            TransferData = 0x36,
            RequestTransferExit = 0x37,
            WriteDataByLocalIdentifier = 0x3B,
            TesterPresent = 0x3E,
        }

        /// <summary>
        /// Diagnostic Session Control type 
        /// </summary>
        public enum KwpDiagnosticSessionType : byte
        {
            /// <summary>
            /// These values go into the session byte of DiagnosticSessionControl, which compares
            /// them with the byte echoed at index 1 of the reply. Each _noAck member equals its
            /// base member plus 0x80, for example 0x01 + 0x80 = 0x81 for defaultSession_noAck.
            /// </summary>
            defaultSession = 0x01,
            programmingSession = 0x02,
            extendedDiagSession = 0x03,
            safetySystemDiagSession = 0x04,

            defaultSession_noAck = 0x81,
            programmingSession_noAck = 0x82,
            extendedDiagSession_noAck = 0x83,
            safetySystemDiagSession_noACk = 0x84,
        }

        /// <summary>
        /// 7.16 RoutineControl (0x31) service – Parameter Definition
        /// </summary>
        public enum KwpRoutineControlType : byte
        {
            StartRoutine = 0x01,
            StopRoutine = 0x02,
            RequestRoutineResults = 0x03,
        }

        /// <summary>
        /// Diagnostic error response
        /// </summary>
        public enum KwpDiagnosticError : byte
        {
            /// <summary>
            /// These are negative response codes. Their byte values are the keys of ErrorCodes,
            /// which GetErrorDescription reads. GetErrorCode returns the same byte when the last
            /// failure was a negative response.
            /// </summary>
            GeneralReject = 0x10,
            ServiceNotSupported = 0x11,
            SubFunctionNotSupported = 0x12,
            IncorrectMessageLengthOrInvalidFormat = 0x13,
            ResponseTooLong = 0x14,
            /// <summary>
            /// SendRawCommand resends the request only for this code. It also uses the value 0x21
            /// directly as the sleep time before the next attempt, which is 33 ms.
            /// </summary>
            BusyRepeatRequest = 0x21,
            ConditionsNotCorrect = 0x22,
            RequestSequenceError = 0x24,
            NoResponseFromSubNetComponent = 0x25,
            FailurePreventsExecutionOfRequestedAction = 0x26,
            RequestOutOfRange = 0x31,
            SecurityAccessDenied = 0x33,
            InvalidKey = 0x35,
            ExceededNumberOfAttempts = 0x36,
            RequiredTimeDelayNotExpired = 0x37,
            DownloadNotAccepted = 0x40,
            ImproperDownloadType = 0x41,
            CantDownloadToSpecifiedAddress = 0x42,
            CantDownloadNumberOfBytesRequested = 0x43,
            UploadNotAccepted = 0x50,
            ImproperUploadType = 0x51,
            CantUploadFromSpecifiedAddress = 0x52,
            CantUploadNumberOfBytesRequested = 0x53,
            UploadDownloadNotAccepted = 0x70,
            TransferDataSuspended = 0x71,
            GeneralProgrammingFailure = 0x72,
            WrongBlockSequenceCounter = 0x73,
            /// <summary>
            /// A reply that ServiceResponse flags as pending is not turned into an error.
            /// RawReadForService restarts its stopwatch and reads again with the normal Timeout
            /// instead of FirstTimeout.
            /// </summary>
            RequestCorrectlyReceivedResponseIsPending = 0x78,
            SubFunctionNotSupportedInActiveSession = 0x7E,
            ServiceNotSupportedInActiveSession = 0x7F,
            RpmTooHigh = 0x81,
            RpmTooLow = 0x82,
            EngineIsRunning = 0x83,
            EngineIsNotRunning = 0x84,
            EngineRunTimeTooLow = 0x85,
            TemperatureTooHigh = 0x86,
            TemperatureTooLow = 0x87,
            VehicleSpeedTooHigh = 0x88,
            VehicleSpeedTooLow = 0x89,
            ThrottleTooHigh = 0x8A,
            ThrottleTooLow = 0x8B,
            TransmissionRangeNotInNeutral = 0x8C,
            TransmissionRangeNotInGear = 0x8D,
            BrakeSwitcheNotClosed = 0x8F,
            ShifterLeverNotInPark = 0x90,
            TorqueConverterClutchLocked = 0x91,
            VoltageTooHigh = 0x92,
            VoltageTooLow = 0x93,
        }

        #endregion

        #region User Data

        /// <summary>
        /// KWP Error Codes
        /// </summary>
        public static Dictionary<byte, string> ErrorCodes = new Dictionary<byte, string>()
        {
            { (byte)KwpDiagnosticError.GeneralReject, "General reject" },
            { (byte)KwpDiagnosticError.ServiceNotSupported, "Service Not supported" },
            { (byte)KwpDiagnosticError.SubFunctionNotSupported, "Sub functionnotsupported" },
            { (byte)KwpDiagnosticError.IncorrectMessageLengthOrInvalidFormat, "Incorrect Message Length Or Invalid Format" },
            { (byte)KwpDiagnosticError.ResponseTooLong, "Response too long" },
            { (byte)KwpDiagnosticError.BusyRepeatRequest, "Busy repeat request" },
            { (byte)KwpDiagnosticError.ConditionsNotCorrect, "Conditions not correct" },
            { (byte)KwpDiagnosticError.RequestSequenceError, "Request sequence error" },
            { (byte)KwpDiagnosticError.NoResponseFromSubNetComponent, "No response form sub net component" },
            { (byte)KwpDiagnosticError.FailurePreventsExecutionOfRequestedAction, "Service processing failed" },
            { (byte)KwpDiagnosticError.RequestOutOfRange, "Request out of range" },
            { (byte)KwpDiagnosticError.SecurityAccessDenied, "Security access denied" },
            { (byte)KwpDiagnosticError.InvalidKey, "Invalide key" },
            { (byte)KwpDiagnosticError.ExceededNumberOfAttempts, "Exceeded number of attempts" },
            { (byte)KwpDiagnosticError.RequiredTimeDelayNotExpired, "Required Time Delay Not Expired" },
            { (byte)KwpDiagnosticError.DownloadNotAccepted, "Download not accepted" },
            { (byte)KwpDiagnosticError.ImproperDownloadType, "Improper Download Type" },
            { (byte)KwpDiagnosticError.CantDownloadToSpecifiedAddress, "Can't Download To Specified Address" },
            { (byte)KwpDiagnosticError.CantDownloadNumberOfBytesRequested, "Can't Download Number Of Bytes Requested" },
            { (byte)KwpDiagnosticError.UploadNotAccepted, "Upload not accepted" },
            { (byte)KwpDiagnosticError.ImproperUploadType, "Improper Upload Type" },
            { (byte)KwpDiagnosticError.CantUploadFromSpecifiedAddress, "Can't Upload From Specified Address" },
            { (byte)KwpDiagnosticError.CantUploadNumberOfBytesRequested, "Can't Upload Number Of Bytes Requested" },
            { (byte)KwpDiagnosticError.UploadDownloadNotAccepted, "Upload Download Not Accepted" },
            { (byte)KwpDiagnosticError.TransferDataSuspended, "Transfer Data Suspended" },
            { (byte)KwpDiagnosticError.GeneralProgrammingFailure, "General Programming Failure" },
            { (byte)KwpDiagnosticError.WrongBlockSequenceCounter, "Wrong Block Sequence Counter" },
            { (byte)KwpDiagnosticError.RequestCorrectlyReceivedResponseIsPending, "Request Correctly Received - Response Is Pending" },
            { (byte)KwpDiagnosticError.SubFunctionNotSupportedInActiveSession, "Sub Function Not Supported In Active Session" },
            { (byte)KwpDiagnosticError.ServiceNotSupportedInActiveSession, "Service Not Supported In Active Session" },
            { (byte)KwpDiagnosticError.RpmTooHigh, "Rpm Too High" },
            { (byte)KwpDiagnosticError.RpmTooLow, "Rpm Too Low" },
            { (byte)KwpDiagnosticError.EngineIsRunning, "Engine Is Running" },
            { (byte)KwpDiagnosticError.EngineIsNotRunning, "Engine Is Not Running" },
            { (byte)KwpDiagnosticError.EngineRunTimeTooLow, "Engine Run Time Too Low" },
            { (byte)KwpDiagnosticError.TemperatureTooHigh, "Temperature Too High" },
            { (byte)KwpDiagnosticError.TemperatureTooLow, "Temperature Too Low" },
            { (byte)KwpDiagnosticError.VehicleSpeedTooHigh, "Vehicle Speed Too High" },
            { (byte)KwpDiagnosticError.VehicleSpeedTooLow, "Vehicle Speed Too Low" },
            { (byte)KwpDiagnosticError.ThrottleTooHigh, "Throttle Too High" },
            { (byte)KwpDiagnosticError.ThrottleTooLow, "Throttle Too Low" },
            { (byte)KwpDiagnosticError.TransmissionRangeNotInNeutral, "Transmission Range Not In Neutral" },
            { (byte)KwpDiagnosticError.TransmissionRangeNotInGear, "Transmission Range Not In Gear" },
            { (byte)KwpDiagnosticError.BrakeSwitcheNotClosed, "Brake Switche Not Closed" },
            { (byte)KwpDiagnosticError.ShifterLeverNotInPark, "Shifter Lever Not In Park" },
            { (byte)KwpDiagnosticError.TorqueConverterClutchLocked, "Torque Converter Clutch Locked" },
            { (byte)KwpDiagnosticError.VoltageTooHigh, "Voltage Too High" },
            { (byte)KwpDiagnosticError.VoltageTooLow, "Voltage Too Low" },
        };

        #endregion

        #region Properties

        /// <summary>
        /// Broadcast identifer
        /// </summary>
        public uint BroadcastIdentifier { get; private set; }

        /// <summary>
        /// Broadcast extended identifier
        /// </summary>
        public byte BroadCastExtendedIdentifier { get; private set; }

        /// <summary>
        /// Identifier used to transmit frame
        /// </summary>
        public uint TxIdentifier { get; private set; }

        /// <summary>
        /// Extended identifier used to transmit frame
        /// </summary>
        public byte TxExtendedIdentifier { get; private set; }

        /// <summary>
        /// Identifier used to receive frame
        /// </summary>
        public uint RxIdentifier { get; private set; }

        /// <summary>
        /// Extended identifier used to receive frame
        /// </summary>
        public byte RxExtendedIdentifier { get; private set; }

        /// <summary>
        /// Transmit with padding
        /// </summary>
        public bool TxPadding { get; private set; }

        /// <summary>
        /// Extended mode enabled
        /// </summary>
        public bool ExtendedMode { get; private set; }

        #endregion

        #region Private members

        /// <summary>
        /// Internal stopwatch for KWP timout
        /// </summary>
        Stopwatch KwpStopwatch = new Stopwatch();

        /// <summary>
        /// Default timeout for service request
        /// </summary>
        public const double DefaultTimeout = 5000;

        /// <summary>
        /// Requested timout in millisecond for S3Client
        /// </summary>
        double Timeout;

        /// <summary>
        /// Requested timout in millisecond for the first ISO TP frame
        /// </summary>
        double FirstTimeout;

        /// <summary>
        /// Description of the last ISO TP or KWP error
        /// </summary>
        IsoTpError KwpError = new IsoTpError();

        #endregion

        #region Helper methods

        /// <summary>
        /// Initialise key internal variables of the library with timeout and buffer management
        /// </summary>
        /// <param name="function">Requested function name</param>
        /// <param name="cleanRxBuffer">Clean Rx Buffer before request</param>
        /// <param name="timeout">Timeout for request in millisecond</param>
        private void Init(string function, bool cleanRxBuffer, double timeout, bool bCleanTxBuffer)
        {
            // A fresh IsoTpError drops whatever the previous call left behind, so
            // GetErrorDescription and GetErrorCode describe the latest call that went through
            // Init. The function name recorded here is appended as " on <name>" by most
            // description branches.
            KwpError = new IsoTpError();
            KwpError.Function = function;

            // On request, the receive and transmit buffers are both cleared (called with argument
            // 0) before anything is sent. Frames already queued from an earlier exchange are then
            // not picked up by the read that follows this request.
            if (cleanRxBuffer == true)
            {
                Hardware.UCI.Communication.IsoTp.ClearRxBuffer((byte)0);
                Hardware.UCI.Communication.IsoTp.ClearTxBuffer((byte)0);
            }

            // Timeout is the wait for every read after the first one, and it is also the limit
            // RawReadForService checks against KwpStopwatch. The value comes straight from
            // ResponseTimeout in milliseconds, for example DefaultTimeout gives 5000.
            Timeout = timeout;
            // Every caller in this class passes ExpectingNoResponse as the last argument, so when
            // no reply is expected the first read waits only a third of the timeout. 3000 ms gives
            // 1000 ms, and 5000 ms gives 1666.67 ms, which the uint cast in RawReadForService
            // truncates to 1666.
            FirstTimeout = (bCleanTxBuffer == true) ? (timeout / 3) : timeout;
        }

        /// <summary>
        /// Use transmission parameter to init an ISO-TP packet
        /// </summary>
        /// <param name="transmissionParameters">Transmission parameter</param>
        /// <returns><see cref="IsoTpMessage"/></returns>
        private IsoTpMessage InitIsoTpPacketFromTransmissionParameter(MessageTransmissionParameters transmissionParameters)
        {
            // Only addressing and padding are set here, and each caller fills Payload afterwards.
            // Broadcast requests use the broadcast identifier pair and all other requests use the
            // Tx pair. For instances built with the first constructor, both extended identifiers
            // are 0.
            IsoTpMessage txMessage = new IsoTpMessage();

            txMessage.Identifier = transmissionParameters.IsBroadcastedMessage ? BroadcastIdentifier : TxIdentifier;
            txMessage.ExtendedIdentifier = transmissionParameters.IsBroadcastedMessage ? BroadCastExtendedIdentifier : TxExtendedIdentifier;
            txMessage.Padding = TxPadding;

            return txMessage;
        }

        #endregion

        #region Public methods

        /// <summary>
        /// Get full error description with service meaning.
        /// </summary>
        public string GetErrorDescription()
        {
            // The text is built from the category that the last failing step wrote into KwpError.
            // Every named branch except None appends the failing function name when one was
            // recorded. All branches after the hardware-layer one also add an " expecting service
            // 0x...H response" suffix from IsoTpLimitedMessage.
            string error = string.Empty;

            if (KwpError.ErrorType == IsoTpError.ErrorCategory.None)
            {
                error = "Cannot generate error description beacause last service succeded";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.IsotpLayerUnknowError)
            {
                // For hardware ISO-TP failures, Description already holds the layer's own text.
                // RawReadForService copies it from IsoTp.ErrorDescription, and SendRawCommand
                // writes it with a "Hardware error : " prefix, so only the function name is added,
                // as in "<layer text> on ECUReset".
                error = KwpError.Description;

                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.WrongResponseFormat)
            {
                error = "ISOTP layer Rx Timout";

                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }
                error += " expecting service 0x";
                error += KwpError.IsoTpLimitedMessage;
                error += "H response";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.UnexpectedServiceResponse)
            {
                // UnexpectedServiceResponse carries a Description from RawReadForService that
                // already names the received and expected service bytes. That sentence is followed
                // by the function name and the expected-service suffix.
                error = KwpError.Description;

                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }
                error += " expecting service 0x";
                error += KwpError.IsoTpLimitedMessage;
                error += "H response";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.KwpErrorMessage)
            {
                // For negative responses, the stored code byte is looked up in ErrorCodes.
                // TryGetValue sets error to null on a miss, which is why the fallback text is
                // assigned before anything is appended. For example, code 0x22 after ECUReset
                // gives "Conditions not correct on ECUReset" followed by the expected-service
                // suffix.
                if (!ErrorCodes.TryGetValue(KwpError.IsotpErrorCode, out error))
                {
                    error = "no description available";
                }

                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }

                error += " expecting service 0x";
                error += KwpError.IsoTpLimitedMessage;
                error += "H response";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.WrongResponseLength)
            {
                // The service wrappers also use WrongResponseLength when an echoed byte (session,
                // reset mode, access type or routine identifier) differs from the request. Its
                // Description can therefore report either a short reply or a value mismatch.
                error = KwpError.Description;
                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }
                error += " expecting service 0x";
                error += KwpError.IsoTpLimitedMessage;
                error += "H response";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.LibraryError)
            {
                // LibraryError comes from the copy steps that catch exceptions while building
                // output arrays. ReadMemoryByAddress sets this category without writing a
                // Description of its own.
                error = KwpError.Description;

                if (KwpError.Function.Length > 0)
                {
                    error += " on ";
                    error += KwpError.Function;
                }
                error += " expecting service 0x";
                error += KwpError.IsoTpLimitedMessage;
                error += "H response";
            }
            else
            {
                error = "unknown error type";
            }

            return error;
        }

        /// <summary>
        /// Return ISO TP error code or Diagnostic error code. 
        /// 
        /// If error type is <see cref="IsoTpError.ErrorCategory.IsotpLayerUnknowError"/> 
        /// -1 is expected but any negative value can be returned.
        /// 
        /// </summary>
        public int GetErrorCode()
        {
            // A negative response returns the ECU's code byte, so a ConditionsNotCorrect reply
            // gives 34 (0x22). None gives 0. Every other category, including timeouts, format
            // errors and length errors, collapses to -1.
            if (KwpError.ErrorType == IsoTpError.ErrorCategory.KwpErrorMessage)
            {
                return KwpError.IsotpErrorCode;
            }

            if (KwpError.ErrorType == IsoTpError.ErrorCategory.None)
            {
                return 0;
            }

            return -1;
        }

        /// <summary>
        /// Performs the ClearEmissionRelatedDiagnosticInformation service (0x04). 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <returns>True on success</returns>
        public bool ClearEmissionRelatedDiagnosticInformation(MessageTransmissionParameters messageTransmissionParameters)
        {
            // Init
            Init("ClearEmissionRelatedDiagnosticInformation", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = new IsoTpMessage();
            // rxMessage exists only to satisfy the out argument. The request is a single service
            // byte, the reply content is never examined, and the result is SendRawCommand's
            // result. The identifiers below are chosen inline with the same broadcast-or-Tx rule
            // as InitIsoTpPacketFromTransmissionParameter.
            IsoTpMessage rxMessage;

            // Set identifiers
            txMessage.Identifier = messageTransmissionParameters.IsBroadcastedMessage ? BroadcastIdentifier : TxIdentifier;
            txMessage.ExtendedIdentifier = messageTransmissionParameters.IsBroadcastedMessage ? BroadCastExtendedIdentifier : TxExtendedIdentifier;
            txMessage.Padding = TxPadding;

            // Set payload
            txMessage.Payload = new byte[]
            {
                (byte)KwpDiagnosticService.ClearEmissionRelatedDiagnosticInformation,
            };

            // Expecting no response and timeout, send command 
            return SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage);
        }

        /// <summary>
        /// Performs the DiagnosticSessionControl service (0x10). 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="session">New session type <see cref="KwpDiagnosticSessionType"/></param>
        /// <returns>True on success</returns>
        public bool DiagnosticSessionControl(MessageTransmissionParameters messageTransmissionParameters, byte session)
        {
            // Indexes into the reply: byte 0 is the service position, and byte 1 is where the ECU
            // echoes the requested session.
            int payloadIndex = 0;

            int ServiceIndex = payloadIndex++;
            int TypeIndex = payloadIndex++;

            // Init
            Init("DiagnosticSessionControl", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            txMessage.Payload = new byte[]
            {
                (byte)KwpDiagnosticService.DiagnosticSessionControl,
                session,
            };

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // SendRawCommand has already written the reason into KwpError, so the failure is
                // passed on without adding anything.
                return false;
            }

            // Expecting no response and timeout, successfull request
            if (messageTransmissionParameters.ExpectingNoResponse)
            {
                // When no response is expected, SendRawCommand also reports success after a
                // receive timeout. rxMessage may then hold no reply at all, so none of the checks
                // below are run.
                return true;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (ServiceIndex + 1))
            {
                // A reply without even the service position is rejected before any index is read.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload.Length >= (TypeIndex + 1) && rxMessage.Payload[TypeIndex] != session)
            {
                // The echo check runs only when a second byte exists, so a one-byte positive reply
                // is accepted. A differing echo is reported under WrongResponseLength with both
                // values in hexadecimal, for example "Unexpected session id (01b, 03b required)".
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected session id ({0:X2}b, {1:X2}b required)",
                    rxMessage.Payload[TypeIndex], session);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs the ECUReset service (0x11). 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <returns>True on success</returns>
        public bool ECUReset(MessageTransmissionParameters messageTransmissionParameters, byte resetMode)
        {
            // Indexes into the reply: byte 0 is the service position, and byte 1 is the echoed
            // reset mode.
            int payloadIndex = 0;

            int ServiceIndex = payloadIndex++;
            int ResetModeIndex = payloadIndex++;

            // Init
            Init("ECUReset", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            txMessage.Payload = new byte[]
            {
                (byte)KwpDiagnosticService.ECUReset,
                resetMode,
            };

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Expecting no response and timeout, successfull request
            if (messageTransmissionParameters.ExpectingNoResponse)
            {
                // As with session control, a request sent without expecting a reply succeeds here
                // without inspecting rxMessage, because a timeout has already been accepted as
                // success.
                return true;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (ServiceIndex + 1))
            {
                // A reply shorter than one byte cannot carry the service position, so it is
                // rejected as too short.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload.Length >= (ResetModeIndex + 1) && rxMessage.Payload[ResetModeIndex] != resetMode)
            {
                // This is the same optional echo check as in DiagnosticSessionControl. If reset
                // mode 0x01 is answered with 0x03, the description reads "Unexpected reset mode id
                // (03b, 01b required)", and a one-byte reply passes unchecked.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected reset mode id ({0:X2}b, {1:X2}b required)",
                    rxMessage.Payload[ResetModeIndex], resetMode);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Delete stored diagnostic trouble code in ECU memory.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="groupOfDiagnosticInformation">The default group of DTC for OBD is 0x00FFFF</param>
        /// <returns>True on success</returns>
        public bool ClearDiagnosticInformation(MessageTransmissionParameters messageTransmissionParameters, UInt16 groupOfDiagnosticInformation)
        {
            // Init
            Init("ClearDiagnosticInformation", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            // Nothing in the reply is checked here. The method succeeds exactly when
            // SendRawCommand does: on a non-negative reply for this service, or on a timeout when
            // no reply is expected.
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ClearDiagnosticInformation,
                (byte)(groupOfDiagnosticInformation >> 8),
                (byte)(groupOfDiagnosticInformation)
            };

            // Assign payload
            txMessage.Payload = payload.ToArray();

            // The 16-bit group is sent high byte first, so 0x1234 becomes 0x12 then 0x34, and the
            // request is 3 bytes long.
            return SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage);
        }

        /// <summary>
        /// Read DTC enabled in the ECU.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="statusOfDiagnosticInformation">The default status of DTC display 0xFF</param>
        /// <param name="groupOfDiagnosticInformation">The default group of DTC for OBD is 0x00FFFF</param>
        /// <param name="listOfDTCAndStatus">List of Diagnostic Trouble Code And Status</param>
        /// <returns>True on success</returns>
        public bool ReadDiagnosticTroubleCodesByStatus(MessageTransmissionParameters messageTransmissionParameters, byte statusOfDiagnosticInformation, UInt16 groupOfDiagnosticInformation, out byte[] listOfDTCAndStatus)
        {
            // The output starts as an empty array, so every early false return still hands the
            // caller a zero-length array.
            listOfDTCAndStatus = new byte[0];

            int payloadIndex = 0;

            // Index 1 of the reply holds the number of DTC entries that follow.
            int ServiceIndex = payloadIndex++;
            int NumberOfDTCAndStatus = payloadIndex++;

            // Init
            Init("ReadDiagnosticTroubleCodesByStatus", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ReadDiagnosticTroubleCodesByStatus,
                statusOfDiagnosticInformation,
                (byte)(groupOfDiagnosticInformation >> 8),
                (byte)(groupOfDiagnosticInformation)
            };

            // Assign payload
            txMessage.Payload = payload.ToArray();

            // The request is 4 bytes: service, status mask, group high byte and group low byte.
            // With status 0xFF and group 0xFF00 it is 0x18, 0xFF, 0xFF, 0x00.
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (NumberOfDTCAndStatus + 1))
            {
                // At least 2 bytes are needed before the count byte at index 1 can be read.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Validate response value
            int DTCCount = rxMessage.Payload[NumberOfDTCAndStatus];

            // Each entry takes 3 bytes, on top of the service byte and the count byte. A count of
            // 2 expects 2 * 3 + 2 = 8 bytes, and a count of 0 expects exactly 2. Any other length,
            // longer or shorter, is rejected with both numbers in the description.
            int ExpectedMessageLength = ((DTCCount) * 0x3) + 2;
            if (rxMessage.Payload.Length != ExpectedMessageLength)
            {
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Received unexpected DTC count response(DTCCount= {0} Response Received = {1})", DTCCount, rxMessage.Payload.Length);
                return false;
            }

            try
            {
                // Append data to list of DTC                
                listOfDTCAndStatus = new byte[rxMessage.Payload.Length - (NumberOfDTCAndStatus + 1)];
                // The entries are copied unchanged from index 2 to the end, and splitting them
                // into records is left to the caller. An 8-byte reply with count 2 yields 6 bytes,
                // and a count of 0 yields an empty array with a true result.
                Array.Copy(rxMessage.Payload, (NumberOfDTCAndStatus + 1), listOfDTCAndStatus, 0, listOfDTCAndStatus.Length);

            }
            catch (Exception)
            {
                // The copy can only fail on an unexpected runtime condition, because the length
                // was checked above. Any exception is turned into a LibraryError and false is
                // returned instead of being thrown.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = "Error appending data to list of DTC";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read ECU identification.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="identificationOption">Type of Information</param>
        /// <param name="identificationRecordValue">Type of Information Record</param>
        /// <returns>True on success</returns>
        public bool ReadEcuIdentification(MessageTransmissionParameters messageTransmissionParameters, byte identificationOption, out byte[] identificationRecordValue)
        {
            // The output starts as an empty array, so early false returns still provide an array.
            identificationRecordValue = new byte[0];

            int payloadIndex = 0;

            int ServiceIndex = payloadIndex++;
            // Index 1 of the reply is where the echoed identification option sits. The record data
            // starts right after it, at index 2.
            int IdentificationOption = payloadIndex++;

            // Init
            Init("ReadEcuIdentification", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ReadEcuIdentification,
                identificationOption
            };

            // Assign payload
            txMessage.Payload = payload.ToArray();

            // The request is two bytes: the service byte and the identification option.
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (IdentificationOption + 1))
            {
                // A reply needs at least 2 bytes, the service position and the option echo. The
                // echoed option is not compared with the one that was requested.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            try
            {
                // Append data to list of DTC                
                identificationRecordValue = new byte[rxMessage.Payload.Length - (IdentificationOption + 1)];
                // Everything after the option echo becomes the record. A 10-byte reply yields 8
                // bytes, and an exactly 2-byte reply yields an empty record with a true result.
                Array.Copy(rxMessage.Payload, (IdentificationOption + 1), identificationRecordValue, 0, identificationRecordValue.Length);

            }
            catch (Exception)
            {
                // Exceptions from the copy are reported as LibraryError and false. The description
                // text is shared with the DTC reader.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read data by local identifier
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="recordLocalIdentifier">The identifier used to specify the desired data</param>
        /// <param name="identificationRecordValue">The data response</param>
        /// <returns>True on success</returns>
        public bool ReadDataByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte recordLocalIdentifier, out byte[] identificationRecordValue)
        {
            // The output starts as an empty array, so callers get an array even when the request
            // fails.
            identificationRecordValue = new byte[0];

            int payloadIndex = 0;

            int ServiceIndex = payloadIndex++;
            // Index 1 of the reply holds the echoed local identifier, and the data begins at index
            // 2.
            int RecordLocalIdentifier = payloadIndex++;

            // Init
            Init("ReadDataByLocalIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ReadDataByLocalIdentifier,
                recordLocalIdentifier
            };

            // Assign payload
            txMessage.Payload = payload.ToArray();

            // The request is two bytes: the service byte and the record local identifier.
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (RecordLocalIdentifier + 1))
            {
                // At least 2 bytes are required, meaning the service position and the identifier
                // echo. The echo's value is not compared with recordLocalIdentifier.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            try
            {
                // Append data to list of DTC                
                identificationRecordValue = new byte[rxMessage.Payload.Length - (RecordLocalIdentifier + 1)];
                // The data is everything after index 1. A reply of 5 bytes gives 3 data bytes, and
                // a 2-byte reply gives an empty array with success.
                Array.Copy(rxMessage.Payload, (RecordLocalIdentifier + 1), identificationRecordValue, 0, identificationRecordValue.Length);

            }
            catch (Exception)
            {
                // A copy exception is turned into a LibraryError and a false result instead of
                // propagating to the caller.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Read data by common identifier
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="recordCommonIdentifier">The identifier used to specify the desired data</param>
        /// <param name="data">Data read</param>
        /// <returns>True on success</returns>
        public bool ReadDataByCommonIdentifier(MessageTransmissionParameters messageTransmissionParameters, UInt16 recordCommonIdentifier, out byte[] data)
        {
            // The output starts as an empty array, so failures still leave an array for the
            // caller.
            data = new byte[0];

            int payloadIndex = 0;

            int ServiceIndex = payloadIndex++;
            // RecordCommonIdentifier is index 1, where the two-byte identifier echo begins. The
            // data starts at 1 + 2 = 3.
            int RecordCommonIdentifier = payloadIndex++;

            // Init
            Init("ReadDataByCommonIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ReadDataByCommonIdentifier,
            };

            // Helper.ValueToByte converts the 16-bit identifier into 2 bytes, so the request is 3
            // bytes. The byte order is whatever that helper produces.
            payload.AddRange(Hardware.Global.Helper.ValueToByte(recordCommonIdentifier, 2));


            // Assign payload
            txMessage.Payload = payload.ToArray();

            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (RecordCommonIdentifier + 2))
            {
                // At least 3 bytes are required, meaning the service position plus the 2
                // identifier bytes. The echoed identifier is not compared with the requested one.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            try
            {
                // Append data to list of DTC                
                data = new byte[rxMessage.Payload.Length - (RecordCommonIdentifier + 2)];
                // Everything from index 3 onward is returned, so a 7-byte reply yields 4 data
                // bytes.
                Array.Copy(rxMessage.Payload, (RecordCommonIdentifier + 2), data, 0, data.Length);

            }
            catch (Exception)
            {
                // Copy exceptions are reported as LibraryError and false rather than being thrown.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// ReadMemoryByAddress service (0x23)
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="addressAndLengthFormatIdentifier">X bytes for address, Y for memory size</param>
        /// <param name="memoryAddress">Memory address</param>
        /// <param name="memorySize">Size of the requested memory</param>
        /// <param name="dataRecord">Received data</param>
        /// <returns>True on success</returns>
        public bool ReadMemoryByAddress(MessageTransmissionParameters messageTransmissionParameters, byte addressAndLengthFormatIdentifier, UInt32 memoryAddress, UInt32 memorySize, out byte[] dataRecord)
        {
            // The low nibble gives the byte count of the address field, and the high nibble gives
            // the byte count of the size field. For 0x24, the address takes 4 bytes and the size
            // takes 2, so the request is 1 + 4 + 2 = 7 bytes, and the format byte itself is not
            // sent.
            int memoryAddressSize = addressAndLengthFormatIdentifier & 0x0f;
            int memorySizeSize = (addressAndLengthFormatIdentifier >> 4) & 0x0f;
            dataRecord = new byte[0];

            // --> index field
            int payloadIndex = 0;
            // Only the service position is needed, because the data follows it directly at index
            // 1.
            int ServiceIndex = payloadIndex++;

            // --> Init
            Init("ReadMemoryByAddress", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // --> Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // --> Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.ReadMemoryByAddress
            };

            // Address and size are written by Helper.ValueToByte with the byte counts taken from
            // the format identifier. A nibble of 0 therefore passes a count of 0 to the helper for
            // that field.
            payload.AddRange(Hardware.Global.Helper.ValueToByte(memoryAddress, memoryAddressSize));
            payload.AddRange(Hardware.Global.Helper.ValueToByte(memorySize, memorySizeSize));
            txMessage.Payload = payload.ToArray();

            // --> Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // On failure, KwpError already describes the transport or negative-response
                // problem.
                return false;
            }

            // --> Validate response
            if (rxMessage.Payload.Length != memorySize + 1)
            {
                // The reply must be exactly one service byte plus memorySize data bytes, so
                // reading 16 bytes needs a 17-byte payload. A shorter or longer reply is rejected
                // before anything is copied.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Received length unexpected");

                return false;
            }

            // --> Copy received payload ...
            try
            {
                // The data is copied from index 1. After the exact length check, dataRecord has
                // memorySize bytes.
                dataRecord = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), dataRecord, 0, dataRecord.Length);
            }
            catch (Exception)
            {
                // No Description is written here, so GetErrorDescription shows whatever
                // Description the error object already holds.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Retrieve a seed
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="accessType">Type of seed to retrieve</param>
        /// <param name="seed">Received seed</param>
        /// <returns>True on success</returns>
        public bool SecurityAccess(MessageTransmissionParameters messageTransmissionParameters, byte accessType, out byte[] seed)
        {
            // The seed starts as an empty array, so callers get an array on every false return.
            seed = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;
            // Index 1 of the reply is the echoed access type. The seed bytes follow it from index
            // 2.
            int TypeIndex = payloadIndex++;

            // Init
            Init("SecurityAccess", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            txMessage.Payload = new byte[]
            {
                (byte)KwpDiagnosticService.SecurityAccess,
                accessType
            };

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // SendRawCommand has recorded the failure reason, so it is returned as is.
                return false;
            }

            // Expecting no response and timeout, successfull request
            if (messageTransmissionParameters.ExpectingNoResponse)
            {
                // When no reply is expected, the call succeeds here and seed stays empty, because
                // rxMessage need not hold a reply.
                return true;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (TypeIndex + 1))
            {
                // Two bytes are needed before the access type echo can be read.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload[TypeIndex] != accessType)
            {
                // Because the length check above guarantees index 1 exists, the echo comparison is
                // unconditional here. A mismatch is reported under WrongResponseLength with both
                // bytes, for example "Unexpected access type (03b, 01b required)".
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected access type ({0:X2}b, {1:X2}b required)",
                    rxMessage.Payload[TypeIndex], accessType);
                return false;
            }

            // Append data to answer
            try
            {
                // The seed is everything after the echo, so a 6-byte reply gives a 4-byte seed. A
                // 2-byte reply gives an empty seed with a true result.
                seed = new byte[rxMessage.Payload.Length - (TypeIndex + 1)];
                Array.Copy(rxMessage.Payload, (TypeIndex + 1), seed, 0, seed.Length);
            }
            catch (Exception)
            {
                // A copy exception is reported as LibraryError and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending seed to answer");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Send a key 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="accessType">Type of key to send</param>
        /// <param name="key">Key</param>
        /// <returns>True on success</returns>
        public bool SecurityAccess(MessageTransmissionParameters messageTransmissionParameters, byte accessType, byte[] key)
        {
            // This overload sends a key and returns no data. It uses the same index layout as the
            // seed request, with the access type echoed at index 1.
            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;
            int TypeIndex = payloadIndex++;

            // Init
            Init("SecurityAccess", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.SecurityAccess,
                accessType
            };

            // The key bytes follow the access type unchanged, so a 4-byte key makes a 6-byte
            // request. AddRange throws ArgumentNullException for a null key, so a key array is
            // required, though an empty one is accepted.
            payload.AddRange(key);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // A negative answer to the key, or a transport failure, ends the call here with
                // KwpError already filled.
                return false;
            }

            // Expecting no response and timeout, successfull request
            if (messageTransmissionParameters.ExpectingNoResponse)
            {
                // When no reply is expected, a timeout has been accepted as success and the reply
                // is not checked.
                return true;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (TypeIndex + 1))
            {
                // A reply must contain at least the service position and the access type echo.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload[TypeIndex] != accessType)
            {
                // The echoed access type must equal the one sent; otherwise both values are
                // recorded and false is returned.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected access type ({0:X2}b, {1:X2}b required)",
                    rxMessage.Payload[TypeIndex], accessType);
                return false;
            }

            // Any bytes after the echo are ignored, so only the service, the negative/positive
            // status and the echo decide the result.
            return true;
        }

        /// <summary>
        /// Start routine
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="routineLocalIdentifier">Routine identifier.</param>
        /// <param name="routineEntryOption">Parameters used to start routine</param>
        /// <param name="routineEntryStatus">Response feedback</param>
        /// <returns>True on success</returns>
        public bool StartRoutineByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, byte[] routineEntryOption, out byte[] routineEntryStatus)
        {
            // The status output starts as an empty array, so early false returns still give the
            // caller an array.
            routineEntryStatus = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;
            // Index 1 of the reply is the echoed routine identifier, and the status bytes start at
            // index 2.
            int TypeIndex = payloadIndex++;

            // Init
            Init("StartRoutineByLocalIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.StartRoutineByLocalIdentifier,
                routineLocalIdentifier,
            };

            // The entry options follow the identifier unchanged. AddRange needs a non-null array,
            // and an empty array sends a two-byte request.
            payload.AddRange(routineEntryOption);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // Transport failures and negative responses are already described in KwpError.
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (TypeIndex + 1))
            {
                // Two bytes are needed before the identifier echo is read. This method has no
                // shortcut for ExpectingNoResponse, so it always inspects rxMessage.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short ");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload[TypeIndex] != routineLocalIdentifier)
            {
                // The echo must match the routine that was started. A mismatch is stored with both
                // values under WrongResponseLength, for example "Unexpected identifier (05b, 04b
                // required)".
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected identifier ({0:X2}b, {1:X2}b required)",
                    rxMessage.Payload[TypeIndex], routineLocalIdentifier);
                return false;
            }

            try
            {
                // Append data to list of DTC                
                routineEntryStatus = new byte[rxMessage.Payload.Length - (TypeIndex + 1)];
                // Status bytes are everything after the echo, so a 5-byte reply gives 3 bytes of
                // status.
                Array.Copy(rxMessage.Payload, (TypeIndex + 1), routineEntryStatus, 0, routineEntryStatus.Length);

            }
            catch (Exception)
            {
                // Copy exceptions become a LibraryError with a false result.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// StopRoutineByLocalIdentifier service (0x32). Used after Security Access if required.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="routineLocalIdentifier">Routine identifier.</param>
        /// <param name="routineExitOption">Parameters used to stop routine</param>
        /// <param name="routineExitStatus">Response feedback</param>
        /// <returns>True on success</returns>
        public bool StopRoutineByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, byte[] routineExitOption, out byte[] routineExitStatus)
        {
            // The exit status starts as an empty array, so callers always receive an array.
            routineExitStatus = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;
            // Index 1 holds the echoed routine identifier, and the exit status starts at index 2.
            int TypeIndex = payloadIndex++;

            // Init
            Init("StopRoutineByLocalIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.StopRoutineByLocalIdentifier,
                routineLocalIdentifier,
            };

            // The exit options are appended after the identifier. They must be a non-null array
            // for AddRange, and an empty array is allowed.
            payload.AddRange(routineExitOption);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // On failure, SendRawCommand has already filled KwpError.
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (TypeIndex + 1))
            {
                // A reply must include the service position and the routine identifier echo.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short ");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload[TypeIndex] != routineLocalIdentifier)
            {
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                // The mismatch text uses an "Hb" suffix, for example identifier 0x04 answered with
                // 0x05 reads "Unexpected identifier (05Hb, 04Hb required)".
                KwpError.Description = string.Format("Unexpected identifier ({0:X2}Hb, {1:X2}Hb required)",
                    rxMessage.Payload[TypeIndex], routineLocalIdentifier);
                return false;
            }

            try
            {
                // Append data to list of DTC                
                routineExitStatus = new byte[rxMessage.Payload.Length - (TypeIndex + 1)];
                // Everything after the echo is returned as exit status, and a 2-byte reply returns
                // an empty status with success.
                Array.Copy(rxMessage.Payload, (TypeIndex + 1), routineExitStatus, 0, routineExitStatus.Length);

            }
            catch (Exception)
            {
                // A copy exception is reported as LibraryError and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// RequestRoutineResultsByLocalIdentifier service (0x33). 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="routineLocalIdentifier">Routine identifier.</param>
        /// <param name="routineResults">Routine results</param>
        /// <returns>True on success</returns>
        public bool RequestRoutineResultsByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, out byte[] routineResults)
        {
            // The results output starts as an empty array, so early returns still leave an array.
            routineResults = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;
            // Index 1 is the echoed routine identifier, and the results follow from index 2.
            int TypeIndex = payloadIndex++;

            // Init
            Init("RequestRoutineResultsByLocalIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.RequestRoutineResultsByLocalIdentifier,
                routineLocalIdentifier,
            };

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // Transport problems or a negative reply stop the call here.
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (TypeIndex + 1))
            {
                // At least the service position and the echo must be present before the echo is
                // compared.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short ");
                return false;
            }

            // Validate response value
            if (rxMessage.Payload[TypeIndex] != routineLocalIdentifier)
            {
                // The results must belong to the routine that was asked for; otherwise both
                // identifiers are recorded and false is returned.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Unexpected identifier ({0:X2}Hb, {1:X2}Hb required)",
                    rxMessage.Payload[TypeIndex], routineLocalIdentifier);
                return false;
            }

            try
            {
                // Append data to list of DTC                
                routineResults = new byte[rxMessage.Payload.Length - (TypeIndex + 1)];
                // The result bytes are returned unchanged after the echo. A 6-byte reply gives 4
                // bytes.
                Array.Copy(rxMessage.Payload, (TypeIndex + 1), routineResults, 0, routineResults.Length);

            }
            catch (Exception)
            {
                // Copy exceptions are turned into a LibraryError.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs RequestDownload service (0x34)
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="transferRequestParameter">Transfer parameters</param>
        /// <param name="downloadRecords">Response</param>
        /// <returns>True on success</returns>
        public bool RequestDownload(MessageTransmissionParameters messageTransmissionParameters, byte[] transferRequestParameter, out byte[] downloadRecords)
        {
            // The records output starts as an empty array, so callers receive an array on every
            // failure path.
            downloadRecords = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;

            // Init
            Init("RequestDownload", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.RequestDownload,
            };

            // The transfer request parameters are sent unchanged after the service byte, so their
            // layout is entirely up to the caller. A null array makes AddRange throw.
            payload.AddRange(transferRequestParameter);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // A negative reply, for example DownloadNotAccepted, is already recorded in
                // KwpError when this returns.
                return false;
            }

            // There is no explicit length check here. An empty reply would make the size -1, which
            // throws and ends as a LibraryError, while a 1-byte reply returns an empty record.
            try
            {
                // Append data to list of DTC                
                downloadRecords = new byte[rxMessage.Payload.Length - (ServiceIndex + 1)];
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), downloadRecords, 0, downloadRecords.Length);
            }
            catch (Exception)
            {
                // Any exception while sizing or copying the records is reported as LibraryError
                // and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs RequestUpload service (0x35)
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="transferRequestParameter">Transfer parameters</param>
        /// <param name="uploadRecords">Response</param>
        /// <returns>True on success</returns>
        public bool RequestUpload(MessageTransmissionParameters messageTransmissionParameters, byte[] transferRequestParameter, out byte[] uploadRecords)
        {
            // The records output starts as an empty array, so callers get an array even on
            // failure.
            uploadRecords = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;

            // Init
            Init("RequestUpload", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.RequestUpload,
            };

            // The upload request parameters follow the service byte unchanged, and a null array
            // makes AddRange throw.
            payload.AddRange(transferRequestParameter);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // KwpError already holds the reason, such as a negative UploadNotAccepted reply or
                // a timeout.
                return false;
            }

            // Like RequestDownload, there is no length check. The reply minus its first byte is
            // returned, and an empty reply ends in the catch below.
            try
            {
                // Append data to list of DTC                
                uploadRecords = new byte[rxMessage.Payload.Length - (ServiceIndex + 1)];
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), uploadRecords, 0, uploadRecords.Length);
            }
            catch (Exception)
            {
                // Exceptions during the copy are reported as LibraryError and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs TransferData service (0x36)
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="data">Data</param>
        /// <returns>True on success</returns>
        public bool TransferData(MessageTransmissionParameters messageTransmissionParameters, byte[] data)
        {
            // Init
            Init("TransferData", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            // This overload discards the reply, so only SendRawCommand's verdict matters.
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.TransferData,
            };

            // The data block is appended after the service byte as given. Any block counter or
            // header bytes must already be part of data.
            payload.AddRange(data);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // False means a transport failure, a negative reply such as
                // WrongBlockSequenceCounter, or an unexpected service.
                return false;
            }

            return true;
        }

        /// <summary>
        /// Performs TransferData service (0x36)
        /// </summary>
        /// <param name="transferDataParameter">Transfer parameter</param>
        /// <param name="data">Data</param>
        /// <returns>True on success</returns>
        public bool TransferData(MessageTransmissionParameters messageTransmissionParameters, byte[] transferDataParameter, out byte[] data)
        {
            // This overload returns the reply bytes after the service position. The output starts
            // as an empty array for the failure paths.
            data = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;

            // Init
            Init("TransferData", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.TransferData,
            };

            // The parameter bytes are sent unchanged after the service byte, and they must not be
            // null.
            payload.AddRange(transferDataParameter);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // data is reset to an empty array on transport or negative-response failure,
                // matching its initial value.
                data = new byte[0];
                return false;
            }

            // There is no explicit length check. A 1-byte reply yields an empty array, and an
            // empty reply throws during sizing and is reported below.
            try
            {
                // Append data to list of DTC                
                data = new byte[rxMessage.Payload.Length - (ServiceIndex + 1)];
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), data, 0, data.Length);
            }
            catch (Exception)
            {
                // A copy or sizing exception is reported as LibraryError.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Perfom RequestTransferExit
        /// </summary>
        /// <param name="transferRequestParameter">Transfer parameters</param>
        /// <param name="transferResponseParameter">Response</param>
        /// <returns>True on success</returns>
        public bool RequestTransferExit(MessageTransmissionParameters messageTransmissionParameters, out byte[] transferResponseParameter, byte[] transferRequestParameter = null)
        {
            // The response parameters start as an empty array for every false return.
            transferResponseParameter = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;

            // Init
            Init("RequestTransferExit", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.RequestTransferExit,
            };

            // The optional request parameters are appended only when given, so the default null
            // sends a one-byte request.
            if (transferRequestParameter != null)
            {
                payload.AddRange(transferRequestParameter);
            }

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // Transport failures and negative replies are already described in KwpError.
                return false;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (ServiceIndex + 1))
            {
                // A reply needs at least the service position; otherwise it is reported as too
                // short.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            // Everything after index 0 becomes the response parameters. A 1-byte reply gives an
            // empty array with a true result.
            try
            {
                // Append data to list of DTC                
                transferResponseParameter = new byte[rxMessage.Payload.Length - (ServiceIndex + 1)];
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), transferResponseParameter, 0, transferResponseParameter.Length);

            }
            catch (Exception)
            {
                // Copy exceptions become a LibraryError and a false result.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }



        /// <summary>
        /// WriteDataByLocalIdentifier service (0x3B). Used after Security Access if required.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="recordLocalIdentifier">Record identifier.</param>
        /// <param name="identificationRecordValue">Data to write</param>
        /// <returns>True on success</returns>
        public bool WriteDataByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte recordLocalIdentifier, byte[] identificationRecordValue)
        {
            // Init
            Init("WriteDataByLocalIdentifier", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            // The reply is not inspected, so success depends only on SendRawCommand: a positive
            // reply for this service, or a timeout when no reply is expected.
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                (byte)KwpDiagnosticService.WriteDataByLocalIdentifier,
                recordLocalIdentifier,
            };

            // The record bytes follow the local identifier unchanged, and a null array makes
            // AddRange throw.
            payload.AddRange(identificationRecordValue);

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // A negative reply, such as SecurityAccessDenied when access has not been granted
                // first, is already recorded in KwpError.
                return false;
            }

            return true;
        }


        /// <summary>
        /// Request TesterPresent service
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <returns>True on success</returns>
        public bool TesterPresent(MessageTransmissionParameters messageTransmissionParameters, byte[] payload = null)
        {
            // Init
            Init("TesterPresent", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            // The reply is ignored, so the result is whatever SendRawCommand reports, including
            // success on timeout when no response is expected.
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> messagePayload = new List<byte>()
            {
                (byte)KwpDiagnosticService.TesterPresent,
            };

            // Extra bytes, such as a sub-function, are appended only when given, so the default
            // sends the single service byte.
            if (payload != null)
            {
                messagePayload.AddRange(payload);
            }

            // Set payload
            txMessage.Payload = messagePayload.ToArray();

            // Performs service 
            return SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage);
        }

        /// <summary>
        /// Performs a custom service.
        /// </summary>
        /// <param name="servicetParameter">Service parameters</param>
        /// <param name="serviceResponseParameter">Response</param>
        /// <returns>True on success</returns>
        public bool CustomService(MessageTransmissionParameters messageTransmissionParameters, byte service, out byte[] serviceResponseParameter, byte[] servicetParameter = null)
        {
            // The function name recorded by Init formats the service byte in decimal, so 0x22 is
            // stored as "Service 34".
            serviceResponseParameter = new byte[0];

            int payloadIndex = 0;

            // index field
            int ServiceIndex = payloadIndex++;

            // Init
            Init(string.Format("Service {0}", service), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            List<byte> payload = new List<byte>()
            {
                service,
            };

            // The optional parameters follow the service byte. With the default null, the request
            // is one byte.
            if (servicetParameter != null)
            {
                payload.AddRange(servicetParameter);
            }

            // Set payload
            txMessage.Payload = payload.ToArray();

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                // KwpError already explains the transport error, wrong service or negative reply.
                return false;
            }

            // Expecting no response and timeout, successfull request
            if (messageTransmissionParameters.ExpectingNoResponse && rxMessage.Payload.Length == 0)
            {
                // Unlike the other wrappers, this shortcut applies only when the reply is also
                // empty. If something arrived despite ExpectingNoResponse, it is still parsed
                // below.
                return true;
            }

            // Validate response length
            if (rxMessage.Payload.Length < (ServiceIndex + 1))
            {
                // At least the service position must be present before the remainder can be
                // copied.
                KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseLength;
                KwpError.Description = string.Format("Message too short");
                return false;
            }

            try
            {
                // Append data to list of DTC                
                serviceResponseParameter = new byte[rxMessage.Payload.Length - (ServiceIndex + 1)];
                // Everything after index 0 is returned, so a 4-byte reply gives 3 bytes.
                Array.Copy(rxMessage.Payload, (ServiceIndex + 1), serviceResponseParameter, 0, serviceResponseParameter.Length);

            }
            catch (Exception)
            {
                // Copy exceptions are reported as LibraryError and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data to list of DTC");
                return false;
            }

            return true;
        }

        #endregion

        #region ISO TP platform dependent methods

        /// <summary>
        /// Platform dependent frame reception
        /// </summary>
        /// <param name="service">Expected service</param>
        /// <param name="rxMessage">Received message</param>
        /// <param name="errorCode">ISO TP layer error code</param>
        /// <returns>True on success</returns>
        private bool RawReadForService(byte service, out IsoTpMessage rxMessage, out uint errorCode)
        {
            // errorCode stays 0 unless the ISO-TP read itself fails. SendRawCommand compares this
            // value with StMinOrRxTimeout to tell timeouts from other outcomes.
            errorCode = 0;
            /******************************************************/
            /*  Initialisation                                    */
            /******************************************************/
            rxMessage = new IsoTpMessage();
            // The stopwatch measures time from the start of this receive and is restarted on every
            // pending reply.
            KwpStopwatch.Restart();
            // The awaited service byte is stored in the error object before any exit, so every
            // failure path below has it available.
            KwpError.IsotpService = service;

            /******************************************************/
            /*  Receive message from ECU                          */
            /******************************************************/
            for (int retryCount = 0; ; retryCount++)
            {
                // Attempt reception
                errorCode = ExtendedMode ? Hardware.UCI.Communication.IsoTp.ReadExtMessage(out rxMessage, (uint)(retryCount == 0 ? FirstTimeout : Timeout)) : Hardware.UCI.Communication.IsoTp.ReadMessage(out rxMessage, (uint)(retryCount == 0 ? FirstTimeout : Timeout));

                // The first read waits FirstTimeout and every later read waits Timeout, both cast
                // to uint milliseconds. ExtendedMode selects the extended-addressing read. Any
                // nonzero layer code ends the receive with the layer's own description.
                if (errorCode != 0)
                {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.IsotpLayerUnknowError;
                    KwpError.Description = Hardware.UCI.Communication.IsoTp.ErrorDescription;
                    KwpStopwatch.Stop();
                    return false;
                }

                // Extract diagnostic information
                ServiceResponse rxDiagInformation = new ServiceResponse(rxMessage.Payload);

                // ServiceResponse parses the raw payload. A reply it cannot interpret is stored
                // as-is in IsotpMessage for later inspection.
                if (!rxDiagInformation.IsValidFormat)
                {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.WrongResponseFormat;
                    KwpError.IsotpMessage = rxMessage.Payload;

                    KwpStopwatch.Stop();
                    return false;
                }

                // The reply must concern the service that was sent. Otherwise the description
                // names both bytes in hex, for example "Received 0x22 of service 0x10".
                if (service != rxDiagInformation.Service)
                {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.UnexpectedServiceResponse;
                    KwpError.Description = "Response with unexpected service Id. Received 0x" + rxDiagInformation.Service.ToString("X2") + " of service 0x" + service.ToString("X2");
                    KwpStopwatch.Stop();
                    return false;
                }

                // Negative replies are split into pending, which loops to read again, and final
                // rejections, which store the ECU's code byte for GetErrorCode and ErrorCodes
                // lookup.
                if (rxDiagInformation.IsNegativeResponse)
                {
                    if (rxDiagInformation.IsResponsePending)
                    {
                        // A pending reply does not return; the next pass reads again using
                        // Timeout, because retryCount is no longer 0.
                        KwpStopwatch.Restart();
                    }
                    else
                    {

                        // The code stored here is what SendRawCommand checks for BusyRepeatRequest
                        // and what GetErrorCode returns.
                        KwpError.ErrorType = IsoTpError.ErrorCategory.KwpErrorMessage;
                        KwpError.IsotpErrorCode = rxDiagInformation.ErrorCode;

                        // Retrieve message
                        KwpError.IsotpMessage = rxMessage.Payload;

                        KwpStopwatch.Stop();
                        return false;
                    }
                }
                else
                {
                    // A positive reply for the right service ends the loop, and the method returns
                    // true with rxMessage holding it.
                    break;
                }

                // Timeout?
                if (KwpStopwatch.Elapsed.TotalMilliseconds >= Timeout)
                {
                    KwpStopwatch.Stop();
                    return true;
                }
            }

            KwpStopwatch.Stop();
            return true;
        }

        #endregion

        #region ISO TP coordination

        /// <summary>
        /// Code entry for ISO TP sent function.
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="txMessage">Message to send</param>
        /// <param name="rxMessage">Received message</param>
        /// <returns>True on success</returns>
        public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, IsoTpMessage txMessage, out IsoTpMessage rxMessage)
        {
            // Assume bad result first
            rxMessage = new IsoTpMessage();

            // assume command will not succeed
            bool successful = false;

            // Retry for busy error
            for (int retryCount = 0; retryCount < messageTransmissionParameters.RetryCountIfNoResponse; retryCount++)
            {

                // transmit message
                uint hardwareErrorCode = ExtendedMode ? Hardware.UCI.Communication.IsoTp.SendExtMessage(txMessage) : Hardware.UCI.Communication.IsoTp.SendMessage(txMessage);

                // Each pass resends the whole request, up to RetryCountIfNoResponse times, so a
                // count of 0 or less sends nothing and returns false. ExtendedMode selects the
                // extended send. A nonzero hardware code ends the call at once without any retry.
                if (hardwareErrorCode != 0)
                {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.IsotpLayerUnknowError;
                    KwpError.Description = "Hardware error : " + ErrorType.GetLastHardwareErrorDescription();

                    return false;
                }

                // This overload does not call Init. Called directly, it uses the timeouts and
                // error state left by the previous wrapper call, and both timeouts are 0 before
                // any Init.
                uint payloadReceiverror;
                // The request's first byte is the service RawReadForService expects to see, so the
                // payload must hold at least one byte.
                if (RawReadForService(txMessage.Payload[0], out rxMessage, out payloadReceiverror))
                {
                    // The service malfunction,  message is readable
                    // Return success

                    successful = true;
                    // Success covers a positive reply, and also the path where RawReadForService
                    // returns true after its timeout check.
                    break;
                }

                // Busy repeat request, wait and retry
                if (((byte)KwpDiagnosticError.BusyRepeatRequest == KwpError.IsotpErrorCode))
                {
                    // Delay to avoid next retry too fast.
                    Thread.Sleep((int)KwpDiagnosticError.BusyRepeatRequest);
                    // A BusyRepeatRequest reply leads to a 33 ms sleep and then a full resend, as
                    // long as attempts remain.
                    continue;
                }

                // we are expecting no response
                if (messageTransmissionParameters.ExpectingNoResponse && (payloadReceiverror == (uint)Hardware.UCI.Communication.IsoTp.EIsoTpReturn.StMinOrRxTimeout))
                {
                    // When no reply is expected, a receive timeout counts as success and rxMessage
                    // is whatever the failed read left.
                    successful = true;
                    break;
                }

                // In case of failure, retry
                // Case of error RxPayloadTimeout is accepted and retry.
                if (payloadReceiverror != (uint)Hardware.UCI.Communication.IsoTp.EIsoTpReturn.StMinOrRxTimeout && (byte)KwpError.ErrorType != 0)
                {
                    // Any other error, stop here
                    break;
                }
            }

            // False means attempts ran out, for example every read timed out or every reply was
            // busy, or that another error stopped the loop early with KwpError describing it.
            return successful;
        }

        #endregion

        #region ISO TP Coordination from extern

        /// <summary>
        /// Send a raw command 
        /// </summary>
        /// <param name="messageTransmissionParameters">Transmission parameters</param>
        /// <param name="txPayload">Payload to send</param>
        /// <param name="rxPayload">Received payload</param>
        /// <returns>True on success</returns>
        public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, byte[] txPayload, out byte[] rxPayload)
        {
            // This byte-array entry point calls Init first, so the IsoTpMessage overload it calls
            // has current timeouts and a fresh error state.
            Init("SendRawCommand", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse); rxPayload = new byte[0];

            // Create request
            IsoTpMessage txMessage = InitIsoTpPacketFromTransmissionParameter(messageTransmissionParameters);
            IsoTpMessage rxMessage = new IsoTpMessage();

            // Set payload
            txMessage.Payload = txPayload;

            // Performs service 
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage))
            {
                return false;
            }

            // Append data to answer
            try
            {
                // The whole reply is copied, including index 0, so the caller sees exactly the
                // payload the ISO-TP layer delivered.
                rxPayload = new byte[rxMessage.Payload.Length];
                Array.Copy(rxMessage.Payload, rxPayload, rxPayload.Length);
            }
            catch (Exception)
            {
                // A copy exception is reported as LibraryError and false.
                KwpError.ErrorType = IsoTpError.ErrorCategory.LibraryError;
                KwpError.Description = string.Format("Error appending data");
                return false;
            }

            return true;
        }

        /// <summary>
        /// ReadMemoryByAddress wrapper (ReadDataByCommonIdentifier) diagnostic service
        /// </summary>
        /// <param name="baseAddress">Memory address</param>
        /// <param name="totalSize">Size to read in bytes</param>
        /// <param name="chunck">Max size in bytes of frame content. Min Size: 5 bytes. Max Size: 255 bytes.</param>
        /// <param name="payload">Data read</param>
        /// <returns>0 on success, ISO TP error if failed</returns>
        public int ReadPayload(uint baseAddress, uint totalSize, uint chunck, out byte[] payload)
        {
            throw new Exception("This method is not supported yet.");
        }

        /// <summary>
        /// To be scripted if memory is written by address
        /// </summary>
        /// <returns>0 on success, ISO TP error if failed</returns>
        public int DownloadPayload(byte[] payload)
        {
            throw new Exception("This method is not supported yet.");
        }

        /// <summary>
        /// To be scripted if memory is read by address
        /// </summary>
        /// <returns>0 on success, ISO TP error if failed</returns>
        public int UploadPayload(out byte[] payload)
        {
            throw new Exception("This method is not supported yet.");
        }

        #endregion

        #region Setup method

        /// <summary>
        /// Force Separation Time Minimum tuning.
        /// </summary>
        /// <param name="multiplier">Additionnal delay between each block (send or receive) multiplier [0x0-0xFF].</param>
        /// <returns>0 on success. Otherwise an ISO TP layer error is returned.</returns>
        public uint ForceMaxSeparationTimeMultplier(uint multiplier)
        {
            // The forced separation time is set to DefaultStMin times multiplier, so 0 gives 0 and
            // 2 gives twice the default. The ISO-TP layer's return code is passed back unchanged.
            // SetFilterAndBaudrate overwrites this value, so call this afterwards.
            return Hardware.UCI.Communication.IsoTp.SetConfiguration(Hardware.UCI.Communication.IsoTp.Parameter.StMinForceValue, (Hardware.UCI.Communication.IsoTp.DefaultStMin * multiplier));
        }

        /// <summary>
        /// Separation Time Minimum tuning.
        /// </summary>
        /// <param name="multiplier">Separation Time Minimum multiplier [0x0-0xFF].</param>
        /// <returns>0 on success. Otherwise an ISO TP layer error is returned.</returns>
        public uint SetSeparationTimeMultplier(uint multiplier)
        {
            // The separation time is set to DefaultStMin times multiplier and the layer's code is
            // returned. SetFilterAndBaudrate resets it to DefaultStMin, so apply the multiplier
            // after setup.
            return Hardware.UCI.Communication.IsoTp.SetConfiguration(Hardware.UCI.Communication.IsoTp.Parameter.StMinValue, (Hardware.UCI.Communication.IsoTp.DefaultStMin * multiplier));
        }

        /// <summary>
        /// This method defines the baudrate, the separation time and the filter settings.
        /// </summary>
        /// <param name="baudrate">in hertz</param>
        public uint SetFilterAndBaudrate(uint baudrate)
        {
            // Set baudrate
            if (Hardware.UCI.Communication.IsoTp.SetConfiguration(Hardware.UCI.Communication.IsoTp.Parameter.BaudrateValue, baudrate) != 0)
            {
                // The setup steps run in a fixed order: baudrate, separation time reset to
                // DefaultStMin, then the forced separation value. The first failing step throws
                // and skips the rest, including the filter.
                throw new Exception("welsaLix library setup error.");
            }

            if (Hardware.UCI.Communication.IsoTp.SetConfiguration(Hardware.UCI.Communication.IsoTp.Parameter.StMinValue, Hardware.UCI.Communication.IsoTp.DefaultStMin) != 0)
            {
                throw new Exception("welsaLix library setup error.");
            }

            if (Hardware.UCI.Communication.IsoTp.SetConfiguration(Hardware.UCI.Communication.IsoTp.Parameter.StMinForceValue, 0xffffffff) != 0)
            {
                throw new Exception("welsaLix library setup error.");
            }

            // The flow-control filter uses the identifiers and padding fixed by the constructor.
            // Extended mode also passes both extended identifiers. The filter call's return code
            // becomes this method's result.
            if (!ExtendedMode)
            {
                return Hardware.UCI.Communication.IsoTp.SetFlowControlFilter(TxIdentifier, RxIdentifier, TxPadding);
            }
            else
            {
                return Hardware.UCI.Communication.IsoTp.SetExtFlowControlFilter(TxIdentifier, TxExtendedIdentifier, RxIdentifier, RxExtendedIdentifier, TxPadding);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initialize the KWP class.
        /// </summary>
        public KwpOverCAN(uint txIdentifier, uint rxIdentifier, uint broadcastIdentifier = 0, bool txPadding = true)
        {
            // In this standard-addressing form, every extended identifier is 0 and ExtendedMode is
            // false, so sends, reads and the filter use the non-extended ISO-TP calls. The
            // broadcast identifier, 0 by default, is used only for requests flagged
            // IsBroadcastedMessage.
            BroadcastIdentifier = broadcastIdentifier;
            BroadCastExtendedIdentifier = 0;
            TxIdentifier = txIdentifier;
            TxExtendedIdentifier = 0;
            RxIdentifier = rxIdentifier;
            RxExtendedIdentifier = 0;
            TxPadding = txPadding;
            ExtendedMode = false;
        }

        /// <summary>
        /// Initialize the KWP class.
        /// </summary>
        public KwpOverCAN(uint txIdentifier, byte txExtendedIdentifier, uint rxIdentifier, byte rxExtendedIdentifier, uint broadcastIdentifier = 0, byte broadcastExtendedIdentifier = 0, bool txPadding = true)
        {
            // In this extended-addressing form, ExtendedMode is true, so every send, read and
            // filter call uses the extended variants with these extended identifier bytes. The
            // broadcast pair applies only to IsBroadcastedMessage requests.
            TxIdentifier = txIdentifier;
            TxExtendedIdentifier = txExtendedIdentifier;
            RxIdentifier = rxIdentifier;
            RxExtendedIdentifier = rxExtendedIdentifier;
            BroadcastIdentifier = broadcastIdentifier;
            BroadCastExtendedIdentifier = broadcastExtendedIdentifier;
            TxPadding = txPadding;
            ExtendedMode = true;
        }

        #endregion
    }
}
