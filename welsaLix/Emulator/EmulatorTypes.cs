// The emulator's small missing types (part 011): change states, header kinds, column names, commands.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using welsaLix.Common;

namespace welsaLix.Emulator
{
    /// <summary>Work value against reference value; index + 1 into ViewModelBase.DiffBrushes.</summary>
    internal enum ChangedState
    {
        Down = -1,
        NoChange = 0,
        Up = 1,
        /// <summary>No direction shown (plain text, window text brush).</summary>
        Both = NoChange,
    }

    /// <summary>Grid header kind; (int)value - 1 is the axis index (column headers X, row headers Y).</summary>
    internal enum HeaderType
    {
        None = 0,
        Column = 1,
        Main = Column,
        VerticalHeader = Column,
        Row = 2,
        Index = Row,
        All = 3,
    }

    /// <summary>A selectable text cell of a grid header.</summary>
    internal interface ITextItem
    {
        bool IsSelected { get; set; }
        string Text { get; set; }
    }

    /// <summary>Property names bound by the docking host.</summary>
    internal static class ColumnName
    {
        public const string Title = "Title";
        public const string ContentId = "ContentId";
    }

    /// <summary>Prefixes of changed header values: down (undo arrow) and up (redo arrow).</summary>
    internal static class Strings
    {
        public const string Undo = ViewModelBase.PREFIX_DOWN;
        public const string Redo = ViewModelBase.PREFIX_UP;
    }

    /// <summary>The editors' commands (bound in the value views, raised by keys in the grid).</summary>
    public static class Commands
    {
        public static readonly RoutedUICommand CmdEditValues = new RoutedUICommand("Edit values", nameof(CmdEditValues), typeof(Commands), new InputGestureCollection { new KeyGesture(Key.F2) });
        public static readonly RoutedUICommand CmdIncrease = new RoutedUICommand("Increase", nameof(CmdIncrease), typeof(Commands), new InputGestureCollection { new KeyGesture(Key.Add) });
        public static readonly RoutedUICommand CmdDecrease = new RoutedUICommand("Decrease", nameof(CmdDecrease), typeof(Commands), new InputGestureCollection { new KeyGesture(Key.Subtract) });
        public static readonly RoutedUICommand CmdSetToZero = new RoutedUICommand("Set to zero", nameof(CmdSetToZero), typeof(Commands));
        public static readonly RoutedUICommand CmdToLowerLimit = new RoutedUICommand("To lower limit", nameof(CmdToLowerLimit), typeof(Commands));
        public static readonly RoutedUICommand CmdToUpperLimit = new RoutedUICommand("To upper limit", nameof(CmdToUpperLimit), typeof(Commands));
        public static readonly RoutedUICommand CmdResetValues = new RoutedUICommand("Reset to reference", nameof(CmdResetValues), typeof(Commands));
        public static readonly RoutedUICommand CmdInterpolateX = new RoutedUICommand("Interpolate along X", nameof(CmdInterpolateX), typeof(Commands));
        public static readonly RoutedUICommand CmdInterpolateY = new RoutedUICommand("Interpolate along Y", nameof(CmdInterpolateY), typeof(Commands));
        public static readonly RoutedUICommand CmdUnitIncrement = new RoutedUICommand("Step one unit", nameof(CmdUnitIncrement), typeof(Commands));
        public static readonly RoutedUICommand CmdSetFocus = new RoutedUICommand("Edit", nameof(CmdSetFocus), typeof(Commands));
    }

    /// <summary>Grid column of CellData: the templates get the row's cell of this column (SortMemberPath) as content.</summary>
    internal sealed class TemplateColumn : DataGridTemplateColumn
    {
        protected override FrameworkElement GenerateElement(DataGridCell cell, object dataItem) => BindCell(base.GenerateElement(cell, dataItem));

        protected override FrameworkElement GenerateEditingElement(DataGridCell cell, object dataItem) => BindCell(base.GenerateEditingElement(cell, dataItem));

        private FrameworkElement BindCell(FrameworkElement element)
        {
            if (element is ContentPresenter presenter && !string.IsNullOrEmpty(SortMemberPath))
                presenter.SetBinding(ContentPresenter.ContentProperty, new Binding(SortMemberPath));
            return element;
        }
    }

    /// <summary>One value cell of the grid: its text and how it differs from the reference.</summary>
    internal sealed class CellData : ViewModelBase
    {
        /// <summary>The grid model the cell belongs to.</summary>
        internal readonly DataGridViewModel Owner;
        private string text;
        private ChangedState state;

        public CellData(DataGridViewModel owner, string text, ChangedState state)
        {
            this.Owner = owner;
            this.text = text;
            this.state = state;
        }

        public string Text => text;

        public ChangedState State => state;

        /// <summary>Text with the direction prefix of a changed value.</summary>
        public string DisplayText => state == ChangedState.Down ? Strings.Undo + text : state == ChangedState.Up ? Strings.Redo + text : text;

        internal void setData(string text, ChangedState state)
        {
            bool changed = SetValue(nameof(Text), ref this.text, text);
            changed |= SetValue(nameof(State), ref this.state, state);
            if (changed)
                OnPropertyChanged(nameof(DisplayText));
        }

        public override string ToString() => text;
    }
}
