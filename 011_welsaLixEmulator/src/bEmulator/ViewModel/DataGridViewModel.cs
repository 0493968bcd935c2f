/*
 * Presents a calibration characteristic (value block, curve, map or cuboid) as a DataTable of
 * CellData objects for a WPF DataGrid, and applies user edits back to its working value.
 * ReloadValues builds the table on its first run and afterwards updates the existing CellData
 * objects in place. Each working number is compared with the reference value to give its changed
 * state. Most edit methods change workValue, store it in the project's WorkData through
 * CharacteristicValue.setValue, mark the host as modified and reload. Axis edits reload with true
 * so the table is rebuilt from scratch. For cuboids, cells are addressed in the slice chosen by
 * ZAxisIdx.
 */
using welsaLix.Common;
using welsaLix.Emulator.Properties;
using bravelia.ASAP2;
using bravelia.ASAP2.Values;
using bravelia.Helpers;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Windows.Controls;

namespace welsaLix.Emulator
{
    /// <summary>
    /// Inherits workValue, refValue, host, projectTag and characteristic from
    /// CharacteristicViewModel, and every method below works on those.
    /// </summary>
    internal sealed class DataGridViewModel : CharacteristicViewModel
    {
        #region Fields (5)

        /// <summary>
        /// Backing table for Table; null makes the next ReloadValues build columns and rows anew,
        /// otherwise the existing CellData objects are updated in place.
        /// </summary>
        private DataTable dt;
        /// <summary>
        /// Selected slice of the third dimension; starts at 0 and indexes cuboid data as well as
        /// the CUBE_4 and CUBE_5 revert paths.
        /// </summary>
        private int zAxisIdx;
        /// <summary>
        /// Axis descriptions in axis order, so index 0 is X, 1 is Y and 2 is Z as used by Init and
        /// IsLinearAxis.
        /// </summary>
        private readonly IList<A2LAXIS_DESCR> axisDescs;
        /// <summary>
        /// Stays null unless the conversion method references a VTAB or VTAB_RANGE table.
        /// </summary>
        private readonly string[] textValues;
        /// <summary>
        /// Formatted z axis labels, refilled by initZAxisValues on every cuboid reload and on a Z
        /// axis edit.
        /// </summary>
        private string[] zAxisValues;

        #endregion Fields

        #region Constructors (1)

        public DataGridViewModel(CharacteristicHost host, A2LCHARACTERISTIC characteristic)
            : base(host, characteristic)
        {
            // Must be filled before ReloadValues, because Init inside it indexes AxisDescs for
            // curves, maps and cuboids.
            this.axisDescs = characteristic.getNodeList<A2LAXIS_DESCR>(false);
            // ReloadValues throws NotSupportedException for any type other than VAL_BLK, CURVE,
            // MAP or CUBOID, so construction fails here for those types.
            this.ReloadValues();
            // The texts come from different sides of Verbs: the values for a plain VTAB, but the
            // keys for a VTAB_RANGE.
            if (characteristic.RefCompuMethod?.RefCompuTab is A2LCOMPU_VTAB vtab)
            {
                this.textValues = vtab.Verbs.Values.ToArray();
            }
            else if (characteristic.RefCompuMethod?.RefCompuTab is A2LCOMPU_VTAB_RANGE range)
            {
                this.textValues = range.Verbs.Keys.ToArray();
            }
        }

        #endregion Constructors

        #region Properties (9)

        public IList<A2LAXIS_DESCR> AxisDescs => this.axisDescs;

        public ICharValue Value { get => this.workValue; }

        public DataTable Table => this.dt;

        /// <summary>
        /// One-dimensional types fill a single row and show only column headers; maps and cuboids
        /// also get row headers.
        /// </summary>
        public DataGridHeadersVisibility HeadersVisibility
        {
            get
            {
                switch (this.workValue.CharType)
                {
                    case CHAR_TYPE.VAL_BLK:
                    case CHAR_TYPE.CURVE:
                        return DataGridHeadersVisibility.Column;

                    default:
                        return DataGridHeadersVisibility.All;
                }
            }
        }

        /// <summary>
        /// Text values of a verbal conversion table.
        /// </summary>
        public string[] TextValues => this.textValues;

        /// <summary>
        /// Index of the selected z axis value.
        /// </summary>
        public int ZAxisIdx
        {
            get => this.zAxisIdx;
            set
            {
                this.zAxisIdx = value;
                if ((value >= 0) && (value < this.workValue.AxisValue[2].Length))
                {
                    this.zAxisIdx = value;
                }

                // Both the index and its label are announced, then the table is reloaded with
                // toMySelf false, which keeps dt and rewrites its existing cells for the new
                // slice.
                this.OnPropertyChanged(nameof(this.ZAxisIdx));
                this.OnPropertyChanged(nameof(this.ZAxisValue));

                this.ReloadValues(false);
            }
        }

        /// <summary>
        /// Maximum index of z axis.
        /// </summary>
        public int ZAxisMaxIdx => this.ZAxisValues == null ? 0 : this.ZAxisValues.Length - 1; // -1 for zero based collection

        /// <summary>
        /// Value of actual z axis value
        /// </summary>
        public string ZAxisValue
        {
            // Yields an empty string when there are no z labels or the index is negative.
            get => this.ZAxisValues is not null && this.zAxisIdx >= 0 ? this.ZAxisValues[this.zAxisIdx] : string.Empty;
            // Assignments are ignored; the label is always derived from ZAxisIdx.
            set { }
        }

        public string[] ZAxisValues
        {
            get => this.zAxisValues;
            private set => this.zAxisValues = value;
        }

        #endregion Properties

        #region Methods (20)

        // Private Methods (4) 

        private static DataColumn[] CreateColumn(int size)
        {
            // One unnamed CellData column per position; DataTable assigns its default column
            // names.
            DataColumn[] columns = new DataColumn[size];
            for (int i = 0; i < columns.Length; i++)
            {
                columns[i] = new DataColumn() { DataType = typeof(CellData) };
            }

            return columns;
        }

        private void initZAxisValues(bool raiseChanged = false)
        {
            // Reads AxisValue[2], so this is only reached for values with a third axis: the cuboid
            // reload path and a Z axis edit in SetAxisValue.
            this.ZAxisValues = new string[this.workValue.AxisValue[2].Length];
            for (int i = 0; i < this.workValue.AxisValue[2].Length; i++)
            {
                this.ZAxisValues[i] = this.workValue.toSingleValue(-1, -1, i);
            }

            // ReloadValues passes false and announces only ZAxisValue and ZAxisIdx; SetAxisValue
            // passes true so a binding to the label list sees the new array.
            if (raiseChanged)
            {
                this.OnPropertyChanged(nameof(this.ZAxisValues));
            }
        }

        /// <summary>
        /// Sets decimal counts for each axis the type has, then for the values. A setting below 0
        /// means none was chosen, and the count falls back to the axis Format or the
        /// characteristic's DecimalCount. Example: VarXDecimalCount 3 gives three X axis decimals;
        /// -1 uses getDecimalCount(AxisDescs[0].Format). VAL_BLK has no axes and sets only the
        /// value count.
        /// </summary>
        private void Init()
        {
            int format;
            switch (this.workValue.CharType)
            {
                case CHAR_TYPE.CUBOID:
                    format = 2;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarZDecimalCount > -1 ? Settings.Default.VarZDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    format = 1;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarYDecimalCount > -1 ? Settings.Default.VarYDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    format = 0;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarXDecimalCount > -1 ? Settings.Default.VarXDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    break;

                case CHAR_TYPE.MAP:
                    format = 1;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarYDecimalCount > -1 ? Settings.Default.VarYDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    format = 0;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarXDecimalCount > -1 ? Settings.Default.VarXDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    break;

                case CHAR_TYPE.CURVE:
                    format = 0;
                    this.workValue.DecimalCountAxis[format] = Settings.Default.VarXDecimalCount > -1 ? Settings.Default.VarXDecimalCount : A2LCONVERSION_REF.getDecimalCount(this.AxisDescs[format].Format);
                    break;

                default:
                    break;
            }

            // The cast requires the characteristic to be an A2LCONVERSION_REF.
            this.workValue.DecimalCount = Settings.Default.VarDecimalCount > -1
                ? Settings.Default.VarDecimalCount
                : ((A2LCONVERSION_REF)this.workValue.Characteristic).DecimalCount;
        }

        /// <summary>
        /// Checks that the indices form a filled rectangle: after sorting by row and then column,
        /// each row is gapless, rows are consecutive, every row starts in the first row's start
        /// column and ends where the first row ended. Trace {(1,1),(2,1),(1,2)}: the second row
        /// starts correctly, lastCol becomes 2, but the final check finds row 2 ends at 1, so
        /// false. Needs at least one entry, and it sorts the caller's list in place.
        /// </summary>
        private static bool IsValidSelection(List<int[]> idxs)
        {
            // Sorts by row (element 1) first, then by column (element 0).
            idxs.Sort((a, b) =>
            {
                int result = a[1].CompareTo(b[1]);
                return result != 0 ? result : a[0].CompareTo(b[0]);
            });

            int row = -1;
            int col = idxs[0][0];
            int firstCol = col;
            int lastCol = -1;
            // An index with only one element leaves row at -1, so every entry is then treated as
            // part of one row.
            if (idxs[0].Length > 1)
            {
                row = idxs[0][1];
            }

            int i = 1;
            for (; i < idxs.Count; i++)
            {
                int[] idx = idxs[i];
                // A different row index means the previous row is complete and a new one starts.
                if (row >= 0 && idx[1] != row)
                {
                    // next row must follow directly and start in the first column
                    row++;
                    if (idx[1] != row || idx[0] != firstCol)
                    {
                        return false;
                    }

                    // every row must end in the same column
                    if (lastCol >= 0 && idxs[i - 1][0] != lastCol)
                    {
                        return false;
                    }

                    // The end column of the first row becomes the reference that every later row
                    // must match.
                    if (lastCol < 0)
                    {
                        lastCol = idxs[i - 1][0];
                    }

                    col = idx[0];
                }
                else
                {
                    // Within a row each column must be exactly one more than the last, so any gap
                    // fails.
                    col++;
                    if (idx[0] != col)
                    {
                        return false;
                    }
                }
            }

            // The last row's end is checked here, because the loop checks a row's end only when
            // the next row begins.
            if (lastCol >= 0 && idxs[i - 1][0] != lastCol)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// toMySelf true drops the table so columns and rows are rebuilt; the axis edit methods
        /// pass true, the value edits use the default false.
        /// </summary>
        internal override void ReloadValues(bool toMySelf = false)
        {
            base.ReloadValues(toMySelf);

            if (toMySelf)
            {
                this.dt = null;
            }

            // The in-place branch reuses dt.Rows by index and keeps the old column count, so it
            // relies on the value's shape being unchanged since the table was built.
            bool init = this.dt == null;
            DataTable data = this.dt == null ? new DataTable() : this.dt;
            // Init runs before any cell is formatted, so the decimal counts it sets are in place
            // when toSingleValue is called.
            this.Init();
            switch (this.workValue.CharType)
            {
                case CHAR_TYPE.VAL_BLK:
                case CHAR_TYPE.CURVE:
                    double[] values = (double[])this.workValue.Value;
                    double[] refValues = (double[])this.refValue.Value;
                    if (init)
                    {
                        data.Columns.AddRange(CreateColumn(values.GetLength(0)));
                    }

                    // Value blocks and curves fill a single row, one column per element.
                    var row = init ? data.NewRow() : this.dt.Rows[0];
                    var rowValues = init ? new object[data.Columns.Count] : row.ItemArray;
                    for (int x = 0; x < rowValues.Length; x++)
                    {
                        // The sign from CompareTo (-1, 0 or 1) is cast straight to ChangedState,
                        // so the enum's numbers must match those results, with equal values
                        // meaning no change.
                        ChangedState changedState = (ChangedState)values[x].CompareTo(refValues[x]);
                        if (init)
                        {
                            rowValues[x] = new CellData(this, this.workValue.toSingleValue(x, 0, 0), changedState);
                        }
                        else
                        {
                            ((CellData)rowValues[x]).setData(this.workValue.toSingleValue(x, 0, 0), changedState);
                        }
                    }

                    if (init)
                    {
                        row.ItemArray = rowValues;
                        data.Rows.Add(row);
                    }
                    break;

                case CHAR_TYPE.MAP:
                    // The first array dimension gives the columns and the second the rows; a [3,2]
                    // map becomes 3 columns and 2 rows.
                    double[,] mapData = (double[,])this.workValue.Value;
                    double[,] refMapData = (double[,])this.refValue.Value;
                    if (init)
                    {
                        data.Columns.AddRange(CreateColumn(mapData.GetLength(0)));
                    }

                    for (int y = 0; y < mapData.GetLength(1); y++)
                    {
                        row = init ? data.NewRow() : this.dt.Rows[y];
                        rowValues = init ? new object[data.Columns.Count] : row.ItemArray;
                        for (int x = 0; x < rowValues.Length; x++)
                        {
                            ChangedState changedState = (ChangedState)mapData[x, y].CompareTo(refMapData[x, y]);
                            if (init)
                            {
                                rowValues[x] = new CellData(this, this.workValue.toSingleValue(x, y, 0), changedState);
                            }
                            else
                            {
                                ((CellData)rowValues[x]).setData(this.workValue.toSingleValue(x, y, 0), changedState);
                            }
                        }

                        if (init)
                        {
                            row.ItemArray = rowValues;
                            data.Rows.Add(row);
                        }
                    }
                    break;

                case CHAR_TYPE.CUBOID:
                    double[,,] cuboidData = (double[,,])this.workValue.Value;
                    double[,,] refCuboidData = (double[,,])this.refValue.Value;
                    if (init)
                    {
                        data.Columns.AddRange(CreateColumn(cuboidData.GetLength(0)));
                    }

                    // Labels are recomputed on every reload without raising a change for
                    // ZAxisValues.
                    this.initZAxisValues(false);
                    for (int y = 0; y < cuboidData.GetLength(1); y++)
                    {
                        row = init ? data.NewRow() : this.dt.Rows[y];
                        rowValues = init ? new object[data.Columns.Count] : row.ItemArray;
                        for (int x = 0; x < rowValues.Length; x++)
                        {
                            // Only the slice at zAxisIdx is compared and shown; the other z slices
                            // are not in the table.
                            ChangedState changedState = (ChangedState)cuboidData[x, y, this.zAxisIdx].CompareTo(refCuboidData[x, y, this.zAxisIdx]);
                            if (init)
                            {
                                rowValues[x] = new CellData(this, this.workValue.toSingleValue(x, y, Math.Max(0, this.zAxisIdx)), changedState);
                            }
                            else
                            {
                                ((CellData)rowValues[x]).setData(this.workValue.toSingleValue(x, y, Math.Max(0, this.zAxisIdx)), changedState);
                            }
                        }

                        if (init)
                        {
                            row.ItemArray = rowValues;
                            data.Rows.Add(row);
                        }
                    }
                    break;

                default:
                    throw new NotSupportedException(this.workValue.CharType.ToString());
            }

            // The table is published through the base SetValue; ZAxisValue and ZAxisIdx are
            // announced again because a reload can change the slice or its labels.
            this.SetValue(nameof(this.Table), ref this.dt, data, false);
            this.OnPropertyChanged(nameof(this.ZAxisValue));
            this.OnPropertyChanged(nameof(this.ZAxisIdx));
        }

        /// <summary>
        /// Each entry is [column, row, z index]; the current ZAxisIdx is added even for types
        /// without a third axis.
        /// </summary>
        public List<int[]> ToCellIndices(IEnumerable<DataGridCellInfo> cells)
        {
            List<int[]> idxs = new();
            foreach (DataGridCellInfo cell in cells)
            {
                cell.GetColRow(out int col, out int row);
                idxs.Add(new int[] { col, row, this.ZAxisIdx });
            }

            return idxs;
        }

        /// <summary>
        /// Returns null when any cell sits on the first or last position of an axis flagged
        /// read-only, or when several cells do not form a rectangle. With xCount 5 and xAxisRO,
        /// columns 0 and 4 are rejected and 1 to 3 pass, so a neighbour remains on each side, which
        /// the interpolation methods read as start - 1 and end + 1.
        /// </summary>
        public List<int[]> ValidateCells(IEnumerable<DataGridCellInfo> cells, bool xAxisRO, bool yAxisRO)
        {
            List<int[]> idxs = this.ToCellIndices(cells);

            // Without axes, the length of the one-dimensional value array is used instead.
            int xCount = this.Value.AxisValue != null
                ? this.Value.AxisValue[0].Length // X-Axis length
                : ((double[])this.Value.Value).Length; // Value only length

            // yCount is 0 without a second axis; then yCount - 1 is -1, so with yAxisRO every row
            // index is rejected.
            int yCount = this.Value.AxisValue != null && this.Value.AxisValue.Length > 1
                ? this.Value.AxisValue[1].Length // Y-Axis length
                : 0;

            for (int i = idxs.Count - 1; i >= 0; i--)
            {
                var idx = idxs[i];
                if ((xAxisRO && (idx[0] < 1 || (idx[0] >= xCount - 1)))
                    || (yAxisRO && (idx[1] < 1 || (idx[1] >= yCount - 1))))
                {
                    idxs.RemoveAt(i);
                    return null;
                }
            }

            // A single cell skips the shape check.
            if (idxs.Count != 1 && !IsValidSelection(idxs))
            {
                return null;
            }

            return idxs;
        }

        /// <summary>
        /// Overwrites the selected cells by linear interpolation between the unselected neighbours
        /// just before and after the selection. Value blocks use even steps based on the cell
        /// count. Curves, maps and cuboids weight each cell by its axis point distance from the
        /// start neighbour. Expects a selection accepted by ValidateCells.
        /// </summary>
        public void InterpolateSelection(List<int[]> changedCellIdxs, bool alongYAxis)
        {
            double minValue;
            double maxValue;
            double delta;
            switch (this.Value.CharType)
            {
                case CHAR_TYPE.VAL_BLK:
                {
                    double[] value = (double[])this.workValue.Value;

                    int start = (changedCellIdxs.Min(idx => idx[0])) - 1;
                    int end = (changedCellIdxs.Max(idx => idx[0])) + 1;

                    maxValue = value[end];
                    minValue = value[start];

                    // Example: value[0] 0, value[4] 8, cells 1 to 3 selected: delta is 8 / 4 = 2,
                    // giving 2, 4 and 6.
                    delta = (maxValue - minValue) / (changedCellIdxs.Count + 1);

                    int j = 1;
                    for (int i = start + 1; i < end; i++, j++)
                    {
                        value[i] = minValue + (j * delta);
                    }
                    break;
                }

                case CHAR_TYPE.CURVE:
                {
                    double[] curveData = (double[])this.workValue.Value;
                    int start = (changedCellIdxs.Min(idx => idx[0])) - 1;
                    int end = (changedCellIdxs.Max(idx => idx[0])) + 1;

                    maxValue = curveData[end];
                    minValue = curveData[start];

                    delta = maxValue - minValue;

                    double refdelta;
                    // Example: axis 0, 1, 3 and values 10, ?, 40: oldrefDelta is 3, cell 1 has
                    // refdelta 1, so 10 + 30 * (1 / 3) = 20.
                    double oldrefDelta = Math.Abs(this.workValue.AxisValue[0][end] - this.workValue.AxisValue[0][start]);
                    for (int i = start + 1; i < end; i++)
                    {
                        refdelta = Math.Abs(this.workValue.AxisValue[0][i] - this.workValue.AxisValue[0][start]);

                        double mult = refdelta / oldrefDelta;
                        curveData[i] = minValue + (delta * mult);
                    }
                    break;
                }

                case CHAR_TYPE.MAP:
                {
                    double[,] mapData = (double[,])this.workValue.Value;
                    // Column by column, between the rows above and below that column's selection,
                    // using Y axis distances; the sort puts the first and last columns at the list
                    // ends.
                    if (alongYAxis)
                    {
                        changedCellIdxs.Sort((a, b) =>
                        {
                            int result = a[0].CompareTo(b[0]);
                            return result != 0 ? result : a[1].CompareTo(b[1]);
                        });
                        for (int col = changedCellIdxs[0][0]; col <= changedCellIdxs[changedCellIdxs.Count - 1][0]; col++)
                        {
                            var selCols = changedCellIdxs.Where(i => i[0] == col);

                            int start = (selCols.Min(idx => idx[1])) - 1;
                            int end = (selCols.Max(idx => idx[1])) + 1;

                            maxValue = mapData[col, end];
                            minValue = mapData[col, start];
                            delta = maxValue - minValue;

                            double refdelta;
                            double oldrefDelta = Math.Abs(this.workValue.AxisValue[1][end] - this.workValue.AxisValue[1][start]);
                            for (int i = start + 1; i < end; i++)
                            {
                                refdelta = Math.Abs(this.workValue.AxisValue[1][i] - this.workValue.AxisValue[1][start]);
                                double mult = refdelta / oldrefDelta;
                                mapData[col, i] = mapData[col, start] + (delta * mult);
                            }
                        }
                    }
                    else
                    {
                        // Row by row along X, using X axis distances; the row range comes from the
                        // first and last entries, so the list must be in row order, as
                        // IsValidSelection leaves it.
                        for (int row = changedCellIdxs[0][1]; row <= changedCellIdxs[changedCellIdxs.Count - 1][1]; row++)
                        {
                            var selRows = changedCellIdxs.Where(i => i[1] == row);

                            int start = (selRows.Min(idx => idx[0])) - 1;
                            int end = (selRows.Max(idx => idx[0])) + 1;

                            maxValue = mapData[end, row];
                            minValue = mapData[start, row];
                            delta = maxValue - minValue;

                            double refdelta;
                            double oldrefDelta = Math.Abs(this.workValue.AxisValue[0][end] - this.workValue.AxisValue[0][start]);
                            for (int i = start + 1; i < end; i++)
                            {
                                refdelta = Math.Abs(this.workValue.AxisValue[0][i] - this.workValue.AxisValue[0][start]);
                                double mult = refdelta / oldrefDelta;
                                mapData[i, row] = mapData[start, row] + (delta * mult);
                            }
                        }
                    }
                    break;
                }

                case CHAR_TYPE.CUBOID:
                {
                    double[,,] cuboidData = (double[,,])this.workValue.Value;
                    if (alongYAxis)
                    {
                        changedCellIdxs.Sort((a, b) =>
                        {
                            int result = a[0].CompareTo(b[0]);
                            return result != 0 ? result : a[1].CompareTo(b[1]);
                        });
                        for (int col = changedCellIdxs[0][0]; col <= changedCellIdxs[changedCellIdxs.Count - 1][0]; col++)
                        {
                            var selCols = changedCellIdxs.Where(i => i[0] == col);

                            int start = (selCols.Min(idx => idx[1])) - 1;
                            int end = (selCols.Max(idx => idx[1])) + 1;

                            maxValue = cuboidData[col, end, this.ZAxisIdx];
                            minValue = cuboidData[col, start, this.ZAxisIdx];
                            delta = maxValue - minValue;

                            double refdelta;
                            double oldrefDelta = Math.Abs(this.workValue.AxisValue[1][end] - this.workValue.AxisValue[1][start]);
                            for (int i = start + 1; i < end; i++)
                            {
                                refdelta = Math.Abs(this.workValue.AxisValue[1][i] - this.workValue.AxisValue[1][start]);
                                double mult = refdelta / oldrefDelta;
                                cuboidData[col, i, this.ZAxisIdx] = cuboidData[col, start, this.ZAxisIdx] + (delta * mult);
                            }
                        }
                    }
                    else
                    {
                        for (int row = changedCellIdxs[0][1]; row <= changedCellIdxs[changedCellIdxs.Count - 1][1]; row++)
                        {
                            var selRows = changedCellIdxs.Where(i => i[1] == row);

                            int start = (selRows.Min(idx => idx[0])) - 1;
                            int end = (selRows.Max(idx => idx[0])) + 1;

                            maxValue = cuboidData[end, row, this.ZAxisIdx];
                            minValue = cuboidData[start, row, this.ZAxisIdx];
                            delta = maxValue - minValue;

                            double refdelta;
                            double oldrefDelta = Math.Abs(this.workValue.AxisValue[0][end] - this.workValue.AxisValue[0][start]);
                            for (int i = start + 1; i < end; i++)
                            {
                                refdelta = Math.Abs(this.workValue.AxisValue[0][i] - this.workValue.AxisValue[0][start]);
                                double mult = refdelta / oldrefDelta;
                                cuboidData[i, row, this.ZAxisIdx] = cuboidData[start, row, this.ZAxisIdx] + (delta * mult);
                            }
                        }
                    }
                    break;
                }

                default:
                    break;
            }

            // raise base prop changed
            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            // The value's shape is unchanged, so the default reload updates cells in place.
            this.host.SetDataIsModified();
            this.ReloadValues();
        }

        /// <summary>
        /// Spaces the changed axis points evenly between the unchanged neighbours, with no limit or
        /// order check as SetAxisValue has. Example: axis 0, ?, ?, 9 with {1, 2} changed: delta is
        /// 9 / 3 = 3, giving 3 and 6. The clone keeps refData[start] at its old value while the
        /// live axis array is written.
        /// </summary>
        public void InterpolateAxis(IList<int> changedIdxs, int axisIdx)
        {
            double[] refData = (double[])this.workValue.AxisValue[axisIdx].Clone();

            int start = (changedIdxs.Min()) - 1;
            int end = (changedIdxs.Max()) + 1;

            double maxValue = refData[end];
            double minValue = refData[start];
            double delta = (maxValue - minValue) / (changedIdxs.Count + 1);

            int i = start + 1;
            int j = 1;
            while (i < end)
            {
                this.Value.AxisValue[axisIdx][i] = refData[start] + (j * delta);
                i += 1;
                j += 1;
            }

            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            this.host.SetDataIsModified();
            // Axis labels changed, so the table is rebuilt rather than updated.
            this.ReloadValues(true);
        }

        internal void ModifyValues(ModifyFunc modifyFunc, IList<DataGridCellInfo> cells)
        {
            // The cell indices include the current z index, so cuboid edits apply to the displayed
            // slice.
            this.workValue.modifyValue(modifyFunc, this.ToCellIndices(cells));
            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            this.host.SetDataIsModified();
            this.ReloadValues();
        }

        internal void ModifyValuesByValue(double modifyValue, bool percent, ModifyFuncByValue modifyFunc, IList<DataGridCellInfo> cells)
            => this.ModifyCellValues(modifyValue, percent, modifyFunc, this.ToCellIndices(cells));

        /// <summary>
        /// Takes ready-made indices, so callers can reuse a list already checked by ValidateCells.
        /// </summary>
        internal void ModifyCellValues(double modifyValue, bool percent, ModifyFuncByValue modifyFunc, List<int[]> idxs)
        {
            this.workValue.modifyValue(modifyValue, percent, modifyFunc, idxs);
            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            this.host.SetDataIsModified();
            this.ReloadValues();
        }

        /// <summary>
        /// Returns false for an axis index out of range or blank input. It throws FormatException
        /// for text that does not parse, or when the result breaks the axis order or limits. On
        /// success it writes the axis and re-creates workValue from WorkData. For COM_AXIS and
        /// CURVE_AXIS it returns, in refAxisPts, the nodes from the referenced axis points except
        /// this characteristic.
        /// </summary>
        public bool SetAxisValue(Control control, string inputText, int axisIdx, IEnumerable<int> selectedIdxs, out IList<A2LNODE> refAxisPts)
        {
            refAxisPts = null;
            if ((axisIdx < 0) || (axisIdx > this.workValue.AxisValue.GetUpperBound(0)))
            {
                return false;
            }

            string input = inputText.Trim();
            if (string.IsNullOrEmpty(input))
            {
                return false;
            }

            if (!input.ParseToDouble(out double newValue))
            {
                throw new FormatException(string.Format(control.GetResourceStr("errorInput"), input));
            }

            A2LAXIS_DESCR axisDesc = this.workValue.Characteristic.getNodeList<A2LAXIS_DESCR>(false)[axisIdx];
            double lowerLimit = axisDesc.LowerLimit;
            double upperLimit = axisDesc.UpperLimit;

            // load data
            double[] data =
                (double[])
                this.workValue.AxisValue[axisIdx].Clone();

            // Direction is taken from the axis before editing; an axis of zero or one points
            // counts as ascending.
            bool isAscending = data.Length <= 1
                || data[0] <= data[data.Length - 1];

            // Every selected position receives the same value, and the whole axis must still be in
            // order afterwards.
            foreach (int idx in selectedIdxs)
            {
                data[idx] = newValue;
            }

            // Each point must lie between its neighbours, with equal values allowed; the first
            // point is bounded by lowerLimit and the last by upperLimit, swapped for descending
            // axes. Example: ascending, limits 0 to 100, axis 10, 20, 30 with index 1 set to 35:
            // 35 exceeds next 30, so it throws with 35 and index 1.
            for (int i = 0; i < data.Length; i++)
            {
                double value = data[i];

                double prev = i > 0
                    ? data[i - 1]
                    : isAscending
                        ? lowerLimit
                        : upperLimit;

                double next = i < data.Length - 1
                    ? data[i + 1]
                    : isAscending
                        ? upperLimit
                        : lowerLimit;

                if (isAscending)
                {
                    if (!(value >= prev && value <= next))
                    {
                        string msg = control.GetResourceStr("errorAxisRaster");
                        throw new FormatException(string.Format(msg, value, i, lowerLimit, upperLimit, string.IsNullOrEmpty(axisDesc.Unit) ? string.Empty : "\r\n" + axisDesc.Unit));
                    }
                }
                else
                {
                    if (!(value <= prev && value >= next))
                    {
                        string msg = control.GetResourceStr("errorAxisRaster");
                        throw new FormatException(string.Format(msg, value, i, lowerLimit, upperLimit, string.IsNullOrEmpty(axisDesc.Unit) ? string.Empty : "\r\n" + axisDesc.Unit));
                    }
                }
            }

            // data valid -> write back
            this.workValue.AxisValue[axisIdx] = data;

            // raise base changed
            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            // Rereads the working value from WorkData in multidimensional array format after the
            // write.
            this.workValue = CharacteristicValue.createValue(this.projectTag.WorkData, (A2LRECORD_LAYOUT_REF)this.characteristic, ValueObjectFormat.MultidimArray);
            this.host.SetDataIsModified();
            // Only a Z axis edit reloads here, through the ZAxisIdx setter; other axes return
            // without reloading the table.
            if (axisIdx == 2)
            {
                // Workaround to calculate the column section
                int oldZAxisIdx = this.ZAxisIdx;
                this.initZAxisValues(true);
                this.ZAxisIdx = oldZAxisIdx;
            }

            if (axisDesc.AxisType is AXIS_TYPE.COM_AXIS or AXIS_TYPE.CURVE_AXIS)
            {
                refAxisPts = new List<A2LNODE>(((A2LNODE)axisDesc.RefAxisPtsRef).getRefNodes());
                _ = refAxisPts.Remove((A2LNODE)this.characteristic);
            }

            return true;
        }

        /// <summary>
        /// increment and decrement receive WorkData and report whether anything changed; only then
        /// is the host marked and the table reloaded.
        /// </summary>
        internal bool StepCells(bool up, IList<DataGridCellInfo> cells, int stepWidth)
        {
            List<int[]> idxs = this.ToCellIndices(cells);
            bool changed = up
                ? this.workValue.increment(this.projectTag.WorkData, stepWidth, idxs)
                : this.workValue.decrement(this.projectTag.WorkData, stepWidth, idxs);

            if (changed)
            {
                this.host.SetDataIsModified();
                this.ReloadValues();
            }

            return changed;
        }

        internal bool StepAxisValues(bool up, HeaderType headerType, IEnumerable<int> colSection, int stepWidth)
        {
            // A vertical header steps Axis1; any other header type steps Axis2.
            AxisValueType axisValueType = headerType == HeaderType.VerticalHeader ? AxisValueType.Axis1 : AxisValueType.Axis2;
            bool changed = up
                ? this.workValue.increment(this.projectTag.WorkData, axisValueType, stepWidth, colSection)
                : this.workValue.decrement(this.projectTag.WorkData, axisValueType, stepWidth, colSection);

            if (changed)
            {
                this.host.SetDataIsModified();
                // Axis values changed, so the table is rebuilt.
                this.ReloadValues(true);
            }

            return changed;
        }

        /// <summary>
        /// With no cells, min stays int.MaxValue and max int.MinValue, so min ends up larger than
        /// max.
        /// </summary>
        public void GetFunctionRange(out double min, out double max, IEnumerable<DataGridCellInfo> cells)
        {
            min = int.MaxValue;
            max = int.MinValue;
            foreach (DataGridCellInfo cell in cells)
            {
                cell.GetColRow(out int col, out int row);
                double value = this.workValue.getFncValue(col, row, this.ZAxisIdx);
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }
        }

        /// <summary>
        /// Reads each cell's state from the displayed CellData, so the result reflects the last
        /// ReloadValues; it stops at the first changed cell.
        /// </summary>
        public bool HasChangedCells(IEnumerable<DataGridCellInfo> cells)
        {
            bool changedValues = false;
            foreach (DataGridCellInfo cell in cells)
            {
                cell.GetColRow(out int col, out int row);
                if (((CellData)this.Table.Rows[row].ItemArray[col]).State != ChangedState.NoChange)
                {
                    changedValues = true;
                    break;
                }
            }

            return changedValues;
        }

        public bool RevertCells(IEnumerable<DataGridCellInfo> cells) => this.RevertCellValues(this.ToCellIndices(cells));

        /// <summary>
        /// Copies the reference number into the working value for each cell shown as changed,
        /// skipping unchanged cells. CUBE_4 and CUBE_5 are reverted only at index 0 of their extra
        /// dimensions. If nothing changed, it returns false without storing or reloading.
        /// </summary>
        public bool RevertCellValues(List<int[]> idxs)
        {
            bool isModified = false;

            foreach (int[] idx in idxs)
            {
                int col = idx[0], row = idx[1];
                if (((CellData)this.Table.Rows[row].ItemArray[col]).State == ChangedState.NoChange)
                {
                    continue;
                }

                isModified = true;
                switch (this.Value.CharType)
                {
                    case CHAR_TYPE.VAL_BLK:
                    case CHAR_TYPE.CURVE:
                        {
                            double[] dataVal = (double[])this.workValue.Value;
                            double[] refVal = (double[])this.refValue.Value;
                            dataVal[col] = refVal[col];
                            break;
                        }

                    case CHAR_TYPE.MAP:
                        {
                            double[,] dataVal = (double[,])this.workValue.Value;
                            double[,] refVal = (double[,])this.refValue.Value;
                            dataVal[col, row] = refVal[col, row];
                            break;
                        }

                    case CHAR_TYPE.CUBOID:
                        {
                            double[,,] dataVal = (double[,,])this.workValue.Value;
                            double[,,] refVal = (double[,,])this.refValue.Value;
                            dataVal[col, row, this.ZAxisIdx] = refVal[col, row, this.ZAxisIdx];
                            break;
                        }

                    case CHAR_TYPE.CUBE_4:
                        {
                            double[,,,] dataVal = (double[,,,])this.workValue.Value;
                            double[,,,] refVal = (double[,,,])this.refValue.Value;
                            dataVal[col, row, this.ZAxisIdx, 0] = refVal[col, row, this.ZAxisIdx, 0];
                            break;
                        }

                    case CHAR_TYPE.CUBE_5:
                        {
                            double[,,,,] dataVal = (double[,,,,])this.workValue.Value;
                            double[,,,,] refVal = (double[,,,,])this.refValue.Value;
                            dataVal[col, row, this.ZAxisIdx, 0, 0] = refVal[col, row, this.ZAxisIdx, 0, 0];
                            break;
                        }

                    default:
                        throw new NotSupportedException(this.Value.CharType.ToString());
                }
            }

            if (!isModified)
            {
                return false;
            }

            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            this.host.SetDataIsModified();
            this.ReloadValues();
            return true;
        }

        public bool ResetAxisValues(HeaderType headerType, IEnumerable<int> colSection)
        {
            // The header type's number minus one selects the axis, so the enum's numbers must line
            // up with the axis order.
            double[] axisData = this.workValue.AxisValue[(int)headerType - 1];
            double[] refAxis = this.refValue.AxisValue[(int)headerType - 1];
            bool isModified = false;
            foreach (int colIdx in colSection)
            {
                // Once a difference is found the flag stays true; every listed position is copied
                // either way.
                isModified = isModified || (axisData[colIdx] != refAxis[colIdx] ? true : false);
                axisData[colIdx] = refAxis[colIdx];
            }

            if (!isModified)
            {
                return false;
            }

            CharacteristicValue.setValue(this.projectTag.WorkData, this.workValue);
            this.host.SetDataIsModified();
            this.ReloadValues(true);
            return true;
        }

        /// <summary>
        /// Uses the same CompareTo-to-ChangedState mapping as the table cells, but on axis values.
        /// </summary>
        public ChangedState GetChangedState(int axisIdx, int idx)
        {
            double[][] values = this.Value.AxisValue;
            double[][] refValues = this.refValue.AxisValue;
            return (ChangedState)values[axisIdx][idx].CompareTo(refValues[axisIdx][idx]);
        }

        public bool IsLinearAxis(AxisValueType aType)
        {
            // True when the axis conversion type orders before TAB_NOINTP in the ConversionType
            // enum; the AxisValueType number indexes AxisDescs.
            return this.AxisDescs[(int)aType].RefCompuMethod.ConversionType < ConversionType.TAB_NOINTP;
        }
        #endregion
    }
}
