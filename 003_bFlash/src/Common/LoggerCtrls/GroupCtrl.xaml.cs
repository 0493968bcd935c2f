/*
 * Shows one group of gauges from a project-store group, each gauge tied to an A2L measurement, and
 * lets the user add, remove, rename, reorder and close them. Three collections are kept in step by
 * the add and remove paths: the gauge controls in pnlGroup.Children, the model list Group.Gauges,
 * and A2LData.MeasureDict. The constructor builds controls for the stored gauges, and
 * AddButton_Click reconciles all three with the measurement dialog's selection. Changes are
 * reported to listeners through StateChanged with GroupState flags, while moving and closing the
 * group is handed to the owning SheetCtrl. GroupStateChangedEventArgs only carries the flags.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using bravelia.ASAP2;
using welsaLix.Common.Comm;

namespace welsaLix.Common.LoggerCtrls
{
    /// <summary>
    /// Interaktionslogik für GroupCtrl.xaml
    /// </summary>
    public sealed partial class GroupCtrl : INotifyPropertyChanged
    {
        public event EventHandler<GroupStateChangedEventArgs> StateChanged;
        public event PropertyChangedEventHandler PropertyChanged;


        /// <summary>
        /// Tells WPF bindings to reread the named property; Title and the move handlers use it for
        /// properties whose value depends on other state.
        /// </summary>
        internal void RaisePropertyChanged(string prop)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(prop));
        }


        internal readonly ApplicationSettingsBase Settings;

        readonly A2LData _a2lData;
        internal A2LData A2LData
        {
            get { return _a2lData; }
        }

        public ProjectStore.MGroup Group { get; private set; }

        /// <summary>
        /// The setter also raises TitleVisibility because that property flips between Visible and
        /// Collapsed depending on whether the label is empty.
        /// </summary>
        public string Title
        {
            get { return Group.Label; }
            set
            {
                Group.Label = value;
                RaisePropertyChanged(nameof(TitleVisibility));
                RaisePropertyChanged(nameof(Title));
            }
        }

        public Visibility TitleVisibility
        {
            get
            {
                if (!string.IsNullOrEmpty(Group?.Label))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        /// <summary>
        /// IndexOf returns -1 when Group is not in the sheet's list, so a group that is missing or
        /// first gets Collapsed.
        /// </summary>
        public Visibility VisibilityMoveUp
        {
            get
            {
                if (_sheetCtrl.Sheet.Groups.IndexOf(Group) > 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public Visibility VisibilityMoveDown
        {
            get
            {
                // With AddGroups set, the limit drops by one more entry; e.g. Count 4 and
                // AddGroups true gives index < 2, so only indices 0 and 1 show Move Down.
                if (_sheetCtrl.Sheet.Groups.IndexOf(Group) < _sheetCtrl.Sheet.Groups.Count - (_sheetCtrl.Sheet.AddGroups ? 2 : 1))
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        internal void RaiseStateChanged(GroupState state)
        {
            StateChanged?.Invoke(this, new GroupStateChangedEventArgs(state));
        }

        private readonly SheetCtrl _sheetCtrl;
        /// <summary>
        /// Only loads the XAML and sets the margin; Settings, A2LData, _sheetCtrl and Group stay
        /// null until the other constructor runs.
        /// </summary>
        public GroupCtrl()
        {
            InitializeComponent();
            Margin = new Thickness(3, 3, 3, 4);
        }

        public GroupCtrl(ApplicationSettingsBase settings, A2LData a2lData, SheetCtrl sheetCtrl, ProjectStore.MGroup group = null)
            : this()
        {
            Settings = settings;
            _a2lData = a2lData;
            _sheetCtrl = sheetCtrl;
            // A null group becomes a new MGroup, so a fresh group starts with no gauges.
            Group = group ?? new ProjectStore.MGroup();

            // Gauges whose A2LRef is not in MeasDict get no control but stay in Group.Gauges.
            foreach (ProjectStore.MGauge gauge in Group.Gauges)
            {       
                A2LMEASUREMENT measurement;
                if (a2lData.Project.MeasDict.TryGetValue(gauge.A2LRef, out measurement))
                {
                    AddGauge(measurement, gauge);
                }
            }

            // Bindings in the XAML resolve against this control, e.g. Title and the visibility
            // properties.
            DataContext = this;
        }

        public void AddButton_Click(object sender, RoutedEventArgs e)
        {
            // Measurements already shown on the sheet are passed to the dialog as the existing
            // set.
            HashSet<A2LMEASUREMENT> exists = new HashSet<A2LMEASUREMENT>();
            foreach (GaugeBaseCtrl gaug in _sheetCtrl.GetGaugeCtrls(this))
            {
                exists.Add(gaug.Measurement);
            }

            LogByIdMaster master = null;
            // Only when a connection is required; if EnsureConnected returns null the click ends
            // before any dialog opens.
            if (A2LData?.OnlineCtrl?.RequiresConnection == true)
            {
                if ((master = A2LData.OnlineCtrl.EnsureConnected()) == null) return;
            }

            DlgMeasSelect dlg = new DlgMeasSelect(Window.GetWindow(this), A2LData, this, exists, Settings, master);
            if (dlg.ShowDialog() != true) return;

            // Gauge count before reconciliation, compared afterwards to choose the Empty or
            // Populated flag.
            int gaugeCount = Group.Gauges.Count;
            // The loop removes children, so it walks a copy; enumerating Children while removing
            // from it would throw.
            UIElement[] buffer = new UIElement[pnlGroup.Children.Count];
            pnlGroup.Children.CopyTo(buffer, 0);
            foreach (UIElement d in buffer)
            {
                GaugeBaseCtrl ctrl = d as GaugeBaseCtrl;
                if (ctrl == null) continue;
                IList<int> indicies;
                // A control survives only if the selection lists its measurement and its
                // Gauge.Index; otherwise it is dropped from MeasureDict, the panel and
                // Group.Gauges.
                if (!dlg.Selected.TryGetValue(ctrl.Measurement, out indicies) || !indicies.Contains(ctrl.Gauge.Index))
                {
                    A2LData.MeasureDict.Remove(new DAQMeasurement(ctrl.Measurement, ctrl.Gauge.Index));
                    pnlGroup.Children.Remove(ctrl);
                    int index = Group.Gauges.FindIndex(j => j == ctrl.Gauge);
                    if (index >= 0) Group.Gauges.RemoveAt(index);
                }
            }

            foreach (KeyValuePair<A2LMEASUREMENT, IList<int>> pair in dlg.Selected)
            {
                foreach (int index in pair.Value)
                {
                    // Matching on name and index means only pairs not already present create a
                    // gauge, so reselecting does not duplicate.
                    ProjectStore.MGauge gauge = Group.Gauges.FirstOrDefault(g => g.A2LRef == pair.Key.Name && g.Index == index);
                    if (gauge == null)
                    {
                        // New gauges are always Text, the only type AddGauge accepts.
                        gauge = new ProjectStore.MGauge(GaugeType.Text, pair.Key, index, 0);

                        Group.Gauges.Add(gauge);
                        A2LData.MeasureDict.Add(new DAQMeasurement(pair.Key, index));
                        AddGauge(pair.Key, gauge);
                    }
                }
            }

            // E.g. 2 gauges before and 0 after gives Modified|Empty; 0 before and 1 after gives
            // Modified|Populated; any other change gives Modified alone.
            GroupState state = GroupState.Modified;
            if (gaugeCount > 0 && Group.Gauges.Count == 0) state |= GroupState.Empty;
            else if (gaugeCount == 0 && Group.Gauges.Count > 0) state |= GroupState.Populated;
            RaiseStateChanged(state);
        }

        /// <summary>
        /// Any type other than Text throws NotSupportedException, including for stored gauges
        /// loaded by the constructor.
        /// </summary>
        private void AddGauge(A2LMEASUREMENT measurement, ProjectStore.MGauge gauge)
        {
            switch (gauge.Type)
            {
                case GaugeType.Text:
                    GaugeTextCtrl txt = new GaugeTextCtrl(this, measurement, gauge);
                    pnlGroup.Children.Add(txt);
                    break;
                default: throw new NotSupportedException(gauge.Type.ToString());
            }
        }

        /// <summary>
        /// Removes one gauge from all three stores; the count can only drop, so the state is
        /// Modified, plus Empty when the last gauge goes.
        /// </summary>
        internal void RemoveGaugeControl(GaugeBaseCtrl ctrl)
        {
            int gaugeCount = Group.Gauges.Count;
            A2LData.MeasureDict.Remove(new DAQMeasurement(ctrl.Measurement, ctrl.Gauge.Index));
            pnlGroup.Children.Remove(ctrl);
            int index = Group.Gauges.FindIndex(j => j == ctrl.Gauge);
            if (index >= 0) Group.Gauges.RemoveAt(index);
            GroupState state = GroupState.Modified;
            if (gaugeCount > 0 && Group.Gauges.Count == 0) state |= GroupState.Empty;
            RaiseStateChanged(state);
        }

        private void miRename_Click(object sender, RoutedEventArgs e)
        {
            DlgGroupRename dlg = new DlgGroupRename(Window.GetWindow(this), Title);
            dlg.Title = (string)((MenuItem)sender).Header;
            if (dlg.ShowDialog() != true) return;
            // An unchanged label raises no event.
            if (Group.Label == dlg.GroupLabel) return;
            Title = dlg.GroupLabel;
            RaiseStateChanged(GroupState.Renamed);
        }

        private void miMoveUpButton_Click(object sender, RoutedEventArgs e)
        {
            // Moving up can make a downward move possible, so MoveDown visibility is refreshed
            // here.
            _sheetCtrl.MoveUpGroup(this);
            RaisePropertyChanged(nameof(VisibilityMoveDown));
        }

        private void miMoveDownButton_Click(object sender, RoutedEventArgs e)
        {
            // Moving down can make an upward move possible, so MoveUp visibility is refreshed
            // here.
            _sheetCtrl.MoveDownGroup(this);
            RaisePropertyChanged(nameof(VisibilityMoveUp));
        }

        private void miClose_Click(object sender, RoutedEventArgs e)
        {
            // Each gauge's measurement is removed from MeasureDict before the sheet removes the
            // group.
            foreach (GaugeBaseCtrl gauge in pnlGroup.Children)
                A2LData.MeasureDict.Remove(new DAQMeasurement(gauge.Measurement, gauge.Gauge.Index));
            _sheetCtrl.RemoveGroup(this);
        }

        /// <summary>
        /// bringToFront moves the control to the end of Children, otherwise to index 0; the control
        /// is removed first because a WPF element can only appear once in a panel.
        /// </summary>
        internal void ReorderGauge(GaugeBaseCtrl ctrl, bool bringToFront)
        {
            if (bringToFront)
            {
                pnlGroup.Children.Remove(ctrl);
                pnlGroup.Children.Add(ctrl);
            }
            else
            {
                pnlGroup.Children.Remove(ctrl);
                pnlGroup.Children.Insert(0, ctrl);
            }
        }

        /// <summary>
        /// Returns a new list of just the gauge children, so callers may change the panel while
        /// iterating it.
        /// </summary>
        internal IList<GaugeBaseCtrl> GetGaugeControls()
        {
            List<GaugeBaseCtrl> list = new List<GaugeBaseCtrl>();
            foreach (object child in pnlGroup.Children)
            {
                GaugeBaseCtrl gaug = child as GaugeBaseCtrl;
                if (gaug != null) list.Add(gaug);
            }
            return list;
        }

        /// <summary>
        /// Copies alarms, label, decimals and maximum width from arg's gauge to every other control
        /// on the same measurement instance.
        /// </summary>
        internal void SyncSiblingGauges(GaugeBaseCtrl arg)
        {
            ProjectStore.MGauge gaugeChange = arg.Gauge;
            foreach (GaugeBaseCtrl gauge in GetGaugeControls())
            {
                // Update gauge sibling. A sibling is any control that isn't the activating
                // control (arg) and has the same measurement.
                if (gauge != arg && gauge.Measurement == arg.Measurement)
                {
                    // A new list is built so that the siblings do not share one Alarms list
                    // instance.
                    gauge.Gauge.Alarms = new List<ProjectStore.AlarmCondition>(gaugeChange.Alarms);
                    gauge.Label = gaugeChange.Label;
                    gauge.DecimalCount = gaugeChange.DecimalCount;
                    gauge.MaximumWidth = gaugeChange.MaxWidth;
                    gauge.ResetWidths();
                }
            }
        }
    }

    /// <summary>
    /// Event argument of <see cref="GroupCtrl.StateChanged"/> event
    /// </summary>
    public sealed class GroupStateChangedEventArgs : EventArgs
    {
        /// <summary>
        /// Set once in the constructor and exposed read-only through State.
        /// </summary>
        readonly GroupState _state;

        internal GroupStateChangedEventArgs(GroupState state)
        {
            _state = state;
        }

        /// <summary>
        /// Group state
        /// </summary>
        public GroupState State { get { return _state; } }
    }
}
