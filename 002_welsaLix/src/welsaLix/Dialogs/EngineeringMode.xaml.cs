/*
 * Gives a manual console for the CAN Calibration Protocol: it parses station, identifier, baud
 * rate and memory fields from text boxes, connects, reads the slave identification, and uploads
 * memory. Each button hands its exchange to Run, which disables all four buttons, runs the work on
 * a pool thread, and marshals the log and last error back through the Dispatcher. The ccp field is
 * created by Connect on that worker thread and then shared by Disconnect and both upload handlers.
 */
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Threading;
using ToolsServerHelper = welsaLix.Tools.Server.Helper;
using System;
using System.Globalization;
using System.Text;
using System.Threading.Tasks;
using welsaLix.Hardware.Global;
using welsaLix.Hardware.Legacy;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Hardware.UCI.Communication;

namespace welsaLix
{
    public partial class EngineeringMode : Window
    {
        /// <summary>
        /// Stays null until a Connect exchange reaches construction. Disconnect does not clear it.
        /// </summary>
        private CanCalibrationProtocol ccp;

        public EngineeringMode(object datacontext)
        {
            this.InitializeComponent();
            btnCcpConnect.Click += btnCcpConnect_Click;
            btnCcpDisconnect.Click += btnCcpDisconnect_Click;
            btnCcpShortUpload.Click += btnCcpShortUpload_Click;
            btnCcpUpload.Click += btnCcpUpload_Click;
        }

        /// <summary>Decimal, or hexadecimal with 0x.</summary>
        private static uint ParseNumber(TextBox box)
        {
            string text = box.Text.Trim();
            // For example, "0x1F" gives 31 and "100" gives 100. Bad or too-large text throws, and
            // each caller catches the exception and shows its message.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase))
            {
                return uint.Parse(text.Substring(2), NumberStyles.HexNumber);
            }
            return uint.Parse(text);
        }

        /// <summary>Runs a CCP exchange off the window's thread (CCP commands wait long); its log line and last error come back here.</summary>
        private void Run(string name, Func<StringBuilder, bool> exchange)
        {
            // Disabling every button keeps two exchanges from using ccp at the same time.
            btnCcpConnect.IsEnabled = btnCcpDisconnect.IsEnabled = btnCcpShortUpload.IsEnabled = btnCcpUpload.IsEnabled = false;
            tbCcpLog.AppendText(name + "..." + Environment.NewLine);
            Task.Run(() =>
            {
                StringBuilder log = new StringBuilder();
                bool ok;
                try
                {
                    ok = exchange(log);
                }
                catch (Exception ex)
                {
                    log.Append(ex.Message);
                    ok = false;
                }
                // The protocol error text is fetched only on failure, and only once a ccp instance
                // exists.
                string error = ok ? string.Empty : (ccp != null ? ccp.GetErrorDescription() : string.Empty);
                // Invoke blocks the worker until the UI thread has written the log, the last error
                // and the re-enabled buttons.
                Dispatcher.Invoke(() =>
                {
                    tbCcpLastError.Text = error;
                    tbCcpLog.AppendText(name + (ok ? " OK " : " failed ") + log + Environment.NewLine);
                    tbCcpLog.ScrollToEnd();
                    btnCcpConnect.IsEnabled = btnCcpDisconnect.IsEnabled = btnCcpShortUpload.IsEnabled = btnCcpUpload.IsEnabled = true;
                });
            });
        }

        private void btnCcpConnect_Click(object sender, RoutedEventArgs e)
        {
            ushort station;
            uint ecuId, testerId, baudrate;
            bool bigEndian = checkCcpEndianess.IsChecked == true;
            try
            {
                // The cast keeps only the low 16 bits. For example, 0x12345 becomes 0x2345.
                station = (ushort)ParseNumber(tbCcpStationAddress);
                ecuId = ParseNumber(tbCcpStationId);
                testerId = ParseNumber(tbCcpTesterId);
                baudrate = ParseNumber(tbCcpBaudrate);
            }
            catch (Exception ex)
            {
                tbCcpLastError.Text = "CCP settings: " + ex.Message;
                return;
            }

            Run("Connect", log =>
            {
                if (General.WaitForReconnection(2000) != 0)
                {
                    log.Append("the interface is not ready");
                    return false;
                }
                // Sets the bus baud rate and filters on the tester and ECU identifiers with a mask
                // of 0xFFFFFFFF before the protocol object is built.
                if (CAN.SetConfiguration(CAN.Parameter.BAUDRATE, baudrate) != 0 || CanCalibrationApi.SetFilter(testerId, ecuId, 0xFFFFFFFF) != 0)
                {
                    log.Append(CAN.ErrorDescription);
                    return false;
                }
                // ccp is assigned before Connect is called, so a failed connect still reports
                // through the new instance's error description.
                ccp = new CanCalibrationProtocol(station, testerId, ecuId, GeneralSettings.DefaultBusNumber, baudrate);
                ccp.SetAddressEndianess(bigEndian);
                ccp.SetDataEndianess(bigEndian);
                if (!ccp.Connect())
                {
                    return false;
                }

                // EXCHANGE_ID points the MTA at the slave's identification, read by UPLOAD
                CanCalibrationProtocol.CcpSlaveIdentificationInfo info;
                StringBuilder ident = new StringBuilder();
                if (ccp.ExchangeId(out info))
                {
                    // Each UPLOAD returns at most 5 bytes. For example, a 12-byte identification
                    // is read as 5, 5 and 2 bytes. A failed chunk stops the loop and keeps the
                    // partial text.
                    for (int done = 0; done < info.LengthOfSlaveDeviceId; done += 5)
                    {
                        byte[] part;
                        if (!ccp.Upload((byte)Math.Min(5, info.LengthOfSlaveDeviceId - done), out part))
                        {
                            break;
                        }
                        ident.Append(Encoding.ASCII.GetString(part));
                    }
                }
                // This runs on the worker thread, so the identification box is set through the
                // Dispatcher.
                Dispatcher.Invoke(() => tbCcpIdent.Text = ident.ToString());
                return true;
            });
        }

        private void btnCcpDisconnect_Click(object sender, RoutedEventArgs e)
        {
            if (ccp == null) return;
            Run("Disconnect", log =>
            {
                bool ok = ccp.Disconnect();
                // The interface close is requested whatever the disconnect result.
                General.AskForInterfaceClose();
                return ok;
            });
        }

        private bool ReadMemoryFields(out uint address, out uint length)
        {
            address = length = 0;
            try
            {
                address = ParseNumber(tbCcpMtaAddress);
                length = ParseNumber(tbCcpLength);
                // Returns false with no message when the fields parse but no connection object
                // exists yet.
                return ccp != null;
            }
            catch (Exception ex)
            {
                tbCcpLastError.Text = ex.Message;
                return false;
            }
        }

        private void btnCcpShortUpload_Click(object sender, RoutedEventArgs e)
        {
            uint address, length;
            if (!ReadMemoryFields(out address, out length)) return;
            Run(string.Format("Short upload 0x{0:X8}", address), log =>
            {
                byte[] data;
                // The length is cast to a byte. For example, 300 becomes 44.
                bool ok = ccp.ShortUpload(address, (byte)length, out data);
                // Shows the bytes as dash-separated hex, for example 01-A2-FF.
                log.Append(BitConverter.ToString(data));
                return ok;
            });
        }

        private void btnCcpUpload_Click(object sender, RoutedEventArgs e)
        {
            uint address, length;
            if (!ReadMemoryFields(out address, out length)) return;
            Run(string.Format("Upload 0x{0:X8}", address), log =>
            {
                // Sets the memory transfer address once. Each UPLOAD then continues from where the
                // previous one ended.
                if (!ccp.SetMta(address)) return false;
                // Reads in chunks of up to 5 bytes. For example, a length of 7 reads 5 bytes and
                // then 2. A failed chunk aborts the upload but keeps the bytes already logged.
                for (uint done = 0; done < length; done += 5)
                {
                    byte[] data;
                    if (!ccp.Upload((byte)Math.Min(5, length - done), out data)) return false;
                    log.Append(BitConverter.ToString(data)).Append(' ');
                }
                return true;
            });
        }
    }
}
