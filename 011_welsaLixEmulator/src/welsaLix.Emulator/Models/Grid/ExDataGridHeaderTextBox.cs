/*
 * A WPF TextBox that serves as a DataGrid header cell, which can be made editable, selected with
 * the mouse and colored by a change state. Text arrives through DisplayTextProperty, whose
 * callback adds Strings.Undo or Strings.Redo in front according to that state, and BeginEdit
 * strips the prefix off again before editing. UpdateText finds the enclosing ExDataGrid and the
 * DocumentMultiValues of its MultiValueCtrl, reads the change state for this header's type and
 * index, and recolors the foreground. The background is derived from IsEditable together with the
 * selection flag.
 */
namespace welsaLix.Emulator
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Controls.Primitives;
    using System.Windows.Input;
    using System.Windows.Media;

    using welsaLix.Common;

    internal sealed class ExDataGridHeaderTextBox : TextBox, ITextItem
    {
        private static readonly Brush EditableBrush = SystemColors.GradientInactiveCaptionBrush;
        private static readonly Brush SelectedBrush = new SolidColorBrush(Color.FromRgb(0x6c, 0x6c, 0x6c));

        private bool m_isSelected;
        /// <summary>
        /// Last state applied to Foreground, compared in UpdateText so the brush is reassigned only
        /// when the state differs.
        /// </summary>
        private ChangedState m_changedState;

        public static readonly DependencyProperty IsEditableProperty = DependencyProperty.Register(
            nameof(IsEditable),
            typeof(bool),
            typeof(ExDataGridHeaderTextBox),
            new PropertyMetadata(OnPropertyChanged));

        /// <summary>
        /// Registered under the name "Append", and OnPropertyChanged matches on that literal, so
        /// renaming one without the other stops display text from reaching Text.
        /// </summary>
        public static readonly DependencyProperty DisplayTextProperty = DependencyProperty.Register(
            "Append",
            typeof(string),
            typeof(ExDataGridHeaderTextBox),
            new PropertyMetadata(OnPropertyChanged));

        private bool m_isTextChanged;

        public ExDataGridHeaderTextBox()
        {
            this.VerticalContentAlignment = VerticalAlignment.Bottom;
            TextWrapping = TextWrapping.Wrap;
            TextAlignment = TextAlignment.Center;
            this.IsUndoEnabled = false;
        }

        /// <summary>
        /// One static callback for both properties, forwarding to the instance; owners of any other
        /// type are ignored.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs args)
            => (dependencyObject as ExDataGridHeaderTextBox)?.OnPropertyChanged(args);

        private void OnPropertyChanged(DependencyPropertyChangedEventArgs args)
        {
            string newValue;
            switch (args.Property.Name)
            {
                case nameof(this.IsEditable):
                    this.Background = GetBackground();
                    this.UpdateText();
                    break;

                case "Append":
                    newValue = args.NewValue as string;
                    // A null or empty value leaves Text as it is and skips the state refresh.
                    if (string.IsNullOrEmpty(newValue))
                        return;
                    // Refreshes m_changedState first so the prefix matches it; e.g. Down with
                    // "abc" gives Strings.Undo + "abc", while Both adds nothing. Setting Text then
                    // fires OnTextChanged.
                    this.UpdateText();
                    switch (m_changedState)
                    {
                        case ChangedState.Down:
                            newValue = Strings.Undo + newValue;
                            break;
                        case ChangedState.Up:
                            newValue = Strings.Redo + newValue;
                            break;
                    }
                    Text = newValue;
                    break;

                default:
                    break;
            }
        }

        public bool IsEditable
        {
            set
            {
                SetValue(IsEditableProperty, value);
                // The setter recomputes the background even when SetValue leaves the value
                // unchanged and the callback does not fire.
                this.Background = GetBackground();
            }
            get => (bool)GetValue(IsEditableProperty);
        }

        public bool IsSelected
        {
            set
            {
                if (m_isSelected == value)
                    return;
                m_isSelected = value;
                this.Background = GetBackground();
                // Selecting moves focus to the parent DataGrid, so keystrokes go to the grid and
                // not into this box.
                if (m_isSelected)
                    this.GetParent<DataGrid>()?.Focus();
            }

            get => m_isSelected;
        }

        /// <summary>
        /// Main when the box sits inside a DataGridColumnHeader, otherwise Index.
        /// </summary>
        public HeaderType Header => this.GetParent<DataGridColumnHeader>()==null ? HeaderType.Index : HeaderType.Main;

        public bool IsTextChanged
        {
            private set => m_isTextChanged = value;
            get => m_isTextChanged;
        }

        public new string Text
        {
            set => base.Text = value;
            get => base.Text;
        }

        private Brush GetBackground()
        {
            if (IsEditable)
                return m_isSelected ? SelectedBrush : EditableBrush;
            return SystemColors.ControlBrush;
        }

        protected override void OnContextMenuOpening(ContextMenuEventArgs e)
        {
            base.OnContextMenuOpening(e);
            // No context menu when not editable, or while focused for editing.
            if (!IsEditable || IsFocused)
                e.Handled = true;
        }

        protected override void OnTextChanged(TextChangedEventArgs e)
        {
            base.OnTextChanged(e);
            IsTextChanged = true;
            this.UpdateText();
        }

        protected override void OnPreviewMouseDown(MouseButtonEventArgs e)
        {
            base.OnPreviewMouseDown(e);
            // Only an editable box that is not being edited handles the click itself; marking it
            // handled keeps TextBox from placing a caret.
            if (IsEditable && !IsFocused)
            {
                bool wasSelected = IsSelected;
                if (e.LeftButton == MouseButtonState.Pressed)
                {
                    // Ctrl toggles, Shift adds to the selection, and a plain click clears the
                    // other headers before selecting; other modifier combinations change nothing
                    // but are still handled.
                    switch (Keyboard.Modifiers)
                    {
                        case ModifierKeys.Control:
                            IsSelected = !IsSelected;
                            break;

                        case ModifierKeys.Shift:
                            IsSelected = true;
                            break;

                        case ModifierKeys.None:
                            this.GetParent<ExDataGrid>()?.ClearHeaderSelection();
                            IsSelected = true;
                            break;

                        default:
                            break;
                    }
                }
                else if (e.RightButton == MouseButtonState.Pressed)
                {
                    // Right-clicking an unselected header makes it the single selection, while a
                    // selected one keeps the current selection.
                    if (!IsSelected)
                    {
                        this.GetParent<ExDataGrid>()?.ClearHeaderSelection();
                        IsSelected = !wasSelected;
                    }
                }
                e.Handled = true;
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            base.OnPreviewKeyDown(e);
            // Escape clears the grid's editState and hands focus back to the grid, and is marked
            // handled only when a grid is found.
            if (e.Key == Key.Escape)
            {
                ExDataGrid exDataGrid = this.GetParent<ExDataGrid>();
                if (exDataGrid != null)
                {
                    exDataGrid.editState = null;
                    exDataGrid.Focus();
                    e.Handled = true;
                }
            }
        }

        private void UpdateText()
        {
            // Defaults to Both so that every early return still runs the finally block and applies
            // the Both color.
            ChangedState changedState = ChangedState.Both;
            try
            {
                ExDataGrid exDataGrid = this.GetParent<ExDataGrid>();
                if (exDataGrid == null)
                    return;
                DocumentMultiValues documentMultiValues = exDataGrid.GetParent<MultiValueCtrl>()?.DataContext as DocumentMultiValues;
                // DataContexts that are not DocumentMultiValues, and CharType values up to 11, end
                // here with state Both.
                if (documentMultiValues == null || (int)documentMultiValues.Value.Value.CharType <= 11)
                    return;
                if (!exDataGrid.TryGetHeaderInfo(this, out HeaderType headerType, out int index))
                    return;
                // Header type is passed minus one, alongside the grid-assigned index.
                changedState = documentMultiValues.Value.GetChangedState((int)headerType - 1, index);
            }
            finally
            {
                if (m_changedState != changedState)
                {
                    m_changedState = changedState;
                    // DiffBrushes is indexed by the state plus one.
                    Foreground = ViewModelBase.DiffBrushes[(int)changedState + 1];
                }
            }
        }

        internal void BeginEdit()
        {
            // A state other than Both means the display prefix was added, so it removes as many
            // leading characters as Strings.Undo holds.
            if (m_changedState != ChangedState.Both)
                Text = Text.Substring(Strings.Undo.Length);
            Background = SystemColors.WindowBrush;
            Foreground = ViewModelBase.DiffBrushes[(int)ChangedState.Both];
            // Selects all before focusing so that typing replaces the whole header text.
            this.SelectAll();
            this.Focus();
        }
    }
}
