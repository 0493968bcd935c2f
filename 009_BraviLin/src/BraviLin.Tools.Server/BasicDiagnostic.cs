/*
 * Each static method builds one fixed user-facing message (two take a count, one takes a
 * trouble-code number) and returns it so the caller can log or show it. When Parent.DialogOwner is
 * set, the method also queues a MessageBox on that window's dispatcher, titled with
 * Parent.messageBoxTitle. The box is queued with InvokeAsync, so the method returns without
 * waiting for the user to close it and can be called from a worker thread. When no owner is set,
 * the text is only returned. The class holds no state of its own, so the methods can be called in
 * any order.
 */
using System;





using System.Windows;
using System.Windows.Threading;

using System.Net.NetworkInformation;

namespace welsaLix.Tools.Interaction
{
    /// <summary>
    /// Stateless holder of message builders; it reads only Parent.DialogOwner and
    /// Parent.messageBoxTitle, which the caller must set up before any dialog can appear.
    /// </summary>
    public class BasicDiagnostic
    {
        /// <summary>
        /// Reports that the CAN ID dictionary has no entry for the current control unit; with no
        /// DialogOwner this is a pure string return.
        /// </summary>
        public static string CanIdDictionaryNoEntry()
        {
            string message = string.Empty;

            message =
                "CAN ID dictionary has no entry for current control unit.";

            // Without an owner window there is no dispatcher to post to, so the dialog is skipped
            // and only the text is returned.
            if (Parent.DialogOwner != null)
            {
                // InvokeAsync runs the MessageBox on the owner's UI thread, because WPF windows
                // may only be touched from the thread that created them; the call returns at once,
                // so the return below happens before the user dismisses the box.
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        // error message: Fault Codes dictionary import error
        //
        public static string FaultCodeDictionaryImportError()
        {
            string message = string.Empty;

            // The two parts are joined with Environment.NewLine, so the dialog shows them on two
            // lines and the returned string holds the platform line break.
            message =
                "Fault Code dictionary import error." + Environment.NewLine + "Error Code: 000001";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// An informational message shown the same way as the errors; the box is queued, so the
        /// wait it announces is not blocked by it.
        /// </summary>
        public static string DetectingModulesPleaseWait()
        {
            string message = string.Empty;

            message =
                "Please wait while connected modules are identified.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string NoResponseFromControlUnit()
        {
            string message = string.Empty;

            message =
                "No response from control unit.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        // error message: Unknown Identification
        //
        public static string ExtendedConfiguration()
        {
            string message = string.Empty;

            // Two lines in one string: the unknown control unit, then the fallback that was
            // chosen.
            message =
                "Unknown Control Unit." + Environment.NewLine + "Extended Configuration was selected.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// Returned text says the control unit did not enter a diagnostic session.
        /// </summary>
        public static string InvalidResponseDiagnosticSession()
        {
            string message = string.Empty;

            message =
                "Control unit hasn't entered diagnostic session.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        // error message: Unknown Operating System Variant
        //
        public static string InvalidResponseReadDataByIdentifier()
        {
            string message = string.Empty;

            message =
                "Unknown control unit software variant (slave).";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        // error message: Unknown Operating System Variant
        //
        public static string InvalidResponseWriteDataByIdentifier()
        {
            string message = string.Empty;

            message =
                "Unknown control unit software variant (boot).";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// The four Dynomode methods differ only in their fixed text; none takes a parameter or
        /// checks any result itself.
        /// </summary>
        public static string DynomodeActivationOk()
        {
            string message = string.Empty;

            message =
                "Dynomode activation with success.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string DynomodeDeactivationOk()
        {
            string message = string.Empty;

            message =
                "Dynomode deactivation with success.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string DynomodeActivationError()
        {
            string message = string.Empty;

            message =
                "Dynomode activation with error.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string DynomodeDeactivationError()
        {
            string message = string.Empty;

            message =
                "Dynomode deactivation with error.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// The count is inserted as given, with no special case for 0 or 1; for count 3 the text is
        /// "There are 3 confirmed Diagnostic Trouble Codes.", and for 0 this method still says
        /// "There are 0", while NoConfirmedFaultCodes has its own wording.
        /// </summary>
        public static string ConfirmedFaultCodes(int count)
        {
            string message = string.Empty;

            message =
                string.Format("There are {0} confirmed Diagnostic Trouble Codes.", count);

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string NoConfirmedFaultCodes()
        {
            string message = string.Empty;

            message =
                "Current control unit has no Diagnostic Trouble Codes confirmed.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// Same formatting as ConfirmedFaultCodes but for pending codes; for count 2 the text is
        /// "There are 2 Pending Diagnostic Trouble Codes."
        /// </summary>
        public static string PendingFaultCodes(int count)
        {
            string message = string.Empty;

            message =
                string.Format("There are {0} Pending Diagnostic Trouble Codes.", count);

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        public static string NoPendingFaultCodes()
        {
            string message = string.Empty;

            message =
                "Current control unit has no pending Diagnostic Trouble Codes.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        // error message: Unknown response received from control unit.
        //
        public static string UnexpectedDtcFormat()
        {
            string message = string.Empty;

            message =
                "Wrong response received from control unit.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            return message;
        }

        /// <summary>
        /// The returned string carries a "[DTC]" tag and the code in hex ahead of the fixed text,
        /// so log lines line up in columns.
        /// </summary>
        public static string UnknownDtcEntry(int dtcCode)
        {
            string message = string.Empty;

            message =
                "Unknown Diagnostic Trouble Code entry.";

            if (Parent.DialogOwner != null)
            {
                Parent.DialogOwner.Dispatcher.
                    InvokeAsync(() => MessageBox.Show(Parent.DialogOwner, message, Parent.messageBoxTitle));
            }

            // The code is written as uppercase hex with a 0x prefix and a trailing space, then
            // padded to 12 characters; for dtcCode 6699 this gives "[DTC] 0x1A2B      Unknown
            // Diagnostic Trouble Code entry." An int has at most 8 hex digits, 11 characters with
            // the prefix and space, so the column never grows past 12.
            message =
                    "[DTC]" + " " +
                    ("0x" + dtcCode.ToString("X") + " ").PadRight(12) +
                    message;

            return message;
        }
    }
}
