/*
 * Builds and filters the characteristic selection tree for the owning dialog. Rebuild takes each
 * writable characteristic of the A2L project and places it under a function/subfunction pair for
 * every reference that names it, or at top level when no reference does. The unfiltered result
 * stays in root. ApplyFilter rebuilds the bound TVItems collection from root with fresh folder
 * copies whenever a filter, sort or display-mode property changes. Characteristic items are shared
 * between root and those copies, while check state lives in checkedCharacteristics and
 * checkedNodes, so folder check marks are recomputed from those sets instead of being kept in the
 * tree.
 */
using bravelia.ASAP2;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using welsaLix.Common;
using welsaLix.Emulator.Properties;

namespace welsaLix.Emulator
{
    /// <summary>
    /// Provides a tree view data model for the welsaLix.Emulator projekt.
    /// </summary>
    internal sealed class TreeViewCharData : ViewModelBase
    {
        /// <summary>
        /// Starting display mode, read from settings; Rebuild uses it to choose between filtering
        /// directly and going through a sorting DisplayName setter.
        /// </summary>
        internal TreeNameDisplay nameDisplay = Settings.Default.TreeNameDisplay;

        /// <summary>
        /// Used in place of a stored filter type of zero.
        /// </summary>
        private const CHAR_TYPE idChar = (CHAR_TYPE)63;
        private readonly DlgCharSelect dlg;
        private string sFilter = string.Empty;
        private bool bFilterGroup = Settings.Default.FilterGroup;
        private bool bFilterTextContains = Settings.Default.FilterTextContains;
        private bool bFilterTextCaseSensitive = Settings.Default.FilterTextCaseSensitive;
        private bool bFilterUncheckedFolders = Settings.Default.FilterUncheckedFolders;
        private bool bShowEditableOnly = Settings.Default.ShowEditableOnly;
        private CHAR_TYPE eFilterType = Settings.Default.FilterType;
        /// <summary>
        /// Count of writable characteristics found by Rebuild; it is the total shown in
        /// SelectedItemsText.
        /// </summary>
        private int iTotalCount;
        /// <summary>
        /// Unfiltered tree holding TVFunction and top-level TVCharacteristic items in the order
        /// Rebuild met them, until Sort reorders it.
        /// </summary>
        private readonly List<TVBase> root = new List<TVBase>();
        /// <summary>
        /// Folder nodes chosen by the select-function commands, kept apart from the checked
        /// characteristics.
        /// </summary>
        internal readonly HashSet<A2LNODE> checkedNodes = new HashSet<A2LNODE>();
        /// <summary>
        /// Filtered view exposed through TVItems; ApplyFilter clears and refills this same instance
        /// rather than replacing it.
        /// </summary>
        private ObservableCollection<TVBase> tvItems = new ObservableCollection<TVBase>();
        /// <summary>
        /// Single source of characteristic check state; IsFullyChecked derives every folder check
        /// mark from it.
        /// </summary>
        internal readonly HashSet<TVCharacteristic> checkedCharacteristics = new HashSet<TVCharacteristic>();
        /// <summary>
        /// Folders whose stored checked state RefreshCheckStates resets.
        /// </summary>
        internal readonly HashSet<A2LNODE> highlightedNodes = new HashSet<A2LNODE>();
        private Visibility eDisplayNameSwitchVisibility;

        #region construction

        /// <summary>
        /// Initialize a new instance of the <see cref="TreeViewCharData"/> class.
        /// </summary>
        public TreeViewCharData(DlgCharSelect _dlg)
        {
            dlg = _dlg;
            eFilterType = Settings.Default.FilterType;
            // A stored zero would disable the type filter, because IsFilteredOut only tests the
            // mask when eFilterType > 0, so idChar is used instead.
            if (eFilterType == 0)
                eFilterType = idChar;
        }

        /// <summary>
        /// Load the tree data.
        /// </summary>
        public void Rebuild(HashSet<A2LCHARACTERISTIC> _preselect)
        {
            // All state is reset so a repeated Rebuild carries no items over; _preselect then
            // refills the checked set.
            checkedNodes.Clear();
            checkedCharacteristics.Clear();
            root.Clear();
            tvItems.Clear();
            iTotalCount = 0;

            var project = dlg.A2lDatabase.Project;

            var references = new Dictionary<string, IList<A2LREFERENCE>>();
            // Maps each characteristic name to the references that list it, looked up below by
            // ch.Name.
            CollectReferences(dlg.A2lDatabase.Project, references);

            // These maps give each reference exactly one TVSubFunction and each reference parent
            // exactly one TVFunction, however many characteristics share them.
            var subfunctions = new Dictionary<A2LNODE, TVSubFunction>();
            var functions = new Dictionary<A2LNODE, TVFunction>();

            foreach (var ch in project.CharDict.Values)
            {
                if (ch.Type != A2LType.A2L_TYPE_CHARACTERISTIC)
                    continue;

                var c = new TVCharacteristic((A2LCHARACTERISTIC)ch, this);

                var seg = ch.getMemorySegment();
                // Unmapped or read-only characteristics are neither counted nor placed in the
                // tree, and the continue also skips the preselect check below.
                if (seg == null || seg.IsReadOnly) continue;   // only writeable characteristics

                ++iTotalCount;

                IList<A2LREFERENCE> backrefs;
                // Characteristics that no reference names go to the top level.
                if (!references.TryGetValue(ch.Name, out backrefs))
                    root.Add(c);
                else
                {
                    // A characteristic named by several references is added to each of their
                    // subfunctions as the same TVCharacteristic instance, so checking it in one
                    // folder checks it in all of them.
                    foreach (var r in backrefs)
                    {
                        if (!subfunctions.TryGetValue(r, out var tvsub))
                        {
                            tvsub = subfunctions[r] = new TVSubFunction((A2LREFERENCE)r, this);
                            // A function enters root only when its first subfunction is created,
                            // so root order follows the first appearance of each function.
                            if (!functions.TryGetValue(r.Parent, out var tvfun))
                            {
                                tvfun = functions[r.Parent] = new TVFunction((A2LREFBASE)r.Parent, this);
                                root.Add(tvfun);
                            }
                            tvfun.Children.Add(tvsub);
                        }
                        tvsub.Children.Add(c);
                    }
                }

                if (_preselect.Contains((A2LCHARACTERISTIC)ch))
                    checkedCharacteristics.Add(c);
            }

            // Short mode filters without sorting; the other modes go through a DisplayName setter,
            // whose Sort call also applies the filter.
            if (nameDisplay == TreeNameDisplay.Short)
            {
                OnPropertyChanged(nameof(DisplayNameLong));
                ApplyFilter();
            }
            else
            {
                // The branch taken depends on the stored setting, not on nameDisplay.
                if (Settings.Default.TreeNameDisplay == 0)
                    DisplayNameLong = true;
                else if (Settings.Default.TreeNameDisplay == TreeNameDisplay.ShortLong)
                    DisplayNameShortLong = true;
            }
        }

        /// <summary>
        /// Removes function and group nodes from the checked nodes.
        /// </summary>
        public void PruneNonSelectableNodes()
        {
            // ToList works on a copy because removing from a HashSet while enumerating it throws.
            foreach (var n in checkedNodes.ToList())
            {
                var t = n.Type;
                if (t == A2LType.A2L_TYPE_GROUP
                    || t == A2LType.A2L_TYPE_FUNCTION)
                {
                    checkedNodes.Remove(n);
                }
            }
            ApplyFilter();
        }

        /// <summary>
        /// Adds all visible functions and their subfunctions to the checked nodes.
        /// </summary>
        public void SelectAllFunctions()
        {
            // Only visible items are walked, and ApplyFilter's folder copies hold only surviving
            // subfunctions, so subfunctions hidden by the filter are not added.
            foreach (var function in tvItems)
            {
                if (function is TVFunction fun)
                {
                    checkedNodes.Add(function.Node);
                    foreach (var sub in fun.Children)
                        checkedNodes.Add(sub.Node);
                }
            }
            ApplyFilter();
        }

        /// <summary>
        /// Adds the visible functions and subfunctions holding checked values to the checked nodes.
        /// </summary>
        public void SelectFunctionsWithChecked()
        {
            // Tracks whether any visible subfunction has a checked child, so the tree is
            // refiltered, with its wait cursor, only in that case.
            bool bChange = false;
            foreach (var function in tvItems)
            {
                if (function is TVFunction fun)
                {
                    foreach (TVChildren sub in fun.Children.Cast<TVChildren>())
                    {
                        if (sub.Children.Any(c => checkedCharacteristics.Contains(c)))
                        {
                            checkedNodes.Add(sub.Node);
                            checkedNodes.Add(fun.Node);
                            bChange = true;
                        }
                    }
                }
            }
            if (bChange)
                ApplyFilter();
        }

        #region filter

        /// <summary>
        /// Filter text.
        /// </summary>
        public string Filter
        {
            get { return sFilter; }
            set
            {
                // Assigning the same text returns early instead of rebuilding the tree.
                if (sFilter == value)
                    return;
                sFilter = value;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Flag that indicates whether group text is filtered or not.
        /// </summary>
        public bool FilterGroup
        {
            get { return bFilterGroup; }
            set
            {
                if (bFilterGroup == value)
                    return;
                bFilterGroup = value;
                // FilterWatermark is computed from FilterGroup, so its binding must be told to
                // re-read it.
                OnPropertyChanged(nameof(FilterWatermark));
                ApplyFilter();
            }
        }

        /// <summary>
        /// Flag that indicates whether the filter text must be contained in an item or must be the beginning.
        /// </summary>
        public bool FilterTextContains
        {
            get { return bFilterTextContains; }
            set
            {
                // The tree is refiltered only when SetValue returns true.
                if (!SetValue(nameof(FilterTextContains), ref bFilterTextContains, value, false))
                    return;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Flag that indicates whether the filter text must be evaluated case sensitive or not.
        /// </summary>
        public bool FilterCaseSensitive
        {
            get { return bFilterTextCaseSensitive; }
            set
            {
                if (!SetValue(nameof(FilterCaseSensitive), ref bFilterTextCaseSensitive, value, false))
                    return;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Flag that indicates whether the filter hides also unchecked tree folders.
        /// </summary>
        public bool FilterUncheckedFolders
        {
            get { return bFilterUncheckedFolders; }
            set
            {
                if (!SetValue(nameof(FilterUncheckedFolders), ref bFilterUncheckedFolders, value, false))
                    return;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Gets whether the short/long display mode switch should be shown.
        /// </summary>
        public Visibility DisplayNameSwitchVisibility
        {
            get { return eDisplayNameSwitchVisibility; }
            private set { eDisplayNameSwitchVisibility = value; }
        }

        /// <summary>
        /// Gets or sets display mode to long name.
        /// </summary>
        public bool DisplayNameLong
        {
            get { return nameDisplay == TreeNameDisplay.Long; }
            set
            {
                // These three setters act like radio buttons: assigning false is ignored,
                // assigning true switches the mode, and all three properties are raised so the
                // other two clear.
                if (!value)
                    return;
                nameDisplay = TreeNameDisplay.Long;
                // Sort is needed because CompareNodes orders by DisplayName, which depends on the
                // mode; Sort also refilters.
                Sort();
                OnPropertyChanged(nameof(DisplayNameLong));
                OnPropertyChanged(nameof(DisplayNameShort));
                OnPropertyChanged(nameof(DisplayNameShortLong));
            }
        }

        /// <summary>
        /// Gets or sets display mode to short name.
        /// </summary>
        public bool DisplayNameShort
        {
            get { return nameDisplay == TreeNameDisplay.Short; }
            set
            {
                if (!value)
                    return;
                nameDisplay = TreeNameDisplay.Short;
                Sort();
                OnPropertyChanged(nameof(DisplayNameLong));
                OnPropertyChanged(nameof(DisplayNameShort));
                OnPropertyChanged(nameof(DisplayNameShortLong));
            }
        }

        /// <summary>
        /// Gets or sets display mode to short and long name.
        /// </summary>
        public bool DisplayNameShortLong
        {
            get { return nameDisplay == TreeNameDisplay.ShortLong; }
            set
            {
                if (!value)
                    return;
                nameDisplay = TreeNameDisplay.ShortLong;
                Sort();
                OnPropertyChanged(nameof(DisplayNameLong));
                OnPropertyChanged(nameof(DisplayNameShort));
                OnPropertyChanged(nameof(DisplayNameShortLong));
            }
        }

        /// <summary>
        /// Gets the filter watermark.
        /// </summary>
        public string FilterWatermark
            => FilterGroup
                ? dlg.GetResourceStr("TRItemFilterWatermarkChildren")
                : dlg.GetResourceStr("TRItemFilterWatermark");

        /// <summary>
        /// Gets or sets the value char type filter.
        /// </summary>
        public CHAR_TYPE FilterType
        {
            get { return eFilterType; }
            set
            {
                if (!SetValue(nameof(FilterType), ref eFilterType, value, false))
                    return;
                // Unlike the text filter flags above, the type filter is written back to
                // Settings.Default.
                Settings.Default.FilterType = value;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Gets the text showing the number of selected values and the total value count.
        /// </summary>
        public string SelectedItemsText => String.Format(
            dlg.GetResourceStr("TVNameCharSigCount"), checkedCharacteristics.Count, iTotalCount);

        /// <summary>
        /// Flag that determines if read-only values are hidden or not.
        /// </summary>
        public bool ShowEditableOnly
        {
            get { return bShowEditableOnly; }
            set
            {
                if (!SetValue(nameof(ShowEditableOnly), ref bShowEditableOnly, value, false))
                    return;
                // Persisted like FilterType, then refiltered.
                Settings.Default.ShowEditableOnly = value;
                ApplyFilter();
            }
        }

        /// <summary>
        /// Determines whether an item is hidden by the current filter settings.
        /// </summary>
        private bool IsFilteredOut(TVBase _item)
        {
            // Both choices compare ordinally; only the case handling differs.
            var comparison = bFilterTextCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
            // The editable and type checks apply only to characteristics; function and subfunction
            // nodes are judged by the text alone.
            if (_item.Node.Type == A2LType.A2L_TYPE_CHARACTERISTIC)
            {
                if (bShowEditableOnly && _item.IsReadOnly)
                    return true;
                // Bit mask test: an item passes when its CharType shares at least one bit with the
                // filter, e.g. filter 0b0110 keeps CharType 0b0100 and hides CharType 0b0001.
                if (eFilterType > 0 && (((A2LCHARACTERISTIC)_item.Node).CharType & eFilterType) == 0)
                    return true;
            }
            // An empty text hides nothing beyond the checks above.
            if (string.IsNullOrEmpty(sFilter))
                return false;
            // Prefix mode: filter "ab" keeps "abc" and hides "cab"; contains mode keeps both.
            if (!bFilterTextContains)
                return !_item.DisplayName.StartsWith(sFilter, comparison);
            return _item.DisplayName.IndexOf(sFilter, comparison) == -1;
        }

        #endregion // filter

        /// <summary>
        /// Unchecks all values and the highlighted functions and subfunctions.
        /// </summary>
        public void RefreshCheckStates()
        {
            // The copy is taken before clearing so each formerly checked item can still be told to
            // refresh its CheckState.
            var previous = new HashSet<TVCharacteristic>(checkedCharacteristics);
            checkedCharacteristics.Clear();
            foreach (var c in previous)
                c.OnPropertyChanged(nameof(TVChildren.CheckState));

            foreach (var function in tvItems)
            {
                if (function is TVFunction fun)
                {
                    // Only highlighted functions, and within them only highlighted subfunctions,
                    // have their stored checked state reset.
                    if (highlightedNodes.Contains(function.Node))
                    {
                        fun.SetCheckedState(false);
                        fun.OnPropertyChanged(nameof(TVChildren.CheckState));
                        foreach (TVChildren sub in fun.Children.Cast<TVChildren>())
                        {
                            if (highlightedNodes.Contains(sub.Node))
                            {
                                sub.SetCheckedState(false);
                                sub.OnPropertyChanged(nameof(TVChildren.CheckState));
                                sub.OnPropertyChanged(nameof(TVChildren.IsChecked));
                            }
                        }
                    }
                    // IsChecked is raised on every visible function, highlighted or not, so the
                    // bindings re-read it after the characteristic set was emptied.
                    fun.OnPropertyChanged(nameof(TVChildren.IsChecked));
                }
            }
            // The checked count has just dropped to zero.
            OnPropertyChanged(nameof(SelectedItemsText));
        }

        #endregion

        #region Selected items
        private static int CompareNodes(TVBase x, TVBase y)
        {
            // Functions (A2LREFBASE) and subfunctions (A2LREFERENCE) sort before characteristics,
            // so a function "Zeta" comes before a characteristic "Alpha"; items of the same kind
            // are ordered by String.Compare on DisplayName.
            bool eRefx = x.Node is A2LREFBASE || x.Node is A2LREFERENCE;
            bool eRefy = y.Node is A2LREFBASE || y.Node is A2LREFERENCE;
            if (eRefx && !eRefy)
                return -1;
            if (eRefy && !eRefx)
                return 1;
            return String.Compare(x.DisplayName, y.DisplayName);
        }

        /// <summary>
        /// Walks module, then REFBASE, then REFERENCE nodes and adds each characteristic reference
        /// to the list of every name it references, in walk order; a name listed by two references
        /// gets both.
        /// </summary>
        private void CollectReferences(A2LPROJECT _project, Dictionary<string, IList<A2LREFERENCE>> _references)
        {
            // Collect references

            foreach (A2LMODULE m in _project.enumChildNodes<A2LMODULE>())
                foreach (A2LREFBASE b in m.enumChildNodes<A2LREFBASE>())
                    foreach (A2LREFERENCE r in b.enumChildNodes<A2LREFERENCE>())
                    {
                        var rt = r.Type;
                        // Only characteristic definitions and references count; other reference
                        // kinds are not collected.
                        if (rt == A2LType.A2L_TYPE_DEF_CHARACTERISTIC || rt == A2LType.A2L_TYPE_REF_CHARACTERISTIC)
                        {
                            foreach (A2LNAMEDNODE rn in r.ReferencedNodes)
                            {
                                IList<A2LREFERENCE> backrefs;
                                if (!_references.TryGetValue(rn.Name, out backrefs))
                                    _references[rn.Name] = backrefs = new List<A2LREFERENCE>();
                                backrefs.Add(r);
                            }
                        }
                    }
        }

        #endregion

        /// <summary>
        /// Filters the value treeview.
        /// </summary>
        private void ApplyFilter()
        {
            try
            {
                // The wait cursor is cleared in finally, including when an exception is swallowed
                // below.
                Mouse.OverrideCursor = Cursors.Wait;

                // Cleared in place so bindings on this collection instance receive reset and add
                // notifications.
                tvItems.Clear();

                foreach (TVBase f in root)
                {
                    if (f is TVCharacteristic c)
                    {
                        if (!IsFilteredOut(c))
                            tvItems.Add(c);
                    }
                    else if (f is TVFunction fun)
                    {
                        // With FilterGroup set, the text is matched against the function name, and
                        // its characteristics then skip IsFilteredOut entirely, so the editable
                        // and type filters do not apply under functions in that mode.
                        if (FilterGroup && IsFilteredOut(fun))
                            continue;
                        TVFunction tvf = null;
                        foreach (TVSubFunction sub in fun.Children.Cast<TVSubFunction>())
                        {
                            // When the option is on, subfunctions without any checked
                            // characteristic are left out.
                            if (FilterUncheckedFolders && !sub.Children.Any(ch => checkedCharacteristics.Contains(ch))) continue;

                            TVSubFunction tvs = null;
                            foreach (var sv in sub.Children)
                            {
                                if (!FilterGroup && IsFilteredOut(sv))
                                    continue;
                                // Folders are copied lazily: a new TVSubFunction is created only
                                // once a child survives, so folders emptied by the filter never
                                // appear, while the characteristic items themselves are shared
                                // with root.
                                if (tvs == null)
                                    tvs = new TVSubFunction((A2LREFERENCE)sub.Node, this);
                                tvs.Children.Add(sv);
                            }
                            if (tvs != null)
                            {
                                // The copy gets its checked flag from checkedCharacteristics,
                                // since a fresh copy starts without one.
                                tvs.SetCheckedState(IsFullyChecked(tvs));
                                if (tvf == null)
                                    tvf = new TVFunction((A2LREFBASE)f.Node, this);
                                tvf.Children.Add(tvs);
                            }
                        }
                        if (tvf != null)
                        {
                            // Same rule one level up: the function copy counts as checked only if
                            // all its surviving subfunctions are fully checked.
                            tvf.SetCheckedState(IsFullyChecked(tvf));
                            tvItems.Add(tvf);
                        }
                    }
                }

                TVItems = tvItems;
            }
            catch
            {
                // Any exception ends filtering with tvItems holding whatever had been added so
                // far.
                return;
            }
            finally
            {
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Gets or sets the tree view items.
        /// </summary>
        public ObservableCollection<TVBase> TVItems
        {
            get { return tvItems; }
            set { tvItems = value; }
        }

        /// <summary>
        /// Sorts the value treeview.
        /// </summary>
        private void Sort()
        {
            // Reorders the unfiltered list; the filtered view picks up the new order on the
            // ApplyFilter call below.
            root.Sort(CompareNodes);
            foreach (var item in root)
            {
                if (item is TVSubFunction sub)
                    sub.Children.Sort(CompareNodes);
            }
            ApplyFilter();
        }

        /// <summary>
        /// Updates the checked set, then, for each visible function, recomputes the check state of
        /// the first subfunction that holds the value and of that function. Example: a subfunction
        /// with three characteristics, two already checked, becomes fully checked when the third is
        /// checked here.
        /// </summary>
        internal void UpdateCharacteristicChecked(TVCharacteristic _value, bool _cs)
        {
            if (!_cs)
                checkedCharacteristics.Remove(_value);
            else
                checkedCharacteristics.Add(_value);
            foreach (var function in tvItems)
            {
                if (function is TVFunction fun)
                {
                    foreach (TVChildren sub in fun.Children.Cast<TVChildren>())
                    {
                        if (sub.Children.Contains(_value))
                        {
                            var b = IsFullyChecked(sub);
                            // CheckState is raised only on an actual change, while IsChecked is
                            // raised every time.
                            if (b != sub.IsChecked)
                            {
                                sub.SetCheckedState(b);
                                sub.OnPropertyChanged(nameof(sub.CheckState));
                            }
                            sub.OnPropertyChanged(nameof(sub.IsChecked));

                            b = IsFullyChecked(fun);
                            if (b != fun.IsChecked)
                            {
                                fun.SetCheckedState(b);
                                fun.OnPropertyChanged(nameof(sub.CheckState));
                            }
                            fun.OnPropertyChanged(nameof(sub.IsChecked));

                            // Only the first matching subfunction of a function is updated; the
                            // remaining functions are still examined.
                            break;
                        }
                    }
                }
            }
            // The checked count may have changed.
            OnPropertyChanged(nameof(SelectedItemsText));
        }

        /// <summary>
        /// Checks the function's or subfunction's A2L references rather than the filtered tree, so
        /// references whose folders are hidden still count; matching is done by name.
        /// </summary>
        internal bool HasCheckedReference(TVChildren _item)
    {
        // With nothing checked, no reference can match, so the walk is skipped.
        if (checkedCharacteristics.Count == 0)
            return false;
        if (_item is TVFunction fun)
        {
            foreach (var a2lSub in fun.Node.enumChildNodes<A2LREFERENCE>())
            {
                var t = a2lSub.Type;
                if (t == A2LType.A2L_TYPE_DEF_CHARACTERISTIC
                    || t == A2LType.A2L_TYPE_REF_CHARACTERISTIC)
                {
                    foreach (A2LNAMEDNODE r in a2lSub.ReferencedNodes)
                        if (checkedCharacteristics.Any(c => c.Node.Name == r.Name))
                            return true;
                }
            }
        }
        else if (_item is TVSubFunction sub)
        {
            // A subfunction's node is a single reference, so only its own referenced names are
            // compared.
            foreach (A2LNAMEDNODE r in ((A2LREFERENCE)sub.Node).ReferencedNodes)
            {
                if (checkedCharacteristics.Any(c => c.Node.Name == r.Name))
                    return true;
            }
        }
        // Items that are neither functions nor subfunctions never count as referencing a checked
        // value.
        return false;
    }

    /// <summary>
    /// A subfunction is fully checked when every child is in checkedCharacteristics, e.g. two of
    /// three checked gives 3 != 2 and false; a function is fully checked when every subfunction is.
    /// An empty subfunction gives 0 == 0 and true, and any other item type gives false.
    /// </summary>
    internal bool IsFullyChecked(TVChildren _function)
        => _function is TVSubFunction sub
         ? sub.Children.Count == sub.Children.Count(child => IsChecked(child))
         : _function is TVFunction fun
         ? fun.Children.Count(SubFunctionSelected) == fun.Children.Count
         : false
         ;

    /// <summary>
    /// Membership test against the checked set, used as the counting predicate above.
    /// </summary>
    private bool IsChecked(TVBase x) => checkedCharacteristics.Contains(x);
    /// <summary>
    /// The cast holds because function children are subfunctions, so this recurses one level.
    /// </summary>
    private bool SubFunctionSelected(TVBase x) => IsFullyChecked((TVChildren)x);
}
}
