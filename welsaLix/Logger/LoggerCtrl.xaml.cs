// The logger's host control (welsaLix.Logger), declared nowhere in the first commit: shows the open project's sheets,
// refreshes their values from the measurement master a group connected, disconnects it and saves the project on closing.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using bravelia.Comm;
using welsaLix.Common.LoggerCtrls;

namespace welsaLix.Logger
{
    public partial class LoggerCtrl : UserControl, INotifyPropertyChanged
    {
        private const int RefreshInterval = 200;

        private readonly DispatcherTimer timer;
        private LoggerProject project;
        private bool isDisconnectEnabled;

        public event PropertyChangedEventHandler PropertyChanged;

        public LoggerCtrl()
        {
            InitializeComponent();
            timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(RefreshInterval) };
            timer.Tick += (sender, e) => UpdateValues();
        }

        /// <summary>The settings the sheets' gauges and measurement selection read.</summary>
        public ApplicationSettingsBase Settings { get; set; } = LoggerSettings.Default;

        /// <summary>The open project; setting another one disconnects and saves the one open before.</summary>
        public LoggerProject Project
        {
            get { return project; }
            set
            {
                if (project == value)
                    return;
                CloseProject();
                project = value;
                if (project != null)
                {
                    foreach (var sheet in project.Store.Sheets)
                    {
                        var content = new ScrollViewer { Content = new SheetCtrl(Settings, project.A2L, sheet), VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
                        tabSheets.Items.Add(new TabItem { Header = sheet.Name, Content = content });
                    }
                    if (tabSheets.Items.Count > 0)
                        tabSheets.SelectedIndex = 0;
                    txtProject.Text = project.FileName ?? project.Store.A2LFile;
                    timer.Start();
                }
                OnPropertyChanged(nameof(Project));
            }
        }

        public IEnumerable<SheetCtrl> Sheets
        {
            get { return tabSheets.Items.OfType<TabItem>().Select(t => (SheetCtrl)((ScrollViewer)t.Content).Content); }
        }

        /// <summary>Whether the measurement master is connected (and can be disconnected).</summary>
        public bool IsDisconnectEnabled
        {
            get { return isDisconnectEnabled; }
            private set
            {
                if (isDisconnectEnabled == value)
                    return;
                isDisconnectEnabled = value;
                btnDisconnect.IsEnabled = value;
                OnPropertyChanged(nameof(IsDisconnectEnabled));
            }
        }

        private void OnPropertyChanged(string name)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        }

        private void UpdateValues()
        {
            CommMaster master = project?.UpdateMeasurements();
            foreach (SheetCtrl sheet in Sheets)
                sheet.UpdateValues(master);
            IsDisconnectEnabled = master != null;
        }

        public void Disconnect()
        {
            project?.Disconnect();
            UpdateValues();
        }

        private void btnDisconnect_Click(object sender, RoutedEventArgs e)
        {
            Disconnect();
        }

        /// <summary>Saves the open project where it was opened (a new one next to its .a2l).</summary>
        public void SaveProject()
        {
            try
            {
                project?.Save();
            }
            catch (Exception ex)
            {
                MessageBox.Show(Window.GetWindow(this), "The logger project cannot be saved:\n" + ex.Message, Window.GetWindow(this)?.Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void CloseProject()
        {
            timer.Stop();
            project?.Disconnect();
            SaveProject();
            tabSheets.Items.Clear();
            txtProject.Text = null;
            IsDisconnectEnabled = false;
        }

        /// <summary>The main window closes: the master is disconnected, the project and the settings saved as the user left them.</summary>
        public void OnClosing(CancelEventArgs e)
        {
            if (e.Cancel)
                return;
            Project = null;
            Settings?.Save();
        }
    }
}
