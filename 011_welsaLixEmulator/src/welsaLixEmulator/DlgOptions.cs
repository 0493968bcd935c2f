/*
 * Edits emulator display and transfer settings by writing them straight into Settings.Default
 * through bound properties, so each change takes effect while the dialog is still open. The
 * constructor first stores the original values in readonly fields. Cancel writes those values back
 * and re-applies them to the gauges and characteristic panes, while OK keeps whatever is current.
 * The 3D color list works differently: it is copied into ConfigColors, edited with the add, delete
 * and move handlers, and written to settings only on OK. Any refresh triggered by a value-changed
 * event before OnApplyTemplate has run does nothing.
 */
namespace welsaLix.Emulator
{
    using welsaLix.Common;
    using welsaLix.Common.LoggerCtrls;
    using welsaLix.Emulator.Properties;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using System.Windows.Media;
    using Colors = System.Windows.Media.Colors;

    public sealed partial class DlgOptions : ModalDialogBase
    {
        /// <summary>
        /// Sheets whose gauge controls get their widths reset when gauge settings change or are
        /// restored.
        /// </summary>
        private readonly IEnumerable<SheetCtrl> sheetCtrls;
        private readonly IEnumerable<CharacteristicPaneViewModel> configCtrls;

        /// <summary>
        /// Values as they were when the dialog opened, written back by btnCancel_Click.
        /// </summary>
        private readonly int gaugeWidth;
        private readonly int gaugeDecimalCount;
        private readonly int varDecimalCount;
        private readonly int varXDecimalCount;
        private readonly int varYDecimalCount;
        private readonly int varZDecimalCount;

        private readonly bool useChecksum;
        /// <summary>
        /// Stays false until OnApplyTemplate, so ApplyGaugeSettings and ApplyConfigSettings return
        /// early before then.
        /// </summary>
        private bool actionsSupported;
        private readonly bool createDebugLog;

        /// <summary>
        /// Working copy of the 3D colors shown in lbColors; Settings.Default._3DColors is replaced
        /// from it only in btnOk_Click.
        /// </summary>
        public ObservableCollection<ColorWrapper> ConfigColors;
        private bool isChanged;

        internal DlgOptions(Window owner, IEnumerable<SheetCtrl> sheetCtrls, IEnumerable<CharacteristicPaneViewModel> configCtrls)
            : base(owner)
        {
            this.sheetCtrls = sheetCtrls;
            this.configCtrls = configCtrls;

            // Captured before InitializeComponent, so the restore values are the settings as they
            // stood when the dialog opened.
            this.gaugeWidth = Settings.Default.GaugeWidth;
            this.gaugeDecimalCount = Settings.Default.GaugeDecimalCount;
            this.varDecimalCount = Settings.Default.VarDecimalCount;
            this.varXDecimalCount = Settings.Default.VarXDecimalCount;
            this.varYDecimalCount = Settings.Default.VarYDecimalCount;
            this.varZDecimalCount = Settings.Default.VarZDecimalCount;
            this.useChecksum = Settings.Default.UseChecksumForTransfers;
            this.createDebugLog = Settings.Default.CreateDebugLog;

            this.InitializeComponent();
            this.Title = this.GetResourceStr("titleEmulatorSettings");

            this.ConfigColors = new ObservableCollection<ColorWrapper>();
            var colors = Settings.Default._3DColors;
            // Each stored int is turned into a Color through ColorFromInt, keeping the stored
            // order.
            for (var i = 0; i < colors.Length; i++)
            {
                var numColor = colors[i];
                this.ConfigColors.Add(new ColorWrapper(numColor.ColorFromInt()));
            }

            this.lbColors.ItemsSource = this.ConfigColors;
            this.lbColors.SelectedIndex = 0;

            // The dialog is its own binding source, so the XAML binds to the properties and the
            // Is*Enabled flags below.
            this.DataContext = this;
        }

        /// <summary>
        /// Delete needs a selection and more than two colors, so Delete can never take the list
        /// below two; with 3 colors one delete leaves 2 and disables the button.
        /// </summary>
        public bool IsDeleteEnabled => this.lbColors.SelectedIndex < 0
            ? false
            : this.ConfigColors.Count > 2;

        public bool IsUpEnabled => this.lbColors.SelectedIndex < 0
            ? false
            : this.lbColors.SelectedIndex > 0;

        /// <summary>
        /// With 4 items the last index is 3, so selecting index 3 disables Down.
        /// </summary>
        public bool IsDownEnabled => this.lbColors.SelectedIndex < 0
            ? false
            : this.lbColors.SelectedIndex < this.lbColors.Items.Count - 1;

        public bool IsChanged { get => this.isChanged; private set => this.isChanged = value; }

        /// <summary>
        /// The getter and setter use Settings.Default directly, with no local copy, which is why
        /// Cancel has to restore the snapshot fields.
        /// </summary>
        public int GaugeWidth
        {
            get => Settings.Default.GaugeWidth;
            set
            {
                Settings.Default.GaugeWidth = value;
                this.OnPropertyChanged("GaugeWidth");
            }
        }

        public int GaugeDecimalCount
        {
            get => Settings.Default.GaugeDecimalCount;
            set
            {
                Settings.Default.GaugeDecimalCount = value;
                this.OnPropertyChanged("GaugeDecimalCount");
            }
        }

        public int VarDecimalCount
        {
            get => Settings.Default.VarDecimalCount;
            set
            {
                Settings.Default.VarDecimalCount = value;
                this.OnPropertyChanged("VarDecimalCount");
            }
        }

        public int VarXDecimalCount
        {
            get => Settings.Default.VarXDecimalCount;
            set
            {
                Settings.Default.VarXDecimalCount = value;
                this.OnPropertyChanged("VarXDecimalCount");
            }
        }

        public int VarYDecimalCount
        {
            get => Settings.Default.VarYDecimalCount;
            set
            {
                Settings.Default.VarYDecimalCount = value;
                this.OnPropertyChanged("VarYDecimalCount");
            }
        }

        public int VarZDecimalCount
        {
            get => Settings.Default.VarZDecimalCount;
            set
            {
                Settings.Default.VarZDecimalCount = value;
                this.OnPropertyChanged("VarZDecimalCount");
            }
        }

        public bool UseChecksumForTransfer
        {
            get => Settings.Default.UseChecksumForTransfers;
            set
            {
                Settings.Default.UseChecksumForTransfers = value;
                this.OnPropertyChanged("UseChecksumForTransfer");
            }
        }

        public bool CreateDebugLog
        {
            get => Settings.Default.CreateDebugLog;
            set
            {
                Settings.Default.CreateDebugLog = value;
                this.OnPropertyChanged("CreateDebugLog");
            }
        }

        /// <summary>
        /// Turns on gauge and pane refreshing once the template has been applied.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            this.actionsSupported = true;
        }

        /// <summary>
        /// The new color is black and becomes the selected item; IsDeleteEnabled is raised because
        /// the count changed.
        /// </summary>
        private void Add_Click(object sender, RoutedEventArgs e)
        {
            this.ConfigColors.Add(new ColorWrapper(Colors.Black));
            this.lbColors.SelectedIndex = this.ConfigColors.Count - 1;
            this.OnPropertyChanged("IsDeleteEnabled");
        }

        /// <summary>
        /// The selection stays at the same index, or moves to the new last item when the last one
        /// was removed. Example: 3 items, delete index 2, count becomes 2, selection goes to 1.
        /// </summary>
        private void Delete_Click(object sender, RoutedEventArgs e)
        {
            var index = this.lbColors.SelectedIndex;
            this.ConfigColors.RemoveAt(index);
            this.lbColors.SelectedIndex = index < this.ConfigColors.Count
                ? index
                : this.ConfigColors.Count - 1;
            this.OnPropertyChanged("IsDeleteEnabled");
        }

        /// <summary>
        /// Swaps the selected color with the one before it by removing it and inserting it again,
        /// and the selection follows it. This relies on IsUpEnabled to guarantee index &gt; 0;
        /// index 2 moves the color to position 1.
        /// </summary>
        private void Up_Click(object sender, RoutedEventArgs e)
        {
            var index = this.lbColors.SelectedIndex;
            var item = this.ConfigColors[index];
            this.ConfigColors.RemoveAt(index);
            this.ConfigColors.Insert(index - 1, item);
            this.lbColors.SelectedIndex = index - 1;
        }

        /// <summary>
        /// Mirror of Up_Click; IsDownEnabled guarantees the item is not last, so index + 1 is a
        /// valid insert position.
        /// </summary>
        private void Down_Click(object sender, RoutedEventArgs e)
        {
            var index = this.lbColors.SelectedIndex;
            var item = this.ConfigColors[index];
            this.ConfigColors.RemoveAt(index);
            this.ConfigColors.Insert(index + 1, item);
            this.lbColors.SelectedIndex = index + 1;
        }

        /// <summary>
        /// The enabled state of the three buttons depends on the selected index, so all three are
        /// raised again.
        /// </summary>
        private void LbConfigs_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            this.OnPropertyChanged("IsDeleteEnabled");
            this.OnPropertyChanged("IsUpEnabled");
            this.OnPropertyChanged("IsDownEnabled");
        }

        /// <summary>
        /// Calls ResetWidths on every gauge of every sheet so they pick up the current gauge
        /// settings.
        /// </summary>
        private void ApplyGaugeSettings()
        {
            if (!this.actionsSupported)
            {
                return;
            }

            foreach (var sheet in this.sheetCtrls)
            {
                foreach (var gauge in sheet.GetGaugeCtrls(null))
                {
                    gauge.ResetWidths();
                }
            }
        }

        /// <summary>
        /// Calls RefreshValues(true) on each characteristic pane so it shows values with the
        /// current decimal counts.
        /// </summary>
        private void ApplyConfigSettings()
        {
            if (!this.actionsSupported)
            {
                return;
            }

            foreach (var config in this.configCtrls)
            {
                config.RefreshValues(true);
            }
        }

        /// <summary>
        /// Enter runs the OK path and is marked handled before the base handler sees it.
        /// </summary>
        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.btnOk_Click(this, e);
                e.Handled = true;
            }

            base.OnPreviewKeyDown(e);
        }

        private void GaugeWidth_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            this.ApplyGaugeSettings();
        }

        private void VarGaugeDecimalCount_ValueChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
        {
            this.ApplyConfigSettings();
        }

        /// <summary>
        /// Each assignment goes through the property setter, so settings are written and bindings
        /// notified at once. The colors are replaced with ChartCtrl.DefaultColors in the working
        /// list only, and are stored only if OK follows.
        /// </summary>
        private void BtnDefaults_Click(object sender, RoutedEventArgs e)
        {
            this.GaugeWidth = 300;
            // Every decimal count, gauge and variable alike, is reset to -1.
            this.VarDecimalCount = this.VarXDecimalCount = this.VarYDecimalCount = this.VarZDecimalCount = this.GaugeDecimalCount = -1;
            this.UseChecksumForTransfer = true;
            this.CreateDebugLog = false;

            this.ConfigColors.Clear();
            foreach (var color in ChartCtrl.DefaultColors)
            {
                this.ConfigColors.Add(new ColorWrapper(color));
            }
        }

        /// <summary>
        /// The snapshot is restored before the refresh calls, so the gauges and panes go back to
        /// the original values before the base handler runs.
        /// </summary>
        public override void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.GaugeWidth = this.gaugeWidth;
            Settings.Default.GaugeDecimalCount = this.gaugeDecimalCount;
            Settings.Default.VarDecimalCount = this.varDecimalCount;
            Settings.Default.VarXDecimalCount = this.varXDecimalCount;
            Settings.Default.VarYDecimalCount = this.varYDecimalCount;
            Settings.Default.VarZDecimalCount = this.varZDecimalCount;
            Settings.Default.UseChecksumForTransfers = this.useChecksum;
            Settings.Default.CreateDebugLog = this.createDebugLog;

            this.ApplyGaugeSettings();
            this.ApplyConfigSettings();

            base.btnCancel_Click(sender, e);
        }

        /// <summary>
        /// Runs the base OK handling first, then stores the colors.
        /// </summary>
        public override void btnOk_Click(object sender, RoutedEventArgs e)
        {
            base.btnOk_Click(sender, e);

            // Each color is converted with ToInt into a new array in list order, and that array
            // replaces the stored one.
            var newColors = new int[this.ConfigColors.Count];
            var i = 0;
            foreach (var colorWrapper in this.ConfigColors)
            {
                newColors[i++] = colorWrapper.Color.ToInt();
            }

            Settings.Default._3DColors = newColors;
            this.lbColors.SelectedIndex = 1;
        }

        /// <summary>
        /// Holds one color as an entry in ConfigColors; Color has a public setter, so the value of
        /// an entry can change without replacing the entry.
        /// </summary>
        public sealed class ColorWrapper
        {
            internal ColorWrapper(Color color)
            {
                Color = color;
            }

            public Color Color { get; set; }
        }
    }
}
