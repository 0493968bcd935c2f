/*
 * Sends OBD diagnostic requests over an ISO-TP link and checks the replies, with helper classes
 * for CAN channel settings and per-request transmission options. Each public request method first
 * calls SetNewRequest, which replaces the shared ObdError record and sets Timeout. It then builds
 * a frame on TxIdentifier and hands it to SendRawCommand, which retries the send and uses
 * ReceiveAndSelectResponse to wait for a reply of the same service. Finally the method validates
 * the reply and copies out its data bytes. Any failure is stored in ObdError and the method
 * returns false, so GetErrorDescription and GetErrorCode describe the most recent request only.
 */
using welsaLix.Hardware.Global;
using welsaLix.Hardware.UCI.Communication;
using System;
using System.Collections.Generic;
using System.Diagnostics;

/// <summary>
/// Groups four CAN channel settings; the constructor gives each one a default CanChannelConfig, so
/// none of the four properties starts out null.
/// </summary>
internal class CanChannels
{
	/// <summary>
	/// Constructors that take extId set ExtendedMode to true, and the others set it to false;
	/// MessagePadding is true unless msgPad is passed.
	/// </summary>
	public class CanChannelConfig
	{
		public uint Identifier { get; set; }

		public byte ExtendedIdentifier { get; set; }

		public bool ExtendedMode { get; set; }

		public bool MessagePadding { get; set; }

		public CanChannelConfig()
		{
			Identifier = 0u;
			ExtendedIdentifier = 0;
			ExtendedMode = false;
			MessagePadding = true;
		}

		public CanChannelConfig(uint id)
		{
			Identifier = id;
			ExtendedIdentifier = 0;
			ExtendedMode = false;
			MessagePadding = true;
		}

		public CanChannelConfig(uint id, bool msgPad)
		{
			Identifier = id;
			ExtendedIdentifier = 0;
			ExtendedMode = false;
			MessagePadding = msgPad;
		}

		public CanChannelConfig(uint id, byte extId)
		{
			Identifier = id;
			ExtendedIdentifier = extId;
			ExtendedMode = true;
			MessagePadding = true;
		}

		public CanChannelConfig(uint id, byte extId, bool msgPad)
		{
			Identifier = id;
			ExtendedIdentifier = extId;
			ExtendedMode = true;
			MessagePadding = msgPad;
		}
	}

	private CanChannelConfig _Diagnostic;

	private CanChannelConfig _Broadcast;

	private CanChannelConfig _Transmission;

	private CanChannelConfig _Reception;

	public CanChannelConfig Diagnostic
	{
		get
		{
			return _Diagnostic;
		}
		set
		{
			_Diagnostic = value;
		}
	}

	public CanChannelConfig Broadcast
	{
		get
		{
			return _Broadcast;
		}
		set
		{
			_Broadcast = value;
		}
	}

	public CanChannelConfig Transmission
	{
		get
		{
			return _Transmission;
		}
		set
		{
			_Transmission = value;
		}
	}

	public CanChannelConfig Reception
	{
		get
		{
			return _Reception;
		}
		set
		{
			_Reception = value;
		}
	}

	public CanChannels()
	{
		Diagnostic = new CanChannelConfig();
		Broadcast = new CanChannelConfig();
		Transmission = new CanChannelConfig();
		Reception = new CanChannelConfig();
	}
}
namespace welsaLix.Protocols
{
	/// <summary>
	/// Per-request options read by the ObdOverCan request methods: whether to clear buffers first,
	/// how long to wait for a reply, and how many send attempts to make.
	/// </summary>
	public class MessageTransmissionParameters
	{
		private bool _IsBroadcastedMessage;

		private bool _ExpectingNoResponse;

		private double _ResponseTimeout;

		private bool _CleanBufferBeforeRequest;

		private int _RetryCountIfNoResponse;

		public bool IsBroadcastedMessage
		{
			get
			{
				return _IsBroadcastedMessage;
			}
			set
			{
				_IsBroadcastedMessage = value;
			}
		}

		public bool ExpectingNoResponse
		{
			get
			{
				return _ExpectingNoResponse;
			}
			set
			{
				_ExpectingNoResponse = value;
			}
		}

		/// <summary>
		/// Milliseconds; the request methods pass it to SetNewRequest as timeoutInMilliSeconds,
		/// which stores it in ObdOverCan.Timeout.
		/// </summary>
		public double ResponseTimeout
		{
			get
			{
				return _ResponseTimeout;
			}
			set
			{
				_ResponseTimeout = value;
			}
		}

		public bool CleanBufferBeforeRequest
		{
			get
			{
				return _CleanBufferBeforeRequest;
			}
			set
			{
				_CleanBufferBeforeRequest = value;
			}
		}

		/// <summary>
		/// Number of send attempts in SendRawCommand, not extra retries: 1 means a single send, and
		/// 0 means the loop never runs and the call returns false without sending.
		/// </summary>
		public int RetryCountIfNoResponse
		{
			get
			{
				return _RetryCountIfNoResponse;
			}
			set
			{
				_RetryCountIfNoResponse = value;
			}
		}

		/// <summary>
		/// The defaults give one attempt, a 1000 ms wait for a response, no buffer clearing, and a
		/// reply expected.
		/// </summary>
		public MessageTransmissionParameters()
		{
			IsBroadcastedMessage = false;
			ExpectingNoResponse = false;
			ResponseTimeout = 1000.0;
			CleanBufferBeforeRequest = false;
			RetryCountIfNoResponse = 1;
		}
	}

	/// <summary>
	/// One instance serves a single request/response identifier pair; its ObdError is overwritten
	/// by each request, so calls should not overlap on the same instance.
	/// </summary>
	public class ObdOverCan
	{
		public enum DiagnosticService : byte
		{
			RequestCurrentPowertrainDiagnosticData = 1,
			RequestPowertrainFreezeFrameData,
			RequestEmissionRelatedDiagnosticTroubleCodes = 3,
			ClearEmissionRelatedDiagnosticInformation,
			RequestOxygenSensorMonitoringTestResults,
			RequestOnBoardMonitoringTestResultsForSpecificMonitoredSystems,
			RequestPendingEmissionRelatedDiagnosticTroubleCodes,
			RequestControlOfOnBoardSystemTestOrComponent,
			RequestVehicleInformation,
			RequestEmissionRelatedDiagnosticTroubleCodesWithPermanentStatus
		}

		/// <summary>
		/// Values match the keys of ErrorCodes, e.g. ConditionsNotCorrect = 34 = 0x22 and
		/// RequestCorrectlyReceivedResponseIsPending = 120 = 0x78.
		/// </summary>
		public enum ObdDiagnosticError : byte
		{
			GeneralReject = 16,
			ServiceNotSupported,
			SubFunctionNotSupported,
			IncorrectMessageLengthOrInvalidFormat,
			ResponseTooLong,
			BusyRepeatRequest = 33,
			ConditionsNotCorrect,
			RequestSequenceError = 36,
			NoResponseFromSubNetComponent,
			FailurePreventsExecutionOfRequestedAction,
			RequestOutOfRange = 49,
			SecurityAccessDenied = 51,
			InvalidKey = 53,
			ExceededNumberOfAttempts,
			RequiredTimeDelayNotExpired,
			DownloadNotAccepted = 64,
			ImproperDownloadType,
			CantDownloadToSpecifiedAddress,
			CantDownloadNumberOfBytesRequested,
			UploadNotAccepted = 80,
			ImproperUploadType,
			CantUploadFromSpecifiedAddress,
			CantUploadNumberOfBytesRequested,
			UploadDownloadNotAccepted = 112,
			TransferDataSuspended,
			GeneralProgrammingFailure,
			WrongBlockSequenceCounter,
			RequestCorrectlyReceivedResponseIsPending = 120,
			SubFunctionNotSupportedInActiveSession = 126,
			ServiceNotSupportedInActiveSession,
			RpmTooHigh = 129,
			RpmTooLow,
			EngineIsRunning,
			EngineIsNotRunning,
			EngineRunTimeTooLow,
			TemperatureTooHigh,
			TemperatureTooLow,
			VehicleSpeedTooHigh,
			VehicleSpeedTooLow,
			ThrottleTooHigh,
			ThrottleTooLow,
			TransmissionRangeNotInNeutral,
			TransmissionRangeNotInGear,
			BrakeSwitcheNotClosed = 143,
			ShifterLeverNotInPark,
			TorqueConverterClutchLocked,
			VoltageTooHigh,
			VoltageTooLow
		}

		public const double DefaultTimeout = 5000.0;

		private uint _TxIdentifier;

		/// <summary>
		/// FcIdentifier and RxIdentifier are used only by SetFilterAndBaudrate to set the
		/// flow-control filter; requests are sent on TxIdentifier.
		/// </summary>
		private uint _FcIdentifier;

		private uint _RxIdentifier;

		/// <summary>
		/// Measures the wait inside ReceiveAndSelectResponse and is restarted whenever a
		/// response-pending reply arrives.
		/// </summary>
		private Stopwatch UdsStopwatch = new Stopwatch();

		/// <summary>
		/// Set by SetNewRequest before each request; it bounds a single ReadMessage call and also
		/// the total time of the receive loop.
		/// </summary>
		private double _Timeout;

		/// <summary>
		/// Maps a negative-response code to its text for GetErrorDescription; a code missing from
		/// the table is reported as "Unknown Error code".
		/// </summary>
		public static Dictionary<byte, string> ErrorCodes;

		/// <summary>
		/// Outcome of the most recent request: the request methods and the receive and send helpers
		/// write it, and the two GetError methods read it.
		/// </summary>
		private IsoTpError ObdError = new IsoTpError();

		public uint TxIdentifier
		{
			get
			{
				return _TxIdentifier;
			}
			private set
			{
				_TxIdentifier = value;
			}
		}

		public uint FcIdentifier
		{
			get
			{
				return _FcIdentifier;
			}
			private set
			{
				_FcIdentifier = value;
			}
		}

		public uint RxIdentifier
		{
			get
			{
				return _RxIdentifier;
			}
			private set
			{
				_RxIdentifier = value;
			}
		}

		private double Timeout
		{
			get
			{
				return _Timeout;
			}
			set
			{
				_Timeout = value;
			}
		}

		public ObdOverCan(uint txIdentifier, uint fcIdentifier, uint rxIdentifier)
		{
			TxIdentifier = txIdentifier;
			FcIdentifier = fcIdentifier;
			RxIdentifier = rxIdentifier;
		}

		static ObdOverCan()
		{
			// Entries 0xF0 to 0xF5 take their text from StringTable.nf rather than from literals.
			ErrorCodes = new Dictionary<byte, string>
			{
				{ 0x11, "Service not supported" },
				{ 0x13, "Incorrect message length or invalid format" },
				{ 0x14, "Response too long" },
				{ 0x10, "General reject" },
				{ 0x12, "(Sub) Function not supported" },
				{ 0x21, "Busy repeat request" },
				{ 0x22, "Conditions not correct" },
				{ 0x24, "Request sequence error" },
				{ 0x25, "No response from sub-net component" },
				{ 0x26, "Failure prevents execution of requested action" },
				{ 0x31, "Request out of range" },
				{ 0x33, "Security access denied" },
				{ 0x35, "Invalid key" },
				{ 0x36, "Exceeded number of attempts" },
				{ 0x37, "Required time delay not expired" },
				{ 0x70, "Upload/download not accepted" },
				{ 0x71, "Transfer data suspended" },
				{ 0x72, "General programming failure" },
				{ 0x73, "Wrong block sequence counter" },
				{ 0x78, "Request correctly received-response(s) pending" },
				{ 0x7E, "Sub-function not supported in active session" },
				{ 0x7F, "Service not supported in active session" },
				{ 0x81, "RPM too high" },
				{ 0x82, "RPM too low" },
				{ 0x83, "Engine is running" },
				{ 0x84, "Engine is not running" },
				{ 0x85, "Engine run time too low" },
				{ 0x86, "Temperature too high" },
				{ 0x87, "Temperature too low" },
				{ 0x88, "Vehicle speed too high" },
				{ 0x89, "Vehicle speed too low" },
				{ 0x8A, "Throttle/Pedal too high" },
				{ 0x8B, "Throttle/Pedal too low" },
				{ 0x8C, "Transmission range not in neutral" },
				{ 0x8D, "Transmission range not in gear" },
				{ 0x8F, "Brake switch(es) not closed (brake pedal not pressed or not applied)" },
				{ 0x90, "Shifter lever not in park" },
				{ 0x91, "Torque converter clutch locked" },
				{ 0x92, "Voltage too high" },
				{ 0x93, "Voltage too low" },
				{ 0x94, "Resource temporarily not available" },
				{ 0xF0, StringTable.nf(7589) },
				{ 0xF1, StringTable.nf(7620) },
				{ 0xF2, StringTable.nf(7661) },
				{ 0xF3, StringTable.nf(7691) },
				{ 0xF4, StringTable.nf(7722) },
				{ 0xF5, StringTable.nf(7771) }
			};
		}

		/// <summary>
		/// Must run before a request is sent, because it discards the previous error and stores the
		/// function name that error reports use in their "From :" line.
		/// </summary>
		private void SetNewRequest(string functionName, bool clearBuffers, double timeoutInMilliSeconds)
		{
			ObdError = new IsoTpError
			{
				Function = functionName
			};
			if (clearBuffers)
			{
				// Both buffers are cleared only when the caller asks for it; stale frames left in
				// the receive buffer could otherwise be read as the reply.
				IsoTp.ClearRxBuffer((byte)0);
				IsoTp.ClearTxBuffer((byte)0);
			}
			Timeout = timeoutInMilliSeconds;
		}

		/// <summary>
		/// Returns a frame with no payload, addressed to TxIdentifier with padding on and extended
		/// identifier 0; the caller sets Payload afterwards.
		/// </summary>
		private IsoTpMessage GetCurrentTxMessage(MessageTransmissionParameters messageTransmissionParameters)
		{
			IsoTpMessage result = default(IsoTpMessage);
			result.Identifier = TxIdentifier;
			result.ExtendedIdentifier = 0;
			result.Padding = true;
			return result;
		}

		/// <summary>
		/// Builds the text for ObdError's category. Most categories give the description, then
		/// "\nFrom : name" when a function name was recorded, then the limited message dump and a
		/// final newline. Negative responses use the ErrorCodes text in place of the description.
		/// </summary>
		public string GetErrorDescription()
		{
			string text = string.Empty;
			if (ObdError.ErrorType == IsoTpError.ErrorCategory.NoError)
			{
				text = "No error.";
			}
			else
			{
				// Transport errors report only the description and function, without a message
				// dump.
				if (ObdError.ErrorType == IsoTpError.ErrorCategory.Isotp)
				{
					text = ObdError.Description;
					if (ObdError.Function.Length > 0)
					{
						text = text + "\nFrom : " + ObdError.Function;
					}
				}
				else
				{
					if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpUnknownMessage)
					{
						text = "Unknow message : ";
						if (ObdError.Function.Length > 0)
						{
							text = text + "\nFrom : " + ObdError.Function;
						}
						text = text + "\nIsoTpMessage : " + ObdError.IsoTpLimitedMessage;
						text += "\n";
					}
					else
					{
						if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpUnknownService)
						{
							text = ObdError.Description;
							if (ObdError.Function.Length > 0)
							{
								text = text + "\nFrom : " + ObdError.Function;
							}
							text = text + "\nIsoTpMessage : " + ObdError.IsoTpLimitedMessage;
							text += "\n";
						}
						else
						{
							if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpNegativeResponse)
							{
								// For example, a stored code of 0x31 gives "Request out of range"
								// followed by the From and IsoTpMessage lines.
								if (!ErrorCodes.TryGetValue(ObdError.IsotpErrorCode, out var value))
								{
									value = "Unknown Error code";
								}
								if (ObdError.Function.Length > 0)
								{
									value = value + "\nFrom : " + ObdError.Function;
								}
								value = value + "\nIsoTpMessage : " + ObdError.IsoTpLimitedMessage;
								value += "\n";
								return value;
							}
							if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpInvalidResponseFormat)
							{
								text = ObdError.Description;
								if (ObdError.Function.Length > 0)
								{
									text = text + "\nFrom : " + ObdError.Function;
								}
								text = text + "\nIsoTpMessage : " + ObdError.IsoTpLimitedMessage;
								text += "\n";
							}
							else
							{
								if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpResponseParsing)
								{
									text = ObdError.Description;
									if (ObdError.Function.Length > 0)
									{
										text = text + "\nFrom : " + ObdError.Function;
									}
									text = text + "\nIsoTpMessage : " + ObdError.IsoTpLimitedMessage;
									text += "\n";
								}
								else
								{
									text = "Unknow Error";
								}
							}
						}
					}
				}
			}
			return text;
		}

		/// <summary>
		/// Returns the negative-response code (e.g. 0x22 gives 34), -1 for any other failure
		/// category, and 0 when no error is recorded.
		/// </summary>
		public int GetErrorCode()
		{
			if (ObdError.ErrorType == IsoTpError.ErrorCategory.IsotpNegativeResponse)
			{
				return ObdError.IsotpErrorCode;
			}
			if (ObdError.ErrorType != IsoTpError.ErrorCategory.NoError)
			{
				return -1;
			}
			return 0;
		}

		/// <summary>
		/// Sends service 1 with the PID. The reply's second byte must echo the PID, and its bytes
		/// from index 2 onward become dataRecord: a 6-byte reply gives 4 data bytes, and a 2-byte
		/// reply gives an empty array.
		/// </summary>
		public bool RequestCurrentPowertrainDiagnosticData(MessageTransmissionParameters messageTransmissionParameters, byte pid, out byte[] dataRecord)
		{
			// dataRecord is set before any check, so callers get an empty array rather than null
			// when the method returns false.
			dataRecord = new byte[0];
			SetNewRequest("RequestCurrentPowertrainDiagnosticData", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage isoTpMessage = default(IsoTpMessage);
			currentTxMessage.Payload = new byte[2] { 1, pid };
			if (!SendRawCommand(messageTransmissionParameters, currentTxMessage, out isoTpMessage))
			{
				return false;
			}
			// Guards the Payload[1] read below and keeps the length subtraction from going
			// negative.
			if (isoTpMessage.Payload.Length < 2)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected at least 2 bytes message.";
				return false;
			}
			if (isoTpMessage.Payload[1] != pid)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected response PID ({isoTpMessage.Payload[1]}) equal Request PID ({pid}).";
				return false;
			}
			try
			{
				dataRecord = new byte[isoTpMessage.Payload.Length - 2];
				Array.Copy(isoTpMessage.Payload, 2, dataRecord, 0, dataRecord.Length);
			}
			catch (Exception)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpResponseParsing;
				ObdError.Description = "Error while trying to extract data from the message.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends service 3 and returns every byte after the first two as DTC data, two bytes per
		/// code.
		/// </summary>
		public bool RequestEmissionRelatedDiagnosticTroubleCodes(MessageTransmissionParameters messageTransmissionParameters, out byte[] dataRecord)
		{
			dataRecord = new byte[0];
			SetNewRequest("RequestEmissionRelatedDiagnosticTroubleCodes", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage isoTpMessage = default(IsoTpMessage);
			currentTxMessage.Payload = new byte[1] { 3 };
			if (!SendRawCommand(messageTransmissionParameters, currentTxMessage, out isoTpMessage))
			{
				return false;
			}
			if (isoTpMessage.Payload.Length < 2)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected at least 2 bytes message";
				return false;
			}
			// Integer division: an 8-byte reply gives (8-2)/2 = 3, so Payload[1] must be 3; a
			// 7-byte reply gives 2, so an odd trailing byte is still accepted and copied.
			int num = (isoTpMessage.Payload.Length - 2) / 2;
			if (isoTpMessage.Payload[1] != num)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected DTC count ({num}) equal PayloadLength ({isoTpMessage.Payload[1]})";
				return false;
			}
			try
			{
				dataRecord = new byte[isoTpMessage.Payload.Length - 2];
				Array.Copy(isoTpMessage.Payload, 2, dataRecord, 0, dataRecord.Length);
			}
			catch (Exception)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpResponseParsing;
				ObdError.Description = "Error while trying to extract data from the message";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Sends service 4; success means only that a matching positive reply arrived, and the
		/// reply contents are not checked.
		/// </summary>
		public bool ClearEmissionRelatedDiagnosticInformation(MessageTransmissionParameters messageTransmissionParameters)
		{
			SetNewRequest("ClearEmissionRelatedDiagnosticInformation", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage rxMessage = default(IsoTpMessage);
			currentTxMessage.Payload = new byte[1] { 4 };
			return SendRawCommand(messageTransmissionParameters, currentTxMessage, out rxMessage);
		}

		/// <summary>
		/// Same checks and extraction as the service 3 method, for service 7.
		/// </summary>
		public bool RequestPendingEmissionRelatedDiagnosticTroubleCodes(MessageTransmissionParameters messageTransmissionParameters, out byte[] dataRecord)
		{
			dataRecord = new byte[0];
			SetNewRequest("RequestPendingEmissionRelatedDiagnosticTroubleCodes", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage isoTpMessage = default(IsoTpMessage);
			currentTxMessage.Payload = new byte[1] { 7 };
			if (!SendRawCommand(messageTransmissionParameters, currentTxMessage, out isoTpMessage))
			{
				return false;
			}
			if (isoTpMessage.Payload.Length < 2)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected at least 2 bytes message";
				return false;
			}
			int num = (isoTpMessage.Payload.Length - 2) / 2;
			if (isoTpMessage.Payload[1] != num)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected DTC count ({num}) equal PayloadLength ({isoTpMessage.Payload[1]})";
				return false;
			}
			try
			{
				dataRecord = new byte[isoTpMessage.Payload.Length - 2];
				Array.Copy(isoTpMessage.Payload, 2, dataRecord, 0, dataRecord.Length);
			}
			catch (Exception)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpResponseParsing;
				ObdError.Description = "Error while trying to extract data from the message";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Same PID echo check and data extraction as the service 1 method, for service 9.
		/// </summary>
		public bool RequestVehicleInformation(MessageTransmissionParameters messageTransmissionParameters, byte pid, out byte[] dataRecord)
		{
			dataRecord = new byte[0];
			SetNewRequest("RequestVehicleInformation", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage isoTpMessage = default(IsoTpMessage);
			currentTxMessage.Payload = new byte[2] { 9, pid };
			if (!SendRawCommand(messageTransmissionParameters, currentTxMessage, out isoTpMessage))
			{
				return false;
			}
			if (isoTpMessage.Payload.Length < 2)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected at least 2 bytes message.";
				return false;
			}
			if (isoTpMessage.Payload[1] != pid)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpInvalidResponseFormat;
				ObdError.Description = $"Expected response PID ({isoTpMessage.Payload[1]}) equal Request PID ({pid}).";
				return false;
			}
			try
			{
				dataRecord = new byte[isoTpMessage.Payload.Length - 2];
				Array.Copy(isoTpMessage.Payload, 2, dataRecord, 0, dataRecord.Length);
			}
			catch (Exception)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpResponseParsing;
				ObdError.Description = "Error while trying to extract data from the message.";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Reads frames until one carries expectedService. A response-pending reply restarts the
		/// stopwatch and keeps the loop waiting. A read failure, an unparsable frame, another
		/// service, or any other negative reply ends the call with false and records the reason in
		/// ObdError. error holds only the ReadMessage status and stays 0 for the other failure
		/// kinds.
		/// </summary>
		private bool ReceiveAndSelectResponse(byte expectedService, out IsoTpMessage rxMessage, out uint error)
		{
			error = 0u;
			rxMessage = default(IsoTpMessage);
			UdsStopwatch.Restart();
			ObdError.IsotpService = expectedService;
			ServiceResponse serviceResponse;
			do
			{
				// The double Timeout is truncated to whole milliseconds for the read, e.g. 1000.0
				// becomes 1000.
				error = IsoTp.ReadMessage(out rxMessage, (uint)Timeout);
				if (error != 0)
				{
					ObdError.ErrorType = IsoTpError.ErrorCategory.Isotp;
					ObdError.Description = IsoTp.ErrorDescription;
					UdsStopwatch.Stop();
					return false;
				}
				serviceResponse = new ServiceResponse(rxMessage.Payload);
				if (!serviceResponse.IsValidFormat)
				{
					ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpUnknownMessage;
					ObdError.IsotpMessage = rxMessage.Payload;
					UdsStopwatch.Stop();
					return false;
				}
				// A reply for another service ends the wait at once rather than being skipped.
				if (expectedService != serviceResponse.Service)
				{
					ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpUnknownService;
					ObdError.Description = "Received service (" + serviceResponse.Service.ToString("X2") + ") different from expected service (" + expectedService.ToString("X2");
					UdsStopwatch.Stop();
					return false;
				}
				if (!serviceResponse.IsNegativeResponse)
				{
					break;
				}
				// Restarting the clock gives the ECU a full new Timeout after each pending notice.
				if (serviceResponse.IsResponsePending)
				{
					UdsStopwatch.Restart();
				}
				else
				{
					ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpNegativeResponse;
					ObdError.IsotpErrorCode = serviceResponse.ErrorCode;
					ObdError.IsotpMessage = rxMessage.Payload;
					UdsStopwatch.Stop();
					return false;
				}
			}
			while (UdsStopwatch.Elapsed.TotalMilliseconds < Timeout);
			UdsStopwatch.Stop();
			return true;
		}

		/// <summary>
		/// Callers here run SetNewRequest first, because this overload does not reset ObdError. The
		/// expected service is the first payload byte, so txMessage.Payload must not be empty. A
		/// failed send stops at once, while read error 10 causes another attempt. For example, with
		/// RetryCountIfNoResponse 3 and three reads failing with 10, the frame is sent three times
		/// and the method returns false.
		/// </summary>
		public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, IsoTpMessage txMessage, out IsoTpMessage rxMessage)
		{
			rxMessage = default(IsoTpMessage);
			bool flag = false;
			for (int i = 0; i < messageTransmissionParameters.RetryCountIfNoResponse; i++)
			{
				uint num = IsoTp.SendMessage(txMessage, 500u);
				if (num != 0)
				{
					ObdError.ErrorType = IsoTpError.ErrorCategory.Isotp;
					ObdError.Description = "Error in SendRawCommand : " + ErrorType.GetLastHardwareErrorDescription();
					return false;
				}
				if (ReceiveAndSelectResponse(txMessage.Payload[0], out rxMessage, out var error))
				{
					flag = true;
					break;
				}
				// With ExpectingNoResponse set, read error 10 counts as success, and rxMessage
				// holds whatever the read left in it.
				if (messageTransmissionParameters.ExpectingNoResponse && error == 10)
				{
					flag = true;
					break;
				}
				// A read status of 10 always falls through to the next attempt. Format, service
				// and negative-response failures leave error at 0 and set ObdError, so they stop
				// retrying immediately.
				if (error != 10 && ObdError.ErrorType != IsoTpError.ErrorCategory.NoError)
				{
					break;
				}
			}
			return flag;
		}

		/// <summary>
		/// Sends an arbitrary payload and returns the whole reply payload, including its first
		/// byte; only the service match done while receiving is checked.
		/// </summary>
		public bool SendRawCommand(MessageTransmissionParameters messageTransmissionParameters, byte[] txPayload, out byte[] rxPayload)
		{
			SetNewRequest("SendRawCommand", messageTransmissionParameters.CleanBufferBeforeRequest, messageTransmissionParameters.ResponseTimeout);
			rxPayload = new byte[0];
			IsoTpMessage currentTxMessage = GetCurrentTxMessage(messageTransmissionParameters);
			IsoTpMessage isoTpMessage = default(IsoTpMessage);
			currentTxMessage.Payload = txPayload;
			if (!SendRawCommand(messageTransmissionParameters, currentTxMessage, out isoTpMessage))
			{
				return false;
			}
			try
			{
				rxPayload = new byte[isoTpMessage.Payload.Length];
				Array.Copy(isoTpMessage.Payload, rxPayload, rxPayload.Length);
			}
			catch (Exception)
			{
				ObdError.ErrorType = IsoTpError.ErrorCategory.IsotpResponseParsing;
				ObdError.Description = "Error in SendRawCommand : Error while trying to extract data from the message";
				return false;
			}
			return true;
		}

		/// <summary>
		/// Runs three configuration steps in order and throws on failure of either of the first
		/// two, so the filter is set only after the baudrate and filter enable have succeeded. It
		/// returns the status of the final SetFlowControlFilter call, made with FcIdentifier and
		/// RxIdentifier.
		/// </summary>
		public uint SetFilterAndBaudrate(uint baudrate)
		{
			if (IsoTp.SetConfiguration(IsoTp.Parameter.Baudrate, baudrate) != 0)
			{
				throw new Exception("Error in IsoTp");
			}
			if (IsoTp.SetConfiguration(IsoTp.Parameter.EnableFlowControlFilter, 1u) != 0)
			{
				throw new Exception("Error in IsoTp");
			}
			return IsoTp.SetFlowControlFilter(FcIdentifier, RxIdentifier, true);
		}
	}
}
