/*
 * Builds KWP2000 diagnostic requests, sends them over a K-Line UART and checks the replies,
 * keeping the outcome of the last request in one error record. Each service method first calls
 * InitKwpError, which drops the previous error, can empty the UART buffers and sets the response
 * timeout. It then builds a message with the current Specification, both address bytes, and a
 * payload of the service byte followed by its parameters. SendRawCommand sends it, sends again
 * after busy replies or read timeouts, and uses WaitForIsoTpResponse to read until a final reply
 * arrives; the service method then checks the reply's length and echoed byte and copies the rest
 * out. FastInit sends a start-communication frame with the UART fast-init pattern and returns the
 * ECU key word, which SetSpecificationFromKeyBytes can turn into the frame format for later
 * messages; GetErrorDescription and GetErrorCode report on the last call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using static welsaLix.Hardware.Global.KwpKeybytes;
using UART = welsaLix.Hardware.UCI.Communication.UART_KLINE;

namespace welsaLix.Protocols {
    /// <summary>
    /// Every call reaches the port through static members of UART_KLINE, so all instances share one
    /// port and its buffers. An instance owns only its address bytes, frame format, timeout,
    /// stopwatch and last error. KwpError, Timeout and KwpStopwatch are plain fields reused by
    /// every request on the instance, so each request overwrites what the one before it left.
    /// </summary>
    public class KwpOverKline {
        /// <summary>
        /// Start, stop and result-request values for routine control. The routine methods below
        /// take the routine identifier and option bytes as arguments and send them without these
        /// values.
        /// </summary>
        public enum KwpRoutineControlType : byte {
            StartRoutine = 0x01,
            StopRoutine = 0x02,
            RequestRoutineResults = 0x03
        }

        /// <summary>
        /// Session bytes for DiagnosticSessionControl, which sends the chosen value unchanged as
        /// the second payload byte.
        /// </summary>
        public enum KwpDiagnosticSessionType : byte {
            defaultSession = 0x01,
            programmingSession = 0x02,
            extendedDiagSession = 0x03,
            safetySystemDiagSession = 0x04,

            /// <summary>
            /// Each no-ack value is its session value with bit 7 set, for example 0x01 | 0x80 =
            /// 0x81. DiagnosticSessionControl does not look at this bit, so a caller sending one of
            /// these values must also set ExpectingNoResponse; otherwise the missing reply makes
            /// SendRawCommand fail.
            /// </summary>
            defaultSession_noAck = 0x81,
            programmingSession_noAck = 0x82,
            extendedDiagSession_noAck = 0x83,
            safetySystemDiagSession_noACk = 0x84,
        }

        /// <summary>
        /// Request service bytes. Each service method puts one of these first in its payload, and
        /// WaitForIsoTpResponse is handed that same first byte to match against the service of the
        /// reply.
        /// </summary>
        public enum KwpDiagnosticService : byte {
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
            TesterPresent = 0x3E,

            /// <summary>
            /// FastInit writes the start value 0x81 as a literal in its frame, while
            /// StopCommunication takes 0x82 from this enum.
            /// </summary>
            StartCommunication = 0x81,
            StopCommunication = 0x82
        }

        /// <summary>
        /// Negative response codes, numbered like the keys of ErrorCodes. Of these members, only
        /// BusyRepeatRequest is compared anywhere in this class.
        /// </summary>
        public enum KwpDiagnosticError : byte {
            GeneralReject = 0x10,
            ServiceNotSupported = 0x11,
            SubFunctionNotSupported = 0x12,
            IncorrectMessageLengthOrInvalidFormat = 0x13,
            ResponseTooLong = 0x14,
            /// <summary>
            /// When the last negative reply carried this code, SendRawCommand waits 750 ms and
            /// sends the same request again instead of failing.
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
            /// Pending replies are detected through ServiceResponse.IsResponsePending in
            /// WaitForIsoTpResponse, which restarts its wait instead of failing the request.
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
            VoltageTooLow = 0x93
        }

        /// <summary>
        /// UART read result that SendRawCommand treats as a receive timeout. With
        /// ExpectingNoResponse it counts as success; otherwise it leads to another send instead of
        /// ending the retry loop.
        /// </summary>
        private const uint RxTimeoutErrorCode = 0x10;

        /// <summary>
        /// Times a single WaitForIsoTpResponse call. It is restarted at the start of the call and
        /// again after each pending reply, so the Timeout limit counts from the latest pending
        /// reply, not from the request.
        /// </summary>
        private Stopwatch KwpStopwatch = new Stopwatch();

        /// <summary>
        /// Error record for the most recent request only. InitKwpError replaces it at the start of
        /// each service call, and GetErrorDescription and GetErrorCode read whatever the last call
        /// left in it.
        /// </summary>
        private IsoTpError KwpError = new IsoTpError();

        /// <summary>
        /// Maps a negative response code to display text. The static constructor fills it once, and
        /// GetErrorDescription reads it for errors in the Negative category.
        /// </summary>
        public static Dictionary<byte, string> ErrorCodes;

        /// <summary>
        /// Source address copied into every message GenerateNewTxMessage creates. In FastInit it is
        /// also the third byte of the start frame and part of its checksum.
        /// </summary>
        public byte SourceIdentifier { get; private set; }

        /// <summary>
        /// Target address copied into every message GenerateNewTxMessage creates. In FastInit it is
        /// also the second byte of the start frame and part of its checksum.
        /// </summary>
        public byte TargetIdentifier { get; private set; }

        /// <summary>
        /// Response wait, set by InitKwpError from ResponseTimeout. WaitForIsoTpResponse passes it,
        /// cast to uint, as each read's timeout and also compares it with the elapsed milliseconds
        /// of the whole wait.
        /// </summary>
        private double Timeout { get; set; }

        /// <summary>
        /// Frame format used for every message built or read by this instance. It is None until
        /// SetSpecification or SetSpecificationFromKeyBytes changes it, and a change applies to
        /// every later request.
        /// </summary>
        private UartMessage.FormatSpecification Specification { get; set; }

        /// <summary>
        /// Only stores the two address bytes and sets the format to None. No bytes are sent and no
        /// UART setting changes here.
        /// </summary>
        public KwpOverKline(byte sourceIdentifier, byte targetIdentifier) {
            SourceIdentifier = sourceIdentifier;
            TargetIdentifier = targetIdentifier;
            Specification = UartMessage.FormatSpecification.None;
        }

        static KwpOverKline() {
            // Runs once before the class is first used, so the table is filled before any instance
            // can report a Negative error. A code missing from the table, such as 0x8E, gets the
            // fallback text in GetErrorDescription.
            ErrorCodes = new Dictionary<byte, string> {
                { 0x10, "General Reject"},
                { 0x11, "Service not supported"},
                { 0x12, "Sub-function not supported"},
                { 0x13, "Incorrect message length or invalid format"},
                { 0x14, "Response too long"},
                { 0x21, "Busy - repeat request"},
                { 0x22, "Conditions not correct"},
                { 0x24, "Request sequence error"},
                { 0x25, "No response from subnet component"},
                { 0x26, "Failure prevents execution of requested action"},
                { 0x31, "Request out of range"},
                { 0x33, "Security access denied"},
                { 0x35, "Invalid key"},
                { 0x36, "Exceed number of attempts"},
                { 0x37, "Required time delay not expired"},
                { 0x40, "Download not accepted"},
                { 0x41, "Improper download type"},
                { 0x42, "Can't download to specified address"},
                { 0x43, "Can't download number of bytes requested"},
                { 0x50, "Upload not accepted"},
                { 0x51, "Improper upload type"},
                { 0x52, "Can't upload from specified address"},
                { 0x53, "Can't upload number of bytes requested"},
                { 0x70, "Upload/download not accepted"},
                { 0x71, "Transfer data suspended"},
                { 0x72, "General programming failure"},
                { 0x73, "Wrong block sequence counter"},
                { 0x78, "Request correctly received - response pending"},
                { 0x7e, "Sub-function not supported-in-active session"},
                { 0x7f, "Service not supported in active session"},
                { 0x81, "rpmTooHigh"},
                { 0x82, "rpmTooLow"},
                { 0x83, "engineIsRunning"},
                { 0x84, "engineIsNotRunning"},
                { 0x85, "engineRunTimeTooLow"},
                { 0x86, "temperatureTooHigh"},
                { 0x87, "temperatureTooLow"},
                { 0x88, "vehicleSpeedTooHigh"},
                { 0x89, "vehicleSpeedTooLow"},
                { 0x8a, "throttle/PedalTooHigh"},
                { 0x8b, "throttle/PedalTooLow"},
                { 0x8c, "transmissionRangeNotInNeutral"},
                { 0x8d, "transmissionRangeNotInGear"},
                { 0x8f, "brakeSwitch(es)NotClosed"},
                { 0x90, "shifterLeverNotInPark"},
                { 0x91, "torqueConverterClutchLocked"},
                { 0x92, "voltageTooHigh"},
                { 0x93, "voltageTooLow"},
            };
        }

        /// <summary>
        /// Every service method calls this first to begin a fresh request. The new IsoTpError drops
        /// the previous call's category, code and description, so a later GetErrorDescription
        /// reports only this call. When clean is set, both UART buffers are emptied before sending,
        /// so bytes left from an earlier exchange are not read as this reply.
        /// </summary>
        private void InitKwpError(string function, bool clean, double timeout) {
            KwpError = new IsoTpError();
            KwpError.Function = function;

            if (clean) {
                UART.ClearRxBuffer();
                UART.ClearTxBuffer();
            }
            // Stored for WaitForIsoTpResponse, which SendRawCommand and FastInit call later
            // without passing a timeout of their own.
            Timeout = timeout;
        }

        /// <summary>
        /// Creates the outgoing message for one request, stamped with the Specification current at
        /// call time and with both address bytes; the caller then sets Payload.
        /// </summary>
        private UartMessage GenerateNewTxMessage(MessageTransmissionParameters messageTransmissionParameters) {
            return new UartMessage(Specification) {
                Source = SourceIdentifier,
                Target = TargetIdentifier,
            };
        }

        /// <summary>
        /// Turns the last call's error record into display text. Hardware errors add only the
        /// function name. Timeout, Format, Negative, NotRequested and Internal errors add the
        /// function name and then the received bytes as IsoTpLimitedMessage text, written after 0x
        /// and followed by three dots. The function line appears only when Function is not empty.
        /// Example: a Negative error with code 0x22 in ECUReset gives "Conditions not correct",
        /// then a line "Function: ECUReset", then "Rx: 0x", that text and "...".
        /// </summary>
        public string GetErrorDescription() {
            string errorDescription = string.Empty;

            // Checked first, so a call that succeeded returns "No error" without reading Function.
            if (KwpError.ErrorType == IsoTpError.ErrorCategory.None) {
                errorDescription = "No error";
                return errorDescription;
            }
            if (KwpError.ErrorType == IsoTpError.ErrorCategory.Hardware) {
                errorDescription = KwpError.Description;
                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.Timeout) {
                // Timeout errors bring no description of their own. WaitForIsoTpResponse sets this
                // category when a reply fails the ServiceResponse format check, and it stores the
                // raw bytes that are appended here.
                errorDescription = "No response";
                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
                errorDescription += "\nRx: 0x";
                errorDescription += KwpError.IsoTpLimitedMessage;
                errorDescription += "...";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.Format) {
                errorDescription = KwpError.Description;
                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
                errorDescription += "\nRx: 0x";
                errorDescription += KwpError.IsoTpLimitedMessage;
                errorDescription += "...";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.Negative) {
                // The text comes from ErrorCodes by the negative response code. A code outside the
                // table gets the fallback text instead of the null that TryGetValue leaves.
                if (!ErrorCodes.TryGetValue(KwpError.IsotpErrorCode, out errorDescription)) {
                    errorDescription = "no ISO-TP Error description";
                }

                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
                errorDescription += "\nRx: 0x";
                errorDescription += KwpError.IsoTpLimitedMessage;
                errorDescription += "...";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.NotRequested) {
                errorDescription = KwpError.Description;
                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
                errorDescription += "\nRx: 0x";
                errorDescription += KwpError.IsoTpLimitedMessage;
                errorDescription += "...";
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.Internal) {
                errorDescription = KwpError.Description;
                if (KwpError.Function.Length > 0) {
                    errorDescription += "\nFunction: ";
                    errorDescription += KwpError.Function;
                }
                errorDescription += "\nRx: 0x";
                errorDescription += KwpError.IsoTpLimitedMessage;
                errorDescription += "...";
            }
            else {
                // Reached for any category value not tested above.
                errorDescription = "ErrorCategory is undefined";
            }
            return errorDescription;
        }

        /// <summary>
        /// Returns the last error as a number. Negative errors give their negative response code, a
        /// call that succeeded gives the numeric value of ErrorCategory.None, and every other
        /// category gives -1, so a hardware fault and a timeout both return -1.
        /// </summary>
        public int GetErrorCode() {
            if (KwpError.ErrorType == IsoTpError.ErrorCategory.Negative) {
                return KwpError.IsotpErrorCode;
            }
            else if (KwpError.ErrorType == IsoTpError.ErrorCategory.None) {
                return (int)KwpError.ErrorType;
            }
            return -1;
        }

        /**
         * [Diagnostic Session Control (10 16)]
         * This service is used to enable different diagnostic sessions in
         * the server 
         * 
         * diagnosticSessionControlParameter (KWP_HEADER | 0x02 | Kwp_Data[]) is
         *      0x01 - defaultSession
         *      0x02 - programmingSession
         *      0x03 - extendedDiagnosticSession
         *      0x04 - safetySystemDiagnosticSession
         *      0x05-0x40 - ISOSAEReserved
         *      0x40-0x5F - vehicleManufacturerSpecific
         *      0x60-0x7E - systemSupplierSpecific
         *      0x7F - ISOSAEReserved
         *      0x80 - ISOSAEReserved
         *      0x81 - Message with No Response - defaultSession 
         *      0x82 - Message with No Response - programmingSession 
         *      0x83 - Message with No Response - extendedDiagnosticSession
         *      0x84 - Message with No Response - safetySystemDiagnosticSession
         *      0x85-0xBF - Message with No Response - ISOSAEReserved
         *      0xC0-0xFF - Message with No Response - vehicleManufacturerSpecific
         */
        public bool DiagnosticSessionControl(MessageTransmissionParameters messageTransmissionParameters, byte session, byte[] diagnosticSessionControlParameter = null) {
            // Sends 0x10, the session byte and any extra parameter bytes; for example, session
            // 0x03 with no extras sends {0x10, 0x03}. A reply passes if it has at least one byte
            // and, when it has a second byte, that byte equals the session that was sent.
            InitKwpError(nameof(DiagnosticSessionControl), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            // Extra parameter bytes follow the session byte unchanged; null means none are sent.
            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.DiagnosticSessionControl, session };
            if (diagnosticSessionControlParameter != null) {
                serviceRequest.AddRange(diagnosticSessionControlParameter);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // When NO response was expected and no error occurred -> project will continued
            if (messageTransmissionParameters.ExpectingNoResponse) {
                // The reply is not examined here because SendRawCommand also returns true when the
                // read timed out, and then no reply from the ECU exists to check.
                return true;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 1) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-Service-ID
            if (rxMessage.Payload.Length >= 2 && rxMessage.Payload[1] != session) {
                // Only replies of two or more bytes reach this echo test, so a reply holding just
                // one byte is accepted.
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-DiagSessionID=0x{0:X2} but TxDiagSessionID=0x{1:X2}.", rxMessage.Payload[1], session);
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [ECU Reset (11 XX)]
         * This service is used for reset request
         */
        public bool ECUReset(MessageTransmissionParameters messageTransmissionParameters, byte resetMode) {
            // Sends 0x11 and resetMode and checks the reply the same way DiagnosticSessionControl
            // does. The checks are skipped when no reply is expected; otherwise the reply needs at
            // least one byte, and a second byte, if present, must equal resetMode. Example:
            // resetMode 0x01 sends {0x11, 0x01}, and a reply whose second byte is 0x02 fails as
            // NotRequested, with both values in the description.
            InitKwpError(nameof(ECUReset), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);
            txMessage.Payload = new byte[] { (byte)KwpDiagnosticService.ECUReset, resetMode };
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // When NO response was expected and no error occurred -> project will continued
            if (messageTransmissionParameters.ExpectingNoResponse) {
                return true;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 1) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-Service-ID
            if (rxMessage.Payload.Length >= 2 && rxMessage.Payload[1] != resetMode) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-SubFunctionID=0x{0:X2} but TxSubFunctionID=0x{1:X2}.", rxMessage.Payload[1], resetMode);
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [Read ECU Identification (1A)]
         * This service is used to read an identification record from ECU
         * 
         * identificationOption (Kwp_Data)
         *      0x86 to 0x9F – vehicleManufacturerSpecific
         *      0xAx to 0xDx – Currently not defined, range reserved for future definition
         *      0xE0 to 0xFF – vehicleManufacturerSpecific
         */
        public bool ReadEcuIdentification(MessageTransmissionParameters messageTransmissionParameters, byte identificationOption, out byte[] identificationRecordValue) {
            // Set before anything else, so the caller gets an empty array, not null, on every
            // failure path. The request is 0x1A plus the option byte. The first two reply bytes
            // are dropped without comparing the second one to identificationOption, and the rest
            // is returned; a five-byte reply gives a three-byte record.
            identificationRecordValue = new byte[0];

            InitKwpError(nameof(ReadEcuIdentification), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.ReadEcuIdentification, identificationOption };
            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Two bytes is the smallest reply that keeps the copy size below non-negative; a reply
            // of exactly two bytes gives an empty record and true.
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            try {
                identificationRecordValue = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, identificationRecordValue, 0, identificationRecordValue.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy message byte array [pay load].";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [Read Data by Local Identifier (21)]
         * This service is used to read system data specific to a system function from ECU
         * 
         * recordLocalIdentifier (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00 - ISOSAEReserved
         *      0x01-0xAF - OBD Reserved
         *      0xAO-0xDF - ISOSAEReserved
         *      0xE0-0xF9 - Vehicle manufacturer sytem supplier reserved
         *      0xFA,0xFB - Reserved for non-standardized data
         *      0xFC, OxFD - System Supplier Specific
         *      0XFE, OXFF - ECU Specific
         */
        public bool ReadDataByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte recordLocalIdentifier, out byte[] identificationRecordValue) {
            // Same request shape and reply handling as ReadEcuIdentification, with service 0x21.
            // The first two reply bytes are dropped without checking the second against
            // recordLocalIdentifier, so a six-byte reply returns four data bytes.
            identificationRecordValue = new byte[0];

            InitKwpError(nameof(ReadDataByLocalIdentifier), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.ReadDataByLocalIdentifier, recordLocalIdentifier };
            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            try {
                identificationRecordValue = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, identificationRecordValue, 0, identificationRecordValue.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal;
                KwpError.Description = "Failed to copy message byte array [pay load].";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [Read Data by Common Identifier (22 XXXX)]
         * This service is used to read system data specific to a system function from ECU by common Identifier (2 bytes)
         * 
         * The Bosch Kwp2000 compability mode for ME7.x Ecu's is not supported!
         * 
         */
        public bool ReadDataByCommonIdentifier(MessageTransmissionParameters messageTransmissionParameters, ushort recordCommonIdentifier, out byte[] data) {
            // Sends 0x22 followed by the 16-bit identifier as two bytes from Helper.ValueToByte,
            // three payload bytes in all. The reply must hold at least three bytes. Its first
            // three, as many as the request, are dropped without being compared to the identifier,
            // and the rest is returned, so a ten-byte reply gives seven data bytes.
            data = new byte[0];

            InitKwpError(nameof(ReadDataByCommonIdentifier), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.ReadDataByCommonIdentifier };
            serviceRequest.AddRange(welsaLix.Hardware.Global.Helper.ValueToByte(recordCommonIdentifier, 2));

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            if (rxMessage.Payload.Length < 0x03) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            try {
                data = new byte[rxMessage.Payload.Length - 0x03];
                Array.Copy(rxMessage.Payload, 0x03, data, 0, data.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy message byte array [pay load].";
                return false;
            }            

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [Read Memory by Address (23 XXXX)]
         * This service is used to read memory data from ECU
         * 
         */
        public bool ReadMemoryByAddress(MessageTransmissionParameters messageTransmissionParameters, byte addressAndLengthFormatIdentifier, uint memoryAddress, uint memorySize, out byte[] dataRecord) {
            // The format byte packs two byte counts: the low nibble is the address length and the
            // high nibble is the size length. Example: 0x24 gives a 4-byte address and a 2-byte
            // size, so the request is 1 + 4 + 2 = 7 bytes.
            int addressLength = (addressAndLengthFormatIdentifier >> 00) & 0x0F;
            int sizeLength = (addressAndLengthFormatIdentifier >> 04) & 0x0F;

            dataRecord = new byte[0];

            InitKwpError(nameof(ReadMemoryByAddress), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.ReadMemoryByAddress};
            // The address and size are written with the widths taken from the format byte. The
            // format byte itself is not sent; it only sets the width of these two fields.
            serviceRequest.AddRange(welsaLix.Hardware.Global.Helper.ValueToByte(memoryAddress, addressLength));
            serviceRequest.AddRange(welsaLix.Hardware.Global.Helper.ValueToByte(memorySize, sizeLength));

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // The reply must be exactly one byte longer than the requested size; any longer or
            // shorter reply fails. Example: memorySize 16 needs a 17-byte reply, and its bytes 1
            // to 16 become dataRecord. 1 + memorySize is a uint, so the comparison with the int
            // length is done as long.
            if (rxMessage.Payload.Length != 1 + memorySize) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length {0}, at least length {1} would expected.", rxMessage.Payload.Length, 1 + memorySize);
                return false;
            }

            try {
                dataRecord = new byte[rxMessage.Payload.Length - 0x01];
                Array.Copy(rxMessage.Payload, 0x01, dataRecord, 0, dataRecord.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [SecurityAccess (27)]
         * This service is used to gain security access in the server
         * accessType (KWP_HEADER | 0x02 | Kwp_Data[])
         *      0x01 - requestSeed
         *      0x02 - sendKey
         *      0x03-0x41 - ISOSAEReserved
         *      0x42-0x5E - vehicleManufacturerSpecific
         *      0x5F - ISOSAEReserved
         *      0x60-0x7E - systemSupplierSpecific
         *      0x7F - ISOSAEReserved
         *      0x81 - Message with No Response - defaultSession 
         *      0x82 - Message with No Response - programmingSession
         *      0x83 - Message with No Response - extendedDiagnosticSession 
         *      0x84 - Message with No Response - safetySystemDiagnosticSession
         *      0x85-0xBF - Message with No Response - ISOSAEReserved
         *      0xC0-0xFF - Message with No Response - vehicleManufacturerSpecific
         */
        public bool SecurityAccess(MessageTransmissionParameters messageTransmissionParameters, byte accessType, out byte[] seed) {
            // Sends 0x27 and accessType and returns the bytes after the echoed accessType as the
            // seed. Example: for accessType 0x01, a reply whose second byte is 0x01, followed by
            // 0xAB and 0xCD, gives seed {0xAB, 0xCD}. When no reply is expected, true is returned
            // with an empty seed.
            seed = new byte[0];

            InitKwpError(nameof(SecurityAccess), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            txMessage.Payload = new byte[] { (byte)KwpDiagnosticService.SecurityAccess, accessType };
            
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // When NO response was expected and no error occurred -> project will continued
            if (messageTransmissionParameters.ExpectingNoResponse) {
                return true;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-accessType
            if (rxMessage.Payload[1] != accessType) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-AccessType=0x{0:X2} but TxAccessType=0x{1:X2}.", rxMessage.Payload[1], accessType);
                return false;
            }

            // Copy seed
            try {
                // The length check above guarantees at least two bytes, so a two-byte reply gives
                // an empty seed, not an error.
                seed = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, seed, 0, seed.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal;
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /// <summary>
        /// Sends 0x27, accessType and the key bytes, if any. It only checks that the reply echoes
        /// accessType in its second byte and returns nothing after that byte. The two overloads
        /// differ in their third argument, an out array or a key array, so a call passing out
        /// selects the seed variant.
        /// </summary>
        public bool SecurityAccess(MessageTransmissionParameters messageTransmissionParameters, byte accessType, byte[] key) {
            InitKwpError(nameof(SecurityAccess), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.SecurityAccess, accessType };
            if (key != null) {
                serviceRequest.AddRange(key);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // When NO response was expected and no error occured -> project will continued
            if (messageTransmissionParameters.ExpectingNoResponse) {
                return true;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-accessType
            if (rxMessage.Payload[1] != accessType) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-AccessType=0x{0:X2} but TxAccessType=0x{1:X2}.", rxMessage.Payload[1], accessType);
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [StartRoutineByLocalIdentifier (31)]
         * This service is used to start a routine by local identifier from ECU
         * 
         * routineLocalIdentifier (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- ISOSAEReserved
         *      0x01-0xAF   <- Kwp2000Reserved
         *      0xB0-0xFF   <- Manufacturer Specific (see MFA)
         * 
         */
        public bool StartRoutineByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, byte[] routineEntryOption, out byte[] routineEntryStatus) {
            // Sends 0x31, the routine identifier and any option bytes. The reply must echo the
            // identifier in byte 1, and the bytes from 2 on are returned as status. Example:
            // identifier 0xB0 with option {0x01} sends {0x31, 0xB0, 0x01}, and a reply with bytes
            // 0xB0 and 0x00 after its first byte returns status {0x00}.
            routineEntryStatus = new byte[0];

            InitKwpError(nameof(StartRoutineByLocalIdentifier), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> {
                    (byte)KwpDiagnosticService.StartRoutineByLocalIdentifier,
                    routineLocalIdentifier
                };
            if (routineEntryOption != null) {
                serviceRequest.AddRange(routineEntryOption);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-Service-ID
            if (rxMessage.Payload[1] != routineLocalIdentifier) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-WRID=0x{0:X2} but TxWRID=0x{1:X2}.", rxMessage.Payload[1], routineLocalIdentifier);
                return false;
            }

            // Copy resulting data
            try {
                routineEntryStatus = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, routineEntryStatus, 0, routineEntryStatus.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [StopRoutineByLocalIdentifier (32 XX)]
         * This service is used to stop a routine by local identifier from ECU
         * 
         * routineLocalIdentifier (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- ISOSAEReserved
         *      0x01-0xAF   <- Kwp2000Reserved
         *      0xB0-0xFF   <- Manufacturer Specific (see MFA)
         * 
         */
        public bool StopRoutineByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, byte[] routineExitOption, out byte[] routineExitStatus) {
            // Same exchange as StartRoutineByLocalIdentifier, with service 0x32 and exit option
            // bytes. A reply that echoes a different identifier fails as NotRequested, with both
            // identifiers in the description.
            routineExitStatus = new byte[0];

            InitKwpError(nameof(StopRoutineByLocalIdentifier), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> {
                    (byte)KwpDiagnosticService.StopRoutineByLocalIdentifier,
                    routineLocalIdentifier
                };
            if (routineExitOption != null) {
                serviceRequest.AddRange(routineExitOption);
            }
            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-WRID
            if (rxMessage.Payload[1] != routineLocalIdentifier) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-WRID=0x{0:X2} but TxWRID=0x{1:X2}.", rxMessage.Payload[1], routineLocalIdentifier);
                return false;
            }

            // Copy resulting data
            try {
                routineExitStatus = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, routineExitStatus, 0, routineExitStatus.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [RequestRoutineResultsByLocalIdentifier (33 XX)]
         * This service is used to request routine result by local identifier from ECU
         * 
         * routineLocalIdentifier (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- ISOSAEReserved
         *      0x01-0xAF   <- Kwp2000Reserved
         *      0xB0-0xFF   <- Manufacturer Specific (see MFA)
         * 
         */
        public bool RequestRoutineResultsByLocalIdentifier(MessageTransmissionParameters messageTransmissionParameters, byte routineLocalIdentifier, out byte[] routineResults) {
            // Sends only 0x33 and the identifier. The reply must echo the identifier in byte 1,
            // and the bytes after it are the results, empty for a two-byte reply.
            routineResults = new byte[0];

            InitKwpError(nameof(RequestRoutineResultsByLocalIdentifier), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> {
                    (byte)KwpDiagnosticService.RequestRoutineResultsByLocalIdentifier,
                    routineLocalIdentifier
                };

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 2) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Check Rx-WRID
            if (rxMessage.Payload[1] != routineLocalIdentifier) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx-WRID=0x{0:X2} but TxWRID=0x{1:X2}.", rxMessage.Payload[1], routineLocalIdentifier);
                return false;
            }

            // Copy resulting data
            try {
                routineResults = new byte[rxMessage.Payload.Length - 2];
                Array.Copy(rxMessage.Payload, 2, routineResults, 0, routineResults.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [RequestDownload (34 XXXX)]
         * This service is used to request a data transfer from the ECU
         * 
         * transferRequestParameter (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- u8   - Data Format Identifier
         *      0x01-0xAF   <- u8   - Highest Memory Address, Maximum Number of Bytes for Address and Length
         *      0xB0-0xFF   <- u16  - Memory size 
         * 
         */
        public bool RequestDownload(MessageTransmissionParameters messageTransmissionParameters, byte[] transferRequestParameter, out byte[] downloadRecords) {
            // Sends 0x34 followed by the caller's transfer parameters exactly as given, without
            // checking their layout, and returns every reply byte after the first. No length check
            // comes before the copy. An empty reply makes the size -1, the array creation throws,
            // and the catch records an Internal error and returns false.
            downloadRecords = new byte[0];

            InitKwpError(nameof(RequestDownload), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.RequestDownload };
            if (transferRequestParameter != null) {
                serviceRequest.AddRange(transferRequestParameter);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Copy resulting data
            try {
                downloadRecords = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, 1, downloadRecords, 0, downloadRecords.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [RequestUpload (35 XXXX)]
         * This service is used to request a data transfer from the ECU
         * 
         * transferRequestParameter (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- u8   - Data Format Identifier
         *      0x01-0xAF   <- u8   - Lowest Memory Address, Maximum Number of Bytes for Address and Length
         *      0xB0-0xFF   <- u16  - Memory size 
         * 
         */
        public bool RequestUpload(MessageTransmissionParameters messageTransmissionParameters, byte[] transferRequestParameter, out byte[] uploadRecords) {
            // Same handling as RequestDownload with service 0x35: the parameters are sent
            // unchanged and the reply minus its first byte is returned. An empty reply ends as an
            // Internal error through the catch.
            uploadRecords = new byte[0];

            InitKwpError(nameof(RequestUpload), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.RequestUpload };
            if (transferRequestParameter != null) {
                serviceRequest.AddRange(transferRequestParameter);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Copy resulting data
            try {
                uploadRecords = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, 1, uploadRecords, 0, uploadRecords.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [TransferData (36 XX)]
         * This service is used to transfer block of application data to the ECU
         * 
         * data (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- u8
         *      0x01-0xAF   <- u8
         *      0xB0-0xFF   <- u8
         * 
         */
        public bool TransferData(MessageTransmissionParameters messageTransmissionParameters, byte[] data) {
            // Sends 0x36 and the data block and succeeds whenever SendRawCommand does; the reply
            // bytes are not examined. data must not be null, because AddRange throws on null and
            // this method does not catch it.
            InitKwpError(nameof(TransferData), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.TransferData };
            serviceRequest.AddRange(data);

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [TransferData (36 XX)]
         * This service is used to transfer block of application data to the ECU
         * 
         * transferRequestParameter (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- u8   - 00 = No additional parameter is delivered
         *      0x01-0xAF   <- u8   - deliver back the defined byte, used for example to control the K-Line local echo
         *      0xB0-0xFF   <- u8   - Spare (no information about this currently available)
         * 
         */
        public bool TransferData(MessageTransmissionParameters messageTransmissionParameters, byte[] transferDataParameter, out byte[] data) {
            // Sends 0x36 with transferDataParameter, which must not be null, and returns the reply
            // minus its first byte. As in RequestDownload, an empty reply ends as an Internal
            // error through the catch.
            data = new byte[0];

            InitKwpError(nameof(TransferData), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.TransferData };
            serviceRequest.AddRange(transferDataParameter);

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Copy resulting data
            try {
                data = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, 1, data, 0, data.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [RequestTransferExit (37)]
         * This service is used to terminate a data transfer between tester and ECU
         * 
         * transferRequestParameter (KWP_HEADER | 0x02 | Kwp_Data)
         *      0x00        <- u8   - 00 = No additional parameter is delivered
         *      0x01-0xAF   <- u8   - deliver back the defined byte, used for example to control the K-Line local echo
         *      0xB0-0xFF   <- u8   - Spare (no information about this currently available)
         * 
         */
        public bool RequestTransferExit(MessageTransmissionParameters messageTransmissionParameters, out byte[] transferResponseParameter, byte[] transferRequestParameter = null) {
            // The out array comes before the optional request parameters so that they can be left
            // off. It sends 0x37 and any parameters, requires a reply of at least one byte, and
            // returns the bytes after the first, an empty array for a one-byte reply.
            transferResponseParameter = new byte[0];

            InitKwpError(nameof(RequestTransferExit), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.RequestTransferExit };
            if (transferRequestParameter != null) {
                serviceRequest.AddRange(transferRequestParameter);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 1) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Copy resulting data
            try {
                transferResponseParameter = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, 1, transferResponseParameter, 0, transferResponseParameter.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /**
         * [TesterPresent (3E)]
         * This service is used in the EOL programming
         */
         public bool TesterPresent(MessageTransmissionParameters messageTransmissionParameters, byte[] payload = null) {
            // Sends 0x3E with any extra bytes and returns SendRawCommand's result directly. With
            // ExpectingNoResponse, a receive timeout counts as success; otherwise a reply for the
            // matching service is needed.
            InitKwpError(nameof(TesterPresent), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.TesterPresent };
            if (payload != null) {
                serviceRequest.AddRange(payload);
            }

            txMessage.Payload = serviceRequest.ToArray();
            return SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage);
        }

        public bool StopCommunication(MessageTransmissionParameters messageTransmissionParameters, byte[] payload = null) {
            // Sends 0x82 with any extra bytes. Like TesterPresent, it only reports whether
            // SendRawCommand succeeded and does not examine the reply.
            InitKwpError(nameof(StopCommunication), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)KwpDiagnosticService.StopCommunication };
            if (payload != null) {
                serviceRequest.AddRange(payload);
            }

            txMessage.Payload = serviceRequest.ToArray();
            return SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage);
        }

        public bool FastInit(MessageTransmissionParameters messageTransmissionParameters, uint baudrate, uint interbyte_us, out ushort keyWord) {
            // Sends the start-communication frame during the UART fast-init sequence and reads the
            // key word from the reply. It does not use SendRawCommand, so busy replies get no 750
            // ms wait and there is no ExpectingNoResponse shortcut. It tries again whenever
            // WaitForIsoTpResponse fails for any reason, up to RetryCountIfNoResponse attempts.
            // keyWord stays 0 on failure, and a retry count of zero or less returns false without
            // recording an error.
            keyWord = 0;

            InitKwpError(nameof(FastInit), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);
            //0x81 0x13 0xF7 0x81 + sum of all bytes
            byte checksum = (byte)(0x81 + txMessage.Target + txMessage.Source + 0x81);

            // Only this message becomes Raw, because its payload already holds the header and
            // checksum built here. The instance Specification, which is used to read the reply, is
            // unchanged.
            txMessage.Specification = UartMessage.FormatSpecification.Raw;
            // The last byte is the checksum computed above: the sum of the four header bytes, kept
            // to its low 8 bits by the byte cast. Example: target 0x33 and source 0xF1 give 0x81 +
            // 0x33 + 0xF1 + 0x81 = 0x226, so the checksum is 0x26.
            txMessage.Payload = new byte[] { 0x81, txMessage.Target, txMessage.Source, 0x81, checksum };

            // Pattern handed to UART.Initialize below; its contents come from UART_KLINE.
            uint[] pattern = UART_KLINE.PatternFastInit;
            bool ret = false;

            for (int i = 0; i < messageTransmissionParameters.RetryCountIfNoResponse; i++) {
                // Each attempt repeats the whole sequence: set FastInitTime to 0, send the frame,
                // then call Initialize with the baud rate, inter-byte value and pattern. A failure
                // in either of the first two steps returns at once. A failing Initialize leaves
                // the loop, and false is returned with the Hardware error kept.
                if (UART.SetConfiguration(UART.Parameter.FastInitTime, 0) != 0) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Hardware;
                    // The description joins the name of the failing call with the UART's own fault
                    // text.
                    KwpError.Description = $"{nameof(UART.SetConfiguration)} failed, {ErrorType.GetLastHardwareErrorDescription()}";
                    return false;
                }
                if (UART.SendMessage(txMessage) != 0) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Hardware;
                    KwpError.Description = $"{nameof(UART.SendMessage)} failed, {ErrorType.GetLastHardwareErrorDescription()}";
                    return false;
                }
                if (UART.Initialize(baudrate, interbyte_us, pattern) != 0) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Hardware;
                    KwpError.Description = $"{nameof(UART.Initialize)} failed, {ErrorType.GetLastHardwareErrorDescription()}";
                    break;
                }

                // Now read the response. Timeout should be wait on ECU´s confirmation 
                uint lastErrorCode;
                // The reply must carry service 0x81, the first frame byte. Its bytes 1 and 2 hold
                // the key word, low byte first; for example, 0xEF and 0x8F give keyWord 0x8FEF.
                // These bytes are read without a length check, so the reply needs at least three
                // bytes.
                if (WaitForIsoTpResponse((txMessage.Payload[0]), out rxMessage, out lastErrorCode)) {
                    byte LSB = rxMessage.Payload[1];
                    byte MSB = rxMessage.Payload[2];

                    keyWord = (ushort)((MSB << 8) | LSB);
                    ret = true;
                    break;
                }
            }

            return ret;
        }

        /// <summary>
        /// A nonzero result from UART.SetConfiguration means failure. This setter and SetInterbyte
        /// leave KwpError unchanged, so GetErrorDescription does not describe their failures. The
        /// setting applies to the UART that all instances share.
        /// </summary>
        public bool SetBaudrate(uint baudrate) {
            if (UART.SetConfiguration(UART.Parameter.Baudrate, baudrate) != 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same pattern as SetBaudrate for the InterBytesTimeout parameter: the value is passed
        /// through unchanged, and false is returned on a nonzero UART result.
        /// </summary>
        public bool SetInterbyte(uint i) {
            if (UART.SetConfiguration(UART.Parameter.InterBytesTimeout, i) != 0) {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Maps the two flags to a frame format. Both true gives SrcTgtBytes, a length byte alone
        /// gives LengthByte, address bytes alone give DefaultKWP, and neither gives FormatByteOnly.
        /// It always returns true, and the format applies to every message built or read
        /// afterwards.
        /// </summary>
        public bool SetSpecification(bool useLengthByte, bool useSrcTgtBytes) {
            if (useLengthByte) {
                Specification = useSrcTgtBytes ? UartMessage.FormatSpecification.SrcTgtBytes : UartMessage.FormatSpecification.LengthByte;
            }
            else {
                Specification = useSrcTgtBytes ? UartMessage.FormatSpecification.DefaultKWP : UartMessage.FormatSpecification.FormatByteOnly;
            }
            return true;
        }

        public bool SetSpecificationFromKeyBytes(ushort keyWord) {
            // Exactly one entry of the static FastInitKeyBytes table must match the key word. No
            // match or several matches return false and leave Specification as it was.
            int count = FastInitKeyBytes.Where((x => x.KeyWord == keyWord)).Count();
            if (count != 1) {
                return false;
            }
            Keybytes keybytes = FastInitKeyBytes.Where(x => x.KeyWord == keyWord).First();
            // Any header length other than None turns on the length byte, and only
            // WithAddressInformation turns on the address bytes; SetSpecification then picks the
            // format from these two flags.
            bool lengthByte = keybytes.HeaderLength != LengthInformation.None;
            bool srcTgtBytes = keybytes.HeaderAddress == AddressInformation.WithAddressInformation;
            return SetSpecification(lengthByte, srcTgtBytes);
        }

        /**
        * [CustomService]
        * This should transmit a demand service
        * 
        * msg (KWP_HEADER | 0x02 | Kwp_Data)
        *      0x00        <- u8
        *      0x01-0xAF   <- u8
        *      0xB0-0xFF   <- u8
        * 
        */
        public bool CustomService(MessageTransmissionParameters messageTransmissionParameters, byte service, out byte[] serviceResponseParameter, byte[] servicetParameter = null) {
            // Sends any service byte with optional parameters and returns the reply minus its
            // first byte. The function name in the error record includes the service in hex, for
            // example CustomService[0x1A] for service 0x1A.
            serviceResponseParameter = new byte[0];

            InitKwpError(string.Format("CustomService[0x{0:X2}]", service), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);

            List<byte> serviceRequest = new List<byte> { (byte)service };
            if (servicetParameter != null) {
                serviceRequest.AddRange(servicetParameter);
            }

            txMessage.Payload = serviceRequest.ToArray();
            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // No response expected and none received: successful request
            if (messageTransmissionParameters.ExpectingNoResponse && rxMessage.Payload.Length == 0) {
                // Unlike the fixed services, this one still checks and copies a reply that arrives
                // despite ExpectingNoResponse; the call ends here only when the reply is empty.
                return true;
            }

            // Response-Wrong-Length check
            if (rxMessage.Payload.Length < 1) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.NotRequested;
                KwpError.Description = string.Format("Rx data length 0, at least length 1 is delivered.");
                return false;
            }

            // Copy resulting data
            try {
                serviceResponseParameter = new byte[rxMessage.Payload.Length - 1];
                Array.Copy(rxMessage.Payload, 1, serviceResponseParameter, 0, serviceResponseParameter.Length);
            }
            catch (Exception ex) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }

        /// <summary>
        /// Reads replies until one ends the wait for the given service byte. A read error returns
        /// false as a Hardware error, and the UART code is passed out so that SendRawCommand can
        /// tell a receive timeout from other faults. A reply for another service is a Format error.
        /// A negative reply is a Negative error with its code, unless it is response pending, which
        /// restarts the stopwatch and reads again. A positive reply for the service returns true.
        /// </summary>
        public bool WaitForIsoTpResponse(byte service, out UartMessage isoTpMessage, out uint errorCode) {
            errorCode = 0;
            isoTpMessage = new UartMessage(Specification);

            KwpStopwatch.Restart();
            // Recorded in the error record before any read, so it is set whichever way the wait
            // ends.
            KwpError.IsotpService = service;

            ServiceResponse KwpResponse;

            do {
                // Each read may wait up to Timeout on its own, so the total wait can exceed
                // Timeout when pending replies arrive. Example: with Timeout 1000 and a pending
                // reply after 900 ms, the stopwatch restarts and another full read is allowed.
                errorCode = UART.ReadMessage(out isoTpMessage, Specification, (uint)Timeout);
                
                if (errorCode != 0) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Hardware;
                    KwpError.Description = IsoTp.ErrorDescription;
                    KwpStopwatch.Stop();
                    return false;
                }

                // Check ISO-TP format
                KwpResponse = new ServiceResponse(isoTpMessage.Payload);
                // ServiceResponse parses the payload. A payload it cannot parse is stored in
                // IsotpMessage and reported in the Timeout category, not as Format.
                if (!KwpResponse.IsValidFormat) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Timeout;
                    KwpError.IsotpMessage = isoTpMessage.Payload;
                    KwpStopwatch.Stop();
                    return false;
                }

                // Check ISO-TP service byte
                if (service != KwpResponse.Service) {
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Format;
                    KwpError.Description = "Rx-Service=0x" + KwpResponse.Service.ToString("X2") + " but TxService: 0x" + service.ToString("X2");
                    KwpStopwatch.Stop();
                    return false;
                }


                // Check ISO-TP negative response
                if (KwpResponse.IsNegativeResponse) {
                    // Pending means the ECU has received the request but needs more time.
                    // Restarting the stopwatch gives it a fresh Timeout window instead of failing
                    // the request.
                    if (KwpResponse.IsResponsePending) {
                        KwpStopwatch.Restart();
                    }
                    else {
                        KwpError.ErrorType = IsoTpError.ErrorCategory.Negative;
                        KwpError.IsotpErrorCode = KwpResponse.ErrorCode;
                        KwpError.IsotpMessage = isoTpMessage.Payload;
                        KwpStopwatch.Stop();
                        return false;
                    }

                }

                else {
                    // A positive reply for the requested service; isoTpMessage holds it for the
                    // caller.
                    break;
                }

            } while (KwpStopwatch.Elapsed.TotalMilliseconds < Timeout);

            // Stop the stopwatch
            KwpStopwatch.Stop();

            return true;
        }

        /// <summary>
        /// Sends txMessage and waits for its reply, sending again up to RetryCountIfNoResponse
        /// times. The expected service is the first payload byte, so the payload must not be empty.
        /// A send error returns false at once, and a retry count of zero or less returns false with
        /// no error recorded.
        /// </summary>
        public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, UartMessage txMessage, out UartMessage rxMessage) {
            rxMessage = new UartMessage(Specification);
            bool success = false;

            for (int i = 0; i < messageTransmissionParameters.RetryCountIfNoResponse; i += 1) {
                uint ErrorCode = UART.SendMessage(txMessage);

                if (ErrorCode != 0) {
                    // prepare genric response
                    KwpError.ErrorType = IsoTpError.ErrorCategory.Hardware;
                    KwpError.Description = $"{nameof(UART.SendMessage)} failed, {ErrorType.GetLastHardwareErrorDescription()}";
                    return false;
                }

                uint lastErrorCode;
                if (WaitForIsoTpResponse(txMessage.Payload[0], out rxMessage, out lastErrorCode)) {
                    success = true;
                    break;
                }
                else {
                    // A busy reply (0x21) makes the loop wait 750 ms and send again. The code is
                    // read from the error record left by WaitForIsoTpResponse.
                    if (((int)KwpError.IsotpErrorCode) == (int)KwpDiagnosticError.BusyRepeatRequest) {
                        System.Threading.Thread.Sleep(750);
                        continue;
                    }
                    else if (messageTransmissionParameters.ExpectingNoResponse && lastErrorCode == RxTimeoutErrorCode) {
                        // With no reply expected, a receive timeout counts as success, and
                        // rxMessage then holds no reply from the ECU.
                        success = true;
                        break;
                    }
                    else if (lastErrorCode != RxTimeoutErrorCode && KwpError.ErrorType != 0) {
                        // The retries end when the read itself did not time out and a nonzero
                        // error category was recorded. A receive timeout while a reply is expected
                        // falls through to another send. Example: with retry count 3, two timeouts
                        // followed by a positive reply return true on the third send.
                        break;
                    }
                }
            }

            return success;
        }

        /// <summary>
        /// Public form for arbitrary payloads. It resets the error record under the name
        /// SendRawCommand, sends txPayload as given, and returns the whole reply including its
        /// first byte, while the service methods drop leading bytes. txPayload[0] is the service
        /// that the reply must match.
        /// </summary>
        public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, byte[] txPayload, out byte[] rxPayload) {
            InitKwpError("SendRawCommand", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
            rxPayload = new byte[0];

            UartMessage txMessage = GenerateNewTxMessage(messageTransmissionParameters);
            UartMessage rxMessage = new UartMessage(Specification);
            txMessage.Payload = txPayload;

            if (!SendRawCommand(messageTransmissionParameters, txMessage, out rxMessage)) {
                return false;
            }

            // Copy resulting data
            try {
                rxPayload = new byte[rxMessage.Payload.Length];
                Array.Copy(rxMessage.Payload, rxPayload, rxPayload.Length);
            }
            catch (Exception) {
                KwpError.ErrorType = IsoTpError.ErrorCategory.Internal; 
                KwpError.Description = "Failed to copy result data.";
                return false;
            }

            // OK, we have communicated without any error
            return true;
        }
    }
}
