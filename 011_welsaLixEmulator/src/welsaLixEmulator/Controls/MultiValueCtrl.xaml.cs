/*
 * A WPF view for a multi-value characteristic: a data grid (`gridData`) and a chart (`chart`) sit
 * in columns 0 and 2 of `gridMain`, with a splitter between them, and the `DocumentMultiValues` in
 * `DataContext` does the actual value changes. Splitter moves, double-clicks and the close button
 * write `Is3DViewHidden` and `SplitterPos` back to `vm.View`, and `Loaded` reads them to rebuild
 * the layout. A `DispatcherTimer` started on `Loaded` polls the operating point while measuring.
 * Keyboard shortcuts, cell edits and routed commands all act on the grid's selected cells, or on
 * its selected headers when no cells are selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using welsaLix.Common;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Comm;

namespace welsaLix.Emulator
{
    /// <summary>
    ///   Interaction logic for MultiValueCtrl.xaml
    /// </summary>
    public sealed partial class MultiValueCtrl
    {
        /// <summary>
        /// Assigning a non-null value restarts the refresh cycle through `OnValueChanged`; a null
        /// value is ignored.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(ICharValue), typeof(MultiValueCtrl),
                                        new PropertyMetadata(OnValueChanged));

        /// <summary>
        /// Stays null until `Loaded`, so a value assigned before the control is loaded does not
        /// trigger a refresh.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// False until `Loaded` sets it to true, so `OnRenderSizeChanged` does nothing during
        /// layout passes before loading.
        /// </summary>
        private bool _is3DViewHidden;
        /// <summary>
        /// Step counter passed to `StepCells` and `StepAxisValues`. Each increase or decrease
        /// raises it by one, so held-down repeats pass 1, 2, 3 and so on. Any key-up or mouse-down
        /// sets it back to 1.
        /// </summary>
        private int _changeCount = 1;

        public MultiValueCtrl() { InitializeComponent(); }
        public ICharValue Value { get => (ICharValue)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs args)
        {
            // A cleared value needs no refresh, so only a non-null new value reaches
            // `MultiValueCtrl_OnStartMeasuring`.
            if (args.NewValue == null) return;
            (d as MultiValueCtrl)?.MultiValueCtrl_OnStartMeasuring();
        }

        /// <summary>
        /// Stops the timer, redraws the grid guides and fully updates the chart, then restarts the
        /// timer so the next tick comes one full interval after this refresh.
        /// </summary>
        private void MultiValueCtrl_OnStartMeasuring()
        {
            if (_timer == null) return;
            _timer.Stop();
            gridData.RenderGuides();
            chart.UpdateFromValue(true);
            _timer.Start();
        }

        /// <summary>
        /// False when `DataContext` is not a `DocumentMultiValues` or `CanEditXAxis` is not true.
        /// </summary>
        public bool IsXAxisEditable =>
            (DataContext as DocumentMultiValues)?.CanEditXAxis == true;

        public bool IsYAxisEditable =>
            (DataContext as DocumentMultiValues)?.CanEditYAxis == true;

        /// <summary>
        /// Rebuilds the split from the stored view state. Both columns use star units, so only
        /// their ratio matters. For example, with a width of 800 and `SplitterPos` 300, the columns
        /// become 300* and 500*, a 3:5 split.
        /// </summary>
        private void MultiValueCtrl_OnLoaded(object sender, RoutedEventArgs e)
        {
            _is3DViewHidden = true;
            var vm = (DocumentMultiValues)DataContext;

            if (!vm.View.Is3DViewHidden)
            {
                // A `SplitterPos` of zero or less keeps the XAML column widths.
                if (vm.View.SplitterPos > 0)
                {
                    gridMain.ColumnDefinitions[0].Width = new GridLength(
                        Math.Min(vm.View.SplitterPos, ActualWidth), GridUnitType.Star);
                    gridMain.ColumnDefinitions[2].Width = new GridLength(
                        Math.Max(ActualWidth - vm.View.SplitterPos, 0), GridUnitType.Star);
                    // Marks the 3D view hidden if column 2 currently has no actual width.
                    vm.View.Is3DViewHidden = gridMain.ColumnDefinitions[2].ActualWidth == 0;
                }
            }
            else
            {
                gridMain.ColumnDefinitions[2].Width = new GridLength(0d, GridUnitType.Star);
            }

            // Raised so bindings on `Visibility` pick up the restored `Is3DViewHidden` state.
            vm.OnPropertyChanged(nameof(vm.Visibility));

            // A new timer is created on every `Loaded`, with its interval read from
            // `Settings.Default.UpdateCycleInMS`.
            _timer = new DispatcherTimer();
            _timer.Tick += Timer_OnTick;
            _timer.Interval = TimeSpan.FromMilliseconds(Settings.Default.UpdateCycleInMS);
            _timer.Start();
        }

        private void MultiValueCtrl_OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Null-conditional because `Unloaded` may run without `Loaded` having created a timer.
            _timer?.Stop();
        }

        /// <summary>
        /// After loading, and while the 3D view is shown, each resize stores the left column's
        /// actual width as the splitter position.
        /// </summary>
        protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
        {
            base.OnRenderSizeChanged(sizeInfo);
            if (!_is3DViewHidden) return;

            var vm = (DocumentMultiValues)DataContext;
            if (vm.View.Is3DViewHidden) return;
            vm.View.SplitterPos = gridMain.ColumnDefinitions[0].ActualWidth;
        }

        /// <summary>
        /// A drag that collapses column 2 to zero width counts as hiding the 3D view. The final
        /// left width is stored as the new splitter position.
        /// </summary>
        private void Splitter_DragCompleted(object sender, DragCompletedEventArgs eventArgs)
        {
            if (!(DataContext is DocumentMultiValues vm)) return;
            vm.View.Is3DViewHidden = gridMain.ColumnDefinitions[2].ActualWidth == 0d;
            vm.OnPropertyChanged(nameof(vm.Visibility));
            vm.View.SplitterPos = gridMain.ColumnDefinitions[0].ActualWidth;
        }

        /// <summary>
        /// Toggles the 3D view. Hiding gives column 0 the whole grid width and column 2 what is
        /// left of the control width, clamped at 0. Showing divides the grid width by
        /// 1.61803398875: a grid of 1000 gives column 0 about 618.03*, and column 2 gets the
        /// control width minus that.
        /// </summary>
        private void BtnClose3DView_OnClick(object sender, RoutedEventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            var actWidth = gridMain.ActualWidth;
            vm.View.Is3DViewHidden = !vm.View.Is3DViewHidden;
            vm.OnPropertyChanged(nameof(vm.Visibility));
            if (vm.View.Is3DViewHidden)
            {
                gridMain.ColumnDefinitions[0].Width = new GridLength(actWidth, GridUnitType.Star);
                gridMain.ColumnDefinitions[2].Width = new GridLength(Math.Max(ActualWidth - actWidth, 0), GridUnitType.Star);
            }
            else
            {
                actWidth = actWidth / 1.61803398875d;
                gridMain.ColumnDefinitions[0].Width = new GridLength(actWidth, GridUnitType.Star);
                gridMain.ColumnDefinitions[2].Width = new GridLength(Math.Max(ActualWidth - actWidth, 0), GridUnitType.Star);
            }

            // Stores the star value that was set, not an actual pixel width.
            vm.View.SplitterPos = gridMain.ColumnDefinitions[0].Width.Value;
        }

        /// <summary>
        /// A double-click fits the left column to the data: the total grid column width plus a 20
        /// margin, plus the Y-axis text box width when it is visible. For example, 400 + 20 + 30 =
        /// 450 in an 800-wide control gives 450* and 350*. A fit of 800 or more leaves column 2 at
        /// 0, and the 3D view is then stored as hidden.
        /// </summary>
        private void Splitter_OnPreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var width = gridData.GetTotalColumnWidth() + 20d + (tbYAxis.Visibility == Visibility.Visible ? tbYAxis.ActualWidth : 0d);
            gridMain.ColumnDefinitions[0].Width = new GridLength(Math.Min(width, ActualWidth), GridUnitType.Star);
            gridMain.ColumnDefinitions[2].Width = new GridLength(Math.Max(ActualWidth - width, 0), GridUnitType.Star);

            var vm = (DocumentMultiValues)DataContext;
            vm.View.Is3DViewHidden = gridMain.ColumnDefinitions[2].Width.Value == 0.0;
            vm.View.SplitterPos = gridMain.ColumnDefinitions[0].Width.Value;
        }

        /// <summary>
        /// Per-tick polling. `VAL_BLK` values are skipped entirely. Other values update the
        /// operating point only while measuring with a connected `CommMaster` and an existing
        /// operating point.
        /// </summary>
        private void Timer_OnTick(object sender, EventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            if (vm.Value.Value.CharType == CHAR_TYPE.VAL_BLK)
                return;

            CommMaster master = vm?.Master;
            if (vm.IsMeasuring && master != null && master.Connected && vm.OperatingPoint != null)
            {
                vm.UpdateOperatingPoint(master);
                gridData.RenderGuides();

                // The chart is updated only while column 2 has visible width, so a hidden 3D view
                // costs nothing per tick.
                if (gridMain.ColumnDefinitions[2].ActualWidth > 0d)
                    chart.UpdateOperatingPoint(vm.OperatingPoint, vm.OperatingPointStr);
            }
        }

        /// <summary>
        /// Maps single keys to value commands, but only when no cell is being edited, so typing
        /// into a cell is not caught as a shortcut. The event is not marked handled, and the base
        /// handler runs in every case.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (gridData.editState == null)
            {
                switch (e.Key)
                {
                    case Key.Add:
                    case Key.OemPlus:
                        Commands.CmdIncrease.Execute(null, this);
                        break;
                    case Key.Subtract:
                    case Key.OemMinus:
                        Commands.CmdDecrease.Execute(null, this);
                        break;
                    case Key.D0:
                    case Key.NumPad0:
                        // 0 sets to zero only without modifier keys, so Shift+0 and similar
                        // combinations fall through unchanged.
                        if (Keyboard.Modifiers == ModifierKeys.None)
                        {
                            Commands.CmdSetToZero.Execute(null, this);
                            break;
                        }
                        break;
                    case Key.Divide:
                        Commands.CmdResetValues.Execute(null, this);
                        break;
                    case Key.U:
                        Commands.CmdToUpperLimit.Execute(null, this);
                        break;
                    case Key.L:
                        Commands.CmdToLowerLimit.Execute(null, this);
                        break;
                    case Key.X:
                        Commands.CmdInterpolateX.Execute(null, this);
                        break;
                    case Key.Y:
                        Commands.CmdInterpolateY.Execute(null, this);
                        break;
                }
            }

            base.OnPreviewKeyDown(e);
        }

        /// <summary>
        /// Releasing any key ends a step sequence, so the next increase or decrease starts again at
        /// count 1.
        /// </summary>
        protected override void OnPreviewKeyUp(KeyEventArgs e)
        {
            base.OnPreviewKeyUp(e);
            _changeCount = 1;
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            _changeCount = 1;
        }

        /// <summary>
        /// Only `MAP`, `CUBOID`, `CUBE_4` and `CUBE_5` values get a row header, taken from
        /// `toSingleValue(-1, idx, 0)` with the zero-based row index. Other types leave rows
        /// without a header.
        /// </summary>
        private void DataGrid_LoadingRow(object sender, DataGridRowEventArgs e)
        {
            var value = ((DocumentMultiValues)DataContext).Value;
            switch (value.Value.CharType)
            {
                case CHAR_TYPE.MAP:
                case CHAR_TYPE.CUBOID:
                case CHAR_TYPE.CUBE_4:
                case CHAR_TYPE.CUBE_5:
                    var idx = e.Row.GetIndex();
                    e.Row.Header = value.Value.toSingleValue(-1, idx, 0);
                    break;
            }
        }

        private void DataGrid_AutoGeneratingColumn(object sender, DataGridAutoGeneratingColumnEventArgs e)
        {
            var value = ((DocumentMultiValues)DataContext).Value;
            if (value.TextValues != null)
                e.Column = new TemplateColumn
                {
                    CellTemplate = (DataTemplate)gridData.FindResource("CMClipTB"),
                    CellEditingTemplate = (DataTemplate)gridData.FindResource("CMValueComboCell"),
                    SortMemberPath = e.Column.SortMemberPath
                };
            else
                e.Column = new TemplateColumn
                {
                    CellTemplate = (DataTemplate)gridData.FindResource("CMClipTB"),
                    CellEditingTemplate = (DataTemplate)gridData.FindResource("CMValueCell"),
                    SortMemberPath = e.Column.SortMemberPath
                };

            // Read before the new column is added, so this is the zero-based index of the column
            // being generated.
            var colIdx = gridData.Columns.Count;
            switch (value.Value.CharType)
            {
                case CHAR_TYPE.VAL_BLK:
                    // Block values get one-based numbers: the third generated column is headed
                    // "3".
                    e.Column.Header = (colIdx + 1).ToString(); break;
                case CHAR_TYPE.CURVE:
                case CHAR_TYPE.MAP:
                case CHAR_TYPE.CUBOID:
                    // `CURVE`, `MAP` and `CUBOID` headers come from `toSingleValue(colIdx, -1,
                    // 0)`. Other types leave the new column without a header.
                    e.Column.Header = value.Value.toSingleValue(colIdx, -1, 0); break;
            }
        }

        /// <summary>
        /// Runs only for an edit this grid started, shown by a non-null `editState`, which is
        /// cleared at once so the handler does not run twice for one edit. The current cell is
        /// captured first so the selection can be restored around it.
        /// </summary>
        private void DataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            if (gridData.editState == null) return;

            gridData.editState = null;
            var vm = (DocumentMultiValues)DataContext;
            gridData.CurrentCell.GetColRow(out var baseCol, out var baseRow);

            // Set on cancel, on a parse error and on a declined range warning. The `finally` block
            // then reloads the stored values, which discards the typed text.
            var doRefreshStyle = false;

            try
            {
                switch (e.EditAction)
                {
                    case DataGridEditAction.Cancel:
                        doRefreshStyle = true;
                        return;
                    case DataGridEditAction.Commit:
                        break;
                    default:
                        return;
                }

                gridData.editState = null;
                // Copied into a list so the set of target cells is fixed before
                // `ModifyValuesByValue` changes the grid.
                var cells = new List<DataGridCellInfo>(gridData.SelectedCells);

                var presenter = e.EditingElement as System.Windows.Controls.ContentPresenter;
                var tBox = presenter.FindChild<TextBox>();

                if (tBox != null)
                {
                    if (!tBox.Text.ParseToDouble(out var val))
                    {
                        this.ShowMessageBox(MessageBoxImage.Error,
                                            string.Format(this.GetResourceStr("eInvalidNumber"), tBox.Text));
                        doRefreshStyle = true;
                        return;
                    }

                    // A value outside `Minimum`..`Maximum` asks for confirmation: OK still writes
                    // it, and any other answer reverts the cells.
                    if (val < vm.Value.Minimum || val > vm.Value.Maximum)
                    {
                        if (MessageBoxResult.OK != this.ShowMessageBox(
                            MessageBoxImage.Error,
                            this.GetResourceStr("eValueOutOfRange", val, vm.Value.Minimum, vm.Value.Maximum,
                                                vm.Unit + " " + Environment.NewLine),
                            this.GetResourceStr("eModifyCharMsg", ((A2LNODE)vm.Node).Name), MessageBoxButton.OKCancel))
                        {
                            doRefreshStyle = true;
                            return;
                        }
                    }

                    // The parsed value is set into every selected cell, not only the cell that was
                    // edited.
                    vm.Value.ModifyValuesByValue(val, false, CharacteristicValue.modifySetFunc, cells);
                }
                else
                {
                    // Without a text box, the editor is the combo box, whose text `ValueForVerb`
                    // turns into the numeric value to set.
                    var cBox = presenter.FindChild<ComboBox>();
                    vm.Value.ModifyValuesByValue(vm.Value.ValueForVerb(cBox.Text), false, CharacteristicValue.modifySetFunc, cells);
                }
            }
            finally
            {
                if (doRefreshStyle)
                {
                    // Selected coordinates are saved before `ReloadValues` and reapplied after it,
                    // anchored on the cell captured at the start.
                    var selCells = gridData.GetSelectedCellCoordinates();
                    vm.Value.ReloadValues(true);
                    gridData.SelectCells(selCells, baseCol, baseRow);
                }
            }
        }

        private void DataGrid_SelectedCellsChanged(object sender, SelectedCellsChangedEventArgs e)
        {
            // Skipped while the grid itself is changing the selection, so grid and chart do not
            // keep updating each other.
            if (gridData.InCellSelection) return;
            chart.SelectCells(gridData.SelectedCells);
        }

        private void ZAxis_TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                // Enter and Escape both go through `ApplyZAxisInput` with value index 2. Only
                // Enter writes the value, but both refresh the display, so Escape discards the
                // typed text.
                case Key.Enter:
                case Key.Escape:
                    var tbCnt = (TextBox)e.Source;
                    var vm = (DocumentMultiValues)DataContext;
                    ApplyZAxisInput(tbCnt.Text, 2, new[] { vm.Value.ZAxisIdx }, e.Key);
                    break;
            }
        }

        private void HeaderTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            // Leaving a header text box ends the edit. Values are refreshed, and `IsTextChanged`
            // tells `RefreshValues` whether the text was modified.
            gridData.editState = null;
            var txt = (ExDataGridHeaderTextBox)e.Source;
            ((DocumentMultiValues)DataContext)?.RefreshValues(txt.IsTextChanged);
        }

        /// <summary>
        /// Writes an axis value only on Enter. When `SetAxisValue` succeeds and returns nodes, the
        /// parent `EmulatorCtrl` refreshes its watched values for them. A failure is shown with the
        /// source text, a key chosen from `valueIdx` (0, 1 or other) and the axis indices.
        /// `RefreshValues(true)` runs in every case, so the display always returns to the stored
        /// state.
        /// </summary>
        internal void ApplyZAxisInput(string source, int valueIdx, IEnumerable<int> axisIdx, Key key)
        {
            var vm = (DocumentMultiValues)DataContext;
            try
            {
                if (key == Key.Enter && vm.Value.SetAxisValue(this, source, valueIdx, axisIdx, out var nodes))
                    if (nodes != null)
                        this.GetParent<EmulatorCtrl>()?.UpdateWatchableValues(nodes, true);
            }
            catch (Exception ex)
            {
                this.ShowMessageBox(MessageBoxImage.Error, ex.Message,
                                    string.Format(this.GetResourceStr("eValueChangedAction"),
                                                  source,
                                                  valueIdx == 0 ? "tTableValue" :
                                                  valueIdx == 1 ? "tXAxisValue" :
                                                  "tZAxisValue", axisIdx));
            }
            finally
            {
                vm.RefreshValues(true);
            }
        }

        // === Bearbeiten Commands ===
        private void CmdTextEditCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when nothing is being edited, the values are editable, at least one
            // cell is selected and the characteristic has no text values.
            var vm = (DocumentMultiValues)DataContext;
            e.CanExecute = gridData.editState == null
                           && vm.CanEditValues
                           && gridData.SelectedCells.Count > 0
                           && vm.Value.TextValues == null;
        }

        /// <summary>
        /// With selected cells, only cells passing `ValidateCells(…, true, false)` are interpolated
        /// along X. Without any, the values of the selected column headers are interpolated on axis
        /// 0.
        /// </summary>
        private void CmdInterpolateXExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            if (gridData.SelectedCells.Count > 0)
            {
                var cells = vm.Value.ValidateCells(gridData.SelectedCells, true, false);
                vm.Value.InterpolateSelection(cells, false);
                return;
            }

            vm.Value.InterpolateAxis(gridData.GetSelectedIndices(HeaderType.Column), 0);
        }

        /// <summary>
        /// Mirror of X interpolation: the cell check uses `(false, true)`, interpolation runs along
        /// Y, and without cells the selected row headers are interpolated on axis 1.
        /// </summary>
        private void CmdInterpolateYExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            if (gridData.SelectedCells.Count > 0)
            {
                var cells = vm.Value.ValidateCells(gridData.SelectedCells, false, true);
                vm.Value.InterpolateSelection(cells, true);
                return;
            }

            vm.Value.InterpolateAxis(gridData.GetSelectedIndices(HeaderType.Row), 1);
        }

        private void CmdSetToZeroCanExecute(object sender, CanExecuteRoutedEventArgs e)
        {
            // Enabled only when zero lies within the conversion limits: limits of -5..10 allow it,
            // while 1..10 disable the command.
            var vm = (DocumentMultiValues)DataContext;
            A2LCONVERSION_REF c = vm.Value.Value.Characteristic;
            e.CanExecute = gridData.editState == null
                           && vm.CanEditValues
                           && gridData.SelectedCells.Count > 0
                           && c.LowerLimit <= 0.0 && c.UpperLimit >= 0.0;
        }

        /// <summary>
        /// Selected cells revert to their stored values. Without selected cells, the selected
        /// header cells are reset instead, led by the header type of the first one.
        /// </summary>
        private void CmdResetValuesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            if (gridData.SelectedCells.Count > 0)
            {
                vm.Value.RevertCells(gridData.SelectedCells);
                return;
            }

            var selectedHeaderTextBoxes = gridData.GetHeaderCells(HeaderType.All, -1, false).Where(x => x.IsSelected);
            var idc = gridData.GetIndices(selectedHeaderTextBoxes);
            var lead = selectedHeaderTextBoxes.First().Header;
            // After a successful axis reset, the grid scrolls to the first row and reselects the
            // same headers, so the selection survives the reload.
            if (vm.Value.ResetAxisValues(lead, idc))
            {
                gridData.ScrollIntoView(gridData.Items[0]);
                gridData.SelectHeadersByIndex(lead, idc);
            }
        }

        private void CmdEditCellExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            gridData.BeginCellEdit();
        }

        /// <summary>
        /// Enter with a non-null spinner value adds that value to the selected cells, and is marked
        /// handled so it goes no further. An empty spinner is ignored.
        /// </summary>
        private void AddValue_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    var txt = (Xceed.Wpf.Toolkit.DoubleUpDown)e.Source;
                    if (txt.Value != null)
                    {
                        e.Handled = true;
                        AddMulValueCmd(txt.Value.Value, CharacteristicValue.modifyAddFunc);
                    }
                    break;
            }
        }

        private void MulValue_KeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Enter:
                    var txt = (Xceed.Wpf.Toolkit.DoubleUpDown)e.Source;
                    if (txt.Value != null)
                    {
                        e.Handled = true;
                        AddMulValueCmd(txt.Value.Value, CharacteristicValue.modifyMulFunc);
                    }
                    break;
            }
        }

        /// <summary>
        /// Predicts the resulting range before changing anything. The operation counts as addition
        /// only when `func` is `CharacteristicValue.modifyAddFunc`; anything else is treated as
        /// multiplication.
        /// </summary>
        private void AddMulValueCmd(double val, ModifyFuncByValue func)
        {
            var vm = (DocumentMultiValues)DataContext;
            vm.Value.GetFunctionRange(out var min, out var max, gridData.SelectedCells);
            // For example, with selected values between 2 and 8, adding 5 gives 7..13. With a
            // `Maximum` of 10, the warning shows 13, because `minVal` is not below `Minimum`.
            var minVal = func == CharacteristicValue.modifyAddFunc ? min + val : min * val;
            var maxVal = func == CharacteristicValue.modifyAddFunc ? max + val : max * val;

            if (vm.Value.Minimum > minVal || vm.Value.Maximum < maxVal)
            {
                // OK proceeds despite the range warning, and any other answer aborts before values
                // change.
                if (MessageBoxResult.OK != this.ShowMessageBox(
                    MessageBoxImage.Error,
                    this.GetResourceStr("eValueOutOfRange",
                                        vm.Value.Minimum > minVal ? minVal : maxVal,
                                        vm.Value.Minimum, vm.Value.Maximum, vm.Unit + " " + Environment.NewLine),
                    this.GetResourceStr("eModifyMultipleValuesQ", ((A2LNODE)vm.Node).Name), MessageBoxButton.OKCancel))
                    return;
            }

            vm.Value.ModifyValuesByValue(val, false, func, gridData.SelectedCells);
        }

        private void CmdModifyValuesExecuted(object sender, ExecutedRoutedEventArgs e)
        {
            var vm = (DocumentMultiValues)DataContext;
            if (e.Command == Commands.CmdIncrease || e.Command == Commands.CmdDecrease)
            {
                if (gridData.SelectedCells.Count > 0)
                {
                    // The post-increment passes the current count and then raises it, so the first
                    // press of a sequence steps with 1 and the next with 2.
                    vm.Value.StepCells(e.Command == Commands.CmdIncrease, gridData.SelectedCells, _changeCount++);
                    return;
                }

                // Without selected cells, the selected headers are stepped instead, led by the
                // first one's header type. On success the grid scrolls to the top and the headers
                // are reselected.
                var selectedHeaderTextBoxes = gridData.GetHeaderCells(HeaderType.All, -1, false).Where(x => x.IsSelected);
                var idc = gridData.GetIndices(selectedHeaderTextBoxes);
                var lead = selectedHeaderTextBoxes.First().Header;
                if (vm.Value.StepAxisValues(e.Command == Commands.CmdIncrease, lead, idc, _changeCount++))
                {
                    gridData.ScrollIntoView(gridData.Items[0]);
                    gridData.SelectHeadersByIndex(lead, idc);
                }
            }
            else if (e.Command == Commands.CmdToLowerLimit)
            {
                // The limit and zero commands set all selected cells directly, with no range
                // prompt as used by cell edits and add/multiply.
                vm.Value.ModifyValuesByValue(vm.Value.Minimum, false, CharacteristicValue.modifySetFunc, gridData.SelectedCells);
            }
            else if (e.Command == Commands.CmdToUpperLimit)
            {
                vm.Value.ModifyValuesByValue(vm.Value.Maximum, false, CharacteristicValue.modifySetFunc, gridData.SelectedCells);
            }
            else if (e.Command == Commands.CmdSetToZero)
            {
                vm.Value.ModifyValuesByValue(0.0, false, CharacteristicValue.modifySetFunc, gridData.SelectedCells);
            }
        }
    }
}
