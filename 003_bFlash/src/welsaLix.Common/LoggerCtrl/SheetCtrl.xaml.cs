/*
 * A WPF user control that shows one sheet's groups as GroupCtrl children of pnlGroups and keeps
 * the panel's children at the same positions as sheet.Groups, so one index serves both lists. When
 * AddGroups is set, an empty trailing group acts as a placeholder: a fresh one is appended once
 * the last group gets a label, log settings or a gauge, and a group is dropped when it reports an
 * empty name or no gauges. Every group state change is re-raised through StateChanged.
 * UpdateValues reads each gauge's DAQ value from a connected CommMaster and pushes the number and
 * its formatted text to the gauge.
 */
using bravelia.ASAP2;
using bravelia.Comm;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Threading;
using System.Windows.Controls;

namespace welsaLix.Common.LoggerCtrls
{
    public sealed partial class SheetCtrl : UserControl
    {
        readonly A2LData a2lData;
        readonly ApplicationSettingsBase settings;
        readonly ProjectStore.MSheet sheet;

        /// <summary>
        /// Backing delegate for StateChanged, replaced atomically by the event accessors.
        /// </summary>
        private EventHandler<GroupStateChangedEventArgs> stateChanged;

        public SheetCtrl()
        {
            InitializeComponent();
        }

        public SheetCtrl(ApplicationSettingsBase settings, A2LData a2lData, ProjectStore.MSheet sheet)
            : this()
        {
            this.settings = settings;
            this.a2lData = a2lData;
            this.sheet = sheet;
            if (sheet.AddGroups)
            {
                // A placeholder is appended only when there are no groups or the last one has a
                // label, so reopening a sheet whose last group is still an unlabeled placeholder
                // does not add a second one.
                if (sheet.Groups.Count == 0 || !string.IsNullOrEmpty(sheet.Groups[sheet.Groups.Count - 1].Label))
                    sheet.Groups.Add(new ProjectStore.MGroup());
            }
            foreach (ProjectStore.MGroup group in sheet.Groups)
            {
                GroupCtrl childCtrl = new GroupCtrl(this.settings, a2lData, this, group);
                childCtrl.StateChanged += OnGroupStateChanged;
                pnlGroups.Children.Add(childCtrl);
            }
            // Bindings in the XAML resolve against this control's own properties, such as Sheet.
            this.DataContext = this;
        }

        // Properties
        public ProjectStore.MSheet Sheet
        {
            get
            {
                return this.sheet;
            }
        }

        public event EventHandler<GroupStateChangedEventArgs> StateChanged
        {
            // Combine builds a new delegate from the snapshot, and CompareExchange stores it only
            // if the field still holds that snapshot; otherwise the loop retries with the value
            // another thread stored, so concurrent subscriptions are not lost.
            add
            {
                var obj = stateChanged;
                EventHandler<GroupStateChangedEventArgs> handler2;
                do
                {
                    handler2 = obj;
                    var handler = (EventHandler<GroupStateChangedEventArgs>)Delegate.Combine(handler2, value);
                    obj = Interlocked.CompareExchange(ref this.stateChanged, handler, handler2);
                } while (obj != handler2);
            }
            remove
            {
                // Same retry loop as add, using Delegate.Remove.
                var obj = stateChanged;
                EventHandler<GroupStateChangedEventArgs> handler2;
                do
                {
                    handler2 = obj;
                    var handler3 = (EventHandler<GroupStateChangedEventArgs>)Delegate.Remove(handler2, value);
                    obj = Interlocked.CompareExchange(ref this.stateChanged, handler3, handler2);
                } while (obj != handler2);
            }
        }


        // Methods
        private void OnGroupStateChanged(object sender, GroupStateChangedEventArgs e)
        {
            var groupCtrl = (GroupCtrl)sender;

            // should this group be removed?
            if (Sheet.AddGroups && (e.State & (GroupState.EmptyName | GroupState.NoGauges)) > GroupState.None)
            {
                // The mask test passes if either flag is set, so a state with only NoGauges
                // removes the group; data and control are removed together to keep both lists
                // aligned.
                Sheet.Groups.Remove(groupCtrl.Group);
                pnlGroups.Children.Remove(groupCtrl);
                UpdateGroups();
            }
            else if (Sheet.AddGroups && groupCtrl.Group == Sheet.Groups.Last() && (e.State & (GroupState.LabelChanged |
                GroupState.LogSettingsChanged | GroupState.GaugeAdded)) > GroupState.None)
            {
                // can only happen with last group
                groupCtrl.Title = Sheet.NameGroups ? string.Format("Group #{0}", Sheet.Groups.Count + 1) : null;
                // The former placeholder keeps its place, and a fresh empty group with its
                // control, wired to this same handler, becomes the new placeholder.
                var mGroup = new ProjectStore.MGroup();
                Sheet.Groups.Add(mGroup);

                groupCtrl = new GroupCtrl(settings, a2lData, this, mGroup);
                groupCtrl.StateChanged += OnGroupStateChanged;
                pnlGroups.Children.Add(groupCtrl);
                UpdateGroups();
            }

            // Every group state change is forwarded, whether or not a group was removed or
            // appended above.
            stateChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Collects gauges of all groups in panel order; a non-null filterGroupCtrl leaves out that
        /// one group.
        /// </summary>
        public IList<GaugeBaseCtrl> GetGaugeCtrls(GroupCtrl filterGroupCtrl = null)
        {
            var list = new List<GaugeBaseCtrl>();
            foreach (GroupCtrl ctrl in this.pnlGroups.Children)
            {
                if ((filterGroupCtrl == null) || (filterGroupCtrl != ctrl))
                {
                    list.AddRange(ctrl.GetGaugeControls());
                }
            }
            return list;
        }

        public void UpdateValues(CommMaster master)
        {
            foreach (GaugeBaseCtrl control in this.GetGaugeCtrls(null))
            {
                // Without a connected master each gauge gets 0.0 and null text.
                double num = 0.0;
                string str = null;
                if ((master != null) && master.Connected)
                {
                    master.getDAQPhysValue(control.Measurement, control.Gauge.Index, 0, out num);
                    // The cast requires the measurement to be an A2LCONVERSION_REF; its compu
                    // method and the gauge's decimal count shape the text.
                    str = A2LCONVERSION_REF.toStringValue(num, ValueObjectFormat.DecValue, control.Measurement.DataType, ((A2LCONVERSION_REF)control.Measurement).RefCompuMethod, control.GetDecimalCount());
                }
                control.UpdateValue(num, str);
            }
        }

        private void UpdateGroups()
        {
            // Positions shift after any insert, remove or move, so the move-up and move-down
            // visibility is refreshed on every group, not just the one that moved.
            foreach (GroupCtrl groupCtrl in pnlGroups.Children)
            {
                groupCtrl.RaisePropertyChanged(nameof(GroupCtrl.VisibilityMoveUp));
                groupCtrl.RaisePropertyChanged(nameof(GroupCtrl.VisibilityMoveDown));
            }
        }

        public void MoveUpGroup(GroupCtrl groupCtrl)
        {
            // The index found in Sheet.Groups is also used for pnlGroups, relying on both lists
            // matching; for example, a group at 2 is reinserted at 1, swapping with its upper
            // neighbour.
            int index = Sheet.Groups.IndexOf(groupCtrl.Group);
            if (index < 0)
                return;
            // remove and replace above
            Sheet.Groups.RemoveAt(index);
            pnlGroups.Children.RemoveAt(index);
            Sheet.Groups.Insert(index - 1, groupCtrl.Group);
            pnlGroups.Children.Insert(index - 1, groupCtrl);
            UpdateGroups();
        }

        internal void MoveDownGroup(GroupCtrl groupCtrl)
        {
            // Mirror of MoveUpGroup: a group at 1 is reinserted at 2, swapping with its lower
            // neighbour.
            int index = Sheet.Groups.IndexOf(groupCtrl.Group);
            if (index < 0)
                return;
            // remove and replace below
            Sheet.Groups.RemoveAt(index);
            pnlGroups.Children.RemoveAt(index);
            Sheet.Groups.Insert(index + 1, groupCtrl.Group);
            pnlGroups.Children.Insert(index + 1, groupCtrl);
            UpdateGroups();
        }

        internal void RemoveGroup(GroupCtrl groupCtrl)
        {
            Sheet.Groups.Remove(groupCtrl.Group);
            pnlGroups.Children.Remove(groupCtrl);
            UpdateGroups();

            // update state of this control
            var state = GroupState.EmptyName | GroupState.NoGauges;
            // The raised state always has EmptyName and NoGauges; LogSettingsChanged is added when
            // the removed group still held gauges. It goes straight to stateChanged, so the
            // placeholder logic in OnGroupStateChanged does not run.
            if (groupCtrl.Group.Gauges.Count > 0)
                state = state | GroupState.LogSettingsChanged;
            stateChanged?.Invoke(this, new GroupStateChangedEventArgs(state));
        }
    }
}
