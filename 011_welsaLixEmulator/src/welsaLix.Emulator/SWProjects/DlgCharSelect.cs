/*
 * Hosts a modal dialog for picking calibration characteristics from an A2L database through a tree
 * of functions, sub-functions and characteristics. The dialog builds a TreeViewCharData from the
 * incoming selection, binds its items to the tree, and drives its filter text, filter types and
 * bulk actions from menu and key handlers. The node view models store no check or expansion flags
 * of their own: they read and write sets held by that shared TreeViewCharData. On OK the checked
 * characteristics are copied into Selected, and on closing the display and filter options are
 * written to application settings.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using welsaLix.Common;
using welsaLix.Common.LoggerCtrls;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using Xceed.Wpf.Toolkit;

namespace welsaLix.Emulator
{
    public sealed partial class DlgCharSelect : ModalDialogBase
    {
        /// <summary>
        /// Result of the dialog, filled only when OK is pressed; the tree is built from the
        /// constructor's selected argument, not from this set.
        /// </summary>
        public HashSet<A2LCHARACTERISTIC> Selected = new HashSet<A2LCHARACTERISTIC>();
        internal readonly A2LData A2lDatabase;
        private readonly TreeViewCharData _treeViewCharData;
        private readonly GroupCtrl _groupCtrl;

        /// <summary>
        /// InitializeComponent must run before the named controls are touched, and the tree data
        /// must be rebuilt from the caller's selection before its filter and items are copied into
        /// those controls.
        /// </summary>
        internal DlgCharSelect(Window owner, A2LData a2lData, HashSet<A2LCHARACTERISTIC> selected) : base(owner)
        {
            A2lDatabase = a2lData;

            InitializeComponent();

            _treeViewCharData = new TreeViewCharData(this);
            TreeViewCharData.Rebuild(selected);
            // A filter kept from an earlier session is shown preselected, so typing replaces it.
            if (!string.IsNullOrEmpty(TreeViewCharData.Filter))
            {
                tbFilter.Text = TreeViewCharData.Filter;
                tbFilter.SelectAll();
            }
            tbFilter.Focus();

            Title = this.GetResourceStr("SelChar_Title");
            DataContext = TreeViewCharData;

            treeView.ItemsSource = TreeViewCharData.TVItems;

            // Each filter-type menu item is checked when its flag bit is set in FilterType; for
            // example, FilterType = VALUE|MAP checks only the Value and Map items.
            miFTValue.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.VALUE) > CHAR_TYPE.NONE;
            miFTAscii.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.ASCII) > CHAR_TYPE.NONE;
            miFTValBlk.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.VAL_BLK) > CHAR_TYPE.NONE;
            miFTCurve.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.CURVE) > CHAR_TYPE.NONE;
            miFTMap.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.MAP) > CHAR_TYPE.NONE;
            miFTCuboid.IsChecked = (TreeViewCharData.FilterType & CHAR_TYPE.CUBOID) > CHAR_TYPE.NONE;
        }

        private TreeViewCharData TreeViewCharData => _treeViewCharData;

        internal GroupCtrl GroupCtrl => _groupCtrl;

        /// <summary>
        /// Occurs when the window is about to close.
        /// </summary>
        /// <param name="e">Cancel event arguments.</param>
        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // Runs on any close, whether or not OK was pressed, so the name display and filter
            // options carry over to the next opening even when the selection is discarded.
            Settings.Default.TreeNameDisplay = TreeViewCharData.nameDisplay;
            Settings.Default.MeasFilterText = TreeViewCharData.Filter;
            Settings.Default.FilterGroup = TreeViewCharData.FilterGroup;
            Settings.Default.FilterTextContains = TreeViewCharData.FilterTextContains;
            Settings.Default.FilterTextCaseSensitive = TreeViewCharData.FilterCaseSensitive;
            Settings.Default.FilterUncheckedFolders = TreeViewCharData.FilterUncheckedFolders;

            base.OnClosing(e);
        }

        public override void btnOk_Click(object sender, RoutedEventArgs e)
        {
            base.btnOk_Click(sender, e);

            // Clearing first makes Selected match exactly the characteristics checked at OK time;
            // nothing from before survives.
            Selected.Clear();
            foreach (TVCharacteristic item in TreeViewCharData.checkedCharacteristics)
            {
                // A TVCharacteristic's Node is the A2LCHARACTERISTIC passed to its constructor and
                // is never reassigned, so this cast holds.
                Selected.Add((A2LCHARACTERISTIC) item.Node);
            }
        }

        private void trvStructure_KeyDown(object sender, KeyEventArgs e)
        {
            // Space toggles the check of the selected tree item; the header is the bound view
            // model, so the toggle goes through its IsChecked setter and any cascade it performs.
            if (e.Key != Key.Space) return;
            if (!(e.OriginalSource is TreeViewItem item) || !(item.IsSelected)) return;
            var tvModel = (TVBase)item.Header;
            tvModel.IsChecked = !tvModel.IsChecked;
            // Marking the event handled stops the space key from reaching further handlers on the
            // route.
            e.Handled = true;
        }

        private void btnFilter_Click(object sender, RoutedEventArgs e)
        {
            // Opens the button's own context menu on a normal click, anchored to the button.
            var btn = sender as Button;
            var cm = btn.ContextMenu;
            cm.PlacementTarget = sender as UIElement;
            cm.IsOpen = true;
        }

        private async void tbFilter_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Every keystroke starts its own 500 ms wait and then reads the box's text as it is at
            // that moment, so a quick burst of typing ends with several assignments of the same
            // final text rather than one per intermediate value.
            await Task.Delay(500);
            TreeViewCharData.Filter = ((TextBox)e.Source).Text;
        }

        private void select_All_Click(object sender, RoutedEventArgs e)
        {
            TreeViewCharData.PruneNonSelectableNodes();
        }

        private void deselect_All_Click(object sender, RoutedEventArgs e)
        {
            TreeViewCharData.RefreshCheckStates();
        }

        private void invert_Select_Click(object sender, RoutedEventArgs e)
        {
            TreeViewCharData.SelectFunctionsWithChecked();
        }

        private void expand_All_Click(object sender, RoutedEventArgs e)
        {
            TreeViewCharData.SelectAllFunctions();
        }

        private void FilterTypeMenuClick(object sender, RoutedEventArgs e)
        {
            var mi = (MenuItem)e.Source;
            // The menu item's Tag holds a CHAR_TYPE member name, and Enum.Parse throws if it does
            // not match one. The bit is then set or cleared to follow the item's new check state;
            // for example, unchecking MAP turns VALUE|MAP into VALUE.
            var ct = (CHAR_TYPE)Enum.Parse(typeof(CHAR_TYPE), (string)mi.Tag);
            if (mi.IsChecked) TreeViewCharData.FilterType |= ct;
            else TreeViewCharData.FilterType &= ~ct;
        }

    }

    internal abstract partial class TVBase : ViewModelBase
    {
        /// <summary>
        /// Shared tree state; nodes look up their check and expansion state here rather than
        /// storing it.
        /// </summary>
        protected internal readonly TreeViewCharData TreeData;
        private readonly A2LNODE _node;

        public TVBase(A2LNODE node, TreeViewCharData dims)
        {
            _node = node;
            TreeData = dims;
        }
        protected internal A2LNODE Node => _node;

        public string Name => Node.Name;
        public abstract string Description { get; }
        /// <summary>
        /// Picks the label by nameDisplay and falls back to the bare name whenever the description
        /// is empty. For name "X" and description "Y", Description gives "Y", NameDescription gives
        /// "X [Y]", and any other mode gives "X".
        /// </summary>
        public string DisplayName
        {
            get
            {
                var name = Node.Name;
                switch (TreeData.nameDisplay)
                {
                    case TreeNameDisplay.Description:
                        var desc = Description;
                        name = string.IsNullOrEmpty(desc) ? name : desc;
                        break;
                    case TreeNameDisplay.NameDescription:
                        desc = Description;
                        name = string.IsNullOrEmpty(desc) ? name : $"{Node.Name} [{desc}]";
                        break;
                }
                return name;
            }
        }
        public string ToolTip => GetToolTip();
        public System.Windows.Media.Imaging.BitmapImage Icon
        {
            get
            {
                // Only reference and function nodes switch icon variant: when HasCheckedReference
                // is true for this node, 1 instead of 0 is passed to the icon lookup.
                var rot = 0;
                switch (Node)
                {
                    case A2LREFERENCE _:
                    case A2LREFBASE _:
                        if (TreeData.HasCheckedReference((TVChildren)this)) rot = 1;
                        break;
                }
                return EmulatorData.GetTypeIcon(Node, rot);
            }
        }
        public abstract bool IsChecked { get; set; }
        /// <summary>
        /// Leaf nodes report as never expanded, and setting expansion on them is ignored.
        /// </summary>
        public virtual bool IsExpanded { get => false; set { } }
        public virtual bool IsReadOnly => false;
    }

    internal abstract class TVChildren : TVBase
    {
        private readonly List<TVBase> _children = new List<TVBase>();

        public TVChildren(A2LNODE node, TreeViewCharData dims) : base(node, dims) { }

        public List<TVBase> Children => _children;

        public sealed override bool IsChecked
        {
            // A container's check state is the membership of its A2L node in highlightedNodes, so
            // two tree nodes built over the same A2L node report the same state.
            get => TreeData.highlightedNodes.Contains(Node);
            set
            {
                // Setting a container cascades downward. Its own state is stored first, then every
                // child receives the same value: nested containers recurse, and characteristics
                // end in UpdateCharacteristicChecked. Notifications then refresh the check box,
                // tooltip and icon, because the icon depends on HasCheckedReference.
                SetCheckedState(value);
                foreach (var child in Children)
                {
                    child.IsChecked = value;
                }
                OnPropertyChanged(nameof(IsChecked));
                OnPropertyChanged(nameof(TVCharacteristic.ToolTip));
                OnPropertyChanged(nameof(TVCharacteristic.Icon));
            }
        }
        /// <summary>
        /// Updates only this node's stored state; it does not touch children or raise
        /// notifications.
        /// </summary>
        internal void SetCheckedState(bool value)
        {
            if (value) TreeData.highlightedNodes.Add(Node);
            else TreeData.highlightedNodes.Remove(Node);
        }

        public sealed override bool IsExpanded
        {
            // Expansion is stored as membership of the A2L node in checkedNodes, which is separate
            // from the check state held in highlightedNodes.
            get => TreeData.checkedNodes.Contains(Node);
            set
            {
                if (value) TreeData.checkedNodes.Add(Node);
                else TreeData.checkedNodes.Remove(Node);
                OnPropertyChanged(nameof(TVCharacteristic.IsExpanded));
            }
        }
    }

    internal sealed class TVFunction : TVChildren
    {
        public TVFunction(A2LREFBASE node, TreeViewCharData dims) : base(node, dims) { }
        public override string Description
        {
            get
            {
                var desc = ((A2LREFBASE)Node).Description;
                // An empty description becomes null, so DisplayName falls back to the name.
                return !string.IsNullOrEmpty(desc) ? desc : null;
            }
        }
    }

    internal sealed class TVSubFunction : TVChildren
    {
        public TVSubFunction(A2LREFERENCE node, TreeViewCharData dims) : base(node, dims) { }
        /// <summary>
        /// Sub-functions have no description, so DisplayName shows only their name.
        /// </summary>
        public override string Description => null;
    }

    internal sealed class TVCharacteristic : TVBase
    {
        private readonly string _longIdentifier;

        public TVCharacteristic(A2LCHARACTERISTIC node, TreeViewCharData dims) : base(node, dims)
        {
            // The tooltip text is computed once, at construction.
            _longIdentifier = node.getDescriptionAndAnnotation();
        }
        public override string Description
        {
            get
            {
                var desc = ((A2LCHARACTERISTIC)Node).Description;
                return !string.IsNullOrEmpty(desc) ? desc : null;
            }
        }
        public override bool IsChecked
        {
            // A characteristic's check state is keyed by this view model rather than its A2L node,
            // and every change goes through the tree data.
            get => TreeData.checkedCharacteristics.Contains(this);
            set
            {
                TreeData.UpdateCharacteristicChecked(this, value);
                OnPropertyChanged(nameof(IsChecked));
            }
        }
        public override bool IsReadOnly
        {
            get
            {
                var chr = (A2LCHARACTERISTIC)Node;
                return chr.ReadOnly;
            }
        }
        /// <summary>
        /// Appends dimensions to the display name according to the characteristic type. Value,
        /// ASCII and value-block types show their element count; the others show one axis size per
        /// axis descriptor, read in order. For example, a MAP with axes of 8 and 16 points renders
        /// "Name [8,16]", and a CUBOID with 4, 5 and 6 renders "Name [4,5] [6]". Without an axis
        /// list every size is null and prints as empty, giving "Name [,]".
        /// </summary>
        public string TreeViewRenderName
        {
            get
            {
                var chr = (A2LCHARACTERISTIC)Node;
                var chrtyp = chr.CharType;
                var ai = 0;
                var axs = chr.getNodeList<A2LAXIS_DESCR>();
                switch (chrtyp)
                {
                    case CHAR_TYPE.VALUE:
                    case CHAR_TYPE.ASCII:
                    case CHAR_TYPE.VAL_BLK:
                        return $"{DisplayName} [{chr.NumberOfElements}]";
                    case CHAR_TYPE.CURVE:
                        // A curve reads only the first axis, so ai is not advanced.
                        var xsize = axs?[ai].MaxAxisPoints;
                        return $"{DisplayName} [{xsize}]";
                    case CHAR_TYPE.MAP:
                        xsize = axs?[ai++].MaxAxisPoints;
                        var ysize = axs?[ai++].MaxAxisPoints;
                        return $"{DisplayName} [{xsize},{ysize}]";
                    case CHAR_TYPE.CUBOID:
                        xsize = axs?[ai++].MaxAxisPoints;
                        ysize = axs?[ai++].MaxAxisPoints;
                        var zsize = axs?[ai++].MaxAxisPoints;
                        return $"{DisplayName} [{xsize},{ysize}] [{zsize}]";
                    case CHAR_TYPE.CUBOID4:
                        xsize = axs?[ai++].MaxAxisPoints;
                        ysize = axs?[ai++].MaxAxisPoints;
                        zsize = axs?[ai++].MaxAxisPoints;
                        var y2size = axs?[ai++].MaxAxisPoints;
                        return $"{DisplayName} [{xsize},{ysize}] [{zsize}] [{y2size}]";
                    case CHAR_TYPE.CUBOID5:
                        xsize = axs?[ai++].MaxAxisPoints;
                        ysize = axs?[ai++].MaxAxisPoints;
                        zsize = axs?[ai++].MaxAxisPoints;
                        y2size = axs?[ai++].MaxAxisPoints;
                        var z2size = axs?[ai++].MaxAxisPoints;
                        return $"{DisplayName} [{xsize},{ysize}] [{zsize}] [{y2size}] [{z2size}]";
                    default:
                        return DisplayName;
                }
            }
        }
        protected internal override string GetToolTip()
        {
            // Prefers the description and annotation text and falls back to the base tooltip when
            // it is empty.
            if (!string.IsNullOrEmpty(_longIdentifier)) return _longIdentifier;
            return base.GetToolTip();
        }
    }
}
