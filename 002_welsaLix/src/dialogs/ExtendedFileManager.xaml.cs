/*
 * Converts data container files between the plain .bdc form and the .sbdc form, which is encoded
 * for a list of device serial numbers and a chosen lifetime, and applies a live patch
 * configuration to a .bdc file or to an .a2l file. The constructor fills the patch configuration,
 * lifetime and slave combo boxes. Picking a configuration refills the patch type combo, and the
 * two patch buttons read both combos. Encode and decode do the file work on a background task:
 * both buttons stay disabled until a continuation on the UI thread writes the result string into
 * the log box. Patching runs synchronously on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.IO;
using LivePatch = welsaLix.LivePatch;
using WelsaLixDataContainer = welsaLix.Files.WelsaLixDataContainer;
using welsaLix.Tools;
using welsaLix.Files;
using welsaLix.Tools.Server;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace welsaLix
{
    /// <summary>
    /// Holds the slave restriction flag and raises PropertyChanged on every set, even when the new
    /// value equals the old one.
    /// </summary>
    public class FileManagerViewModel
    {
        public event PropertyChangedEventHandler PropertyChanged;
        protected void OnPropertyChanged(string name)
        {
            // The handler is read into a local once, so the null check and the call use the same
            // delegate even if a subscriber detaches in between.
            PropertyChangedEventHandler handler = this.PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
        bool _UseSpecificSlaveRestriction;
        public bool UseSpecificSlaveRestriction
        {
            get { return _UseSpecificSlaveRestriction; }
            set
            {
                _UseSpecificSlaveRestriction = value;
                OnPropertyChanged("UseSpecificSlaveRestriction");
            }
        }
    }

    /// <summary>
    /// Interaction logic for ExtendedFileManager.xaml
    /// </summary>
    public partial class ExtendedFileManager : Window
    {
        public ExtendedFileManager()
        {
            InitializeComponent();
            DataContext = new FileManagerViewModel();
            PopulateLoggerPatchConfiguration();
            PopulateLifeTimes();
            PopulateSlaveDevices();
        }

        /// <summary>
        /// Populate logger patch configuration from available patched ecus
        /// </summary>
        private void PopulateLoggerPatchConfiguration()
        {
            cbxLoggerPatch.Items.Clear();

            // Gives the sorted distinct brand groups. The loop below uses this list as a cursor to
            // know when a group ends.
            List<String> groups = LivePatch.PatchedEcu.Configurations
              .Select(x => x.BrandGroup)
              .Distinct()
              .ToList()
              .OrderBy(x => x)
              .ToList();

            int groupIndex = 0;
            // Both this list and the groups list are sorted with the same default string ordering,
            // so each group's entries are contiguous and appear in the same order as in groups.
            // For example, configurations B1, A1, A2 give A1, A2, Separator, B1.
            foreach (LivePatch.PatchedEcu.PatchConfiguration configuration in LivePatch.PatchedEcu.Configurations.OrderBy(x => x.BrandGroup).ToList())
            {
                // The first configuration always belongs to groups[0], so the list never starts
                // with a separator. A separator goes in only at each change of group, and the
                // cursor then moves on one group.
                if (configuration.BrandGroup != groups[groupIndex])
                {
                    cbxLoggerPatch.Items.Add(new Separator());
                    groupIndex++;
                }
                cbxLoggerPatch.Items.Add(configuration);
            }

            if (cbxLoggerPatch.Items.Count > 0)
            {
                cbxLoggerPatch.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Populate encoding life times
        /// </summary>
        private void PopulateLifeTimes()
        {
            // Works on a copy of the default lifetime list, so later changes to the combo's source
            // never touch WelsaLixDataContainer.DefaultLifetime.
            List<String> options = new List<string>(WelsaLixDataContainer.DefaultLifetime);
            cbxExpirationTime.ItemsSource = options;
            try
            {
                // Restores the lifetime index saved by cbxExpirationTime_SelectionChanged. If
                // reading or applying it throws, index 4 is used instead.
                cbxExpirationTime.SelectedIndex = Properties.Settings.Default.cbxExpirationTimeCurrentIndex;
            }
            catch
            {
                cbxExpirationTime.SelectedIndex = 4;
            }

        }

        private void PopulateSlaveDevices()
        {
            // When no slave list is returned, the method leaves the combo box untouched.
            List<braviLin.Client.Sdk.IDevice> devices = Helper.GetSlaves();
            if (devices == null) return;

            cbxSlaves.Items.Clear();
            cbxSlaves.ItemsSource = devices;
            // Selects the first device, so the encode handler has a slave to restrict to as soon
            // as the checkbox is ticked.
            cbxSlaves.SelectedIndex = 0;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Escape or Backspace closes the window with a false DialogResult.
            if (e.Key == Key.Escape | e.Key == Key.Back)
            {
                this.DialogResult = false;
            }
        }

        /// <summary>
        /// Auto decode a file at a given path
        /// </summary>
        /// <param name="file">Full path to file</param>
        /// <returns></returns>
        string AutoDecodeFile(string file)
        {
            // The output sits next to the input with only the extension swapped. For example,
            // C:\data\car.sbdc is decoded to C:\data\car.bdc.
            string outFilename = System.IO.Path.ChangeExtension(file, ".bdc");
            string log = "Decoded file saved to : " + outFilename;
            // Returns the import error text in place of the success line, and writes no output
            // file when the import fails.
            if (!WelsaLixDataContainer.ImportFileFromSlave(file, out byte[] fileData))
            {
                return WelsaLixDataContainer.GetImportErrorDescription();
            }
            File.WriteAllBytes(outFilename, fileData);
            return log;
        }

        /// <summary>
        /// Auto encode a file for a given list of slave devices
        /// </summary>
        /// <param name="file">Path to file</param>
        /// <param name="slaves">List of slaves to encode the file for</param>
        /// <param name="expirationDate">Staring point of the desired lifetime</param>
        /// <returns></returns>
        string AutoEncodeFile(string file, string[] slaves, string expirationDate)
        {
            // For example, C:\data\car.bdc is encoded to C:\data\car.sbdc. ExportFileForSlaves
            // writes this path itself.
            string outFilename = System.IO.Path.ChangeExtension(file, ".sbdc");
            string log = "Encoded file saved to : " + outFilename;
            // Reads the whole input into memory and passes the serial list and the lifetime string
            // unchanged. On failure the export error text is returned.
            if (!WelsaLixDataContainer.ExportFileForSlaves(outFilename, File.ReadAllBytes(file), slaves, expirationDate))
            {
                return WelsaLixDataContainer.GetExportErrorDescription();
            }
            return log;
        }

        /// <summary>
        /// Start decoding process of a sbdc file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnDecode_Click(object sender, RoutedEventArgs e)
        {
            tbEncodeDecodeLog.Clear();
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            // The file filter string comes from an application-wide resource, not a literal.
            openFileDialog.Filter = Application.Current.FindResource("FileExtensionSbdc").ToString();
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            // Disabling both buttons keeps a second encode or decode from starting while this one
            // runs on the background task.
            btnDecode.IsEnabled = false;
            btnDecode.Opacity = 0.5;
            btnEncode.IsEnabled = false;
            btnEncode.Opacity = 0.5;
            pbBusy.Visibility = Visibility.Visible;
            tbEncodeDecodeLog.Text = string.Format("Decoding {0}", openFileDialog.FileName) + Environment.NewLine;
            // The scheduler must be taken here, on the UI thread, so the continuation below can
            // touch the controls.
            var uiTaskId = TaskScheduler.FromCurrentSynchronizationContext();
            var task = Task<String>.Factory.StartNew(() =>
            {
                // Perform asynchro task (heavy load...)
                string res = AutoDecodeFile(openFileDialog.FileName);
                return res;

            });
            task.ContinueWith((previous) =>
            {
                // The result replaces the "Decoding ..." line. A faulted task shows its base
                // exception message, because reading Result on a faulted task would throw inside
                // the continuation.
                tbEncodeDecodeLog.Text = previous.IsFaulted ? previous.Exception.GetBaseException().Message : previous.Result;
                pbBusy.Visibility = Visibility.Collapsed;
                btnDecode.IsEnabled = true;
                btnDecode.Opacity = 1;
                btnEncode.IsEnabled = true;
                btnEncode.Opacity = 1;
            }, uiTaskId);
        }

        /// <summary>
        /// Start encoding process of a regular bdc file
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnEncode_Click(object sender, RoutedEventArgs e)
        {
            tbEncodeDecodeLog.Clear();
            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.Filter = Application.Current.FindResource("FileExtensionBdc").ToString();
            openFileDialog.CheckFileExists = true;
            openFileDialog.CheckPathExists = true;
            if (openFileDialog.ShowDialog() != true)
            {
                return;
            }
            btnDecode.IsEnabled = false;
            btnDecode.Opacity = 0.5;
            btnEncode.IsEnabled = false;
            btnEncode.Opacity = 0.5;
            pbBusy.Visibility = Visibility.Visible;
            tbEncodeDecodeLog.Text += string.Format("Encoding {0}", openFileDialog.FileName) + Environment.NewLine;
            // The checkbox state is read once here. Later clicks do not affect the list built for
            // this run.
            bool hasRestriction = cbxRestrictToSpecificSlave.IsChecked == true;
            List<string> slaves = new List<string>();
            // The serial number from Helper.GetDeviceSerialNumber is always first in the list, so
            // the encoded file includes it along with the slaves added below.
            slaves.Add(Helper.GetDeviceSerialNumber());
            // A specific slave is added only when the restriction is ticked and a device is
            // selected. Otherwise the code falls through to the all-slaves branch.
            if (hasRestriction && cbxSlaves.SelectedItem != null)
            {
                braviLin.Client.Sdk.IDevice device = cbxSlaves.SelectedItem as braviLin.Client.Sdk.IDevice;
                slaves.Add(device.serial_number);
                tbEncodeDecodeLog.Text += string.Format("The file will be encoded for this specific slave : #{0} : {1}", device.serial_number, device.email) + Environment.NewLine;
            }
            else
            {
                // A null slave list is treated as empty, so the file is then encoded for the first
                // serial only.
                foreach (braviLin.Client.Sdk.IDevice device in Helper.GetSlaves() ?? new List<braviLin.Client.Sdk.IDevice>())
                {
                    slaves.Add(device.serial_number);
                }
                tbEncodeDecodeLog.Text += string.Format("The file will be encoded for all your slaves.") + Environment.NewLine;
            }
            // The lifetime is the combo's selected text, passed on unchanged. It is null when
            // nothing is selected.
            string date2 = cbxExpirationTime.SelectedItem as string;
            tbEncodeDecodeLog.Text += string.Format("It will not be possible to decode this file after {0}.", date2) + Environment.NewLine;
            var uiTaskId = TaskScheduler.FromCurrentSynchronizationContext();
            // The captured list is not modified after this point, so converting it to an array
            // inside the task sees the final set of serials.
            var task = Task<String>.Factory.StartNew(() =>
            {
                // Perform asynch task (heavy load...)
                return AutoEncodeFile(openFileDialog.FileName, slaves.ToArray(), date2);
            });
            task.ContinueWith((previous) =>
            {
                // As with decode, the final result replaces all preamble lines written above.
                tbEncodeDecodeLog.Text = previous.IsFaulted ? previous.Exception.GetBaseException().Message : previous.Result;
                pbBusy.Visibility = Visibility.Collapsed;
                btnDecode.IsEnabled = true;
                btnDecode.Opacity = 1;
                btnEncode.IsEnabled = true;
                btnEncode.Opacity = 1;
            }, uiTaskId);
        }

        /// <summary>
        /// Callback function for logger patch configuration selected index change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxLoggerPatch_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A cleared or empty list yields index -1, and the type combo is then left as it was.
            if (cbxLoggerPatch.SelectedIndex < 0) return;
            LivePatch.PatchedEcu.PatchConfiguration config = cbxLoggerPatch.SelectedItem as LivePatch.PatchedEcu.PatchConfiguration;

            cbxLoggerPatchType.Items.Clear();
            // Each string in the configuration's type array becomes one patch type option, and the
            // first one is selected.
            foreach (string type in config.type)
            {
                cbxLoggerPatchType.Items.Add(type);
            }

            if (cbxLoggerPatchType.Items.Count > 0)
            {
                cbxLoggerPatchType.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Callback function for patch bdc button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPatchBDC_Click(object sender, RoutedEventArgs e)
        {
            // Both a configuration and a type must be selected before any file dialog opens.
            if (cbxLoggerPatch.SelectedIndex < 0) return;
            if (cbxLoggerPatchType.SelectedIndex < 0) return;
            LivePatch.PatchedEcu.PatchConfiguration config = cbxLoggerPatch.SelectedItem as LivePatch.PatchedEcu.PatchConfiguration;
            string type = cbxLoggerPatchType.SelectedItem as string;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Title = "Select bdc file to patch";
            openFileDialog.Filter = "welsaLix data container (*.bdc)|*.bdc|All files (*.*)|*.*";
            if (openFileDialog.ShowDialog() == false)
            {
                return;
            }

            string patchType;
            // The chosen type decides the suffix of the suggested output name. FAST_LOGGER gives
            // the logger suffix, and any other type gives the live tuning suffix.
            if (type == LivePatch.PatchType.FAST_LOGGER)
            {
                patchType = ".loggerPatch.bdc";
            }
            else 
            {
                patchType = ".liveTuningPatch.bdc";
            }

            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            // ChangeExtension replaces only the final extension. For example, car.bdc becomes
            // car.loggerPatch.bdc.
            saveFileDialog.FileName = Path.ChangeExtension(Path.GetFileName(openFileDialog.FileName), patchType);
            saveFileDialog.Title = "Select patch export path";
            if (saveFileDialog.ShowDialog() == false)
            {
                return;
            }

            // The patch buttons are disabled while ApplyPatch runs here on the UI thread.
            btnPatchBDC.IsEnabled = false;
            btnPatchA2L.IsEnabled = false;

            // patch is the same object held in the configuration list and the combo box, not a
            // copy. Narrowing its type array to the single chosen type is therefore visible to
            // everything sharing that object until it is restored.
            LivePatch.PatchedEcu.PatchConfiguration patch = config;
            var originalTypes = patch.type;
            patch.type = new string[] { type };
            tbxPatchLog.Clear();
            int result;
            try
            {
                result = LivePatch.PatchedEcu.ApplyPatch(patch, openFileDialog.FileName, saveFileDialog.FileName);
            }
            finally
            {
                // Restoring in finally puts the full type list back even when ApplyPatch throws,
                // so the type combo shows every option the next time this configuration is
                // selected.
                patch.type = originalTypes;
            }
            // The patch log is shown whatever the result. Only a result of 0 adds the success
            // lines and the saved path.
            tbxPatchLog.Text = LivePatch.PatchedEcu.GetPatchLog();
            if (result == 0)
            {
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += type == LivePatch.PatchType.FAST_LOGGER ? "Control unit patched for welsaLix custom fast logger." : "Control unit patched for welsaLix custom live tuning.";
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += "Don't forget to flash your control unit first to activate the feature!";
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += "File saved to : " + saveFileDialog.FileName;
                tbxPatchLog.Text += Environment.NewLine;
            }
            btnPatchBDC.IsEnabled = true;
            btnPatchA2L.IsEnabled = true;
        }

        /// <summary>
        /// Callback function for patch a2l button click event
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void btnPatchA2L_Click(object sender, RoutedEventArgs e)
        {
            if (cbxLoggerPatch.SelectedIndex < 0) return;
            if (cbxLoggerPatchType.SelectedIndex < 0) return;
            LivePatch.PatchedEcu.PatchConfiguration config = cbxLoggerPatch.SelectedItem as LivePatch.PatchedEcu.PatchConfiguration;
            string type = cbxLoggerPatchType.SelectedItem as string;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog();
            openFileDialog.CheckFileExists = true;
            openFileDialog.Title = "Select bdc file to patch";
            // No filter is set, so any file can be chosen as the definition to patch.
            if (openFileDialog.ShowDialog() == false)
            {
                return;
            }

            var patchType = ".patch.a2l";
            Microsoft.Win32.SaveFileDialog saveFileDialog = new Microsoft.Win32.SaveFileDialog();
            // For example, car.a2l becomes car.patch.a2l.
            saveFileDialog.FileName = Path.ChangeExtension(Path.GetFileName(openFileDialog.FileName), patchType);
            saveFileDialog.Title = "Select patch export path";
            if (saveFileDialog.ShowDialog() == false)
            {
                return;
            }

            btnPatchBDC.IsEnabled = false;
            btnPatchA2L.IsEnabled = false;

            LivePatch.PatchedEcu.PatchConfiguration patch = config;
            tbxPatchLog.Clear();
            // Unlike the .bdc patch, the whole configuration is passed with its full type array.
            // The selected type only chooses the success message.
            int result = LivePatch.PatchedEcu.ApplyDefinitionPatch(patch, openFileDialog.FileName, saveFileDialog.FileName);
            // A result of 0 counts as success. Any other value shows the generic failure lines.
            if (result == 0)
            {
                tbxPatchLog.Text += type == LivePatch.PatchType.FAST_LOGGER ? "ECU definition patched for welsaLix custom fast logger." : "ECU definition patched for welsaLix custom live tuning.";
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += "File saved to : " + saveFileDialog.FileName;
                tbxPatchLog.Text += Environment.NewLine;
            }
            else
            {
                tbxPatchLog.Text += $"ECU definition could not be patched.";
                tbxPatchLog.Text += Environment.NewLine;
                tbxPatchLog.Text += "Please contact support.";
                tbxPatchLog.Text += Environment.NewLine;
            }
            btnPatchBDC.IsEnabled = true;
            btnPatchA2L.IsEnabled = true;
        }

        /// <summary>
        /// Callback function for expiration time selected index change
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void cbxExpirationTime_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                // Saves the index at once so PopulateLifeTimes restores it the next time the
                // window opens. Any failure to save is ignored.
                Properties.Settings.Default.cbxExpirationTimeCurrentIndex = cbxExpirationTime.SelectedIndex;
                Properties.Settings.Default.Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
