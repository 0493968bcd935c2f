/*
 * Extends a WPF DataGrid with a guide overlay and with selection and editing of header cells.
 * RenderGuides draws the operating point as a line or dot placed between axis breakpoints, or as
 * edge arrows when the point lies outside the axis range. Header text boxes are selected by mouse
 * drags through dragState and by the key handlers, while InCellSelection stops programmatic cell
 * selection from clearing them. editState is null while nothing is being edited; when set, it
 * decides whether Enter commits a cell edit or applies a header edit through
 * MultiValueCtrl.ApplyZAxisInput.
 */
using welsaLix.Common;
using bravelia.ASAP2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using DepObject = System.Windows.DependencyObject;

namespace welsaLix.Emulator
{
  internal sealed partial class ExDataGrid : DataGrid
  {
    #region Private Fields

    private const double MarkerRadius = 6;
    /// <summary>
    /// Shared fill for the dots and arrows, and the colour of the guide-line pen.
    /// </summary>
    private static readonly Brush MarkerBrush = new SolidColorBrush(ExtensionMethods.FromArgb(Colors.Blue, 0x7F));
    /// <summary>
    /// Pen thickness is 4/6, about 0.67 device-independent units.
    /// </summary>
    private static readonly Pen MarkerPen = new Pen(MarkerBrush, 4 / 6.0);

    /// <summary>
    /// Visuals appended after the base grid's own visual children; VisualChildrenCount and
    /// GetVisualChild index them after the base ones.
    /// </summary>
    private readonly List<Visual> extraVisuals = new List<Visual>();
    /// <summary>
    /// Container whose children are replaced on every RenderGuides call and emptied on resize.
    /// </summary>
    private readonly DrawingVisual guideVisual = new DrawingVisual();

    /// <summary>
    /// Null while nothing is being edited; BeginCellEdit sets it and ApplyHeaderEdit clears it.
    /// Several key and mouse handlers do nothing while it is set.
    /// </summary>
    internal EditState editState;

    /// <summary>
    /// Tracks a left-button drag across header cells from button down until button up.
    /// </summary>
    private readonly DragState dragState = new DragState();
    private bool inCellSelection;

    #endregion Private Fields

    #region Public Constructors

    static ExDataGrid()
    {
      // Makes the theme look up a style keyed to ExDataGrid instead of the base DataGrid style.
      DefaultStyleKeyProperty.OverrideMetadata(typeof(ExDataGrid), new FrameworkPropertyMetadata(typeof(ExDataGrid)));
    }

    public ExDataGrid()
    {
      extraVisuals.Add(guideVisual);
      // Each extra visual must be registered with AddVisualChild, or WPF would not render it or
      // route hit tests to it.
      extraVisuals.ForEach(AddVisual);
    }

    #endregion Public Constructors

    #region Public Properties

    /// <summary>
    /// True when at least one column or row header text box is selected.
    /// </summary>
    internal bool IsHeaderCellSelected => GetHeaderCells().Any(e => e.IsSelected);

    protected override int VisualChildrenCount => base.VisualChildrenCount + extraVisuals.Count;

    #endregion Public Properties

    #region Protected Methods

    /// <summary>
    /// Indices past the base children map into extraVisuals. For example, with 3 base children,
    /// index 3 returns extraVisuals[0] (the guide visual), so the guides are drawn over the grid.
    /// </summary>
    protected override Visual GetVisualChild(int index)
    {
      var i = base.VisualChildrenCount;
      if (index >= i)
      {
        return extraVisuals[index - i];
      }
      return base.GetVisualChild(index);
    }

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
      base.OnRenderSizeChanged(sizeInfo);
      // Guide positions depend on ActualWidth, ActualHeight and column widths, so the old drawing
      // is dropped on resize and stays empty until RenderGuides runs again.
      guideVisual.Children.Clear();
    }

    #endregion Protected Methods

    #region Public Methods

    public void RenderGuides()
    {
      guideVisual.Children.Clear();
      // The DataContext must be a DocumentMultiValues, or the cast throws.
      var doc = (DocumentMultiValues)DataContext;
      if (doc.OperatingPoint == null)
      {
        return;
      }
      var cv = doc.Value.Value;
      var dvv = new DrawingVisual();
      // NaN means no position was found in that dimension; the arrow helpers then centre the arrow
      // along the edge.
      double x = double.NaN;
      var y = double.NaN;
      using (var dc = dvv.RenderOpen())
      {
        var edges = CrossingEdges.None;
        switch (cv.CharType)
        {
          case CHAR_TYPE.MAP:
          case CHAR_TYPE.CUBOID:
          case CHAR_TYPE.CUBOID_4:
          case CHAR_TYPE.CUBOID_5:
            // Multi-dimensional types first place the row from OperatingPoint[1] on AxisValue[1],
            // then fall through to the column step.
            var op = doc.OperatingPoint[1];
            if (!double.IsNaN(op))
            {
              var axis = cv.AxisValue[1];
              if (op < axis[0])
              {
                edges |= CrossingEdges.Top;
              }
              else if (op > axis[axis.Length - 1])
              {
                edges |= CrossingEdges.Bottom;
              }
              else
              {
                int j;
                // Stops at the first breakpoint j where op <= axis[j]. Because op lies inside the
                // axis range, axis[j-1] < op <= axis[j] holds, so a below is positive.
                for (j = 0; j < axis.Length && op > axis[j]; j++) ;
                y = ColumnHeaderHeight + j * RowHeight + RowHeight / 2.0;
                if (j > 0)
                {
                  var a = axis[j] - axis[j - 1];
                  var b = op - axis[j - 1];
                  // Moves back toward the previous row centre in proportion. With axis [0,10,20],
                  // RowHeight 20, ColumnHeaderHeight 30 and op 15: j=2, y=80, a=10, b=5, y -= 10 →
                  // 70, halfway between the row centres at 60 and 80.
                  y -= ((a - b) * RowHeight) / a;
                }
                // In ellipse style only y is kept, and the dot is drawn in the column step below.
                if (!doc.IsEllipseStyle)
                {
                  dc.DrawLine(MarkerPen, new Point(3, y), new Point(ActualWidth, y));
                }
              }
            }
            // C# forbids implicit fall-through, so goto passes control on to the column
            // computation.
            goto case CHAR_TYPE.CURVE;
          case CHAR_TYPE.CURVE:
            op = doc.OperatingPoint[0];
            if (!double.IsNaN(op))
            {
              var axis = cv.AxisValue[0];
              if (op < axis[0])
              {
                edges |= CrossingEdges.Start;
              }
              else if (op > axis[axis.Length - 1])
              {
                edges |= CrossingEdges.End;
              }
              else
              {
                int j;
                for (j = 0; j < axis.Length && op > axis[j]; j++) ;
                // x starts at the centre of column j: the row header width, plus the widths of
                // columns 0..j-1, plus half of column j.
                x = RowHeaderActualWidth;
                for (int i = 0; i < j; i++)
                {
                  x += Columns[i].ActualWidth;
                }
                x += Columns[j].ActualWidth / 2.0;
                if (j > 0)
                {
                  var a = axis[j] - axis[j - 1];
                  // b is the distance between the centres of columns j-1 and j, which may have
                  // different widths.
                  var b = Columns[j].ActualWidth / 2.0 + Columns[j - 1].ActualWidth / 2.0;
                  var c = op - axis[j - 1];
                  // Example: widths 40 and 60, axis[j-1]=0, axis[j]=10, op=2.5 give b=50 and x -=
                  // 37.5, so x ends 12.5 right of column j-1's centre.
                  x -= ((a - c) * b) / a;
                }
                if (doc.IsEllipseStyle)
                {
                  if (cv.CharType == CHAR_TYPE.CURVE)
                  {
                    // A CURVE has a single data row, so the dot is centred vertically in the first
                    // row below the column header.
                    dc.DrawEllipse(MarkerBrush, null, new Point(x, ColumnHeaderHeight + (RowHeight + 2.0) / 2.0), MarkerRadius, MarkerRadius);
                  }
                  else
                  {
                    dc.DrawEllipse(MarkerBrush, null, new Point(x, y), MarkerRadius, MarkerRadius);
                  }
                }
                else
                {
                  dc.DrawLine(MarkerPen, new Point(x, 3), new Point(x, ActualHeight));
                }
              }
            }
            break;
        }
        // Arrows are drawn after the markers. Left and right arrows are placed with y and top and
        // bottom arrows with x, so an arrow still lines up with the in-range coordinate.
        if ((edges & CrossingEdges.Start) > 0)
        {
          DrawStartArrow(dc, y);
        }
        if ((edges & CrossingEdges.End) > 0)
        {
          DrawEndArrow(dc, y);
        }
        if ((edges & CrossingEdges.Top) > 0)
        {
          DrawTopArrow(dc, x);
        }
        if ((edges & CrossingEdges.Bottom) > 0)
        {
          DrawBottomArrow(dc, x);
        }
      }
      guideVisual.Children.Add(dvv);
    }
    /// <summary>
    /// Skips the arrow when a known row position lies outside the area below the header. If m is
    /// NaN, the arrow is centred vertically in that area.
    /// </summary>
    private void DrawStartArrow(DrawingContext e, double m)
    {
      if (!double.IsNaN(m))
      {
        if (m < ColumnHeaderHeight || m > ActualHeight)
        {
          return;
        }
      }
      var half = RowHeight / 2.0;
      // DrawArrow puts its tip at local y = half, so shifting by m - half puts the tip exactly on
      // m.
      var top = double.IsNaN(m) ? (ActualHeight - ColumnHeaderHeight) / 2 + ColumnHeaderHeight - half : m - half;
      var tt = new TranslateTransform(3, top);
      e.PushTransform(tt);
      DrawArrow(e);
      e.Pop();
    }
    /// <summary>
    /// A 180° rotation turns the left-pointing arrow to point right. Translating to (ActualWidth, m
    /// + half) puts the tip at (ActualWidth - 3, m).
    /// </summary>
    private void DrawEndArrow(DrawingContext e, double m)
    {
      if (!double.IsNaN(m))
      {
        if (m < ColumnHeaderHeight || m > ActualHeight)
        {
          return;
        }
      }
      var half = RowHeight / 2.0;
      var left = ActualWidth - half;
      var bottom = double.IsNaN(m) ? ActualHeight : m + half;
      var tt = new TranslateTransform(left + half, bottom);
      e.PushTransform(tt);
      var rt = new RotateTransform(180);
      e.PushTransform(rt);
      DrawArrow(e);
      e.Pop();
      e.Pop();
    }
    /// <summary>
    /// A 90° rotation makes the arrow point up, with its tip at (m, 6) after the shift by m + half.
    /// Positions that are NaN or outside 3..ActualWidth use the centred fallback instead.
    /// </summary>
    private void DrawTopArrow(DrawingContext e, double m)
    {
      var half = RowHeight / 2.0;
      var tt = new TranslateTransform(double.IsNaN(m) || m < 3 || m > ActualWidth ? (ActualWidth - ColumnHeaderHeight) / 2 + ColumnHeaderHeight : m + half, 3);
      e.PushTransform(tt);
      var rt = new RotateTransform(90);
      e.PushTransform(rt);
      DrawArrow(e);
      e.Pop();
      e.Pop();
    }
    /// <summary>
    /// A -90° rotation makes the arrow point down. Shifting by m - half puts its tip at (m,
    /// ActualHeight - 3).
    /// </summary>
    private void DrawBottomArrow(DrawingContext e, double m)
    {
      var half = RowHeight / 2.0;
      var tt = new TranslateTransform(double.IsNaN(m) ? (ActualWidth - ColumnHeaderHeight) / 2 + ColumnHeaderHeight : m - half, ActualHeight);
      e.PushTransform(tt);
      var rt = new RotateTransform(-90);
      e.PushTransform(rt);
      DrawArrow(e);
      e.Pop();
      e.Pop();
    }
    /// <summary>
    /// Builds a filled triangle pointing toward -x, with its tip at (3, half) and its base at x =
    /// half spanning y 3..RowHeight. The callers position and turn it with pushed transforms.
    /// </summary>
    private void DrawArrow(DrawingContext e)
    {
      var half = RowHeight / 2.0;
      var tip = new Point(3, half);
      var upper = new Point(half, 3);
      var lower = new Point(half, RowHeight);

      var geometry = new StreamGeometry();
      using (var sgc = geometry.Open())
      {
        sgc.BeginFigure(tip, true, true);
        var pc = new PointCollection(new[] { upper, lower });
        sgc.PolyLineTo(pc, true, true);
      }
      // Freezing makes the geometry read-only, so WPF does not have to track it for changes.
      geometry.Freeze();

      e.DrawGeometry(MarkerBrush, null, geometry);
    }

    /// <summary>
    /// Row header width plus the ActualWidth of every column.
    /// </summary>
    public double GetTotalColumnWidth()
    {
      double result = RowHeaderActualWidth;
      foreach (var x in Columns)
      {
        result += x.ActualWidth;
      }
      return result;
    }

    /// <summary>
    /// Resolves a cell container from column/row indices. Returns null for negative indices or an
    /// unrealized row. If the cell is not generated yet, scrolls it into view and tries once more.
    /// </summary>
    private DataGridCell GetCell(DataGridCellInfo e)
    {
      e.GetColRow(out var x, out var y);
      if (x < 0 || y < 0)
      {
        return null;
      }

      if (!(ItemContainerGenerator.ContainerFromIndex(y) is DataGridRow row))
        return null;

      var presenter = row.FindChild<DataGridCellsPresenter>();
      if (presenter == null)
      {
        // The presenter only exists once the row template is applied, so the template is applied
        // and the search is repeated.
        row.ApplyTemplate();
        presenter = row.FindChild<DataGridCellsPresenter>();
      }
      if (presenter == null)
      {
        return null;
      }
      var cell = presenter.ItemContainerGenerator.ContainerFromIndex(x) as DataGridCell;
      if (cell == null)
      {
        ScrollIntoView(row, Columns[x]);
        cell = presenter.ItemContainerGenerator.ContainerFromIndex(x) as DataGridCell;
      }
      return cell;
    }

    /// <summary>
    /// Same lookup as GetCell, but for a row container the caller already holds; returns null for a
    /// null row.
    /// </summary>
    private DataGridCell GetCellInRow(DataGridRow e, int m)
    {
      if (e == null)
      {
        return null;
      }

      var cellsPresenter = e.FindChild<DataGridCellsPresenter>();
      if (cellsPresenter == null)
      {
        e.ApplyTemplate();
        cellsPresenter = e.FindChild<DataGridCellsPresenter>();
      }
      if (cellsPresenter == null)
      {
        return null;
      }
      var result = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(m) as DataGridCell;
      if (result == null)
      {
        ScrollIntoView(e, Columns[m]);
        result = cellsPresenter.ItemContainerGenerator.ContainerFromIndex(m) as DataGridCell;
      }
      return result;
    }

    /// <summary>
    /// Collects every header text box in the visual tree. HeaderType.None returns them all
    /// unfiltered; Column or Row keeps only boxes under a live header of that type, optionally
    /// matching index and selection.
    /// </summary>
    internal IList<ExDataGridHeaderTextBox> GetHeaderCells(HeaderType type = HeaderType.None, int index = -1, bool onlySelected = false)
    {
      var headers = new List<ExDataGridHeaderTextBox>();
      this.FindChilds(headers);
      switch (type)
      {
        case HeaderType.Column:
          // Iterates backwards so RemoveAt does not shift items that have not been visited yet.
          for (int i = headers.Count - 1; i >= 0; i--)
          {
            var tb = headers[i];
            var header = tb.GetParent<DataGridColumnHeader>();
            if (header == null || header.DisplayIndex < 0 ||
                (index >= 0 && header.DisplayIndex != index) ||
                (onlySelected && !tb.IsSelected))
            {
              headers.RemoveAt(i);
            }
          }
          break;

        case HeaderType.Row:
          for (int i = headers.Count - 1; i >= 0; i--)
          {
            var tb = headers[i];
            var row = tb.GetParent<DataGridRow>();
            if (row == null || row.GetIndex() < 0 ||
                (index >= 0 && row.GetIndex() != index) ||
                (onlySelected && !tb.IsSelected))
            {
              headers.RemoveAt(i);
            }
          }
          break;
      }

      return headers;
    }

    /// <summary>
    /// Returns the sorted selected indices only when they form one gap-free run that excludes the
    /// first and last index. Otherwise it returns null, for example with nothing selected. With 6
    /// columns, {2,3,4} is returned, while {2,4}, {0} or a repeated index give null. None throws.
    /// </summary>
    public List<int> GetSelectedIndices(HeaderType e)
    {
      if (e == HeaderType.None)
      {
        throw new ArgumentException(e.ToString());
      }
      var l = GetHeaderCells(e, onlySelected: true);
      if (l.Count == 0)
      {
        return null;
      }
      var arr = GetIndices(l);
      arr.Sort();
      int prev = -1;
      foreach (int i in arr)
      {
        switch (e)
        {
          case HeaderType.Column:
            if (i < 1 || i >= Columns.Count - 1) return null;
            break;

          case HeaderType.Row:
            if (i < 1 || i >= Items.Count - 1) return null;
            break;
        }
        if (prev >= 0 && i != prev) return null;
        // prev holds the index the next entry must equal for the run to stay gap-free.
        prev = i + 1;
      }
      return arr;
    }

    /// <summary>
    /// The item must be a DependencyObject, or the cast throws. A column header ancestor is checked
    /// before a row ancestor, and the index is the column's DisplayIndex or the row's GetIndex.
    /// </summary>
    internal bool TryGetHeaderInfo(ITextItem e, out HeaderType m, out int index)
    {
      m = HeaderType.None;
      index = -1;
      var ctrl = (DepObject)e;
      var colHeader = ctrl.GetParent<DataGridColumnHeader>();
      if (colHeader != null && colHeader.DisplayIndex >= 0)
      {
        m = HeaderType.Column;
        index = colHeader.DisplayIndex;
        return true;
      }
      var rowHeader = ctrl.GetParent<DataGridRow>();
      if (rowHeader != null && rowHeader.GetIndex() >= 0)
      {
        m = HeaderType.Row;
        index = rowHeader.GetIndex();
        return true;
      }
      return false;
    }

    /// <summary>
    /// Items that are in no header yield -1.
    /// </summary>
    internal List<int> GetIndices(IEnumerable<ITextItem> e)
    {
      var index = new List<int>();
      foreach (var h in e)
      {
        TryGetHeaderInfo(h, out _, out var m);
        index.Add(m);
      }
      return index;
    }

    protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
    {
      base.OnPreviewMouseDown(e);
      if (e.ButtonState != MouseButtonState.Pressed)
      {
        return;
      }
      var pos = e.GetPosition(this);
      // A press in the column-header strip or the row-header strip clears cell selection and
      // keyboard focus. A right click in the top-left corner where both strips meet leaves
      // everything unchanged.
      if (pos.Y <= ColumnHeaderHeight || pos.X <= RowHeaderActualWidth)
      {
        if (pos.Y <= ColumnHeaderHeight && pos.X <= RowHeaderActualWidth && e.RightButton == MouseButtonState.Pressed)
        {
          return;
        }
        UnselectAllCells();
        Keyboard.ClearFocus();
      }
      else
      {
        // A right click in the cell area focuses the grid when there is no edit or a header edit
        // is active.
        if ((editState == null || editState.Mode == EditKind.Apply) && e.RightButton == MouseButtonState.Pressed)
        {
          Focus();
        }
      }
    }

    internal void ClearHeaderSelection()
    {
      var l = GetHeaderCells();
      foreach (var i in l)
      {
        i.IsSelected = false;
      }
    }

    protected override void OnSelectedCellsChanged(SelectedCellsChangedEventArgs e)
    {
      base.OnSelectedCellsChanged(e);
      // SelectCells sets this flag while it adds cells one at a time, so the header clearing and
      // refocusing below do not run for each partial change.
      if (InCellSelection)
      {
        return;
      }
      if (SelectedCells.Count > 0)
      {
        // Cell selection and header selection are kept mutually exclusive.
        ClearHeaderSelection();
      }
      // Detects a full selection: for example, 3 rows × 4 columns means 12 selected cells with
      // none removed. It then makes sure a current cell exists and focuses it.
      if (SelectedCells.Count > 0 && SelectedCells.Count == Items.Count * Columns.Count && e.RemovedCells.Count == 0)
      {
        if (CurrentCell.Column == null)
        {
          CurrentCell = SelectedCells[0];
        }
        GetCell(CurrentCell)?.Focus();
      }
    }

    protected override void OnPreviewMouseLeftButtonDown(MouseButtonEventArgs e)
    {
      dragState.Reset();
      if (editState == null)
      {
        var m = e.GetPosition(this);
        var ctrl = InputHitTest(m) as DepObject;
        var ctrlCell = ctrl?.GetParent<ExDataGridHeaderTextBox>();
        if (ctrlCell != null)
        {
          // Clicks right of the row-header strip belong to a column header; all others belong to a
          // row header.
          var ht = m.X > RowHeaderActualWidth ? HeaderType.Column : HeaderType.Row;
          dragState.Begin(ht, ctrlCell, GetHeaderCells(ht).Cast<ITextItem>());
        }
      }
      // The base handler runs after the drag state is set up.
      base.OnPreviewMouseLeftButtonDown(e);
    }

    protected override void OnPreviewMouseMove(MouseEventArgs e)
    {
      if (e.LeftButton == MouseButtonState.Pressed && dragState.Type != HeaderType.None && editState == null)
      {
        var m = e.GetPosition(this);
        // Moves the probe point onto the header strip being dragged, so a pointer that leaves the
        // strip still hits the header in line with it.
        m.X = dragState.Type == HeaderType.Column ? m.X : RowHeaderActualWidth / 2.0;
        m.Y = dragState.Type == HeaderType.Row ? m.Y : ColumnHeaderHeight / 2.0;
        var ctrl = InputHitTest(m) as DepObject;
        var ctrlCell = ctrl?.GetParent<ExDataGridHeaderTextBox>();
        if (ctrlCell != null)
        {
          dragState.Extend(ctrlCell);
        }
      }
      base.OnPreviewMouseMove(e);
    }

    protected override void OnPreviewMouseLeftButtonUp(MouseButtonEventArgs e)
    {
      dragState.Reset();
      base.OnPreviewMouseLeftButtonUp(e);
    }

    internal bool InCellSelection { get => inCellSelection; private set => inCellSelection = value; }

    private void ApplyHeaderEdit(ExDataGridHeaderTextBox e)
    {
      var lst = new List<int>();
      // Indices of all selected headers of the edited header's type are passed along, so the
      // edited text applies to each of them.
      var l = GetHeaderCells(e.Header).Where(j => j.IsSelected);
      foreach (var i in l)
      {
        TryGetHeaderInfo(i, out var ht, out var index);
        lst.Add(index);
      }
      // Passes the numeric HeaderType value minus one, and needs editState and a MultiValueCtrl
      // ancestor.
      this.GetParent<MultiValueCtrl>().ApplyZAxisInput(editState.Header.Text, (int)e.Header - 1, lst, Key.Enter);
      editState = null;
      Focus();
    }

    /// <summary>
    /// Returns true to mark the key handled. With a selected header, Left/Up start from the first
    /// selected one and Right/Down from the last, and the selection moves one step. Shift keeps the
    /// existing selection. Keys across the header's axis are swallowed without moving.
    /// </summary>
    private bool HandleArrowKey(Key e)
    {
      if (editState != null)
      {
        return false;
      }
      var l = GetHeaderCells().Where(j => j.IsSelected);
      var ctrl = (e == Key.Left || e == Key.Up) ? l?.FirstOrDefault() : l?.LastOrDefault();
      if (ctrl != null)
      {
        TryGetHeaderInfo(ctrl, out var ht, out var index);
        var clearSelection = (Keyboard.Modifiers & ModifierKeys.Shift) == 0;
        switch (ht)
        {
          case HeaderType.Column:
            switch (e)
            {
              case Key.Left:
                if (index > 0)
                {
                  if (clearSelection)
                  {
                    ClearHeaderSelection();
                  }
                  SelectCell(index - 1, -1);
                }
                break;

              case Key.Right:
                if (index < Columns.Count - 1)
                {
                  if (clearSelection)
                  {
                    ClearHeaderSelection();
                  }
                  SelectCell(index + 1, -1);
                }
                break;
            }
            break;

          case HeaderType.Row:
            switch (e)
            {
              case Key.Up:
                if (index > 0)
                {
                  if (clearSelection)
                  {
                    ClearHeaderSelection();
                  }
                  SelectCell(-1, index - 1);
                }
                break;

              case Key.Down:
                if (index < Items.Count - 1)
                {
                  if (clearSelection)
                  {
                    ClearHeaderSelection();
                  }
                  SelectCell(-1, index + 1);
                }
                break;
            }
            break;
        }
        return true;
      }

      CurrentCell.GetColRow(out var x, out var y);
      // With no header selected, Left in column 0 or Up in row 0 is marked handled so the default
      // handler does not act.
      if ((e == Key.Left && x <= 0) || (e == Key.Up && y <= 0)) return true;
      return false;
    }

    /// <summary>
    /// Wraps Tab across rows: with 3 columns, Tab at (2,0) selects (0,1), and Shift+Tab at (0,1)
    /// selects (2,0). Shift+Tab at (0,0) is swallowed. Tab on the last cell returns false, so
    /// default Tab handling runs.
    /// </summary>
    private bool HandleTabKey()
    {
      if (editState == null)
      {
        CurrentCell.GetColRow(out var x, out var y);
        if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0)
        {
          if (x == 0)
          {
            y--;
            if (y >= 0)
            {
              SelectCell(Columns.Count - 1, y);
            }
            return true;
          }
        }
        else if (x == Columns.Count - 1)
        {
          y++;
          if (Items.Count > y)
          {
            SelectCell(0, y);
            return true;
          }
        }
      }
      return false;
    }

    private bool HandleSelectAll()
    {
      // Without Ctrl, while editing, or with no header selected, returns false so the grid's own
      // select-all runs.
      if ((Keyboard.Modifiers & ModifierKeys.Control) == 0 || editState != null)
      {
        return false;
      }
      var l = GetHeaderCells().FirstOrDefault(j => j.IsSelected);
      if (l == null)
      {
        return false;
      }
      var l2 = GetHeaderCells(l.Header);
      // An assignment expression yields the assigned true, so All never stops early and marks
      // every header of that type.
      l2.All(j => j.IsSelected = true);
      return true;
    }

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
      switch (e.Key)
      {
        case Key.Tab:
          e.Handled = HandleTabKey();
          break;

        case Key.Left:
        case Key.Up:
        case Key.Right:
        case Key.Down:
          e.Handled = HandleArrowKey(e.Key);
          break;

        case Key.A:
          e.Handled = HandleSelectAll();
          break;

        case Key.F2:
          // Shift+F2 with no edit active behaves like Enter.
          if ((Keyboard.Modifiers & ModifierKeys.Shift) > 0 && editState == null)
          {
            goto case Key.Enter;
          }
          break;

        case Key.Enter:
          if (editState != null)
          {
            CommitActiveEdit();
          }
          else
          {
            // With no edit active, Enter runs the edit command instead of moving down a row.
            Commands.CmdEditValues.Execute(null, this);
          }
          e.Handled = true;
          break;

        case Key.Escape:
          if (editState == null)
          {
            ClearHeaderSelection();
            UnselectAllCells();
            e.Handled = true;
          }
          break;
      }
      // The base handler runs even when the key was marked handled.
      base.OnPreviewKeyDown(e);
    }

    /// <summary>
    /// A selected header is edited in Apply mode; otherwise a normal cell edit starts in Commit
    /// mode. editState is set before either edit starts.
    /// </summary>
    public void BeginCellEdit()
    {
      var l = GetHeaderCells();
      var first = l.FirstOrDefault(i => i.IsSelected);
      editState = new EditState(first);
      if (first == null)
      {
        BeginEdit();
      }
      else
      {
        first.BeginEdit();
      }
    }

    internal void CommitActiveEdit()
    {
      // A null editState matches no case, so nothing happens.
      switch (editState?.Mode)
      {
        case EditKind.Commit:
          CommitEdit();
          break;

        case EditKind.Apply:
          ApplyHeaderEdit(editState.Header);
          break;
      }
    }

    protected override void OnBeginningEdit(DataGridBeginningEditEventArgs e)
    {
      // Cancels edits started while a mouse button or Tab is down, so clicking or tabbing never
      // opens a cell editor.
      if (Mouse.LeftButton == MouseButtonState.Pressed || Mouse.RightButton == MouseButtonState.Pressed || Keyboard.IsKeyDown(Key.Tab))
      {
        e.Cancel = true;
        return;
      }
      base.OnBeginningEdit(e);
    }

    /// <summary>
    /// One (column, row) pair per selected cell.
    /// </summary>
    internal IList<Tuple<int, int>> GetSelectedCellCoordinates()
    {
      var result = new List<Tuple<int, int>>();
      foreach (var i in SelectedCells)
      {
        i.GetColRow(out var x, out var y);
        result.Add(new Tuple<int, int>(x, y));
      }
      return result;
    }

    /// <summary>
    /// The first argument is the column and the second the row. A negative column selects row
    /// header m, and a negative row selects column header e; other header selections are kept.
    /// First throws if that header is not realized. Two valid indices replace the cell selection.
    /// </summary>
    public void SelectCell(int e, int m)
    {
      if (e < 0)
      {
        var l = GetHeaderCells(HeaderType.Row, m);
        var tb = l.First();
        tb.IsSelected = true;
      }
      else if (m < 0)
      {
        var l = GetHeaderCells(HeaderType.Column, e);
        var tb = l.First();
        tb.IsSelected = true;
      }
      else
      {
        SelectedCells.Clear();
        var lst = new Tuple<int, int>[1];
        lst[0] = new Tuple<int, int>(e, m);
        SelectCells(lst);
      }
    }

    /// <summary>
    /// Adds to the selection: matching headers are marked and others are left untouched.
    /// </summary>
    public void SelectHeadersByIndex(HeaderType e, IEnumerable<int> m)
    {
      var lst = GetHeaderCells(e);
      foreach (var h in lst)
      {
        TryGetHeaderInfo(h, out _, out var index);
        if (m.Contains(index))
        {
          h.IsSelected = true;
        }
      }
    }

    /// <summary>
    /// Each pair is (column, row), and cells are added to the existing selection. The flag is
    /// dropped just before the last cell is added, so only that final change runs
    /// OnSelectedCellsChanged in full. The focused cell is the single cell, or the one at (m,
    /// focusRow).
    /// </summary>
    internal void SelectCells(IList<Tuple<int, int>> e, int m = -1, int focusRow = -1)
    {
      InCellSelection = true;
      for (int i = 0; i < e.Count; i++)
      {
        var j = e[i];
        if (!(ItemContainerGenerator.ContainerFromIndex(j.Item2) is DataGridRow row))
        {
          // Unrealized rows have no container until scrolled into view, so the row is scrolled
          // into view and looked up again.
          ScrollIntoView(Items[j.Item2]);
          row = ItemContainerGenerator.ContainerFromIndex(j.Item2) as DataGridRow;
        }
        if (row != null)
        {
          var cell = GetCellInRow(row, j.Item1);
          if (cell != null)
          {
            if (i == e.Count - 1)
            {
              InCellSelection = false;
            }
            SelectedCells.Add(new DataGridCellInfo(cell));
            if (e.Count == 1 || (m == j.Item1 && focusRow == j.Item2))
            {
              cell.Focus();
            }
          }
        }
      }
      // Clears the flag even when the last cell could not be resolved.
      InCellSelection = false;
    }

    private void AddVisual(Visual e)
    {
      AddVisualChild(e);
    }

    #endregion Public Methods

    #region Private Classes

    /// <summary>
    /// A null header means a grid cell edit (Commit); a header text box means a header edit
    /// (Apply).
    /// </summary>
    internal sealed class EditState
    {
      internal readonly EditKind Mode;
      internal readonly ExDataGridHeaderTextBox Header;

      internal EditState(ExDataGridHeaderTextBox e = null)
      {
        Mode = e == null ? EditKind.Commit : EditKind.Apply;
        Header = e;
      }
    }

    private sealed partial class DragState
    {
      private ITextItem anchorItem;
      private ITextItem currentItem;
      private IEnumerable<ITextItem> items;

      /// <summary>
      /// The mouse-move handler only extends a drag while this is not HeaderType.None.
      /// </summary>
      public HeaderType Type { get; private set; }
    }

    #endregion Private Classes

    #region Private Enums

    /// <summary>
    /// Flags, so a row and a column overflow can combine: Start|Top (5) draws both a left and a top
    /// arrow.
    /// </summary>
    [Flags]
    private enum CrossingEdges
    {
      None = 0,
      Start = 1,
      End = 2,
      Top = 4,
      Bottom = 8
    }

    /// <summary>
    /// Commit ends a DataGrid cell edit; Apply sends header text through ApplyHeaderEdit.
    /// </summary>
    internal enum EditKind
    {
      Commit,
      Apply
    }

    #endregion Private Enums
  }
}
