/*
 * Exposes for WPF data binding the database, authentication, control unit selection, navigation,
 * interface status and worker models, and raises PropertyChanged when most of them are replaced.
 * The constructor wires events from these models, and from the protocol interaction model, to
 * private handlers. Those handlers either show dialogs on the UI thread or move
 * NavigationModel.Mode between page states. Dialog handlers write the user's answer back onto the
 * raising model (messageBoxResult, otpResponse, IgnitionSwitchEventHandled) inside a synchronous
 * Dispatcher.Invoke, so the raiser can read it as soon as its event call returns. Firmware and
 * worker handlers switch the page to busy modes and restore the earlier mode when the work ends.
 */
using welsaLix.Chart;
using welsaLix.Database;
using welsaLix.Dialogs;
using welsaLix.Emulator;
using welsaLix.Hardware.UCI.Base;
using welsaLix.Logger;
using welsaLix.Protocols.Helper;
using welsaLix.Tools.Ini;
using welsaLix.Tools.Parameters;
using welsaLix.Tools.Server;
using welsaLix.Worker;
using braviLin.Client.Sdk;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using MessageBox = welsaLix.Dialogs.MessageBox;

namespace welsaLix.ViewModels
{
    public class BFViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Each model is created together with the view model, so the constructor can subscribe to
        /// it at once.
        /// </summary>
        private DatabaseModel databaseModel = new DatabaseModel();
        private UserAuthenticationModel userAuthenticationModel = new UserAuthenticationModel();
        private ControlUnitSelectionModel controlunitSelectionModel = new ControlUnitSelectionModel();
        private NavigationModel navigationModel = new NavigationModel();
        private InterfaceStatus interfaceStatus = new InterfaceStatus();
        private BackgroundProtocolWork operationWorker = new BackgroundProtocolWork();
        /// <summary>
        /// The logger, emulator and chart fields start unset and stay null until they are assigned
        /// through their properties.
        /// </summary>
        private LoggerCtrl? mLoggerCtrl;
        private LoggerProject mLoggerProject;
        private EmulatorCtrl ECtrl;
        private EmulatorProject EProject;
        private GLChart mGlChart;
        private UserModel userModel = new UserModel();
        /// <summary>
        /// Text shown during a firmware flash; it is reset to empty when the update finishes.
        /// </summary>
        private string firmwareUpdateStatus = string.Empty;
        private VersionModel versionModel = new VersionModel();
        private WelsaLixIni bflIni = new WelsaLixIni();

         public BFViewModel() 
        {
            // Selection starts at operation index 0.
            ControlUnitSelectionModel.OperationIndex = 0;

            // Subscriptions attach to the instances held at this moment; an instance later
            // assigned through a property setter does not receive these handlers.
            InterfaceStatus.SerialUpdated += InterfaceStatus_SerialUpdated;
            InterfaceStatus.FirmwareStatusUpdated += InterfaceStatus_FirmwareStatusUpdated;
            InterfaceStatus.FirmwareFlashProgressionUpdated += InterfaceStatus_FirmwareFlashProgressionUpdated;

            DatabaseModel.Ready += DatabaseModel_Ready;
            OperationWorker.PropertyChanged += MyOperationWorker_PropertyChanged;

            UserAuthenticationModel.BetaLoadedEvent += UserAuthenticationModel_BetaLoadedEvent;
            UserAuthenticationModel.UpdateCheckedEvent += UserAuthenticationModel_UpdateCheckedEvent;
            UserAuthenticationModel.AuthenticationExceptiontEvent += UserAuthenticationModel_AuthenticationExceptiontEvent;
            UserAuthenticationModel.WrongToolConnectedEvent += UserAuthenticationModel_WrongToolConnectedEvent;
            UserAuthenticationModel.OtpRequestEvent += UserAuthenticationModel_OtpRequestEvent;
            UserAuthenticationModel.OtpRequestFailEvent += UserAuthenticationModel_OtpRequestFailEvent;
            UserAuthenticationModel.OtpCodeInvalidEvent += UserAuthenticationModel_OtpCodeInvalidEvent;
            UserAuthenticationModel.OtpSuccessEvent += UserAuthenticationModel_OtpSuccessEvent;

            // Ignition prompts come from the interaction model reached through
            // ProtocolInteraction, not from a model owned by this class.
            ProtocolInteraction.interactionModel.IgnitionOnRequest += IgnitionOnRequest;
            ProtocolInteraction.interactionModel.IgnitionOffRequest += IgnitionOffRequest;
            // Gives the selection model the same DatabaseModel instance that this view model
            // exposes.
            ControlUnitSelectionModel.DatabaseModel = DatabaseModel;
        }

        

        /// <summary>
        /// Asks the user to switch the ignition on; the flag is true only when the dialog returns
        /// OK. Dispatcher.Invoke blocks until the dialog closes, so the flag is set before the
        /// event call returns to the protocol side.
        /// </summary>
        private void IgnitionOnRequest(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProtocolInteraction.interactionModel.IgnitionSwitchEventHandled = MessageBox.Show(Application.Current.FindResource("IgnitionOn").ToString(), MessageBox.MessageBoxType.KeyOn) == MessageBoxResult.OK;
            });
        }
        /// <summary>
        /// Works like the ignition-on request but uses the KeyOff dialog; any result other than OK
        /// leaves the flag false.
        /// </summary>
        private void IgnitionOffRequest(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                ProtocolInteraction.interactionModel.IgnitionSwitchEventHandled = MessageBox.Show(Application.Current.FindResource("IgnitionOff").ToString(), MessageBox.MessageBoxType.KeyOff) == MessageBoxResult.OK;
            });
        }
        /// <summary>
        /// Reports a successful OTP check with the hardware tool serial number inserted into the
        /// localized text, and stores the result for the authentication model.
        /// </summary>
        private void UserAuthenticationModel_OtpSuccessEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UserAuthenticationModel.messageBoxResult = MessageBox.Show(string.Format(Application.Current.FindResource("OtpCodeSuccess").ToString(), UserAuthenticationModel.ServerModel.HardwareToolSerialNumber), MessageBox.MessageBoxType.Information);
            }));
        }
        /// <summary>
        /// Stores the dialog result and, in the same expression, shuts the application down unless
        /// the user answered OK.
        /// </summary>
        private void UserAuthenticationModel_OtpCodeInvalidEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                if ((UserAuthenticationModel.messageBoxResult = MessageBox.Show(Application.Current.FindResource("OtpCodeInvalid").ToString(), MessageBox.MessageBoxType.Warning)) != MessageBoxResult.OK)
                {
                    System.Windows.Application.Current.Shutdown();
                }
            }));
        }
        /// <summary>
        /// Stores the warning result so the authentication model can inspect it after the event
        /// returns.
        /// </summary>
        private void UserAuthenticationModel_OtpRequestFailEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UserAuthenticationModel.messageBoxResult = MessageBox.Show(Application.Current.FindResource("OtpRequestFail").ToString(), MessageBox.MessageBoxType.Warning);
            }));
        }

        /// <summary>
        /// Prompts for the OTP code, filling the localized question with the license name, tool
        /// serial number and license email; the entered text goes to otpResponse, which is set once
        /// the synchronous Invoke returns.
        /// </summary>
        private void UserAuthenticationModel_OtpRequestEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(()=>
            {
                UserAuthenticationModel.otpResponse = Dialogs.InputDialog.Show(string.Format(Application.Current.FindResource("OtpQuestion").ToString(), Profile.License.name, UserAuthenticationModel.ServerModel.HardwareToolSerialNumber, Profile.License.email), string.Empty, 6, 6);
            }));
        }

        /// <summary>
        /// Shows the serial of the connected tool next to the serial from the device profile as a
        /// question; the answer is left in messageBoxResult.
        /// </summary>
        private void UserAuthenticationModel_WrongToolConnectedEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UserAuthenticationModel.messageBoxResult = MessageBox.Show(string.Format(Application.Current.FindResource("WrongToolConnected").ToString(), UserAuthenticationModel.ServerModel.HardwareToolSerialNumber, Profile.Device.serial_number), MessageBox.MessageBoxType.Question);
            }));
        }

        /// <summary>
        /// Shows the stored authentication exception text as an error dialog.
        /// </summary>
        private void UserAuthenticationModel_AuthenticationExceptiontEvent(Object? e, EventArgs m)
        {
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                UserAuthenticationModel.messageBoxResult = MessageBox.Show(UserAuthenticationModel.authenticationException, MessageBox.MessageBoxType.Error);
            }));
        }

        /// <summary>
        /// Offers an update only when the server's last update version is newer than the running
        /// user interface version.
        /// </summary>
        private void UserAuthenticationModel_UpdateCheckedEvent(object? sender, EventArgs e)
        {
            MessageBoxResult messageBoxResult = MessageBoxResult.None;
            string LastUpdate = UserAuthenticationModel.ServerModel.LastUpdate;
            string CurrentVersion = this.VersionModel.UserInterfaceVersion;

            // Both strings are compared as System.Version when both parse, and as plain strings
            // otherwise. For example, LastUpdate "2.1" and current "2.0.5" both parse, 2.1
            // compared with 2.0.5 is positive, and the prompt is shown. A version comparison also
            // orders "1.10" after "1.9", which a string comparison would not.
            int lCompare = System.Version.TryParse(LastUpdate, out System.Version? lLast) && System.Version.TryParse(CurrentVersion, out System.Version? lCurrent) ? lLast.CompareTo(lCurrent) : LastUpdate.CompareTo(CurrentVersion);
            // Zero or a negative value means the server version is equal or older, so nothing is
            // shown.
            if(lCompare <= 0) { return; }

            string updateAvailable = Application.Current.FindResource("UpdateAvailable").ToString();
            // Invoke runs the dialog on the UI thread and waits for it, so messageBoxResult holds
            // the answer when it is checked below.
            Application.Current.Dispatcher.Invoke(new Action(() =>
            {
                messageBoxResult = MessageBox.Show(updateAvailable, MessageBox.MessageBoxType.Warning);
            }));

            // The download link from the license profile opens only on a Yes answer;
            // UseShellExecute lets the shell pick the handler for the URL.
            if (messageBoxResult == MessageBoxResult.Yes)
            {
                Process.Start(new ProcessStartInfo(Profile.License.download_url) { UseShellExecute = true });
            }
        }

        private void UserAuthenticationModel_BetaLoadedEvent(Object? e, EventArgs m)
        {
        }

        /// <summary>
        /// Mirrors the worker's busy state into the page mode. Programming and Diagnostic switch to
        /// their Active variants while the worker is busy and switch back when it is idle. Other
        /// modes, such as FirmwareUpdate, are left unchanged. The handler runs on every worker
        /// property change, and each check fires only from the opposite state, so repeated calls
        /// are harmless.
        /// </summary>
        private void MyOperationWorker_PropertyChanged(Object? e, PropertyChangedEventArgs m)
        {
            if (OperationWorker.IsWorkerBusy)
            {
                if (NavigationModel.Mode == NavigationModel.PageMode.Programming) 
                { 
                    NavigationModel.Mode = NavigationModel.PageMode.ActiveProgramming;
                }

                // A separate if is enough here because after the first branch the mode is
                // ActiveProgramming, which this test does not match.
                if (NavigationModel.Mode == NavigationModel.PageMode.Diagnostic) 
                { 
                    NavigationModel.Mode = NavigationModel.PageMode.ActiveDiagnostic;
                }
            }
            else
            {
                if (NavigationModel.Mode == NavigationModel.PageMode.ActiveProgramming) 
                { 
                    NavigationModel.Mode = NavigationModel.PageMode.Programming;
                }

                if (NavigationModel.Mode == NavigationModel.PageMode.ActiveDiagnostic) 
                { 
                    NavigationModel.Mode = NavigationModel.PageMode.Diagnostic;
                }
            }
        }

        /// <summary>
        /// Empties the worker's output document when one is attached and does nothing when it is
        /// null.
        /// </summary>
        internal void ClearDocument()
        {
            if(OperationWorker.Document != null) 
            { 
                OperationWorker.Document.Blocks.Clear();
            }
        }

        /// <summary>
        /// Holds the page mode saved when a firmware update starts and restored when it ends; an
        /// end notification with no prior start restores the enum's default value.
        /// </summary>
        private NavigationModel.PageMode initialPageMode;

        private void InterfaceStatus_FirmwareStatusUpdated(Object? e, EventArgs m)
        {
            // On start, the current mode is saved before switching to FirmwareUpdate; on end, the
            // status text and progress are cleared and the saved mode comes back.
            if (InterfaceStatus.FirmwareUpdateInProgres)
            {
                initialPageMode = NavigationModel.Mode;
                NavigationModel.Mode = NavigationModel.PageMode.FirmwareUpdate;
            }
            else
            {
                FirmwareUpdateStatus = string.Empty;
                OperationWorker.OperationProgressPercentage = 0;
                NavigationModel.Mode = initialPageMode;
            }
        }

        /// <summary>
        /// Sends flash progress to the shared progress display. Values from 0 to 100 show a
        /// determinate bar with the status text, and exactly 150 shows the text with an
        /// indeterminate bar. Any other value above 100 only clears the indeterminate flag.
        /// </summary>
        private void InterfaceStatus_FirmwareFlashProgressionUpdated(Object? e, EventArgs m)
        {
            // Every update first leaves indeterminate mode, so after a 150 notification a
            // following value such as 40 shows a normal bar at 40 percent again.
            if (OperationWorker.IsOperationProgressIntermediate)
            {
                OperationWorker.IsOperationProgressIntermediate = false;
            }

            if (InterfaceStatus.FirmwareUpdateProgressPercentage <= 100)
            {
                FirmwareUpdateStatus = InterfaceStatus.FirmwareUpdateProgressString;
                OperationWorker.OperationProgressPercentage = InterfaceStatus.FirmwareUpdateProgressPercentage;
            }
            else if (InterfaceStatus.FirmwareUpdateProgressPercentage == 150)
            {
                FirmwareUpdateStatus = InterfaceStatus.FirmwareUpdateProgressString;
                OperationWorker.IsOperationProgressIntermediate = true;
            }
        }

        private void InterfaceStatus_SerialUpdated(Object? e, EventArgs m)
        {
            // Formats the serial as eight uppercase hexadecimal digits, zero-padded, so 255
            // becomes "000000FF".
            UserAuthenticationModel.ServerModel.HardwareToolSerialNumber = InterfaceStatus.SerialNumber.ToString("X8");
        }

        /// <summary>
        /// Marks the database ready and moves the page to Programming only when it is in
        /// ActiveAuthentication; other modes are kept.
        /// </summary>
        private void DatabaseModel_Ready(Object? e, EventArgs m)
        {
            NavigationModel.IsDatabaseReady = true;
            if(NavigationModel.Mode == NavigationModel.PageMode.ActiveAuthentication)
            {
                NavigationModel.Mode = NavigationModel.PageMode.Programming;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Copying the delegate to a local stops a concurrent unsubscribe between the null check
        /// and the call from causing a null reference.
        /// </summary>
        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler? handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }

        /// <summary>
        /// Setters raise PropertyChanged with the property name so bindings refresh when a whole
        /// model is replaced.
        /// </summary>
        public DatabaseModel DatabaseModel
        {
            get
            {
                return databaseModel;
            }
            set
            {
                databaseModel = value;
                OnPropertyChanged("DatabaseModel");
            }
        }
        public UserAuthenticationModel UserAuthenticationModel
        {
            get
            {
                return userAuthenticationModel;
            }
            set
            {
                userAuthenticationModel = value;
                OnPropertyChanged("UserAuthenticationModel");
            }
        }

        public ControlUnitSelectionModel ControlUnitSelectionModel
        {
            get
            {
                return controlunitSelectionModel;
            }
            set
            {
                controlunitSelectionModel = value;
                OnPropertyChanged("ControlUnitSelectionModel");
            }
        }

        public NavigationModel NavigationModel
        {
            get
            {
                return navigationModel;
            }
            set
            {
                navigationModel = value;
                OnPropertyChanged("NavigationModel");
            }
        }

        public InterfaceStatus InterfaceStatus
        {
            get
            {
                return interfaceStatus;
            }
            set
            {
                interfaceStatus = value;
                OnPropertyChanged("InterfaceStatus");
            }
        }

        public BackgroundProtocolWork OperationWorker
        {
            get
            {
                return operationWorker;
            }
            set
            {
                operationWorker = value;
                OnPropertyChanged("OperationWorker");
            }
        }

        public LoggerCtrl LoggerCtrl
        {
            get
            {
                return mLoggerCtrl;
            }
            set
            {
                mLoggerCtrl = value;
                OnPropertyChanged("LoggerCtrl");
            }
        }
        public LoggerProject LoggerProject
        {
            get
            {
                return mLoggerProject;
            }
            set
            {
                mLoggerProject = value;
                OnPropertyChanged("LoggerProject");
            }
        }

        public EmulatorCtrl EmulatorCtrl
        {
            get
            {
                return ECtrl;
            }
            set
            {
                ECtrl = value;
                OnPropertyChanged("EmulatorCtrl");
            }
        }
        public EmulatorProject EmulatorProject
        {
            get
            {
                return EProject;
            }
            set
            {
                EProject = value;
                OnPropertyChanged("EmulatorProject");
            }
        }

        public GLChart ViewerChart
        {
            get
            {
                return mGlChart;
            }
            set
            {
                mGlChart = value;
                OnPropertyChanged("ViewerChart");
            }
        }

        public UserModel UserModel
        {
            get
            {
                return userModel;
            }
            set
            {
                userModel = value;
                OnPropertyChanged("UserModel");
            }
        }

        public string FirmwareUpdateStatus
        {
            get
            {
                return firmwareUpdateStatus;
            }
            set
            {
                firmwareUpdateStatus = value;
                OnPropertyChanged("FirmwareUpdateStatus");
            }
        }

        /// <summary>
        /// Unlike most properties here, this setter and the FlashIni setter raise no change
        /// notification, so bindings do not see a replaced instance.
        /// </summary>
        public VersionModel VersionModel
        {
            get
            {
                return versionModel;
            }
            set
            {
                versionModel = value;
            }
        }

        public WelsaLixIni FlashIni
        {
            get
            {
                return this.bflIni;
            }
            set
            {
                bflIni = value;
            }
        }

        /// <summary>
        /// Keeps IsLoggerDisconnected as the inverse of the logger's IsDisconnectEnabled.
        /// </summary>
        public void MyLoggerCtrl_PropertyChanged(Object? sender, PropertyChangedEventArgs e)
        {
            if (LoggerCtrl.IsDisconnectEnabled)
            {
                this.NavigationModel.IsLoggerDisconnected = false;
            }
            else
            {
                this.NavigationModel.IsLoggerDisconnected = true;
            }
        }

        /// <summary>
        /// A2L selection is allowed only while the emulator has neither connect nor disconnect
        /// enabled; it is recalculated on every emulator property change, together with the
        /// progress text.
        /// </summary>
        public void MyEmulatorCtrl_PropertyChanged(Object? sender, PropertyChangedEventArgs e)
        {
            if (EmulatorCtrl.IsConnectEnabled)
            {
                this.NavigationModel.IsEmulatorA2lSelectable = false;
            }
            else if (EmulatorCtrl.IsDisconnectEnabled)
            {
                this.NavigationModel.IsEmulatorA2lSelectable = false;
            }
            else
            {
                this.NavigationModel.IsEmulatorA2lSelectable = true;
            }

            // Produces a percentage with two decimals in the current culture. For example,
            // TransferProgressVal 512 and TransferProgressMax 2048 give 100 * 512 / 2048 = 25 and
            // the text "25.00 %". Multiplying by 100d first keeps the division in floating point.
            this.NavigationModel.EmulatorOperationProgressString = string.Format("{0:0.00} %", 100d * EmulatorCtrl.TransferProgressVal / EmulatorCtrl.TransferProgressMax);
        }
    }
}
