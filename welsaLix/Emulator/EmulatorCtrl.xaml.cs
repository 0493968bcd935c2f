// The emulator's main screen (part 011), hosted by MainWindow: loads an A2L with its work and reference data,
// opens the editors of the chosen characteristics and connects to the ECU through the host's master, else the A2L's online connection.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;
using welsaLix.Common;
using welsaLix.Common.Comm;
using welsaLix.Common.LoggerCtrls;

namespace welsaLix.Emulator
{
    public sealed partial class EmulatorCtrl : UserControl, INotifyPropertyChanged
    {
        private readonly EmulatorData data = new EmulatorData();
        private EmulatorProject project = new EmulatorProject();
        private A2LData a2lData;
        private EmulatorMemoryData memory;
        private CommMaster master;
        private bool isConnected;
        private int transferProgressVal;
        private int transferProgressMax = 100;

        public EmulatorCtrl()
        {
            InitializeComponent();
            tabDocuments.ContentTemplateSelector = new PanesTemplateSelector
            {
                TemplateMultiValues = (DataTemplate)Resources["TemplateMultiValues"],
                TemplateValue = (DataTemplate)Resources["TemplateValue"],
                TemplateAscii = (DataTemplate)Resources["TemplateAscii"],
                TemplateTab = (DataTemplate)Resources["TemplateTab"],
            };
            tabDocuments.ItemContainerStyleSelector = new PanesStyleSelector { DocumentStyle = (Style)Resources["DocumentStyle"] };
            DataContext = this;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        internal EmulatorData Data => data;

        public EmulatorProject Project => project;

        public bool HasProject => a2lData != null;

        public bool HasData => memory != null;

        /// <summary>The master the emulator connects through; handed over by the host, else the A2L's online connection.</summary>
        public CommMaster Master
        {
            get => master;
            set
            {
                master = value;
                OnStateChanged();
            }
        }

        /// <summary>Data loaded and not connected (the host then keeps the A2L fixed).</summary>
        public bool IsConnectEnabled => memory != null && !isConnected;

        public bool IsDisconnectEnabled => isConnected;

        public int TransferProgressVal
        {
            get => transferProgressVal;
            private set { transferProgressVal = value; OnPropertyChanged(nameof(TransferProgressVal)); }
        }

        public int TransferProgressMax
        {
            get => transferProgressMax;
            private set { transferProgressMax = value; OnPropertyChanged(nameof(TransferProgressMax)); }
        }

        private void OnStateChanged()
        {
            OnPropertyChanged(nameof(HasProject));
            OnPropertyChanged(nameof(HasData));
            OnPropertyChanged(nameof(IsConnectEnabled));
            OnPropertyChanged(nameof(IsDisconnectEnabled));
        }

        /// <summary>Loads the A2L; the data loaded before and the open editors are dropped.</summary>
        internal void OpenA2L(string path)
        {
            Disconnect();
            data.CloseAllDocuments();
            a2lData = A2LData.Load(path);
            a2lData.OnlineCtrl = new A2LData.OnlineControl(a2lData, new welsaLixCAN(null));
            memory = null;
            project = new EmulatorProject { A2LFile = path };
            OnPropertyChanged(nameof(Project));
            OnStateChanged();
        }

        /// <summary>Loads the work data (and the reference data; without one, the work file is the reference too).</summary>
        internal void OpenData(string workFile, string refFile = null)
        {
            var work = EmulatorMemoryData.LoadImage(a2lData.Project, workFile);
            var reference = EmulatorMemoryData.LoadImage(a2lData.Project, refFile ?? workFile);
            memory = new EmulatorMemoryData(a2lData.Project, work, reference);
            memory.Tag.Master = isConnected ? master : null;
            project.WorkDataFile = workFile;
            project.RefDataFile = refFile ?? workFile;
            data.ResetContext(memory);
            foreach (var view in project.Views)
                data.OpenCharacteristic(a2lData, view);
            OnStateChanged();
        }

        /// <summary>Shows the characteristic selection; opens editors of the newly chosen ones, closes the others.</summary>
        internal void SelectCharacteristics()
        {
            var open = new HashSet<A2LCHARACTERISTIC>(data.Documents.Select(d => d.Node));
            var dlg = new DlgCharSelect(Window.GetWindow(this), a2lData, open);
            if (dlg.ShowDialog() != true)
                return;
            foreach (var ch in open.Where(c => !dlg.Selected.Contains(c)).ToList())
            {
                data.CloseDocument(ch);
                project.Views.RemoveAll(v => v.A2LRef == ch.Name);
            }
            foreach (var ch in dlg.Selected.Where(c => !open.Contains(c)))
            {
                var view = new EmulatorProject.View { A2LRef = ch.Name };
                project.Views.Add(view);
                data.OpenDocument(ch, view);
            }
        }

        /// <summary>Refreshes the editors showing the given characteristics (e.g. sharing an axis that changed).</summary>
        internal void UpdateWatchableValues(IList<A2LNODE> nodes, bool force)
        {
            foreach (var doc in data.Documents.Where(d => nodes.Contains(d.Node)))
                doc.RefreshValues(force);
        }

        /// <summary>Connects the master; the editors then show live operating points.</summary>
        public bool Connect()
        {
            if (!IsConnectEnabled || (master ??= a2lData.OnlineCtrl?.EnsureConnected()) == null)
                return false;
            TransferProgressMax = 1;
            TransferProgressVal = 0;
            isConnected = master.Connect();
            if (isConnected)
            {
                memory.StartMeasuring(master, data.Documents.OfType<DocumentMultiValues>().SelectMany(d => d.MeasureList));
                foreach (var doc in data.Documents)
                    doc.IsMeasuring = true;
                TransferProgressVal = 1;
            }
            OnStateChanged();
            return isConnected;
        }

        public void Disconnect()
        {
            if (!isConnected)
                return;
            master.stopMeasurements(false);
            master.Disconnect();
            isConnected = false;
            if (memory != null)
                memory.Tag.Master = null;
            foreach (var doc in data.Documents)
            {
                doc.IsMeasuring = false;
                doc.ResetOperatingPoint();
            }
            OnStateChanged();
        }

        private static string AskFile(string filter, bool save = false)
        {
            FileDialog dlg = save ? new SaveFileDialog() : new OpenFileDialog();
            dlg.Filter = filter;
            return dlg.ShowDialog() == true ? dlg.FileName : null;
        }

        private void Try(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                this.ShowMessageBox(MessageBoxImage.Error, ex.Message);
            }
        }

        private void OpenA2L_Click(object sender, RoutedEventArgs e)
        {
            var file = AskFile("A2L|*.a2l|*|*.*");
            if (file != null)
                Try(() => OpenA2L(file));
        }

        private void OpenData_Click(object sender, RoutedEventArgs e)
        {
            var file = AskFile("Binary|*.bin|*|*.*");
            if (file != null)
                Try(() => OpenData(file));
        }

        private void OpenReference_Click(object sender, RoutedEventArgs e)
        {
            var file = AskFile("Binary|*.bin|*|*.*");
            if (file != null)
                Try(() => OpenData(project.WorkDataFile, file));
        }

        private void SaveData_Click(object sender, RoutedEventArgs e)
        {
            var file = AskFile("Binary|*.bin|*|*.*", true);
            if (file != null)
                Try(() => memory.SaveWorkData(file, (int)new FileInfo(project.WorkDataFile).Length));
        }

        private void SelectCharacteristics_Click(object sender, RoutedEventArgs e) => Try(SelectCharacteristics);

        private void Options_Click(object sender, RoutedEventArgs e)
        {
            new DlgOptions(Window.GetWindow(this), Enumerable.Empty<SheetCtrl>(), data.Documents).ShowDialog();
        }

        private void Connect_Click(object sender, RoutedEventArgs e) => Try(() =>
        {
            if (!Connect())
                this.ShowMessageBox(MessageBoxImage.Warning, master == null ? "No connection to the ECU is set up." : master.LastErrorText);
        });

        private void Disconnect_Click(object sender, RoutedEventArgs e) => Try(Disconnect);

        private void CloseDocument_Click(object sender, RoutedEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is CharacteristicPaneViewModel doc)
            {
                data.CloseDocument(doc.Node);
                project.Views.Remove(doc.View);
            }
        }
    }
}
