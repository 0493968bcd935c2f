/*
 * Presents the measurements of an A2L database as a checkable tree in a WPF dialog and, on OK,
 * turns the checked leaves into a map from each measurement to the array indices chosen for it.
 * The constructor loads the name display mode and filter options from application settings into a
 * TreeViewMeasData view model, OnContentRendered fills the tree once, and OnClosing writes the
 * options back. Folder nodes (TVChildren) keep their checked and expanded state in the owner's
 * ChangedNodes and SelectedNodes sets, keyed by A2L node. Measurement leaves (TVMeasurement) keep
 * theirs in the owner's SelectedMeasurements.
 */
using bravelia.ASAP2;
using Xceed.Wpf.Toolkit;
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using welsaLix.Common.Comm;
using welsaLix.Common.LoggerCtrls;
// ReSharper disable AsyncVoidEventHandlerMethod

#pragma warning disable 1591

namespace welsaLix.Common
{
    /// <summary> Interaction logic for DlgMeasSelect.xaml</summary>
    public sealed partial class DlgMeasSelect
    {
        #region member variables

        /// <summary>
        /// Keys into the settings object; the constructor unboxes each value to a fixed type, so a
        /// missing or differently typed setting throws when the dialog is created.
        /// </summary>
        private const string SettingNameDisplay = "MeasTreeNameDisplay";
        private const string SettingFilterGroup = "MeasFilterGroup";
        private const string SettingFilterText = "MeasFilterText";
        private const string SettingFilterTextContains = "MeasFilterTextContains";
        private const string SettingFilterCaseSensitive = "MeasFilterTextCaseSensitive";
        private const string SettingFilterUncheckedFolders = "MeasFilterUncheckedFolders";
        private readonly ApplicationSettingsBase settings;
        internal readonly A2LData MeasDatabase;
        private readonly HashSet<A2LMEASUREMENT> preselected;
        private readonly LogByIdMaster logMaster;
        private bool contentRendered;
        private readonly TreeViewMeasData viewModel;
        private readonly GroupCtrl groupCtrl;
        #endregion

        #region ctor

        /// <summary>
        /// Rebuilt by btnOk_Click; if elements 0 and 2 of one array measurement are checked, its
        /// entry holds [0, 2].
        /// </summary>
        public Dictionary<A2LMEASUREMENT, IList<int>> Selected = new Dictionary<A2LMEASUREMENT, IList<int>>();

        /// <summary>
        /// Only options and bindings are set up here; the tree gets no items until
        /// OnContentRendered calls LoadMeasurements.
        /// </summary>
        internal DlgMeasSelect(Window owner, A2LData database, GroupCtrl group, HashSet<A2LMEASUREMENT> preselection, ApplicationSettingsBase appSettings, LogByIdMaster master) : base(owner)
        {
            MeasDatabase = database;
            groupCtrl = group;
            preselected = preselection;
            settings = appSettings;
            logMaster = master;
            viewModel = new TreeViewMeasData(this);
            InitializeComponent();
            Title = this.GetResourceStr(nameof(welsaLix.Common.Properties.Resources.TreeViewValueSet));
            viewModel.NameDisplayMode = (TreeNameDisplay)appSettings[SettingNameDisplay];
            viewModel.Filter = (string)appSettings[SettingFilterText];
            viewModel.FilterGroup = (bool)appSettings[SettingFilterGroup];
            viewModel.FilterTextContains = (bool)appSettings[SettingFilterTextContains];
            viewModel.FilterCaseSensitive = (bool)appSettings[SettingFilterCaseSensitive];
            viewModel.FilterUncheckedFolders = (bool)appSettings[SettingFilterUncheckedFolders];
            DataContext = viewModel;
            treeView.ItemsSource = viewModel.TVItems;
        }

        internal GroupCtrl GroupCtrl => groupCtrl;

        #endregion

        #region method overrides

        /// <summary>
        /// The flag makes loading happen only on the first call, after the window is already
        /// visible.
        /// </summary>
        protected override void OnContentRendered(EventArgs e)
        {
            base.OnContentRendered(e);
            if (contentRendered) return;
            contentRendered = true;
            viewModel.LoadMeasurements(preselected, logMaster);
            if (!string.IsNullOrEmpty(viewModel.Filter))
            {
                // Assigning Text raises tbFilter_TextChanged, which writes the same value back to
                // Filter after its delay; SelectAll makes the first keystroke replace the restored
                // filter.
                tbFilter.Text = viewModel.Filter;
                tbFilter.SelectAll();
            }
            tbFilter.Focus();
            // A null logMaster skips the check, so the warning appears only for a master that
            // exists but is not connected.
            if (logMaster != null && !logMaster.Connected) this.ShowMessageBox(MessageBoxImage.Warning, this.GetResourceStr(nameof(welsaLix.Common.Properties.Resources.DbcRequestUnsuccessful)));
        }

        /// <summary>
        /// Only the in-memory settings object is updated here; nothing in this method calls Save.
        /// </summary>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            settings[SettingNameDisplay] = viewModel.NameDisplayMode;
            settings[SettingFilterText] = viewModel.Filter;
            settings[SettingFilterGroup] = viewModel.FilterGroup;
            settings[SettingFilterTextContains] = viewModel.FilterTextContains;
            settings[SettingFilterCaseSensitive] = viewModel.FilterCaseSensitive;
            settings[SettingFilterUncheckedFolders] = viewModel.FilterUncheckedFolders;
            base.OnClosing(e);
        }

        /// <summary>
        /// Selected is cleared before refilling, so cancelling an earlier run or pressing OK twice
        /// never leaves stale entries.
        /// </summary>
        public override void btnOk_Click(object sender, RoutedEventArgs e)
        {
            base.btnOk_Click(sender, e);
            Selected.Clear();
            foreach (var tvMeasurement in viewModel.SelectedMeasurements)
            {
                var measurement = (A2LMEASUREMENT)tvMeasurement.Node;
                // The first index seen for a measurement creates its list; later indices for the
                // same measurement append to it.
                if (!Selected.TryGetValue(measurement, out var al)) Selected[measurement] = al = new List<int>();
                al.Add(tvMeasurement.Index);
            }
        }

        #endregion

        #region event handlers

        /// <summary>
        /// Space toggles the checkbox of the selected item; for a folder this cascades to all its
        /// descendants through TVChildren.IsChecked.
        /// </summary>
        private void treeView_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Space) return;
            var tvi = e.OriginalSource as TreeViewItem;
            if (tvi?.IsSelected != true) return;
            var vm = (TVBase)tvi.Header;
            vm.IsChecked = !vm.IsChecked;
            e.Handled = true;
        }

        private void btnFilterMenu_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's context menu on a normal click, anchored to the button.
            var fm = ((Button)sender).ContextMenu;
            fm.PlacementTarget = (UIElement)sender;
            fm.IsOpen = true;
        }

        /// <summary>
        /// Each keystroke schedules its own update and reads the box's text only when its 500 ms
        /// delay ends, so a burst of typing applies the final text rather than each intermediate
        /// one.
        /// </summary>
        private async void tbFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            await Task.Delay(500); // Let's not update for sneeze typing & the UI always feeling like its lagging :)
            viewModel.Filter = ((TextBox)e.Source).Text;
        }

        /// <summary>
        /// The menu handlers below only forward to the view model, which owns the selection sets.
        /// </summary>
        private void mnuClearPreselection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ClearPreselection();
        }

        private void mnuResetSelection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ResetSelection(true);
        }

        private void mnuApplySelection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.ApplySelection();
        }

        private void mnuRefreshSelection_Click(object sender, RoutedEventArgs e)
        {
            viewModel.RefreshSelectedNodes();
        }

        private void mnuSelectChecked_Click(object sender, RoutedEventArgs e)
        {
            viewModel.SelectCheckedNodes();
        }

        #endregion
    }

    #region view models

    internal abstract partial class TVBase : ViewModelBase
    {
        /// <summary>
        /// Thirteen images: pairs for function, group, in, out, loc and ref nodes (even index
        /// without, odd index with a selected descendant), and the last for measurement leaves.
        /// </summary>
        internal static readonly BitmapImage[] Icons;
        /// <summary>
        /// The shared view model whose sets hold the checked, expanded and selected state for every
        /// node.
        /// </summary>
        protected internal readonly TreeViewMeasData Owner;
        private readonly A2LNODE node;

        /// <summary>
        /// Each URI is built from the field name, the array position and a resource name.
        /// </summary>
        static TVBase()
        {
            Assembly m = Assembly.GetExecutingAssembly();
            Icons = new[]
                 {
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[0]_" + Resource.Properties.Resources.MeasData))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[1]_" + Resource.Properties.Resources.Param_Type_Map))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[2]_" + Resource.Properties.Resources.ChAxis))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[3]_" + Resource.Properties.Resources.Inputs))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[4]_" + Resource.Properties.Resources.Param_Type_Map))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[5]_" + Resource.Properties.Resources.Param_Type_Value))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[6]_" + Resource.Properties.Resources.Page_Type_ByFunction))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[7]_" + Resource.Properties.Resources.Param_Type_Map))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[8]_" + Resource.Properties.Resources.Param_Type_Value))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[9]_" + Resource.Properties.Resources.Param_Type_Curve))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[10]_" + Resource.Properties.Resources.Merge))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[11]_" + Resource.Properties.Resources.CriticalMotor))),
                     new BitmapImage(new Uri(m.GetResourceUri(nameof(Icons) + "[12]_" + Resource.Properties.Resources.MeasData)))
                 };
        }

        public TVBase(A2LNODE a2lNode, TreeViewMeasData owner)
        {
            node = a2lNode;
            Owner = owner;
        }

        #region properties

        protected internal A2LNODE Node => node;
        public string Name => Node.Name;

        /// <summary> Get a view control value prepared to view</summary>
        public string DisplayName
        {
            // With name N and description D, Long gives D, Short_Long gives "N (D)", and an empty
            // description falls back to N; any other mode returns N.
            get
            {
                var name = Node.Name;
                switch (Owner.NameDisplayMode)
                {
                    case TreeNameDisplay.Long:
                        var long_ = Description;
                        name = string.IsNullOrEmpty(long_) ? name : long_;
                        break;

                    case TreeNameDisplay.Short_Long:
                        var short_long = Description;
                        name = string.IsNullOrEmpty(short_long) ? name : Node.Name + " (" + short_long + ")";
                        break;
                }
                return name;
            }
        }

        public abstract string Description { get; }

        public abstract bool IsChecked { get; set; }

        /// <summary>
        /// TVMeasurement overrides GetToolTip to prefer its description and annotation text.
        /// </summary>
        public string ToolTip => GetToolTip(); // ReSharper disable SuggestBaseTypeForParameter

        public BitmapImage Icon
        {
            get
            {
                // Any node that is not a measurement is cast to TVChildren, so it must be a folder
                // view model; a type not in the switch gets no icon.
                BitmapImage r = null;
                if (Node.Type == A2LType.tmeasurement)
                    r = Icons[Icons.Length - 1];
                else
                {
                    // Example: a group with a selected descendant gives s = 1 and icon 2 + 1 = 3.
                    var s = Owner.HasSelectedDescendant((TVChildren)this) ? 1 : 0;
                    switch (Node.Type)
                    {
                        case A2LType.tfunction:
                            r = Icons[s];
                            break;

                        case A2LType.tgroup:
                            r = Icons[2 + s];
                            break;

                        case A2LType.tin_measurement:
                            r = Icons[4 + s];
                            break;

                        case A2LType.tout_measurement:
                            r = Icons[6 + s];
                            break;

                        case A2LType.tloc_measurement:
                            r = Icons[8 + s];
                            break;

                        case A2LType.tref_measurement:
                            r = Icons[10 + s];
                            break;
                    }
                }

                return r;
            }
        } // ReSharper restore SuggestBaseTypeForParameter

        /// <summary>
        /// Leaves are never expanded and ignore writes; TVChildren replaces both.
        /// </summary>
        public virtual bool IsExpanded { get => false; set {} } // ReSharper disable once ValueParameterNotUsed
        public virtual bool IsReadOnly => false;

        #endregion
    }

    internal abstract class TVChildren : TVBase
    {
        /// <summary>
        /// Child view models; the IsChecked setter on a folder walks this list recursively.
        /// </summary>
        private readonly List<TVBase> children = new List<TVBase>();

        public TVChildren(A2LNODE node, TreeViewMeasData data) : base(node, data) { }
        public List<TVBase> Children => children;

        #region properties

        public sealed override bool IsChecked
        {
            // State is keyed by the A2L node, so two view models for the same node share one
            // checked flag.
            get => Owner.ChangedNodes.Contains(Node);
            set
            {
                // This node is updated first, then each child, whose own setter recurses;
                // measurement leaves route through SetMeasurementSelected.
                SetNodeChecked(value);
                foreach (var vm in Children) vm.IsChecked = value;
                OnPropertyChanged(nameof(IsChecked));
                // DisplayName is raised as well so bindings on it refresh together with the
                // checkbox.
                OnPropertyChanged(nameof(DisplayName));
            }
        }

        public sealed override bool IsExpanded
        {
            // Expansion is stored in SelectedNodes by A2L node, so it is shared by every view
            // model of that node.
            get => Owner.SelectedNodes.Contains(Node);

            set
            {
                if (value) Owner.SelectedNodes.Add(Node);
                else Owner.SelectedNodes.Remove(Node);
                OnPropertyChanged(nameof(IsExpanded));
            }
        }

        #endregion

        /// <summary>
        /// Changes only this node's entry, without cascading to children or raising change
        /// notifications.
        /// </summary>
        internal void SetNodeChecked(bool isChecked) {
            if (isChecked) Owner.ChangedNodes.Add(Node);
            else Owner.ChangedNodes.Remove(Node); }
    }

    internal sealed class TVFunction : TVChildren
    {
        public TVFunction(A2LREFBASE node, TreeViewMeasData data, TVBase parent = null) : base(node, data) { }

        public override string Description
        {
            get
            {
                // An empty description is returned as null.
                var s = ((A2LREFBASE)Node).Description;
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }
    }

    internal sealed class TVSubFunction : TVChildren
    {
        public TVSubFunction(A2LREFERENCE node, TreeViewMeasData data) : base(node, data) { }
        /// <summary>
        /// Sub-functions never have a description, so DisplayName always shows the plain name.
        /// </summary>
        public override string Description => null;
    }

    internal sealed class TVMeasurement : TVBase
    {
        /// <summary>
        /// Position of this leaf within the measurement's array; btnOk_Click groups it under the
        /// measurement.
        /// </summary>
        private readonly int index;

        private string toolTip;

        public TVMeasurement(A2LMEASUREMENT node, int index, TreeViewMeasData data) : base(node, data)
        {
            // The tooltip text is read once here, not on each hover.
            toolTip = ((IA2LDescription)node).getDescriptionAndAnnotation(false);
            this.index = index;
        }

        public override string Description
        {
            get
            {
                var s = ((A2LMEASUREMENT)Node).Description;
                return string.IsNullOrEmpty(s) ? null : s;
            }
        }

        public int Index => index;

        public override bool IsChecked
        {
            // Membership is tested for this view model instance, unlike folders, which test by A2L
            // node.
            get => Owner.SelectedMeasurements.Contains(this);

            set
            {
                Owner.SetMeasurementSelected(this, value);
                OnPropertyChanged(nameof(IsChecked));
            }
        }

        public string TreeViewRenderName
        {
            get
            {
                var n = ((A2LMEASUREMENT)Node).getArraySize();
                // For a scalar (n = 1) the plain name is shown; for Index 2 of a 4-element array
                // the format receives 3 and 4, so numbering is 1-based.
                return n == 1 ? DisplayName : string.Format(Resource.Properties.Resources.Array_format_MeasSel, DisplayName, Index + 1, n);
            }
        }

        /// <summary>
        /// Falls back to the base tooltip when the measurement has no description or annotation
        /// text.
        /// </summary>
        protected internal override string GetToolTip() =>
            !string.IsNullOrEmpty(toolTip) ? toolTip : base.GetToolTip();
    }
    #endregion
}
