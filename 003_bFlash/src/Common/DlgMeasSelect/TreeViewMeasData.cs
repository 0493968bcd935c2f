/*
 * Builds and filters the tree behind a measurement selection dialog, with function folders,
 * sub-function folders and measurement entries taken from the A2L project and from the measurement
 * list the database supplies for logging. LoadMeasurements fills the master list _hlNodes and the
 * initial selection, then FSortieren sorts it and FFiltern rebuilds the visible TVItems from it as
 * filtered copies. Filter and name-mode properties trigger that rebuild whenever they change.
 * Selection state lives in the shared sets SelectedMeasurements, SelectedNodes and ChangedNodes.
 * SetMeasurementSelected keeps the checked state of the enclosing visible folders in step with
 * those sets.
 */
using welsaLix.Common.Comm;
using welsaLix.Common.LoggerCtrls;
using welsaLix.Hardware;
using welsaLix.Protocols;
using bravelia;
using bravelia.ASAP2;
using bravelia.ASAP2.WELSALIX;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;

namespace welsaLix.Common
	{
	internal sealed partial class TreeViewMeasData : ViewModelBase
		{
		/// <summary>
		/// Visible tree. FFiltern rebuilds it from _hlNodes and leaves the master tree untouched,
		/// and the setter raises no change notification.
		/// </summary>
		public ObservableCollection<TVBase> TVItems
			{
			get { return _TVItems; }
			set { _TVItems = value; }
			}

		public bool            FilterTextContains
			{
			get { return _filterTextContains; }
			set
				{
				// FFiltern runs only when SetValue returns true, so assigning the current value
				// does not rebuild the tree.
				if (!SetValue("FilterTextContains", ref _filterTextContains, value, false))
					return;
				FFiltern();
				}
			}

		public bool FilterCaseSensitive
			{
			get { return _filterCaseSensitive; }
			set
				{
				if (!SetValue("FilterCaseSensitive", ref _filterCaseSensitive, value, false))
					return;
				FFiltern();
				}
			}

		public bool FilterUncheckedFolders
			{
			get { return _filterUncheckedFolders; }
			set
				{
				if (!SetValue("FilterUncheckedFolders", ref _filterUncheckedFolders, value, false))
					return;
				FFiltern();
				}
			}

		public Visibility DisplayNameSwitchVisibility
			{
			get { return _displayNameSwitchVisibility; }
			private set { _displayNameSwitchVisibility = value; }
			}

		public bool DisplayNameLong
			{
			get { return NameDisplayMode == TreeNameDisplay.LongName; }
			set
				{
				// The three name-mode properties act as a radio group: assigning false is ignored,
				// and assigning true switches the mode, re-sorts and refilters, then notifies all
				// three so the other two buttons update.
				if (!value)
					return;
				NameDisplayMode = TreeNameDisplay.LongName;
				FSortieren();
				OnPropertyChanged("DisplayNameLong");
				OnPropertyChanged("DisplayNameShort");
				OnPropertyChanged("DisplayNameShortLong");
				}
			}

		public bool DisplayNameShort
			{
			get { return NameDisplayMode == TreeNameDisplay.ShortName; }
			set
				{
				if (!value)
					return;
				NameDisplayMode = TreeNameDisplay.ShortName;
				FSortieren();
				OnPropertyChanged("DisplayNameLong");
				OnPropertyChanged("DisplayNameShort");
				OnPropertyChanged("DisplayNameShortLong");
				}
			}

		public bool DisplayNameShortLong
			{
			get { return NameDisplayMode == TreeNameDisplay.ShortnameLongname; }
			set
				{
				if (!value)
					return;
				NameDisplayMode = TreeNameDisplay.ShortnameLongname;
				FSortieren();
				OnPropertyChanged("DisplayNameLong");
				OnPropertyChanged("DisplayNameShort");
				OnPropertyChanged("DisplayNameShortLong");
				}
			}

		public bool FilterGroup
			{
			get { return _filterGroup; }
			set
				{
				// This property does its own equality check and notification rather than using
				// SetValue.
				if (_filterGroup == value)
					return;

				_filterGroup = value;
				OnPropertyChanged("FilterGroup");

				FFiltern();
				}
			}

		public string FilterWatermark
			{
			get { return _filterGroup ? _dlgParent.GetResourceStr("DlgMeasSelect_FilterWatermarkGroup") : _dlgParent.GetResourceStr("DlgMeasSelect_FilterWatermarkMeas"); }
			}

		public string Filter
			{
			get { return _filter; }
			set
				{
				// There is no change notification here, and each distinct value rebuilds the
				// visible tree at once.
				if (_filter == value)
					return;

				_filter = value;
				FFiltern();
				}
			}

		public string SelectedItemsText
			{
			get
				{
				// A positive _maxNumber selects the resource text with a limit. For example, 3
				// selected of 120 listed with a limit of 50 passes (3, 120, 50). Otherwise only
				// (3, 120) is passed.
				return _maxNumber > 0
					? string.Format(_dlgParent.GetResourceStr("DlgMeasSelect_SelectedItemsTextMax"), SelectedMeasurements.Count, _measNumber, _maxNumber)
					: string.Format(_dlgParent.GetResourceStr("DlgMeasSelect_SelectedItemsText"), SelectedMeasurements.Count, _measNumber);
				}
			}

		public Visibility CheckMeasVisibility
			{
			// _checkMeasValue stays NaN until measCount4Select reports progress. From then on the
			// progress display is shown and IsOkCancelEnabled returns false.
			get { return double.IsNaN(_checkMeasValue) ? Visibility.Collapsed : Visibility.Visible; }
			}

		public double CheckMeasValue
			{
			get { return double.IsNaN(_checkMeasValue) ? 0.0 : _checkMeasValue; }
			private set { _checkMeasValue = value; }
			}

		public bool IsOkCancelEnabled
			{
			get { return double.IsNaN(_checkMeasValue); }
			}


		private string       _filter           = string.Empty;
		private double       _checkMeasValue   = double.NaN;
		/// <summary>
		/// Master list of top-level nodes: functions, plus measurements assigned to no function.
		/// Sorting and filtering always start from this list.
		/// </summary>
		private readonly List<TVBase> _hlNodes = new List<TVBase>();
		internal readonly HashSet<A2LNODE>            SelectedNodes = new HashSet<A2LNODE>();
		private          ObservableCollection<TVBase> _TVItems            = new ObservableCollection<TVBase>();
		internal readonly HashSet<TVMeasurement>      SelectedMeasurements = new HashSet<TVMeasurement>();
		/// <summary>
		/// Only read here: ResetSelection unchecks just the folders whose node is in this set.
		/// </summary>
		internal readonly HashSet<A2LNODE>            ChangedNodes     = new HashSet<A2LNODE>();
		private readonly DlgMeasSelect                _dlgParent;
		internal TreeNameDisplay                      NameDisplayMode;
		private bool                                  _filterGroup;
		private bool                                  _filterTextContains;
		private bool                                  _filterCaseSensitive;
		private bool                                  _filterUncheckedFolders;
		/// <summary>
		/// Count of entries returned by GetMeasurements4Logging. _maxNumber is filled through the
		/// out parameter of the same call.
		/// </summary>
		private int                                   _measNumber;
		private int                                   _maxNumber;
		private Visibility                            _displayNameSwitchVisibility;


		public TreeViewMeasData(DlgMeasSelect parent)
			{
			_dlgParent = parent;
			}

		/// <summary>
		/// füht die einzelnen Schritte zur Bestimmung der anzuzeigenden Elemente aus
		/// </summary>
		/// <param name="checkedMeas">Hashset mit den aktuell ausgewählten Messgrößen</param>
		public void LoadMeasurements(HashSet<A2LMEASUREMENT> checkedMeas, LogByIdMaster logByIdMaster)
			{
			// All selection state and both trees are cleared, so a reload starts from scratch.
			SelectedNodes.Clear();
			SelectedMeasurements.Clear();
			_hlNodes.Clear();
			_TVItems.Clear();

			// For the three CAN interfaces the combined short/long name mode is forced and the
			// switch is hidden. A null ActiveIf matches no case and leaves the current mode
			// unchanged.
			switch (_dlgParent.MeasDatabase.ActiveIf?.Type)
				{
				case ComInterface.CanUDS:
				case ComInterface.CanWELSALIX:
				case ComInterface.CanBFLASI:
					NameDisplayMode = TreeNameDisplay.ShortnameLongname;
					DisplayNameSwitchVisibility = Visibility.Collapsed;
					break;
				}

			// Maps each measurement to the gauge indices that show it in the group's templates.
			// Two gauges on the same measurement with indices 0 and 2 give the list [0, 2], and
			// those entries start selected.
			Dictionary<A2LMEASUREMENT, IList<int>> gaugeElements = new Dictionary<A2LMEASUREMENT, IList<int>>();
			foreach (GaugeBaseCtrl ctrl in _dlgParent.GroupCtrl.EnumTemplates())
				{
				IList<int> values;
				if (!gaugeElements.TryGetValue(ctrl.Measurement, out values))
					gaugeElements[ctrl.Measurement] = values = new List<int>();
				values.Add(ctrl.Gauge.Index);
				}

			// Maps a measurement name to the function or reference nodes it belongs to. enumFunc
			// fills this map.
			Dictionary<string, IList<A2LNODE>> measAssignedFunc = new Dictionary<string, IList<A2LNODE>>();
			enumFunc(_dlgParent.MeasDatabase.Project, measAssignedFunc);

			IList<DAQMeasurement> measToDisplay;
			measToDisplay = _dlgParent.MeasDatabase.GetMeasurements4Logging(checkedMeas, logByIdMaster, out _maxNumber, measCount4Select);
			_measNumber   = measToDisplay.Count;

			IList<int>            indices       = null;
			A2LMEASUREMENT        measOld       = null;
			WELSALIX_BF_BLOB        blob          = null;
			Dictionary<A2LNODE, TVSubFunction> subFunc = new Dictionary<A2LNODE, TVSubFunction>();
			Dictionary<A2LNODE, TVFunction>    func    = new Dictionary<A2LNODE, TVFunction>();
			foreach (DAQMeasurement daqMeasurement in measToDisplay)
				{
				A2LMEASUREMENT measurement = daqMeasurement.Measurement;
				int            index       = daqMeasurement.Index;
				// blob and indices are looked up again only when the measurement changes, so
				// consecutive entries of one measurement reuse them. A failed TryGetValue sets
				// indices to null.
				if (measurement != measOld)
					{
					measOld = measurement;
					blob    = measurement.getNode<WELSALIX_BF_BLOB>(false);
					gaugeElements.TryGetValue(measurement, out indices);
					}

				TVMeasurement tvMeasurement = new TVMeasurement(measurement, index, this);
				// An entry starts selected when a gauge uses its index, or when preselection
				// display is on and the blob marks that index.
				if ((indices?.Contains(index) == true) || (_dlgParent.MeasDatabase.DisplayPreselected && blob?.IsPreselected(index) == true))
					SelectedMeasurements.Add(tvMeasurement);

				IList<A2LNODE> measFuncList;
				// A measurement with no function assignment is shown directly at top level.
				if (!measAssignedFunc.TryGetValue(measurement.Name, out measFuncList))
					{
					_hlNodes.Add(tvMeasurement);
					continue;
					}

				foreach (A2LNODE funcNode in measFuncList)
					{
					// An A2LREFBASE key, produced when DontUseRefMeasurement is set, places the
					// measurement directly under the function. Any other key is cast to
					// A2LREFERENCE and becomes a sub-function, and its parent function is created
					// on demand. The same TVMeasurement instance can sit in several folders.
					if (funcNode is A2LREFBASE)
						{
						TVFunction node;
						if (!func.TryGetValue(funcNode, out node))
							{
							node = func[funcNode] = new TVFunction((A2LREFBASE)funcNode, this, null);
							_hlNodes.Add(node);
							}
						node.Children.Add(tvMeasurement);
						}
					else
						{
						TVSubFunction tvSubFunc;
						if (!subFunc.TryGetValue(funcNode, out tvSubFunc))
							{
							tvSubFunc = subFunc[funcNode] = new TVSubFunction((A2LREFERENCE)funcNode, this);
							TVFunction tvFunc;
							if (!func.TryGetValue(funcNode.Parent, out tvFunc))
								{
								tvFunc = func[funcNode.Parent] = new TVFunction((A2LREFBASE)funcNode.Parent, this, null);
								_hlNodes.Add(tvFunc);
								}
							tvFunc.Children.Add(tvSubFunc);
							}
						tvSubFunc.Children.Add(tvMeasurement);
						}
					}
				}

			// Cleared so that blob preselection applies only to this load, not to later ones.
			_dlgParent.MeasDatabase.DisplayPreselected = false;
			FSortieren();
			OnPropertyChanged("MeasNumber");
			}

		private void measCount4Select(object sender, LoggingProgressEventArgs e)
			{
			// Progress callback passed to GetMeasurements4Logging.
			CheckMeasValue = e.Value;
			}

		public void ClearPreselection()
			{
			SelectedNodes.Clear();
			FFiltern();
			}

		/// <summary>
		/// Only functions in the visible tree are visited, so folders hidden by the filter are not
		/// added. Measurement children are skipped by the TVChildren test.
		/// </summary>
		public void SelectCheckedNodes()
			{
			foreach (TVBase tvNode in TVItems)
				{
				TVFunction tvFunc = tvNode as TVFunction;
				if (tvFunc == null)
					continue;

				SelectedNodes.Add(tvNode.Node);
				foreach (TVBase tvChildren in tvFunc.Children.Where(e => e is TVChildren))
					SelectedNodes.Add(tvChildren.Node);
				}
			FFiltern();
			}


		/// <summary>
		/// Walks the master tree, including hidden entries. A function is added when one of its
		/// direct measurements is selected; a sub-function and its function are added when any of
		/// its measurements is selected. Nodes are only added here, never removed, and the tree is
		/// refiltered only if something changed.
		/// </summary>
		public void RefreshSelectedNodes()
			{
			bool filtern = false;
			foreach (TVBase tvNode in _hlNodes)
				{
				TVFunction func = tvNode as TVFunction;
				if (func == null)
					continue;

				foreach (TVBase tvAssigndFunctionOrMeasurement in func.Children)
					{
					TVMeasurement tvMeasurement = tvAssigndFunctionOrMeasurement as TVMeasurement;
					if (tvMeasurement != null)
						{
						if (!SelectedMeasurements.Contains(tvMeasurement))
							continue;
						SelectedNodes.Add(func.Node);
						filtern = true;
						continue;
						}

					TVChildren tvSubfunction = tvAssigndFunctionOrMeasurement as TVChildren;
					if (tvSubfunction == null)
						continue;
					if (!tvSubfunction.Children.Any(calcMeasChecked))
						continue;
					SelectedNodes.Add(tvSubfunction.Node);
					SelectedNodes.Add(func.Node);
					filtern = true;
					}
				}
			if (filtern)
				FFiltern();
			}


		public void ResetSelection(bool refresh = true)
			{
			// The set is copied before clearing so that each Highlight notification fires after
			// its item is no longer selected.
			HashSet<TVMeasurement> temp = new HashSet<TVMeasurement>(SelectedMeasurements);
			SelectedMeasurements.Clear();
			foreach (TVMeasurement item in temp)
				item.OnPropertyChanged("Highlight");

			// Only visible folders listed in ChangedNodes are unchecked. Sub-functions are handled
			// before their function's own test, so they are reset even when the function node is
			// unchanged.
			foreach (TVBase base_ in TVItems)
				{
				TVFunction func = base_ as TVFunction;
				if (func == null)
					continue;

				foreach (TVBase sub_base in func.Children)
					{
					TVSubFunction subFunc = sub_base as TVSubFunction;
					if (subFunc == null)
						continue;
					if (!ChangedNodes.Contains(subFunc.Node))
						continue;
					subFunc.SetNodeChecked(false);
					subFunc.OnPropertyChanged("Highlight");
					subFunc.OnPropertyChanged("Checked");
					}

				if (!ChangedNodes.Contains(func.Node))
					continue;
				func.SetNodeChecked(false);
				func.OnPropertyChanged("Highlight");
				func.OnPropertyChanged("Checked");
				}

			if (refresh)
				OnPropertyChanged("RefreshCheck");
			}

		public void ApplySelection()
			{
			// Clears first without the RefreshCheck notification, then passes every measurement in
			// the master tree, filtered or not, to checkMeas. Sub-function children are cast
			// straight to TVMeasurement.
			ResetSelection(false);
			foreach (TVBase base_ in _hlNodes)
				{
				TVFunction func = base_ as TVFunction;
				if (func == null)
					{
					TVMeasurement measurement = base_ as TVMeasurement;
					if (measurement == null)
						continue;
					checkMeas(measurement);
					continue;
					}

				foreach (TVBase sub_base in func.Children)
					{
					TVChildren sub = sub_base as TVChildren;
					if (sub != null)
						{
						foreach (TVBase meas_base in sub.Children)
							checkMeas((TVMeasurement)meas_base);
						continue;
						}

					TVMeasurement meas = sub_base as TVMeasurement;
					if (meas == null)
						continue;

					checkMeas(meas);
					}
				}
			OnPropertyChanged("CheckAll");
			}


		/// <summary>
		/// Liest alle Messgrößen einer Baugruppe ein
		/// </summary>
		/// <param name="project">die zu durchsuchende Datenbasis</param>
		/// <param name="dictionary">Dictionary in dem die Messgrößen mit Name und zugehörigen Funktionen abgelegt werden sollen</param>
		private void enumFunc(A2LPROJECT project, Dictionary<string, IList<A2LNODE>> dictionary)
			{
			// Walks module, then function, then reference. With DontUseRefMeasurement set,
			// REF_MEASUREMENT names map to the owning function, so they later sit directly under
			// it. Otherwise they, like IN/OUT/LOC names, map to the reference, which becomes a
			// sub-function. A name listed in several functions collects several entries.
			foreach (A2LMODULE a2LModul in project.enumChildNodes<A2LMODULE>())
				{
				foreach (A2LREFBASE a2LBase in a2LModul.enumChildNodes<A2LREFBASE>())
					{
					foreach (A2LREFERENCE reference in a2LBase.enumChildNodes<A2LREFERENCE>())
						{
						switch (reference.Type)
							{
							case A2LType.A2L_TYPE_REF_MEASUREMENT:
								{
								if (_dlgParent.MeasDatabase.DontUseRefMeasurement)
									{
									foreach (A2LNAMEDNODE measurement in reference.ReferencedNodes)
										{
										IList<A2LNODE> values;
										if (!dictionary.TryGetValue(measurement.Name, out values))
											dictionary[measurement.Name] = values = new List<A2LNODE>();
										values.Add(a2LBase);
										}
									}
								else
									{
									foreach (A2LNAMEDNODE meas in reference.ReferencedNodes)
										{
										IList<A2LNODE> values;
										if (!dictionary.TryGetValue(meas.Name, out values))
											dictionary[meas.Name] = values = new List<A2LNODE>();
										values.Add(reference);
										}
									}
								}
								break;
							case A2LType.A2L_TYPE_IN_MEASUREMENT:
							case A2LType.A2L_TYPE_OUT_MEASUREMENT:
							case A2LType.A2L_TYPE_LOC_MEASUREMENT:
								foreach (A2LNAMEDNODE meas in reference.ReferencedNodes)
									{
									IList<A2LNODE> values;
									if (!dictionary.TryGetValue(meas.Name, out values))
										dictionary[meas.Name] = values = new List<A2LNODE>();
									values.Add(reference);
									}
								break;
							}
						}
					}
				}
			}

		/// <summary>
		/// Folders, both functions and sub-functions, sort before measurements and by DisplayName
		/// among themselves. Entries of the same measurement sort by Index, so indices 3 and 1 of
		/// one measurement give 1 then 3. Other measurements sort by DisplayName.
		/// </summary>
		private static int CompareName(TVBase tvBaseX, TVBase tvBaseY)
			{
			bool isFX = tvBaseX.Node is A2LREFBASE || tvBaseX.Node is A2LREFERENCE;
			bool isFY = tvBaseY.Node is A2LREFBASE || tvBaseY.Node is A2LREFERENCE;
			if (isFX && !isFY)
				return -1;

			if (isFY && !isFX)
				return 1;

			if (isFX)
				return tvBaseX.DisplayName.CompareTo(tvBaseY.DisplayName);

			if (tvBaseX.Node == tvBaseY.Node)
				return ((TVMeasurement)tvBaseX).Index.CompareTo(((TVMeasurement)tvBaseY).Index);
			return tvBaseX.DisplayName.CompareTo(tvBaseY.DisplayName);
			}

		/// <summary>
		/// Returns true when the node should be hidden. With an empty filter nothing is hidden and
		/// the group FilterSet is not consulted. For example, with prefix mode and case-insensitive
		/// matching, filter "eng" keeps "EngineSpeed" but hides "MotorEngine". A measurement that
		/// passes the text test is then hidden if any FilterSet entry filters it.
		/// </summary>
		private bool FEntfernen(TVBase tvNode)
			{
			if (string.IsNullOrEmpty(_filter))
				return false;
			StringComparison comparison = _filterCaseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;

			bool filter = (_filterTextContains ? tvNode.DisplayName.IndexOf(_filter, comparison) == -1 : !tvNode.DisplayName.StartsWith(_filter, comparison));
			if (!filter && tvNode.Node.Type == A2LType.A2L_TYPE_MEASUREMENT)
				foreach (ProjectStore.FilterBase filterBase in _dlgParent.GroupCtrl.Group.FilterSet)
					if ((filter = filterBase.IsFiltered((A2LMEASUREMENT)tvNode.Node)))
						return filter;
			return filter;
			}

		/// <summary>
		/// Stößt anordnung des Baumviews unter Beachtung verschiedener Flags an
		/// Filtert gegebenenfalls die Ansicht unter Beachtung verschiedener Filter
		/// </summary>
		private void FSortieren()
			{
			// Top-level entries are sorted, and so are the children of each function. FFiltern
			// then rebuilds the view in that order.
			_hlNodes.Sort(CompareName);
			foreach (TVBase func in _hlNodes)
				{
				TVFunction tvFunc = func as TVFunction;
				if (tvFunc != null)
					{
					tvFunc.Children.Sort(CompareName);
					continue;
					}

				TVSubFunction tvSubFunc = func as TVSubFunction;
				if (tvSubFunc != null)
					tvSubFunc.Children.Sort(CompareName);
				}
			FFiltern();
			}

		/// <summary>
		/// Filtert die Ansicht unter Beachtung verschiedener Filter
		/// löscht dabei die aktuelle Ansicht und erzeugt eine neue
		/// </summary>
		private void FFiltern()
			{
			try
				{
				Mouse.OverrideCursor = Cursors.Wait;

				// TVItems is refilled with new folder objects holding only surviving children,
				// while the measurement objects are shared with the master tree.
				TVItems.Clear();
				foreach (TVBase node in _hlNodes)
					{
					TVMeasurement tvMeasurement = node as TVMeasurement;
					if (tvMeasurement != null)
						{
						if (FEntfernen(tvMeasurement))
							continue;
						TVItems.Add(tvMeasurement);
						continue;
						}

					TVFunction tvFunction = node as TVFunction;
					if (tvFunction == null)
						continue;
					// In group mode the text filter tests the function name and a matching
					// function keeps all its children. Otherwise the function name is ignored and
					// each measurement is tested.
					if (_filterGroup && FEntfernen(tvFunction))
						continue;

					TVFunction newTVFunction = null;

					foreach (TVBase subFuncBase in tvFunction.Children)
						{
						TVMeasurement tvMeasFunc = subFuncBase as TVMeasurement;
						if (tvMeasFunc != null)
							{
							// With FilterUncheckedFolders, a measurement directly under a function
							// must be selected. A sub-function needs at least one selected
							// measurement, and then all its text-passing children are shown.
							if (_filterUncheckedFolders && !SelectedMeasurements.Contains(tvMeasFunc))
								continue;

							if (!_filterGroup && FEntfernen(tvMeasFunc))
								continue;

							if (newTVFunction == null)
								newTVFunction = new TVFunction((A2LREFBASE)tvFunction.Node, this, null);
							newTVFunction.Children.Add(tvMeasFunc);
							continue;
							}

						TVSubFunction tvSubFunction = subFuncBase as TVSubFunction;
						if (tvSubFunction == null)
							continue;
						if (_filterUncheckedFolders && !tvSubFunction.Children.Any(calcMeasChecked))
							continue;

						TVSubFunction tvNewFunction = null;
						foreach (TVBase measurementBase in tvSubFunction.Children)
							{
							if (!_filterGroup && FEntfernen(measurementBase))
								continue;

							TVSubFunction newSubFunction = tvNewFunction ?? new TVSubFunction((A2LREFERENCE)tvSubFunction.Node, this);
							tvNewFunction = newSubFunction;
							newSubFunction.Children.Add(measurementBase);
							}
						// Empty folders are dropped. A kept folder is checked when all of its
						// remaining children are selected.
						if (tvNewFunction == null)
							continue;

						tvNewFunction.SetNodeChecked(AreAllChildrenSelected(tvNewFunction));
						if (newTVFunction == null)
							newTVFunction = new TVFunction((A2LREFBASE)tvFunction.Node, this, null);

						newTVFunction.Children.Add(tvNewFunction);
						}

					if (newTVFunction == null)
						continue;
					newTVFunction.SetNodeChecked(AreAllChildrenSelected(newTVFunction));
					TVItems.Add(newTVFunction);
					}
				// Assigns the same collection back to itself.
				TVItems = _TVItems;
				}
			catch
				{
				}
			finally
				{
				Mouse.OverrideCursor = null;
				}
			}


		/// <summary>
		/// Updates the set, then rechecks every visible function and sub-function that directly
		/// contains the measurement. "Check" is raised only when the checked state flips, and
		/// "HighlightMeas" always.
		/// </summary>
		internal void SetMeasurementSelected(TVMeasurement measurement, bool selected)
			{
			if (!selected)
				SelectedMeasurements.Remove(measurement);
			else
				SelectedMeasurements.Add(measurement);

			foreach (TVBase tvFunct in TVItems)
				{
				TVFunction func = tvFunct as TVFunction;
				if (func == null)
					continue;

				foreach (TVBase subTmp in func.Children)
					{
					TVSubFunction subFunct = subTmp as TVSubFunction;
					if (subFunct == null)
						continue;

					if (subFunct.Children.Contains(measurement))
						{
						bool isChecked = AreAllChildrenSelected(subFunct);
						if (isChecked != subFunct.IsChecked)
							{
							subFunct.SetNodeChecked(isChecked);
							subFunct.OnPropertyChanged("Check");
							}
						subFunct.OnPropertyChanged("HighlightMeas");

						isChecked = AreAllChildrenSelected(func);
						if (isChecked != func.IsChecked)
							{
							func.SetNodeChecked(isChecked);
							func.OnPropertyChanged("Check");
							}
						func.OnPropertyChanged("HighlightMeas");
						}
					}

				if (!func.Children.Contains(measurement))
					continue;

				bool funcChecked = AreAllChildrenSelected(func);
				if (funcChecked != func.IsChecked)
					{
					func.SetNodeChecked(funcChecked);
					func.OnPropertyChanged("Check");
					}
				func.OnPropertyChanged("HighlightMeas");
				}

			OnPropertyChanged("SelectedItemsText");
			}

		internal bool HasSelectedDescendant(TVChildren children)
			{
			// Works from the A2L nodes rather than the displayed children, so selected
			// measurements hidden by the filter still count. An empty selection returns false at
			// once.
			if (SelectedMeasurements.Count == 0)
				return false;

			TVFunction func = children as TVFunction;
			if (func != null)
				{
				// All four measurement reference types are scanned, whatever DontUseRefMeasurement
				// says. Each referenced node triggers a linear scan of SelectedMeasurements.
				foreach (A2LREFERENCE a2lReference in func.Node.enumChildNodes<A2LREFERENCE>())
					{
					switch (a2lReference.Type)
						{
						case A2LType.A2L_TYPE_REF_MEASUREMENT:
						case A2LType.A2L_TYPE_IN_MEASUREMENT:
						case A2LType.A2L_TYPE_OUT_MEASUREMENT:
						case A2LType.A2L_TYPE_LOC_MEASUREMENT:
							foreach (A2LNAMEDNODE measurement in a2lReference.ReferencedNodes)
								{
								if (SelectedMeasurements.Any(e => e.Node == measurement) != true)
									continue;
								return true;
								}
							break;
						}
					}
				return false;
				}


			TVSubFunction subFunc = children as TVSubFunction;
			if (subFunc == null)
				return false;
			foreach (A2LNAMEDNODE measurement in ((A2LREFERENCE)subFunc.Node).ReferencedNodes)
				{
				if (SelectedMeasurements.Any(e => e.Node == measurement) != true)
					continue;
				return true;
				}
			return false;
			}


		internal bool AreAllChildrenSelected(TVChildren children)
			{
			// Any other TVChildren type yields false. An empty folder yields true, since 0 == 0
			// and All over nothing is true.
			return children is TVSubFunction ? calcSubFuncChecked((TVSubFunction)children) : children is TVFunction && calcFuncChecked((TVFunction)children);
			}

		private bool calcMeasChecked(TVBase tvb)
			{
			return SelectedMeasurements.Contains(tvb);
			}

		private bool calcSubFuncChecked(TVChildren tvb)
			{
			// Compares the child count with the selected count. For example, 3 children with 2
			// selected gives 3 != 2, so false.
			return tvb.Children.Count == tvb.Children.Count(calcMeasChecked);
			}


		private bool calcFuncChecked(TVFunction tvb)
			{
			return tvb.Children.All(calcSubFuncOrMeasChecked);
			}


		private bool calcSubFuncOrMeasChecked(TVBase tvb)
			{
			// Direct measurements must be selected themselves. A sub-function must have every
			// child selected, and any other node type counts as unchecked.
			if (tvb is TVMeasurement)
				return SelectedMeasurements.Contains(tvb);

			TVSubFunction tvSubFunction = tvb as TVSubFunction;
			if (tvSubFunction != null)
				return tvSubFunction.Children.Count == tvSubFunction.Children.Count(calcMeasChecked);

			return false;
			}
		}
	}
