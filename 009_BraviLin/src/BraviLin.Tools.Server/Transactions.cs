/*
 * Gathers log lines for one server transaction and sends them through
 * braviLin.Client.Sdk.Transaction. A constructor stores the vehicle brand, control unit and two
 * free arguments, and creates an empty FlashLog. BeginTransaction then opens the transaction on
 * the server, lines are added with AppendToTransaction, and EndTransaction joins all lines into
 * one text and sends it with a result code. Both server calls first set Profile.url from
 * Parent.RemoteApiUrl. They turn any exception into a numeric code and put the details in
 * Common.LastServerError, so neither call throws to its caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using welsaLix.Tools.Interaction;

namespace welsaLix.Tools.Server
{
    public class Transactions
    {
        /// <summary>
        /// Transaction type used by the parameterless constructor.
        /// </summary>
        private const string GM_class = "GenericLog";

        /// <summary>
        /// Public transaction type names, grouped as flash-log types and update-log types.
        /// </summary>
        public const string IdentifyFlashTransactionName = "I-FlashLog";
        public const string ReadFlashTransactionName = "R-FlashLog";
        public const string WriteFlashTransactionName = "W-FlashLog";
        public const string PasswordFlashTransactionName = "P-FlashLog";

        public const string GenericUpdateTransactionName = "G-UpdateLog";
        public const string DiagnosticUpdateTransactionName = "D-UpdateLog";
        public const string LoggerUpdateTransactionName = "L-UpdateLog";
        public const string RealTimeUpdateTransactionName = "R-UpdateLog";

        private string _transactionType = string.Empty;

        private string _vehicleBrand = string.Empty;
        private string _vehicleControlUnit = string.Empty;

        private string _primaryArgument = string.Empty;
        private string _secondaryArgument = string.Empty;

        /// <summary>
        /// Public, and every constructor creates it; it must stay non-null, because
        /// AppendToTransaction and GetTransactionDescription use it without a check.
        /// </summary>
        public List<string> FlashLog;

        /// <summary>
        /// Adds the line as given, with no timestamp.
        /// </summary>
        public void AppendToTransaction(string content)
        {

            FlashLog.Add(
                content);
        }

        /// <summary>
        /// Prefixes the line with the time in brackets, using a 24-hour clock with seconds and
        /// milliseconds after a space, such as "[yyyy-MM-dd 14:05:09 042] text".
        /// </summary>
        public void AppendToTransaction(DateTime dateTime, string content)
        {
            FlashLog.Add(
                "[" + dateTime.ToString("yyyy-MM-dd HH:mm:ss fff") + "]" + " " + content);
        }

        /// <summary>
        /// Each line is followed by a newline, so a non-empty log ends with a line break and an
        /// empty log gives an empty string.
        /// </summary>
        private string GetTransactionDescription()
        {
            string localTransactionContent = string.Empty;

            foreach (string localTransaction in FlashLog)
            {
                localTransactionContent += localTransaction;
                localTransactionContent += Environment.NewLine;
            }

            return localTransactionContent;
        }

        /// <summary>Starts a new transaction.</summary>
        /// <returns>0: success, 1: connection error, 2: wrong server response, 3: unexpected error</returns>
        public int BeginTransaction(string transactionType, bool onlyProductionProtocols = false)
        {
            // Every path through the try/catch overwrites this value, so -1 is never returned.
            int errorCode = -1;

            try
            {
                // The URL is set again before each call, so a change to Parent.RemoteApiUrl
                // applies to the next transaction.
                braviLin.Client.Sdk.Profile.url = Parent.RemoteApiUrl;

                // Sends the transactionType passed to this method; the type stored by the
                // constructor is not used here.
                braviLin.Client.Sdk.Transaction.begin(
                    transactionType, _vehicleBrand, _vehicleControlUnit, _primaryArgument, _secondaryArgument, onlyProductionProtocols);

                errorCode = 0;
            }
            catch (System.Net.WebException ex)
            {
                Common.LastServerError = "[SERVER - Couldn't establish connection] at transaction open." + Environment.NewLine + ex.Message;

                errorCode = 1;
            }
            catch (System.NullReferenceException ex)
            {
                Common.LastServerError = "[SERVER - Wrong response received from server] at transaction open." + Environment.NewLine + ex.Message;

                errorCode = 2;
            }
            catch (System.Exception ex)
            {
                Common.LastServerError = "[SERVER ANOMALY] at transaction open." + Environment.NewLine + ex.Message;

                errorCode = 3;
            }
           
            return errorCode;
        }

        /// <summary>
        /// Returns the same codes as BeginTransaction; operationResult is passed to the server
        /// unchanged.
        /// </summary>
        public int EndTransaction(int operationResult)
        {
            int errorCode = -1;

            try
            {
                braviLin.Client.Sdk.Profile.url = Parent.RemoteApiUrl;
                // The log text is built at this moment, so lines appended after EndTransaction are
                // not sent.
                braviLin.Client.Sdk.Transaction.end(GetTransactionDescription(), operationResult);

                errorCode = 0;
            }
            catch (System.Net.WebException ex)
            {
                Common.LastServerError = "[SERVER - Couldn't establish connection] at transaction close." + Environment.NewLine + ex.Message;

                errorCode = 1;
            }
            catch (System.NullReferenceException ex)
            {
                Common.LastServerError = "[SERVER - Wrong response received from server] at transaction close." + Environment.NewLine + ex.Message;

                errorCode = 2;
            }
            catch (System.Exception ex)
            {
                Common.LastServerError = "[SERVER ANOMALY] at transaction close." + Environment.NewLine + ex.Message;

                errorCode = 3;
            }

            return errorCode;
        }

        public Transactions(string transactionType, string vehicleBrand, string vehicleControlUnit, string primaryArgument, string secondaryArgument)
        {
            _transactionType = transactionType;

            _vehicleBrand = vehicleBrand;
            _vehicleControlUnit = vehicleControlUnit;

            _primaryArgument = primaryArgument;
            _secondaryArgument = secondaryArgument;

            FlashLog = new List<string>();
        }

        /// <summary>
        /// Both arguments are set to empty strings, so BeginTransaction sends empty values for
        /// them.
        /// </summary>
        public Transactions(string transactionType, string vehicleBrand, string vehicleControlUnit)
        {
            _transactionType = transactionType;

            _vehicleBrand = vehicleBrand;
            _vehicleControlUnit = vehicleControlUnit;

            _primaryArgument = string.Empty;
            _secondaryArgument = string.Empty;

            FlashLog = new List<string>();
        }

        /// <summary>
        /// Uses the GenericLog type and the "GM" brand; the control unit keeps its empty field
        /// default.
        /// </summary>
        public Transactions()
        {
            _transactionType = GM_class;
            _vehicleBrand = "GM";

            _primaryArgument = string.Empty;
            _secondaryArgument = string.Empty;

            FlashLog = new List<string>();
        }
    }
}
