/*
 * Sends a one-byte service request, with optional parameter bytes, over the static ISO-TP layer on
 * CAN and waits for the matching reply. CustomService builds the payload and calls PrepareRequest,
 * which resets the shared error record and timeouts. SendRequest then transmits and retries, and
 * ReceiveResponse reads replies until a final answer, a failure or the time runs out. The
 * constructor chosen fixes the identifiers and ExtendedMode, which switch every send, read and
 * filter call between plain and extended variants. After a failed call, GetErrorDescription and
 * GetErrorCode report the error recorded by the latest request.
 */
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI;
using Communication = welsaLix.Hardware.UCI.Communication;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;

namespace welsaLix.Protocols
{
    /// <summary>
    /// Each instance keeps its own identifiers and error record, but every instance works through
    /// the same static Communication.IsoTp layer and its buffer 0.
    /// </summary>
    public class CustomOverCAN
    {
        /// <summary>
        /// CAN identifier that CreateRequest copies into every outgoing request.
        /// </summary>
        private uint txIdentifier;
        private byte txExtendedIdentifier;
        /// <summary>
        /// Used only in SetFilterAndBaudrate, together with rxIdentifier, to install the
        /// flow-control filter.
        /// </summary>
        private uint fcIdentifier;
        private byte fcExtendedIdentifier;
        private uint rxIdentifier;
        private byte rxExtendedIdentifier;
        /// <summary>
        /// Copied into each request by CreateRequest and also passed to the flow-control filter
        /// setup.
        /// </summary>
        private bool txPadding;
        /// <summary>
        /// True only when the seven-argument constructor is used; it selects the Ext variants of
        /// the send, read and filter calls.
        /// </summary>
        private bool extendedMode;
        /// <summary>
        /// Shared by ReceiveResponse for the wait loop; it is restarted at the start of each wait
        /// and on each pending reply.
        /// </summary>
        private Stopwatch stopwatch;
        public const double DefaultTimeout = 5000.0;
        /// <summary>
        /// Overall wait window in milliseconds, compared with the stopwatch's TotalMilliseconds,
        /// and also the read timeout for every read after the first one; PrepareRequest sets it for
        /// each request.
        /// </summary>
        private double timeout;
        /// <summary>
        /// Read timeout for the first read of each ReceiveResponse call only.
        /// </summary>
        private double firstTimeout;
        /// <summary>
        /// Replaced with a fresh record by every PrepareRequest, so the error getters describe only
        /// the most recent request.
        /// </summary>
        private IsoTpError error;

        public uint TxIdentifier
        {
            get
            {
                return this.txIdentifier;
            }
            private set
            {
                this.txIdentifier = value;
            }
        }

        public byte TxExtendedIdentifier
        {
            get
            {
                return this.txExtendedIdentifier;
            }
            private set
            {
                this.txExtendedIdentifier = value;
            }
        }

        public uint FcIdentifier
        {
            get
            {
                return this.fcIdentifier;
            }
            private set
            {
                this.fcIdentifier = value;
            }
        }

        public byte FcExtendedIdentifier
        {
            get
            {
                return this.fcExtendedIdentifier;
            }
            private set
            {
                this.fcExtendedIdentifier = value;
            }
        }

        public uint RxIdentifier
        {
            get
            {
                return this.rxIdentifier;
            }
            private set
            {
                this.rxIdentifier = value;
            }
        }

        public byte RxExtendedIdentifier
        {
            get
            {
                return this.rxExtendedIdentifier;
            }
            private set
            {
                this.rxExtendedIdentifier = value;
            }
        }

        public bool TxPadding
        {
            get
            {
                return this.txPadding;
            }
            private set
            {
                this.txPadding = value;
            }
        }

        public bool ExtendedMode
        {
            get
            {
                return this.extendedMode;
            }
            private set
            {
                this.extendedMode = value;
            }
        }

        private Stopwatch CustomStopwatch
        {
            get
            {
                return this.stopwatch;
            }
            set { this.stopwatch = value; }
        }

        private double Timeout
        {
            get
            {
                return this.timeout;
            }
            set { this.timeout = value; }
        }

        private double FirstTimeout
        {
            get
            {
                return this.firstTimeout;
            }
            set { this.firstTimeout = value; }
        }

        private IsoTpError CustomError
        {
            get
            {
                return this.error;
            }
            set { this.error = value; }
        }

        /// <summary>
        /// Public and static, so editing or replacing it changes the descriptions
        /// GetErrorDescription gives for negative responses on every instance.
        /// </summary>
        public static Dictionary<byte, string> ErrorCodes;

        /// <summary>
        /// Must run before each request: it resets the error record that SendRequest and
        /// ReceiveResponse fill in, and it stores the function label that GetErrorDescription
        /// appends.
        /// </summary>
        private void PrepareRequest(string function, bool clearBuffers, double responseTimeout, bool expectingNoResponse)
        {
            this.CustomError = new IsoTpError();
            this.CustomError.Function = function;
            if (clearBuffers)
            {
                // Empties buffer 0 on both sides so that a frame left over from an earlier
                // exchange is not read as this request's reply.
                Communication.IsoTp.ClearRxBuffer((byte)0);
                Communication.IsoTp.ClearTxBuffer((byte)0);
            }
            this.Timeout = responseTimeout;
            // When no response is expected, the first read waits only half as long; for example, a
            // responseTimeout of 2000 gives a first read of 1000 ms while later reads keep 2000.
            this.FirstTimeout = expectingNoResponse ? responseTimeout / 2.0 : responseTimeout;
        }

        /// <summary>
        /// Fills only the addressing and padding; the caller sets Payload before sending.
        /// </summary>
        private IsoTpMessage CreateRequest()
        {
            return new IsoTpMessage()
            {
                Identifier = this.TxIdentifier,
                ExtendedIdentifier = this.TxExtendedIdentifier,
                Padding = this.TxPadding
            };
        }

        /// <summary>
        /// Builds the text from the error category; every category except NoError and CAN also
        /// appends the limited dump of the received ISO-TP packets.
        /// </summary>
        public string GetErrorDescription()
        {
            string str = string.Empty;
            if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.NoError)
                str = "Unknown, no error";
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.CAN)
            {
                str = this.CustomError.Description;
                // The function label is added only when PrepareRequest stored a non-empty one, for
                // example "OverCAN:CustomService(34)".
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
            }
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.PartialResponseIsotp)
            {
                // Unlike the other categories, a partial response carries no Description, so only
                // this fixed prefix comes before the function and packet dump.
                str = "Partial response : ";
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
                str += " ; Some Iso-tp packets received :[";
                str += this.CustomError.IsoTpLimitedMessage;
                str += "]";
            }
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.WrongService)
            {
                str = this.CustomError.Description;
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
                str += " ; Some Iso-tp packets received :[";
                str += this.CustomError.IsoTpLimitedMessage;
                str += "]";
            }
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.NegativeResponseIsotp)
            {
                // On a miss TryGetValue leaves str null, so the fallback text replaces it before
                // anything is appended.
                if (!ErrorCodes.TryGetValue(this.CustomError.IsotpErrorCode, out str))
                    str = "Unknown err!";
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
                str += " ; Some Iso-tp packets received :[";
                str += this.CustomError.IsoTpLimitedMessage;
                str += "]";
            }
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.PositiveResponseEmpty)
            {
                str = this.CustomError.Description;
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
                str += " ; Some Iso-tp packets received :[";
                str += this.CustomError.IsoTpLimitedMessage;
                str += "]";
            }
            else if (this.CustomError.ErrorType == IsoTpError.ErrorCategory.BadFormatIsoTpMessage)
            {
                str = this.CustomError.Description;
                if (this.CustomError.Function.Length > 0)
                {
                    str += " ; Function : ";
                    str += this.CustomError.Function;
                }
                str += " ; Some Iso-tp packets received :[";
                str += this.CustomError.IsoTpLimitedMessage;
                str += "]";
            }
            else
                str = "It seems to have a problem, report : ERRORTYPE_ERROR_REPORT=";
            return str;
        }

        /// <summary>
        /// Returns the raw negative-response code for a negative response, 0 for no error and -1
        /// for any other failure; for example, a negative response with code 0x22 gives 34.
        /// </summary>
        public int GetErrorCode()
        {
            return this.CustomError.ErrorType == IsoTpError.ErrorCategory.NegativeResponseIsotp ? (int)this.CustomError.IsotpErrorCode : (this.CustomError.ErrorType == IsoTpError.ErrorCategory.NoError ? 0 : -1);
        }

        /// <summary>
        /// Returns true with the reply minus its first byte in serviceResponseParameter. When no
        /// response is expected and none arrived, it returns true with an empty array. On failure
        /// serviceResponseParameter stays empty and the reason is left in the error record.
        /// </summary>
        public bool CustomService(
          MessageTransmissionParameters messageTransmissionParameters,
          byte service,
          out byte[] serviceResponseParameter,
          byte[] serviceParameter = null)
        {
            serviceResponseParameter = new byte[0];
            this.PrepareRequest(string.Format("OverCAN:CustomService({0})", service), messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout, messageTransmissionParameters.ExpectingNoResponse);
            IsoTpMessage request = this.CreateRequest();
            IsoTpMessage response = new IsoTpMessage();
            // The service byte always comes first; for example, service 0x22 with parameters
            // {0xF1, 0x90} gives the payload {0x22, 0xF1, 0x90}.
            List<byte> IsoTp_MessageData = new List<byte>()
      {
        service
      };
            if (serviceParameter != null)
                IsoTp_MessageData.AddRange(serviceParameter);
            request.Payload = IsoTp_MessageData.ToArray();
            // SendRequest has already recorded the failure category, so nothing is added here.
            if (!this.SendRequest(messageTransmissionParameters, request, out response))
                return false;
            // When SendRequest accepted a silent timeout for a request that expects no reply, the
            // payload is null or empty and counts as success.
            if (messageTransmissionParameters.ExpectingNoResponse && (response.Payload == null || response.Payload.Length == 0))
                return true;
            if (response.Payload.Length < 1)
            {
                this.CustomError.ErrorType = IsoTpError.ErrorCategory.PositiveResponseEmpty;
                this.CustomError.Description = "Isotp message to long, isotp receive error";
                return false;
            }
            try
            {
                // Drops the first payload byte and copies the rest; for example, a 4-byte reply
                // {0x62, 0xF1, 0x90, 0x41} gives the 3-byte array {0xF1, 0x90, 0x41}.
                serviceResponseParameter = new byte[response.Payload.Length - 1];
                Array.Copy(response.Payload, 1, serviceResponseParameter, 0, serviceResponseParameter.Length);
            }
            catch (Exception)
            {
                this.CustomError.ErrorType = IsoTpError.ErrorCategory.BadFormatIsoTpMessage;
                this.CustomError.Description = "Negative array size for arrayLength, empty ServiceResponseParameter";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Reads replies for one sent request. A positive reply ends the loop with true. A read
        /// error, a badly formed reply, a reply for another service, or a final negative reply each
        /// record their category, stop the stopwatch and return false. A pending negative reply
        /// keeps waiting. readError carries the layer's code so that SendRequest can decide whether
        /// to retry.
        /// </summary>
        private bool ReceiveResponse(byte service, out IsoTpMessage response, out uint readError)
        {
            readError = 0U;
            response = new IsoTpMessage();
            this.CustomStopwatch.Restart();
            // Stored before reading so that the error record names the expected service even when
            // the reply is wrong.
            this.CustomError.IsotpService = service;
            int IsoTp_FirstTimeoutUsed = 0;
            ServiceResponse serviceResponse;
            do
            {
                // The counter is still 0 only on the first pass, so the first read uses
                // FirstTimeout and every later read uses Timeout.
                readError = this.ExtendedMode ? Communication.IsoTp.ReadExtMessage(out response, (uint)(IsoTp_FirstTimeoutUsed == 0 ? this.FirstTimeout : this.Timeout)) : Communication.IsoTp.ReadMessage(out response, (uint)(IsoTp_FirstTimeoutUsed == 0 ? this.FirstTimeout : this.Timeout));
                if (readError != 0U)
                {
                    this.CustomError.ErrorType = IsoTpError.ErrorCategory.CAN;
                    this.CustomError.Description = Communication.IsoTp.ErrorDescription;
                    this.CustomStopwatch.Stop();
                    return false;
                }
                ++IsoTp_FirstTimeoutUsed;
                // The checks run in a fixed order (format, then service match, then negative or
                // pending), so a pending reply for another service is reported as WrongService.
                serviceResponse = new ServiceResponse(response.Payload);
                if (!serviceResponse.IsValidFormat)
                {
                    this.CustomError.ErrorType = IsoTpError.ErrorCategory.PartialResponseIsotp;
                    this.CustomError.IsotpMessage = response.Payload;
                    this.CustomStopwatch.Stop();
                    return false;
                }
                else if (service != serviceResponse.Service)
                {
                    this.CustomError.ErrorType = IsoTpError.ErrorCategory.WrongService;
                    this.CustomError.Description = "(Expected " + service.ToString("X2") + ", receive " + serviceResponse.Service.ToString("X2");
                    this.CustomStopwatch.Stop();
                    return false;
                }
                else if (serviceResponse.IsNegativeResponse)
                {
                    // A pending reply restarts the stopwatch, so each one grants a full new
                    // Timeout window. For example, with Timeout 5000 a pending reply at 4000 ms
                    // lets the wait continue to about 9000 ms.
                    if (serviceResponse.IsResponsePending)
                    {
                        this.CustomStopwatch.Restart();
                    }
                    else
                    {
                        this.CustomError.ErrorType = IsoTpError.ErrorCategory.NegativeResponseIsotp;
                        this.CustomError.IsotpErrorCode = serviceResponse.ErrorCode;
                        this.CustomError.IsotpMessage = response.Payload;
                        this.CustomStopwatch.Stop();
                        return false;
                    }
                }
                else
                {
                    // A positive reply for the expected service leaves the loop at once, so
                    // response holds it.
                    break;
                }
            }
            while (!(this.CustomStopwatch.Elapsed.TotalMilliseconds >= this.Timeout));
            this.CustomStopwatch.Stop();
            return true;
        }

        /// <summary>
        /// Sends the request up to RetryCountIfNoResponse times. With a count of 0 or less nothing
        /// is sent, and the method returns false with the error record untouched. It stops on the
        /// first good reply or on a send failure. A read error of 16 on a request that expects no
        /// reply also counts as success, though the record keeps the CAN category set by
        /// ReceiveResponse.
        /// </summary>
        private bool SendRequest(
          MessageTransmissionParameters parameters,
          IsoTpMessage request,
          out IsoTpMessage response)
        {
            response = new IsoTpMessage();
            bool success = false;
            for (int attempt = 0; attempt < parameters.RetryCountIfNoResponse; ++attempt)
            {
                uint sendError = this.ExtendedMode ? Communication.IsoTp.SendExtMessage(request, 0U) : Communication.IsoTp.SendMessage(request, 0U);
                if (sendError != 0U)
                {
                    this.CustomError.ErrorType = IsoTpError.ErrorCategory.CAN;
                    this.CustomError.Description = "USB-CAN dongle communication (SendMessage) failed err:" + ErrorType.GetLastHardwareErrorDescription();
                    return false;
                }
                uint IsoTp_ReadError;
                // request.Payload[0] is the service byte placed first by CustomService, and
                // ReceiveResponse matches the reply's service against it.
                if (this.ReceiveResponse(request.Payload[0], out response, out IsoTp_ReadError))
                {
                    success = true;
                    break;
                }
                // 33 is BusyRepeatRequest in UdsDiagnosticError, so the method pauses 300 ms and
                // resends. The code is not cleared between attempts, so once it is seen, every
                // later failed attempt in this call also takes this path.
                if (this.CustomError.IsotpErrorCode == (byte)33)
                    Thread.Sleep(300);
                else
                {
                    // Only read error 16 is treated as an acceptable absence of reply, and only
                    // when the request expects none.
                    if (parameters.ExpectingNoResponse && IsoTp_ReadError == 16U)
                    {
                        success = true;
                        break;
                    }
                    // Each failing path of ReceiveResponse sets a category other than NoError, so
                    // any read failure other than 16 ends the retries, while 16 on a request that
                    // expects a reply leads to a resend.
                    if (IsoTp_ReadError != 16U && this.CustomError.ErrorType != IsoTpError.ErrorCategory.NoError)
                        break;
                }
            }
            return success;
        }

        /// <summary>
        /// Writes three times the multiplier to the TimeoutAss parameter and returns the layer's
        /// status code; for example, a multiplier of 4 writes 12.
        /// </summary>
        public uint ForceMaxSeparationTimeMultplier(uint multiplier)
        {
            return Communication.IsoTp.SetConfiguration(Communication.IsoTp.Parameter.TimeoutAss, 3U * multiplier);
        }

        /// <summary>
        /// Writes three times the multiplier to SeparationTime; a multiplier of 1 gives the same 3
        /// that SetFilterAndBaudrate writes.
        /// </summary>
        public uint SetSeparationTimeMultplier(uint multiplier)
        {
            return Communication.IsoTp.SetConfiguration(Communication.IsoTp.Parameter.SeparationTime, 3U * multiplier);
        }

        /// <summary>
        /// Sets the baud rate, resets SeparationTime to 3 and TimeoutAss to uint.MaxValue, then
        /// installs the flow-control filter. Calling it after either multiplier setter therefore
        /// overwrites their values. Any nonzero status from the first three settings throws, while
        /// the filter call's status is returned to the caller.
        /// </summary>
        public uint SetFilterAndBaudrate(uint baudrate)
        {
            if (Communication.IsoTp.SetConfiguration(Communication.IsoTp.Parameter.BaudRate, baudrate) != 0)
                throw new Exception("Can't configure isotp lib");
            if (Communication.IsoTp.SetConfiguration(Communication.IsoTp.Parameter.SeparationTime, 3U) != 0)
                throw new Exception("Can't configure isotp lib");
            if (Communication.IsoTp.SetConfiguration(Communication.IsoTp.Parameter.TimeoutAss, uint.MaxValue) != 0)
                throw new Exception("Can't configure isotp lib");
            // The extended filter also takes the flow-control and receive extension bytes, which
            // stay 0 with the four-argument constructor but are not used there because that
            // constructor turns ExtendedMode off.
            return !this.ExtendedMode ? Communication.IsoTp.SetFlowControlFilter(this.FcIdentifier, this.RxIdentifier, this.TxPadding) : Communication.IsoTp.SetExtFlowControlFilter(this.FcIdentifier, this.FcExtendedIdentifier, this.RxIdentifier, this.RxExtendedIdentifier, this.TxPadding);
        }

        /// <summary>
        /// Plain addressing: the extension bytes are set to 0 and ExtendedMode is off, so the
        /// non-Ext send, read and filter calls are used.
        /// </summary>
        public CustomOverCAN(uint txIdentifier, uint fcIdentifier, uint rxIdentifier, bool txPadding = true)
        {
            this.stopwatch = new Stopwatch();
            this.error = new IsoTpError();
            this.TxIdentifier = txIdentifier;
            this.TxExtendedIdentifier = (byte)0;
            this.FcIdentifier = fcIdentifier;
            this.FcExtendedIdentifier = (byte)0;
            this.RxIdentifier = rxIdentifier;
            this.RxExtendedIdentifier = (byte)0;
            this.TxPadding = txPadding;
            this.ExtendedMode = false;
        }

        /// <summary>
        /// Extended addressing: ExtendedMode is on, so the Ext send and read calls and
        /// SetExtFlowControlFilter are used with the given extension bytes.
        /// </summary>
        public CustomOverCAN(
          uint txIdentifier,
          byte txExtendedIdentifier,
          uint fcIdentifier,
          byte fcExtendedIdentifier,
          uint rxIdentifier,
          byte rxExtendedIdentifier,
          bool txPadding = true)
        {
            this.stopwatch = new Stopwatch();
            this.error = new IsoTpError();
            this.TxIdentifier = txIdentifier;
            this.TxExtendedIdentifier = txExtendedIdentifier;
            this.FcIdentifier = fcIdentifier;
            this.FcExtendedIdentifier = fcExtendedIdentifier;
            this.RxIdentifier = rxIdentifier;
            this.RxExtendedIdentifier = rxExtendedIdentifier;
            this.TxPadding = txPadding;
            this.ExtendedMode = true;
        }

        /// <summary>
        /// Runs once before the first use of the class and fills ErrorCodes with one text per value
        /// of UdsDiagnosticError. Dictionary.Add throws on a repeated key, so each code may appear
        /// only once here.
        /// </summary>
        static CustomOverCAN()
        {
            Dictionary<byte, string> dictionary = new Dictionary<byte, string>();
            dictionary.Add((byte)16, "Service request rejected. Generic response code if a more specific response code is not applicable.");
            dictionary.Add((byte)20, "Service request rejected because the number of requested response bytes exceed the maximum length of the response defined for the specific service.");
            dictionary.Add((byte)17, "Service request rejected because the server did not support the requested service.");
            dictionary.Add((byte)18, "Service request rejected because the server did not support the requested sub-service.");
            dictionary.Add((byte)19, "Service request rejected because the format of the client request did not match the format defined for the requested service.");
            dictionary.Add((byte)33, "Service request rejected because the server is temporarily too busy to perform the requested action.");
            dictionary.Add((byte)34, "Service request rejected because the server prerequisite conditions are not met.");
            dictionary.Add((byte)36, "Service request rejected because the client sent the messages in the wrong sequence");
            dictionary.Add((byte)37, "Service request rejected because a server internal sub-network component did not respond to a diagnostic request.");
            dictionary.Add((byte)38, "Service request rejected because the server has sequenced through its internal failure response sequence algorithm. As a result, the server has determined it cannot perform the requested service. The client should perform diagnostic actions on this server to determine the cause.");
            dictionary.Add((byte)49, "The requested service was rejected by the server because a service specific parameter in an unknown data identifier was out of range or not supported.");
            dictionary.Add((byte)51, "Service request rejected because the client has not unlocked the security access");
            dictionary.Add((byte)53, "Service request rejected because the server receives an invalid key to unlock security access");
            dictionary.Add((byte)54, "Service request rejected because the client has made too many failed attempts to unlock the security access");
            dictionary.Add((byte)55, "Service request rejected because the client has attempted to unlock the security access before the required delay has expired.");
            dictionary.Add((byte)64, "Client have requested to transfer data compressed using an unsupported compression algorithm");
            dictionary.Add((byte)65, "Client have requested to transfer data compressed using an unsupported encryption algorithm");
            dictionary.Add((byte)66, "The address specified by the client is not the start address of any logical data block in the server and is not an address within the address range of a logical data block that supports block-by-block reprogramming");
            dictionary.Add((byte)67, "Client have requested to transfer more data than what specified in the memory size parameter.");
            dictionary.Add((byte)80, "Client have requested data compressed using an unsupported compression algorithm");
            dictionary.Add((byte)81, "Client have requested data compressed using an unsupported encryption algorithm");
            dictionary.Add((byte)82, "The address specified by the client is not the start address of any logical data block in the server and is not an address within the address range of a logical data block that supports block-by-block reprogramming");
            dictionary.Add((byte)83, "Client have requested to read more data than what specified in the memory size parameter.");
            dictionary.Add((byte)112, "Request for transferring data rejected because no request for transferring data was received.");
            dictionary.Add((byte)113, "A transfer data session was suspended because the client have not transferred data for a significant amount of time.");
            dictionary.Add((byte)114, "An error that may be permananet was found by the server when attempt to program data to its non-volatile memory");
            dictionary.Add((byte)115, "Transfer data rejected because the calculated block sequence conter value did not equal the value in transfer data message");
            dictionary.Add((byte)120, "Server needs more time to complete request and waiting for client to send a diagnostic service with SID equal to the original service's SID.");
            dictionary.Add((byte)126, "Sub-service is not allowed in the current session");
            dictionary.Add((byte)127, "Service is not allowed in the current session");
            dictionary.Add((byte)129, "Client have requested the engine to start when the engine revolution per minute is too high.");
            dictionary.Add((byte)130, "Client have requested to perform an action that requires the engine to run when the engine revolution per minute is too low.");
            dictionary.Add((byte)131, "Client have requested to perform an action when the engeir is running.");
            dictionary.Add((byte)132, "Client have requested to shut off the engine when ite is not running.");
            dictionary.Add((byte)133, "Client have requested to perform an action that requires the engine run-time to reach a specified value and it hasn't.");
            dictionary.Add((byte)134, "Client have requested to perform an action when the engine temperature is too high.");
            dictionary.Add((byte)135, "Client have requested to perform an action when the engine temperature is too low.");
            dictionary.Add((byte)136, "Client have requested to shift the transmission into reverse gear when the vehicle's road speed is too high.");
            dictionary.Add((byte)137, "Client have requested an action (such as shfting into park) that requires the vehicle to stop when the vehicle road speed is too high.");
            dictionary.Add((byte)138, "Client have requested to shift the transmission into reverse gear when the throller percentage is too high.");
            dictionary.Add((byte)139, "Client have requested an action when the throttle percentage is too low.");
            dictionary.Add((byte)140, "Client have requested the engine to start when the transmission isn't in neutral.");
            dictionary.Add((byte)141, "Client have requested an action that requires the transmission to be in gear but it isn't.");
            dictionary.Add((byte)143, "Client have requested an action that requires the brake switch to be closed but it isn't.");
            dictionary.Add((byte)144, "Client have requested to shift the transmission out of park but the shift lever isn't in park.");
            dictionary.Add((byte)145, "Client have requested to shift the transmission out of park but the shift lever isn't in park.");
            dictionary.Add((byte)146, "Server hardware is over voltage.");
            dictionary.Add((byte)147, "Server hardware is under voltage.");
            CustomOverCAN.ErrorCodes = dictionary;
        }

        /// <summary>
        /// Byte values match the keys of ErrorCodes and the IsotpErrorCode byte stored for negative
        /// replies, so a value from GetErrorCode in the range 0 to 255 can be cast to this enum.
        /// </summary>
        public enum UdsDiagnosticError : byte
        {
            GeneralReject = 16, // 0x10
            ServiceNotSupported = 17, // 0x11
            SubFunctionNotSupported = 18, // 0x12
            IncorrectMessageLengthOrInvalidFormat = 19, // 0x13
            ResponseTooLong = 20, // 0x14
            /// <summary>
            /// SendRequest compares against this value as the literal 33 to decide whether to pause
            /// and resend.
            /// </summary>
            BusyRepeatRequest = 33, // 0x21
            ConditionsNotCorrect = 34, // 0x22
            RequestSequenceError = 36, // 0x24
            NoResponseFromSubNetComponent = 37, // 0x25
            FailurePreventsExecutionOfRequestedAction = 38, // 0x26
            RequestOutOfRange = 49, // 0x31
            SecurityAccessDenied = 51, // 0x33
            InvalidKey = 53, // 0x35
            ExceededNumberOfAttempts = 54, // 0x36
            RequiredTimeDelayNotExpired = 55, // 0x37
            DownloadNotAccepted = 64, // 0x40
            ImproperDownloadType = 65, // 0x41
            CantDownloadToSpecifiedAddress = 66, // 0x42
            CantDownloadNumberOfBytesRequested = 67, // 0x43
            UploadNotAccepted = 80, // 0x50
            ImproperUploadType = 81, // 0x51
            CantUploadFromSpecifiedAddress = 82, // 0x52
            CantUploadNumberOfBytesRequested = 83, // 0x53
            UploadDownloadNotAccepted = 112, // 0x70
            TransferDataSuspended = 113, // 0x71
            GeneralProgrammingFailure = 114, // 0x72
            WrongBlockSequenceCounter = 115, // 0x73
            RequestCorrectlyReceivedResponseIsPending = 120, // 0x78
            SubFunctionNotSupportedInActiveSession = 126, // 0x7E
            ServiceNotSupportedInActiveSession = 127, // 0x7F
            RpmTooHigh = 129, // 0x81
            RpmTooLow = 130, // 0x82
            EngineIsRunning = 131, // 0x83
            EngineIsNotRunning = 132, // 0x84
            EngineRunTimeTooLow = 133, // 0x85
            TemperatureTooHigh = 134, // 0x86
            TemperatureTooLow = 135, // 0x87
            VehicleSpeedTooHigh = 136, // 0x88
            VehicleSpeedTooLow = 137, // 0x89
            ThrottleTooHigh = 138, // 0x8A
            ThrottleTooLow = 139, // 0x8B
            TransmissionRangeNotInNeutral = 140, // 0x8C
            TransmissionRangeNotInGear = 141, // 0x8D
            BrakeSwitcheNotClosed = 143, // 0x8F
            ShifterLeverNotInPark = 144, // 0x90
            TorqueConverterClutchLocked = 145, // 0x91
            VoltageTooHigh = 146, // 0x92
            VoltageTooLow = 147, // 0x93
        }
    }
}
