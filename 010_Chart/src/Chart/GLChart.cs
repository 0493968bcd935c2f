/*
 * Hosts a SharpGL OpenGL chart inside a WPF user control and builds the surrounding UI: one x-axis
 * panel and one range slider per series collection, filterable check lists of line series, context
 * menus, the y-axes, and PDF printing through an off-screen copy of the chart. Series data and
 * drawing live in a ChartContext (ChartData). Most property setters store the dependency value,
 * redraw the GL surface and call Chart_Resized to recompute scale-step counts and redraw the axes.
 * Children of pnlAxisX and pnlSlider are matched to SeriesList by position, so series, panels and
 * sliders must be added and cleared together. User settings are loaded in OnLoaded and saved in
 * OnUnloaded, except for the off-screen print instance.
 */
using SharpGL.WPF;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Xceed.Wpf.Toolkit;
using welsaLix.Chart.Properties;

namespace welsaLix.Chart
{
    public partial class GLChart : UserControl
    {
        #region Public properties

        /// <summary>
        /// Gets or sets the chart title to be drawn when the chart is printed
        /// </summary>
		[Category("GLChart"), Description("Gets or sets the chart title to be drawn when the chart is printed")]
        public string PrintTitle
        {
            get { return (string)GetValue(PropPrintTitle); }
            set { SetValue(PropPrintTitle, value); }
        }
        /// <summary>
        /// Registered without a default, so the title stays null until the constructor assigns it.
        /// </summary>
        public static readonly DependencyProperty PropPrintTitle = DependencyProperty.Register(nameof(PrintTitle), typeof(string), typeof(GLChart));

        /// <summary>
        /// Chart font size for PDF print
        /// </summary>
		[Category("GLChart"), Description("Chart font size for PDF print"), DefaultValue(16d)]
        public double PrintFontSize { get; set; } = 24;

        /// <summary>
        /// Gets a copy of all added chart series to the control
        /// </summary>
		[Browsable(false)]
        public IList<SeriesCollection> SeriesList => ChartData.SeriesList;

        /// <summary>
        /// Adds a data series to the chart control
        /// </summary>
        /// <param name="series">Data series</param>
        public void AddSeries(SeriesCollection series)
        {
            // Each series collection gets its own x-axis panel. It is added before the series
            // reaches ChartData, so Chart_Resized finds a panel at every index of SeriesList.
            var axisPanel = new AxisStyles { Height = 40 };

            pnlAxisX.Children.Add(axisPanel);

            // The slider works in percent of the series length (0..100), and HigherValue 100
            // starts it at the full length. Tag holds the series so UpdateXRange can map the
            // slider back to its data.
            var slider = new RangeSlider { Height = 45, HigherValue = 100, Maximum = 100, Margin = new Thickness(20, 0, 20, 0), Tag = series };
            slider.HigherValueChanged += SliderValueChanged;
            slider.LowerValueChanged += SliderValueChanged;

            pnlSlider.Children.Add(slider);

            // The series is appended last, keeping its index equal to the index of the panel and
            // slider just added.
            ChartData.AddSeriesToEnd(series);
            // Pushes the slider's initial percent range into ChartData as an x range in seconds.
            UpdateXRange(slider);
            // Uses the default filterChanged = true, so the check lists and their ListBoxes are
            // rebuilt to include the new series.
            FilterTextChanged();

            GdiHelper.ResumeLayoutWorkaround(pnlAxisX);
            // Runs after the panel has been added, so the new axis panel is included when scale
            // steps are computed.
            Chart_Resized();
        }

        /// <summary>
        /// Clear all series from the chart control
        /// </summary>
        public void ClearSeries()
        {
            // Resets the filter before the series are removed, so the next AddSeries starts with
            // an unfiltered list.
            tbFilter.Text = string.Empty;

            // Sliders, axis panels and ChartData are cleared in the same call so their indices
            // stay aligned for the next AddSeries.
            pnlSlider.Children.Clear();
            pnlAxisX.Children.Clear();
            ChartData.ClearSeries();
        }

        /// <summary>
        /// Sets the series to be used as the x-axis bounds
        /// </summary>
		[Browsable(false)]
        public LineSeries XAxisSerie
        {
            get { return (LineSeries)GetValue(PropXAxisSerie); }
            set
            {
                // Detaching GLControl_MouseMove keeps crosshair updates from running while the
                // axis series changes. The finally block reattaches it on every path, including
                // the early return and any exception.
                try
                {
                    GLControl.MouseMove -= GLControl_MouseMove;
                    SetValue(PropXAxisSerie, value);
                    // The dependency property already holds the new value at this point. When
                    // ChartData.SetXAxisSerie returns false, selection clearing and redrawing are
                    // skipped.
                    if (!ChartData.SetXAxisSerie(value))
                        return;
                    OnClearSelection();
                    GLControl.ReDraw();
                    // Passing true zeroes the widths of AxisY and AxisSubY before they are drawn
                    // again.
                    Chart_Resized(true);
                }
                finally
                {
                    GLControl.MouseMove += GLControl_MouseMove;
                }
            }
        }
        public static readonly DependencyProperty PropXAxisSerie = DependencyProperty.Register(nameof(XAxisSerie), typeof(LineSeries), typeof(GLChart));

        /// <summary>
        /// Decimal count of the X-Axis data
        /// </summary>
        [Category("GLChart"), Description("Decimal count of the X-Axis data")]
        public int DecimalCount
        {
            get { return (int)GetValue(PropDecimalCount); }
            set
            {
                SetValue(PropDecimalCount, value);
                // The x-axis panels are redrawn through Chart_Resized, which passes the control to
                // each panel's RedrawControl.
                Chart_Resized();
            }
        }
        /// <summary>
        /// Default 6; the constructor assigns the same value again through the setter.
        /// </summary>
        public static readonly DependencyProperty PropDecimalCount = DependencyProperty.Register(nameof(DecimalCount), typeof(int), typeof(GLChart), new UIPropertyMetadata(6));

        /// <summary>
        /// Display line series in stacked mode
        /// </summary>
        [Category("GLChart"), Description("Display line series in stacked mode")]
        public bool Stacked
        {
            get { return (bool)GetValue(PropStacked); }
            set
            {
                // The order matters: the value is stored before ReDraw and Chart_Resized read it.
                // The check lists are rebuilt last because stacked mode uses one list per
                // ChartData group, while flat mode uses a single list.
                SetValue(PropStacked, value);
                GLControl.ReDraw();
                Chart_Resized(true);
                miStacked.IsChecked = value;
                FilterTextChanged();
            }
        }
        public static readonly DependencyProperty PropStacked = DependencyProperty.Register(nameof(Stacked), typeof(bool), typeof(GLChart));

        /// <summary>
        /// Vertical group spacing between stacked graphs
        /// </summary>
        [Category("GLChart"), Description("Vertical group spacing between stacked graphs")]
        public double GroupSpacing
        {
            get { return (double)GetValue(PropGroupSpacing); }
            set
            {
                // Used in ComputePlotHeight as the vertical gap between consecutive stacked
                // groups, so changing it changes each graph's height and the y-axis step count.
                SetValue(PropGroupSpacing, value);
                GLControl.ReDraw();
                Chart_Resized();
            }
        }
        public static readonly DependencyProperty PropGroupSpacing = DependencyProperty.Register(nameof(GroupSpacing), typeof(double), typeof(GLChart), new UIPropertyMetadata(25.0D));

        /// <summary>
        /// Scale line series to it's computed minimum/maximum values
        /// </summary>
        [Category("GLChart"), Description("Scale line series to it's computed minimum/maximum values")]
        public bool AutoScale
        {
            get { return (bool)GetValue(PropAutoScale); }
            set
            {
                // Read by Chart_Resized and passed to AxisY and AxisSubY; the y-axis widths are
                // reset because the scale range can change.
                SetValue(PropAutoScale, value);
                GLControl.ReDraw();
                Chart_Resized(true);
                miAutoScale.IsChecked = value;
            }
        }
        public static readonly DependencyProperty PropAutoScale = DependencyProperty.Register(nameof(AutoScale), typeof(bool), typeof(GLChart), new UIPropertyMetadata(true));

        /// <summary>
        /// Display the crosshair cursor
        /// </summary>
        [Category("GLChart"), Description("Display the crosshair cursor")]
        public bool ShowCrosshair
        {
            get { return (bool)GetValue(PropShowCrosshair); }
            set
            {
                // Clearing the selection resets every series' Viewport, which removes any
                // crosshair position left over from before the toggle.
                SetValue(PropShowCrosshair, value);
                miShowCrosshair.IsChecked = value;
                OnClearSelection();
            }
        }
        public static readonly DependencyProperty PropShowCrosshair = DependencyProperty.Register(nameof(ShowCrosshair), typeof(bool), typeof(GLChart));

        /// <summary>
        /// Display background data grid lines
        /// </summary>
        [Category("GLChart"), Description("Display background data grid lines")]
        public bool ShowGrid
        {
            get { return (bool)GetValue(PropShowGrid); }
            set
            {
                SetValue(PropShowGrid, value);
                GLControl.ReDraw();
                miShowGrid.IsChecked = value;
            }
        }
        public static readonly DependencyProperty PropShowGrid = DependencyProperty.Register(nameof(ShowGrid), typeof(bool), typeof(GLChart), new UIPropertyMetadata(true));

        /// <summary>
        /// Defines the Dark mode background color
        /// </summary>
        [Category("GLChart"), Description("Defines the Dark mode background color")]
        public System.Windows.Media.Color DarkModeBackColor
        {
            get { return (System.Windows.Media.Color)GetValue(PropDarkModeBackColor); }
            set
            {
                SetValue(PropDarkModeBackColor, value);
                // Assigning DarkMode to itself runs the DarkMode setter again, so the new
                // background color and series colors apply at once.
                DarkMode = DarkMode;
            }
        }
        public static readonly DependencyProperty PropDarkModeBackColor = DependencyProperty.Register(nameof(DarkModeBackColor), typeof(System.Windows.Media.Color), typeof(GLChart));

        /// <summary>
        /// Display chart data with a black background
        /// </summary>
        [Category("GLChart"), Description("Display chart data with a black background")]
        public bool DarkMode
        {
            get { return (bool)GetValue(PropDarkMode); }
            set
            {
                // Besides the background, the colors are reassigned. Every series except the
                // x-axis series gets ColorIndex -1 before SelectSeriesGroup is called with the new
                // mode, and the cached check-list items then refresh their brushes.
                SetValue(PropDarkMode, value);
                miDarkMode.IsChecked = value;
                pnlChart.Background = (value ? new SolidColorBrush(DarkModeBackColor) : Brushes.White);
                foreach (var series in ChartData.SeriesList)
                {
                    foreach (var lineSerie in series)
                    {
                        if (lineSerie != ChartData.XAxisSerie)
                            lineSerie.ColorIndex = -1;
                    }
                }
                ChartData.SelectSeriesGroup(GroupByUnit, false, value);
                GLControl.ReDraw();
                Chart_Resized();
                if (ShowCrosshair)
                    OnShowCrosshair();

                // Each CheckedListItem creates its foreground brush once, in its constructor, so
                // the existing items must be told about the mode change.
                foreach (var groups in _checkedListSets)
                {
                    foreach (var item in groups)
                        item.ApplyDarkMode(value);
                }
            }
        }
        public static readonly DependencyProperty PropDarkMode = DependencyProperty.Register(nameof(DarkMode), typeof(bool), typeof(GLChart));

        /// <summary>
        /// Drawing width of line series
        /// </summary>
        [Category("GLChart"), Description("Drawing width of line series")]
        public float LineWidthSeries
        {
            get { return (float)GetValue(PropLineWidthSeries); }
            set
            {
                SetValue(PropLineWidthSeries, value);
                GLControl.ReDraw();
            }
        }
        /// <summary>
        /// Default 5; LineWidth below controls the other lines, and LineWidthSeriesSelected the
        /// highlighted series.
        /// </summary>
        public static readonly DependencyProperty PropLineWidthSeries = DependencyProperty.Register(nameof(LineWidthSeries), typeof(float), typeof(GLChart), new UIPropertyMetadata(5.0f));

        /// <summary>
        /// Drawing width of a selected line series
        /// </summary>
        [Category("GLChart"), Description("Drawing width of a selected line series")]
        public float LineWidthSeriesSelected
        {
            get { return (float)GetValue(PropLineWidthSeriesSelected); }
            set
            {
                SetValue(PropLineWidthSeriesSelected, value);
                GLControl.ReDraw();
            }
        }
        public static readonly DependencyProperty PropLineWidthSeriesSelected = DependencyProperty.Register(nameof(LineWidthSeriesSelected), typeof(float), typeof(GLChart), new UIPropertyMetadata(6.0f));

        /// <summary>
        /// Drawing width of all chart lines except line series
        /// </summary>
        [Category("GLChart"), Description("Drawing width of all chart lines except line series")]
        public float LineWidth
        {
            get { return (float)GetValue(PropLineWidth); }
            set
            {
                SetValue(PropLineWidth, value);
                GLControl.ReDraw();
            }
        }
        /// <summary>
        /// Besides line drawing, ComputePlotHeight subtracts LineWidth * 5 from the height in print
        /// mode, so this value also changes the printed graph height.
        /// </summary>
        public static readonly DependencyProperty PropLineWidth = DependencyProperty.Register(nameof(LineWidth), typeof(float), typeof(GLChart), new UIPropertyMetadata(7.0f));

        /// <summary>
        /// Size of the data point marker
        /// </summary>
		[Category("GLChart"), Description("Size of the data point marker")]
        public double MarkerSize
        {
            get { return (double)GetValue(PropMarkerSize); }
            set
            {
                SetValue(PropMarkerSize, value);
                GLControl.ReDraw();
            }
        }
        public static readonly DependencyProperty PropMarkerSize = DependencyProperty.Register(nameof(MarkerSize), typeof(double), typeof(GLChart), new UIPropertyMetadata(1.0D));

        /// <summary>
        /// Style of the data point marker
        /// </summary>
        [Category("GLChart"), Description("Style of the data point marker")]
        public MarkerStyle MarkerStyle
        {
            get { return (MarkerStyle)GetValue(PropMarkerStyle); }
            set
            {
                SetValue(PropMarkerStyle, value);
                // All four marker menu items are unchecked first, so at most one ends up checked.
                // A value without a case below leaves all four unchecked.
                miPointStyleNone.IsChecked = miPointStyleTriangle.IsChecked = miPointStyleRectangle.IsChecked = miPointStyleCircle.IsChecked = false;
                switch (value)
                {
                    case MarkerStyle.None:
                        miPointStyleNone.IsChecked = true;
                        break;
                    case MarkerStyle.Triangle:
                        miPointStyleTriangle.IsChecked = true;
                        break;
                    case MarkerStyle.Rectangle:
                        miPointStyleRectangle.IsChecked = true;
                        break;
                    case MarkerStyle.FilledCircle:
                        miPointStyleCircle.IsChecked = true;
                        break;
                }
                GLControl.ReDraw();
            }
        }
        public static readonly DependencyProperty PropMarkerStyle = DependencyProperty.Register(nameof(MarkerStyle), typeof(MarkerStyle), typeof(GLChart), new UIPropertyMetadata(MarkerStyle.FilledCircle));

        /// <summary>
        /// Group line series by unit
        /// </summary>
        [Category("GLChart"), Description("Group line series by unit")]
        public bool GroupByUnit
        {
            get { return (bool)GetValue(PropGroupByUnit); }
            set
            {
                SetValue(PropGroupByUnit, value);
                // Regroups the series in ChartData before redrawing. The check lists are rebuilt
                // afterwards because the grouping decides which items go into which stacked list.
                ChartData.SelectSeriesGroup(value, false, false);
                GLControl.ReDraw();
                Chart_Resized(true);
                miGroupByUnit.IsChecked = value;
                FilterTextChanged();
            }
        }
        public static readonly DependencyProperty PropGroupByUnit = DependencyProperty.Register(nameof(GroupByUnit), typeof(bool), typeof(GLChart), new UIPropertyMetadata(true));

        /// <summary>
        /// Show limits of line series
        /// </summary>
        [Category("GLChart"), Description("Show limits of line series")]
        public bool ShowLimits
        {
            get { return (bool)GetValue(PropShowLimits); }
            set
            {
                SetValue(PropShowLimits, value);
                GLControl.ReDraw();
                miShowLimits.IsChecked = value;
            }
        }
        public static readonly DependencyProperty PropShowLimits = DependencyProperty.Register(nameof(ShowLimits), typeof(bool), typeof(GLChart));

        /// <summary>
        /// Maximum count of scale steps
        /// </summary>
        [Category("GLChart"), Description("Maximum count of scale steps")]
        public uint CountScaleSteps
        {
            get { return (uint)GetValue(PropCountScaleSteps); }
            set
            {
                SetValue(PropCountScaleSteps, value);
                GLControl.ReDraw();
            }
        }
        /// <summary>
        /// Upper bound for the number of scale steps. Chart_Resized passes it to
        /// ChartCanvasBase.GetCountScaleSteps for both the x-axis panels and the y-axes.
        /// </summary>
        public static readonly DependencyProperty PropCountScaleSteps = DependencyProperty.Register(nameof(CountScaleSteps), typeof(uint), typeof(GLChart), new UIPropertyMetadata((uint)63));

		/// <summary>
		/// The view extension of a single line series (should be greater than zero)
		/// </summary>
        [Category("GLChart"), Description("The view extension of a single line series (should be greater than zero)")]
        public double ViewExtension
        {
            get { return (double)GetValue(PropViewExtension); }
            set
            {
                SetValue(PropViewExtension, value);
                GLControl.ReDraw();
                Chart_Resized();
            }
        }
        /// <summary>
        /// Passed to AxisY.DrawAxis and AxisSubY.DrawSubAxis; ReDraw and Chart_Resized apply a
        /// change at once.
        /// </summary>
        public static readonly DependencyProperty PropViewExtension = DependencyProperty.Register(nameof(ViewExtension), typeof(double), typeof(GLChart), new UIPropertyMetadata(26.0D));

        #endregion Public properties

        #region Public functions

        /// <summary>
        /// Sets the horizontal range for the x-axis
        /// </summary>
        /// <param name="series">The series whose slider should be updated</param>
        /// <param name="xMin">Minimum value</param>
        /// <param name="xMax">Maximum value</param>
        public void SetXRange(SeriesCollection series, double xMin, double xMax)
        {
            // Uses the same pattern as the XAxisSerie setter: the mouse-move handler is detached
            // while the range changes and reattached in finally, even when ChartData.SetXRange
            // throws.
            try
            {
                GLControl.MouseMove -= GLControl_MouseMove;
                ChartData.SetXRange(series, xMin, xMax);
                OnClearSelection();
                GLControl.ReDraw();
                Chart_Resized();
            }
            finally
            {
                GLControl.MouseMove += GLControl_MouseMove;
            }
        }

        /// <summary>
        /// Prints the Chart into a PDF document
        /// </summary>
        /// <param name="title">Optional document title</param>
        /// <param name="fileName">Optional file name</param>
        public void Print(string title = null, string fileName = null)
        {
            try
            {
                // Dark mode and crosshair state are read once, so the screenshot and the PDF
                // report are produced with the same values.
                var darkMode = DarkMode;
                var showCrosshair = ShowCrosshair;
                var screenshotName = CreateScreenShot(darkMode, showCrosshair);

                // The name is built from PrintTitle and the current time in the "f" (full date,
                // short time) format. Colons are replaced with dots because ':' is not allowed in
                // Windows file names.
                var file = PrintTitle + " printed on " + DateTime.Now.ToString("f").Replace(':', '.') + ".pdf";
                // The generated name is used only when no file name is passed, and the file is
                // then placed in the user's temp folder.
                if (string.IsNullOrEmpty(fileName))
                    fileName = Path.Combine(Path.GetTempPath(), file);
                ChartData.GeneratePdfReport(fileName, showCrosshair, screenshotName, darkMode,
                    string.IsNullOrEmpty(title) ? PrintTitle : title);
                // The temporary PNG is deleted only after the report has been written. The PDF is
                // then opened with the shell's associated program, because UseShellExecute is
                // true.
                if (!string.IsNullOrEmpty(screenshotName) && File.Exists(screenshotName))
                    File.Delete(screenshotName);

                // open and show the pdf file 
                Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // Any exception from the screenshot, the report or opening the file is shown in an
                // error message box and is not passed on to the caller.
                GdiHelper.ShowMessageBox(this, MessageBoxImage.Error, "Print Error", null, MessageBoxButton.OK, ex.Message, MessageBoxResult.None);
            }
        }

        #endregion Public functions

        #region Private members

        /// <summary>
        /// Name given to the off-screen print copy. OnLoaded and OnUnloaded check for it so the
        /// copy neither loads nor saves user settings.
        /// </summary>
        private const string PrintChartInstance = "PrintChartInstance";
        /// <summary>
        /// Fixed file name in the temp folder, so each print overwrites the previous screenshot
        /// before Print deletes it.
        /// </summary>
        private const string ScreenShotFileName = "welmeRa.ScreenShot.png";
        private const string DemoTitle = "welsaLix Chart demo";
        private const string ChartName = "GLChart";
        /// <summary>
        /// Pixel size of the off-screen window that the print screenshot is rendered from.
        /// </summary>
        private static readonly Size ExportSize = new Size(2600, 1100);
        /// <summary>
        /// cache the checked lists so we can update the foreground color
        /// </summary>
        private readonly IList<ItemGroup> _checkedListSets;
        /// <summary>
        /// Bound to lbAxisSetting. AxisConfigurationChanged refills it with the units whose limits
        /// are fixed, and Enter in that list writes the edited values back to ChartData.
        /// </summary>
        private ObservableCollection<AxisConfiguration> _axisConfiguration;
        /// <summary>
        /// The last two items of this menu are the X-axis and visibility submenus.
        /// OnContextMenuOpening and OnUnloaded find them by position (Count - 2 and Count - 1).
        /// </summary>
        private ContextMenu _open_close_ContextMenu;
        private readonly ChartContext _renderer;
        internal ChartContext ChartData => _renderer;
        private const int _xyMargin = 16;
        private const int _xyAxisLength = 60;
        private const int _axisMargin = 20;

        #endregion Private members

        #region Constructor

        /// <summary>
        /// Chart control constructor
        /// </summary>
        public GLChart()
        {
            // These fields are created before InitializeComponent and before the defaults below,
            // because those setters call ReDraw and Chart_Resized, which read ChartData.
            _checkedListSets = new List<ItemGroup>();
            _axisConfiguration = new ObservableCollection<AxisConfiguration>();
            _renderer = new ChartContext();

            InitializeComponent();

            // initialize defaults
            PrintTitle = "welsaLix chart printed on ";
            // The defaults go through the property setters, so each assignment also triggers a
            // redraw and axis update; GLControl exists at this point because InitializeComponent
            // has run.
            GroupSpacing = 25;
            DecimalCount = 6;
            CountScaleSteps = 63;
            LineWidthSeries = 5.0f;
            LineWidthSeriesSelected = 6.0f;
            LineWidth = 7.0f;
            MarkerSize = 1.0f;
            ViewExtension = 26.0f;
            DarkModeBackColor = System.Windows.Media.Color.FromRgb(21, 21, 21);

            // series list context menu
            _open_close_ContextMenu = new ContextMenu();
            // Submenu with two checkable entries that mirror the NameDisplay setting (ShortName or
            // FullName). OnPrintNameMenuClick keeps exactly one of them checked.
            var printNameMenu = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuPrintName", null, null, null, null) };
            var printNameItem = new MenuItem
            {
                Header = GdiHelper.GetResourceString(this, "PrintContextMenuSerieName", null, null, null, null),
                IsCheckable = true,
                IsChecked = Properties.Settings.Default.NameDisplay == NameDisplay.ShortName
            };
            printNameMenu.Items.Add(printNameItem);
            printNameItem.Click += OnPrintNameMenuClick;
            printNameItem = new MenuItem
            {
                Header = GdiHelper.GetResourceString(this, "PrintContextMenuDataPoint", null, null, null, null),
                IsCheckable = true,
                IsChecked = Properties.Settings.Default.NameDisplay == NameDisplay.FullName
            };
            printNameMenu.Items.Add(printNameItem);
            printNameItem.Click += OnPrintNameMenuClick;
            _open_close_ContextMenu.Items.Add(printNameMenu);
            _open_close_ContextMenu.Items.Add(new Separator());

            // "Open all" and "Close all" share one handler, which tells them apart by comparing
            // the header with the resource string.
            var menuItem = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuOpenAll", null, null, null, null) };
            menuItem.Click += OnOpenCloseMenuClick;
            _open_close_ContextMenu.Items.Add(menuItem);
            menuItem = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuCloseAll", null, null, null, null) };
            menuItem.Click += OnOpenCloseMenuClick;
            _open_close_ContextMenu.Items.Add(menuItem);
            _open_close_ContextMenu.Items.Add(new Separator());

            // These two submenus must stay the last items of the menu; their contents are built
            // each time the menu opens.
            menuItem = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuXAxis", null, null, null, null) };
            _open_close_ContextMenu.Items.Add(menuItem);
            menuItem = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuVisibility", null, null, null, null) };
            _open_close_ContextMenu.Items.Add(menuItem);

            lbAxisSetting.ItemsSource = _axisConfiguration;
        }

        #endregion Constructor

        #region Private functions

        /// <summary>
        /// Print name context menu
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnPrintNameMenuClick(object sender, RoutedEventArgs e)
        {
            // The clicked entry is identified by its header text, so the resource strings used
            // here must match the ones used to build the menu in the constructor.
            var mi = (MenuItem)e.Source;

            // Every sibling is unchecked first; only an entry whose header matches one of the two
            // resource strings is checked again.
            foreach (MenuItem item in ((MenuItem)mi.Parent).Items)
                item.IsChecked = false;

            if ((string)mi.Header == GdiHelper.GetResourceString(this, "PrintContextMenuSerieName", null, null, null, null))
            {
                Properties.Settings.Default.NameDisplay = NameDisplay.ShortName;
                mi.IsChecked = true;
            }

            if ((string)mi.Header == GdiHelper.GetResourceString(this, "PrintContextMenuDataPoint", null, null, null, null))
            {
                Properties.Settings.Default.NameDisplay = NameDisplay.FullName;
                mi.IsChecked = true;
            }

            // Stacked is passed as filterChanged. In stacked mode the list sets are recreated; in
            // flat mode the existing list is cleared and refilled in place.
            FilterTextChanged(Stacked);
        }


        /// <summary>
        /// Open all - close all context menu
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnOpenCloseMenuClick(object sender, RoutedEventArgs e)
        {
            // The menu item is taken from e.Source, not from sender.
            var mi = (MenuItem)e.Source; // set to open or close

            OnClearSelection();

            // open/close selected series
            ChartData.SelectAllSeries((string)mi.Header == GdiHelper.GetResourceString(this, "PrintContextMenuOpenAll", null, null, null, null), null);
            GLControl.ReDraw();

            // Passing true resets the y-axis widths, since the set of visible series changed. The
            // check lists are then refreshed to match.
            Chart_Resized(true);
            FilterTextChanged(Stacked);
        }

        private void OnContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The X-axis submenu is rebuilt on every opening so its check marks and colors reflect
            // the current axis series, activity and dark mode.
            var xAxisItem = (MenuItem)_open_close_ContextMenu.Items[_open_close_ContextMenu.Items.Count - 2];
            xAxisItem.Items.Clear();

            // The "None" entry has no Tag. OnXAxisMenuClick therefore sets XAxisSerie to null, and
            // the entry is checked while no axis series is set.
            var mi = new MenuItem { Header = GdiHelper.GetResourceString(this, "PrintContextMenuNone", null, null, null, null), IsCheckable = true, IsChecked = ChartData.XAxisSerie == null };
            xAxisItem.Items.Add(mi);
            mi.Click += OnXAxisMenuClick;

            var darkMode = DarkMode;

            xAxisItem.Items.Add(new Separator());
            if (GroupByUnit)
                AddGroupedContextMenuEntries(xAxisItem, darkMode);
            else
                AddContextSeriesMenuEntries(xAxisItem, darkMode);

            // The visibility submenu is rebuilt the same way, grouped by unit or flat depending on
            // GroupByUnit.
            var visibilityMenu = (MenuItem)_open_close_ContextMenu.Items[_open_close_ContextMenu.Items.Count - 1];
            visibilityMenu.Items.Clear();
            if (GroupByUnit)
                AddContextMenuVisibilityGrouped(visibilityMenu, darkMode);
            else
                AddContextMenuVisibility(visibilityMenu, darkMode);
        }

        /// <summary>
        /// Add X-Axis context menu that lets you select a data series as x-axis
        /// </summary>
        /// <param name="menu">Context menu</param>
        /// <param name="darkMode">Dark mode flag</param>
        private void AddContextSeriesMenuEntries(MenuItem menu, bool darkMode)
        {
            var xAxisDropDownItems = new List<MenuItem>();
            // Every line series of every collection is listed, including the current axis series,
            // which appears checked. Inactive series are drawn gray instead of in their chart
            // color.
            foreach (var series in ChartData.SeriesList)
                xAxisDropDownItems.AddRange(series.Select(serie => new MenuItem
                {
                    Tag = serie,
                    Header = serie.ToString(),
                    IsCheckable = true,
                    IsChecked = ChartData.XAxisSerie == serie,
                    Foreground = serie.Active ? new SolidColorBrush(ChartContext.GetColor(serie.ColorIndex, darkMode)) : Brushes.Gray
                }));
            AddSortedMenuEntries(menu, xAxisDropDownItems, OnXAxisMenuClick);
        }

        /// <summary>
        /// Adds menu entries sorted by unit and name
        /// </summary>
        /// <param name="menu">Parent menu</param>
        /// <param name="items">Menu entries to add</param>
        /// <param name="clickHandler">Click handler of the entries</param>
        private static void AddSortedMenuEntries(MenuItem menu, List<MenuItem> items, RoutedEventHandler clickHandler)
        {
            // Order: by Unit when both units are non-empty, then by SortName when both names are
            // non-empty, then by the length of the collection's Prefix. An empty unit on either
            // side falls through to the name comparison. List.Sort is unstable, so items that
            // compare equal have no fixed order.
            items.Sort((x, y) =>
            {
                var compare = 0;
                var xSerie = (LineSeries)x.Tag;
                var ySerie = (LineSeries)y.Tag;
                if (!string.IsNullOrEmpty(xSerie.Unit) && !string.IsNullOrEmpty(ySerie.Unit))
                {
                    compare = xSerie.Unit.CompareTo(ySerie.Unit);
                }
                if (compare == 0)
                {
                    if (compare == 0)
                    {
                        var xName = xSerie.SortName;
                        var yName = ySerie.SortName;
                        if (!string.IsNullOrEmpty(xName) && !string.IsNullOrEmpty(yName))
                        {
                            compare = xName.CompareTo(yName);
                        }
                    }
                    // The final tie-breaker puts series whose collection has a shorter Prefix
                    // first.
                    if (compare == 0)
                    {
                        // data point names
                        compare = xSerie.Collection.Prefix.Length.CompareTo(ySerie.Collection.Prefix.Length);
                    }
                }

                return compare;
            });
            // The click handler is attached after sorting, while the items are added to the parent
            // in their sorted order.
            foreach (var item in items)
            {
                item.Click += clickHandler;
                menu.Items.Add(item);
            }
        }

        /// <summary>
        /// Add X-Axis grouped context menu that lets you select the related data series as x-axis
        /// </summary>
        /// <param name="menu">Parent menu</param>
        /// <param name="darkMode">Dark mode flag</param>
        private void AddGroupedContextMenuEntries(MenuItem menu, bool darkMode)
        {
            // One submenu per group from GetMyGroups: the key becomes the header and the value
            // lists its series.
            foreach (var unitGroup in ChartData.GetMyGroups(false, null))
            {
                var group = new MenuItem { Header = unitGroup.Key };
                
                foreach (var serie in unitGroup.Value)
                {
                    var item = new MenuItem
                    {
                        Tag = serie,
                        Header = serie.ToString(),
                        IsCheckable = true,
                        IsChecked = ChartData.XAxisSerie == serie,
                        Foreground = new SolidColorBrush(ChartContext.GetColor(serie.ColorIndex, darkMode))
                    };
                    group.Items.Add(item);
                    // The chart-color foreground is replaced with gray for inactive series,
                    // matching the flat X-axis menu.
                    if (!serie.Active)
                        item.Foreground = Brushes.Gray;
                    item.Click += OnXAxisMenuClick;
                }
                menu.Items.Add(group);
            }
        }

        /// <summary>
        /// Add visibility context menu that lets you select line serie visibility 
        /// </summary>
        /// <param name="menu">Context menu</param>
        /// <param name="darkMode">Dark mode flag</param>
        private void AddContextMenuVisibility(MenuItem menu, bool darkMode)
        {
            var visibilityDropDownItems = new List<MenuItem>();
            foreach (var series in ChartData.SeriesList)
            {
                // The current x-axis series is left out because its visibility is not offered in
                // this menu. StaysOpenOnClick lets several series be toggled without the menu
                // closing.
                foreach (var lineSeries in series)
                    if (lineSeries != ChartData.XAxisSerie)
                        visibilityDropDownItems.Add(new MenuItem
                        {
                            Tag = lineSeries,
                            Header = lineSeries.ToString(),
                            IsCheckable = true,
                            IsChecked = lineSeries.Active,
                            StaysOpenOnClick = true,
                            Foreground = new SolidColorBrush(ChartContext.GetColor(lineSeries.ColorIndex, darkMode))
                        });
            }
            AddSortedMenuEntries(menu, visibilityDropDownItems, OnVisibilityMenuClick);
        }

        /// <summary>
        /// Add visibility context menu that lets you select line serie visibility 
        /// </summary>
        /// <param name="menu">Context menu</param>
        /// <param name="darkMode">Dark mode flag</param>
        private void AddContextMenuVisibilityGrouped(MenuItem menu, bool darkMode)
        {
            // Grouped variant of the visibility menu; GetMyGroups is called with true here, unlike
            // the X-axis menu, which passes false.
            foreach (var unitGroup in ChartData.GetMyGroups(true, null))
            {
                var submenuGroup = new MenuItem { Header = unitGroup.Key };
                
                foreach (var serie in unitGroup.Value)
                {
                    var item = new MenuItem
                    {
                        Tag = serie,
                        Header = serie.ToString(),
                        IsCheckable = true,
                        IsChecked = serie.Active,
                        StaysOpenOnClick = true,
                        Foreground = new SolidColorBrush(ChartContext.GetColor(serie.ColorIndex, darkMode))
                    };
                    submenuGroup.Items.Add(item);
                    item.Click += OnVisibilityMenuClick;
                }
                menu.Items.Add(submenuGroup);
            }
        }

        #endregion Private functions

        #region Event handler
        /// <summary>
        /// X-axis data serie context menu selection 
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        void OnXAxisMenuClick(object sender, RoutedEventArgs e)
        {
            // For the "None" entry the Tag is null, and the as-cast yields null, which clears the
            // axis series.
            var mi = (MenuItem)e.Source;
            XAxisSerie = mi.Tag as LineSeries;
            // The lists are refreshed because they always leave out the x-axis series, so changing
            // it changes which series are listed.
            FilterTextChanged(Stacked);
        }

        /// <summary>
        /// Data series visibility context menu selection 
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        void OnVisibilityMenuClick(object sender, RoutedEventArgs e)
        {
            // WPF has already toggled IsChecked on the checkable item before Click fires, so
            // mi.IsChecked is the new visibility of the series.
            var mi = (MenuItem)e.Source;
            var lineSerie = (LineSeries)mi.Tag;

            OnClearSelection();
            ChartData.SelectAllSeries(mi.IsChecked, lineSerie);
            GLControl.ReDraw();

            Chart_Resized(true);
            FilterTextChanged(Stacked);
        }

        private void _axisSetting_KeyUp(object sender, KeyEventArgs e)
        {
            // Only Enter commits the edits, and then every row of the list is written back, not
            // just the edited one.
            if (e.Key != Key.Enter)
                return;

            foreach (var item in _axisConfiguration)
                ChartData.LimitsByUnit.SetAxisDomain(item.Unit, item.Min, item.Max);
            AxisConfigurationChanged();
        }

        private void _btnReset_Click(object sender, RoutedEventArgs e)
        {
            // Resetting clears every stored unit limit before the list is rebuilt.
            AxisConfigurationChanged(true);
        }

        /// <summary>
        /// SetManuelUnits runs after an optional clear and before the list is refilled, so the list
        /// shows only LimitsByUnit entries with IsFixed set at that point.
        /// </summary>
        private void AxisConfigurationChanged(bool resetZoom = false)
        {
            if (resetZoom)
                ChartData.LimitsByUnit.Clear();
            ChartData.SetManuelUnits();
            _axisConfiguration.Clear();
            foreach (var axisConfig in ChartData.LimitsByUnit)
            {
                if (axisConfig.Value.IsFixed)
                    _axisConfiguration.Add(new AxisConfiguration(axisConfig.Key, axisConfig.Value));
            }
            GLControl.ReDraw();
            Chart_Resized(true);
        }

        /// <summary>
        /// Typing in the filter box reuses the existing list sets (filterChanged = false), so the
        /// bound ListBoxes stay and only their contents change.
        /// </summary>
        private void FilterTextChanged(object sender, TextChangedEventArgs e) => FilterTextChanged(false);

        /// <summary>
        /// Builds the check-list contents. filterChanged = true recreates the ItemGroup sets; false
        /// clears and refills the existing ones. ListBoxes are rebuilt by UpdateFilter only when
        /// the number of sets changed or filterChanged is true.
        /// </summary>
        private void FilterTextChanged(bool filterChanged = true)
        {
            var groupByUnit = GroupByUnit;
            var isStacked = Stacked;
            // The count before rebuilding is kept so a change in the number of lists can be
            // detected later.
            var originalFilterCount = _checkedListSets.Count;
            ItemGroup checkedList;
            if (filterChanged || _checkedListSets.Count == 0)
            {
                _checkedListSets.Clear();
                _checkedListSets.Add(checkedList = new ItemGroup());
            }
            else
            {
                checkedList =_checkedListSets[0];
                checkedList.Clear();
            }
            // Matching is a case-insensitive substring test on DisplayName. An empty filter
            // matches every series, because IndexOf of an empty string returns 0.
            var filter = tbFilter.Text;
            if (!isStacked)
            {
                // Flat mode uses one list holding every matching series except the x-axis series.
                // The flag false means the unit is shown after each name.
                foreach (var series in ChartData.SeriesList)
                {
                    foreach (var item in series)
                    {
                        if (item == ChartData.XAxisSerie || item.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) == -1)
                            continue;
                        var checkedListItem = new CheckedListItem(this, item, false);
                        checkedListItem.PropertyChanged += SeriesVisibilityPropertyChanged;
                        checkedList.Add(checkedListItem);
                    }
                }
            }
            else
            {
                // Stacked mode uses one list per ChartData group. Group 0 uses the set prepared
                // above; later groups get a new set, or reuse the set at the same index when
                // filterChanged is false.
                for (var i = 0; i < ChartData.Groups.Count; i++)
                {
                    if (i > 0)
                    {
                        if (filterChanged)
                        {
                            _checkedListSets.Add(checkedList = new ItemGroup());
                        }
                        else
                        {
                            checkedList = _checkedListSets[i];
                            checkedList.Clear();
                        }
                    }
                    var group = ChartData.Groups[i];
                    foreach (var series in ChartData.SeriesList)
                    {
                        foreach (var item in series)
                        {
                            // When grouped by unit, a series belongs to the list whose group Title
                            // equals its Unit. Otherwise only the first series of each group is
                            // listed, so each stacked graph gets one entry.
                            if (groupByUnit && item.Unit != group.Title)
                                continue;
                            if (!groupByUnit && group.Series[0] != item)
                                continue;
                            if (item == ChartData.XAxisSerie || item.DisplayName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) == -1)
                                continue;
                            // The unit is moved into a header label only when stacked and grouped
                            // by unit; the item's DisplayName then omits it.
                            var checkedListItem = new CheckedListItem(this, item, isStacked && groupByUnit);
                            checkedListItem.PropertyChanged += SeriesVisibilityPropertyChanged;
                            checkedList.Add(checkedListItem);
                            // The unit of the last series added becomes the header text; in
                            // grouped mode all items of a set share that unit.
                            checkedList.GroupUnit = item.Unit;
                        }
                    }
                }
            }
            SortCheckedListIems();
            // When the number of sets is unchanged and nothing forced a rebuild, the existing
            // ListBoxes are still bound to the same ItemGroup instances and update through
            // collection change notifications.
            if (originalFilterCount != _checkedListSets.Count || filterChanged)
                UpdateFilter(isStacked && groupByUnit);

            // Refreshes the axis limit list and redraws, since the listed series or their grouping
            // may have changed.
            AxisConfigurationChanged();
        }

        /// <summary>
        /// Sorts each set in place with the same ordering as the context menus. It sorts a copy,
        /// then moves each item to its sorted index, so bound ListBoxes receive move notifications
        /// instead of a reset. Example: [b, a] sorts to [a, b]; at i = 0, Move(1, 0) gives [a, b],
        /// and at i = 1, Move(1, 1) changes nothing.
        /// </summary>
        private void SortCheckedListIems()
        {
            foreach (var listSet in _checkedListSets)
            {
                var checkedListSorted = new List<CheckedListItem>(listSet);
                checkedListSorted.Sort((x, y) =>
                {
                    var compare = 0;
                    if (!string.IsNullOrEmpty(x.Item.Unit) && !string.IsNullOrEmpty(y.Item.Unit))
                    {
                        compare = x.Item.Unit.CompareTo(y.Item.Unit);
                    }
                    if (compare == 0)
                    {
                        if (compare == 0)
                        {
                            var xName = x.Item.SortName;
                            var yName = y.Item.SortName;
                            if (!string.IsNullOrEmpty(xName) && !string.IsNullOrEmpty(yName))
                            {
                                compare = xName.CompareTo(yName);
                            }
                        }
                        // As in the menus, a shorter collection Prefix comes first when unit and
                        // name do not decide.
                        if (compare == 0)
                        {
                            // data point names
                            compare = x.Item.Collection.Prefix.Length.CompareTo(y.Item.Collection.Prefix.Length);
                        }
                    }

                    return compare;
                });
                for (var i = 0; i < checkedListSorted.Count; i++)
                {
                    listSet.Move(listSet.IndexOf(checkedListSorted[i]), i);
                }
            }
        }

        private void UpdateFilter(bool groupByUnit)
        {
            // Keeps the first child of pnlSeries and removes everything after it, which is the
            // grid built by an earlier call.
            if (pnlSeries.Children.Count > 1)
                pnlSeries.Children.RemoveRange(1, pnlSeries.Children.Count - 1);
            var grid = new Grid();
            var r = 0;
            // The sets are walked from last to first, so the highest group index ends up in the
            // top row; r counts grid rows across labels and ListBoxes.
            for (var i = _checkedListSets.Count - 1; i >= 0; i--)
            {
                var checkedList = _checkedListSets[i];
                ListBox listbox;
                // In grouped mode each ListBox gets a unit header in its own row, capped at 24
                // pixels high.
                if (groupByUnit)
                {
                    var label = new Label
                    {
                        Foreground = Brushes.Black,
                        Background = Brushes.LightGray,
                        HorizontalContentAlignment = HorizontalAlignment.Center,
                        Content = _checkedListSets[i].GroupUnit,
                        Padding = new Thickness(1)
                    };
                    grid.RowDefinitions.Add(new RowDefinition {MaxHeight = 24});
                    Grid.SetRow(label, r++);
                    grid.Children.Add(label);
                }

                listbox = new ListBox
                {
                    ItemTemplate = (DataTemplate)FindResource("CheckedSeriesListTemplate"),
                    ItemsSource = checkedList
                };
                listbox.MouseMove += OnListMouseMoved;
                listbox.SelectionChanged += OnListBoxSelectionChanged;
                listbox.PreviewKeyDown += OnListPreviewKeyDownEvent;
                grid.RowDefinitions.Add(new RowDefinition());
                Grid.SetRow(listbox, r++);
                grid.Children.Add(listbox);
            }

            DockPanel.SetDock(grid, Dock.Top);
            // The grid takes the current GL surface height; GLControl_Resized updates it when the
            // surface is resized.
            grid.Height = GLControl.ActualHeight;
            // The shared context menu is attached here, and its submenus are built in
            // OnContextMenuOpening each time it opens.
            grid.ContextMenu = _open_close_ContextMenu;
            grid.ContextMenuOpening += OnContextMenuOpening;
            pnlSeries.Children.Add(grid);

            // Sets the tooltip of every visible ListBoxItem from its CheckedListItem on each mouse
            // move. All is used only to visit every element, since the lambda always returns true.
            void OnListMouseMoved(object sender, MouseEventArgs e)
            {
                var list = (ListBox)e.Source;
                var elements = new List<ListBoxItem>();
                GdiHelper.GetVisualChilds(list, elements);
                elements.All(element =>
                {
                    element.ToolTip = (element.DataContext as CheckedListItem)?.ToolTipText;
                    return true;
                });
            }

        }

        #region Context menu events

        /// <summary>
        /// Group by unit context menu selected
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnGroupByUnitChecked(object sender, RoutedEventArgs e)
        {
            // Goes through the GroupByUnit setter, so regrouping, redrawing and rebuilding the
            // lists all happen.
            GroupByUnit = ((MenuItem)e.Source).IsChecked;
        }

        /// <summary>
        /// Stacked context menu checked event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnStackedChecked(object sender, RoutedEventArgs e) => Stacked = ((MenuItem)e.Source).IsChecked;

        /// <summary>
        /// Show crosshair context menu checked event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnShowCrosshairChecked(object sender, RoutedEventArgs e) => ShowCrosshair = ((MenuItem) e.Source).IsChecked;

        /// <summary>
        /// Show grid context menu checked event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnShowGridChecked(object sender, RoutedEventArgs e) => ShowGrid = ((MenuItem)e.Source).IsChecked;

        /// <summary>
        /// Show limits context menu checked event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnShowLimitsChecked(object sender, RoutedEventArgs e) => ShowLimits = ((MenuItem)e.Source).IsChecked;

        /// <summary>
        /// Marker style None context menu event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void miPointStyleNone_Click(object sender, RoutedEventArgs e)
        {
            var mi = e.Source as MenuItem;
            // Every entry other than None, Circle and Rectangle maps to Triangle.
            MarkerStyle = mi == miPointStyleNone ? MarkerStyle.None : mi == miPointStyleCircle ? MarkerStyle.FilledCircle : mi == miPointStyleRectangle ? MarkerStyle.Rectangle : MarkerStyle.Triangle;
        }

        /// <summary>
        /// Autoscale context menu changed event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnAutoScaleChecked(object sender, RoutedEventArgs e) => AutoScale = ((MenuItem)e.Source).IsChecked;

        /// <summary>
        /// Dark mode context menu checked event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnDarkModeChecked(object sender, RoutedEventArgs e) => DarkMode = ((MenuItem)e.Source).IsChecked;

        /// <summary>
        /// Print context menu event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnPrintClick(object sender, RoutedEventArgs e) => Print(null, null);
        #endregion Context menu events

        #region save/reaload window settings

        /// <summary>
        /// Saves recent user settings in case of a new chart control creation
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // The off-screen print copy keeps the values copied from the main chart and does not
            // read user settings.
            if (Name == PrintChartInstance)
                return;
            try
            {
                // The settings upgrade is tried only while Upgraded is false. Any exception is
                // swallowed, and finally sets the flag anyway, so the upgrade is not tried again.
                if (!Properties.Settings.Default.Upgraded)
                {
                    Properties.Settings.Default.Upgrade();
                }
            }
            catch
            {
                // ignored
            }
            finally
            {
                // mark settings as upgraded
                Properties.Settings.Default.Upgraded = true;
            }

            // load changed settings
            Stacked = Properties.Settings.Default.Stacked;
            // Each stored value goes through its setter, so every assignment redraws and updates
            // menu check marks. GroupByUnit is applied last and rebuilds the lists with all other
            // options already in place.
            AutoScale = Properties.Settings.Default.AutoScale;
            ShowCrosshair = Properties.Settings.Default.ShowCrosshair;
            ShowGrid = Properties.Settings.Default.ShowGrid;
            ShowLimits = Properties.Settings.Default.ShowLimits; 
            DarkMode = Properties.Settings.Default.DarkMode;
            MarkerStyle = Properties.Settings.Default.MarkerStyle;
            GroupByUnit = Properties.Settings.Default.GroupByUnit;
        }


        /// <summary>
        /// Force cleanup 
        /// </summary>
        /// <param name="e"></param>
        public void OnClosing(CancelEventArgs e)
        {
            // Lets a host run the same save-and-dispose steps as OnUnloaded from a Closing
            // handler.
            OnUnloaded(this, new RoutedEventArgs());
        }


        /// <summary>
        /// Save user settings
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // The print copy neither saves settings nor reaches the Dispose call below.
            if (Name == PrintChartInstance)
                return;
            try
            {
                // save settings tp remember for next chart
                Properties.Settings.Default.Stacked = Stacked;
                // Save persists these values, and OnLoaded of the next chart control reads them
                // back.
                Properties.Settings.Default.AutoScale = AutoScale;
                Properties.Settings.Default.ShowCrosshair = ShowCrosshair;
                Properties.Settings.Default.ShowGrid = ShowGrid;
                Properties.Settings.Default.DarkMode = DarkMode;
                Properties.Settings.Default.MarkerStyle = MarkerStyle;
                Properties.Settings.Default.GroupByUnit = GroupByUnit;
                Properties.Settings.Default.ShowLimits = ShowLimits;
                Properties.Settings.Default.Save();

                (_open_close_ContextMenu.Items[_open_close_ContextMenu.Items.Count - 2] as MenuItem).Items.Clear();
                (_open_close_ContextMenu.Items[_open_close_ContextMenu.Items.Count - 1] as MenuItem).Items.Clear();

                // Dispose runs after the two dynamic submenus have been emptied. Any exception in
                // saving or disposing is swallowed.
                ChartData.Dispose();
            }
            catch
            {
                // ignored
            }

        }
        #endregion saved/reaload window settings

        void SeriesVisibilityPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only IsChecked changes matter; a CheckedListItem raises this on every IsChecked
            // assignment, including from the Space key.
            if (e.PropertyName == "IsChecked")
            {
                OnClearSelection();
                var checkedItem = sender as CheckedListItem;
                // The group count before the change shows whether hiding a series removed a
                // stacked group.
                var prevGroupCount = ChartData.Groups.Count;
                ChartData.SelectAllSeries(checkedItem.IsChecked, checkedItem.Item);
                // In stacked mode there is one list per group, so when hiding a series changes the
                // group count, the list sets and ListBoxes are rebuilt.
                if (Stacked && !checkedItem.IsChecked && ChartData.Groups.Count != prevGroupCount)
                {
                    FilterTextChanged(true);
                }
                AxisConfigurationChanged();
            }
        }

        /// <summary>
        /// Update the selected line series
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnListBoxSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var list = (ListBox)sender;
            // With nothing selected, null is passed.
            var selectedItem = (list.SelectedItem as CheckedListItem)?.Item;
            ChartData.ChangeActiveQuickAccessSeries(selectedItem);
            GLControl.ReDraw();
        }

        /// <summary>
        /// Toggle series visibility 
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void OnListPreviewKeyDownEvent(object sender, KeyEventArgs e)
        {
            // Space flips IsChecked, which updates the series' Active flag and raises
            // PropertyChanged for SeriesVisibilityPropertyChanged. Handled stops the ListBox from
            // also processing the key.
            if (e.Key == Key.Space)
            {
                var ctrl = (ListBox)sender;
                var item = ctrl?.SelectedItem as CheckedListItem;
                if (item != null)
                {
                    item.IsChecked = !item.IsChecked;
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// WPF openGL draw function
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="args">Draw event params</param>
        private void GLControl_OpenGLDraw(object sender, OpenGLEventArgs args) => ChartData.DrawXY(args.OpenGL, GLControl.ActualWidth, GLControl.ActualHeight, this);

        /// <summary>
        /// Control resize event
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void GLControl_Resized(object sender, OpenGLEventArgs e)
        {
            Chart_Resized();
            // Child 1 of pnlSeries exists only after UpdateFilter has built the list grid.
            if (pnlSeries.Children.Count < 2)
                return;
            ((Grid)pnlSeries.Children[1]).Height = GLControl.ActualHeight;
        }

        /// <summary>
        /// Selection mouse and/or crosshair mouse leave event handler
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void GLControl_MouseLeave(object sender, MouseEventArgs e)
        {
            // The crosshair is kept while the chart's context menu is open or when no series has a
            // viewport; otherwise leaving the surface clears it.
            if (!ShowCrosshair || cmChart.IsOpen || ChartData.SeriesList.All(a => a.Viewport.Equals(ViewRect.Empty)))
                return;
            OnClearSelection();
        }

        /// <summary>
        /// Chart mouse move event
        /// </summary>
        /// <param name="sender">This object</param>
        /// <param name="e">Event params</param>
        private void GLControl_MouseMove(object sender, MouseEventArgs e)
        {
            if (!ShowCrosshair || cmChart.IsOpen)
                return;
            // The crosshair is redrawn only when ChartData.SetCrosshairPos returns true. The plot
            // height passed accounts for stacking.
            if (!ChartData.SetCrosshairPos(e.GetPosition(GLControl), ComputePlotHeight(Stacked), this))
                return;
            OnShowCrosshair();
            GLControl.ReDraw();
        }

        /// <summary>
        /// Sliders overlap x axis range selection
        /// </summary>
        /// <param name="sender">Range slider that has raised the event</param>
        /// <param name="e">Event params</param>
        private void SliderValueChanged(object sender, RoutedEventArgs e)
        {
            UpdateXRange((RangeSlider)e.Source);
        }

        /// <summary>
        /// Applies the slider range to the x axis of its series
        /// </summary>
        /// <param name="slider">Range slider of the series</param>
        private void UpdateXRange(RangeSlider slider)
        {
            // Sliders without a series in Tag are ignored.
            if (!(slider.Tag is SeriesCollection serie))
                return;

            // The slider ends may cross, so min and max are taken from both. The range is also
            // kept at least 1 percent wide. Example: Lower 80 and Higher 20 give min 20 and max
            // 80; Lower 50 and Higher 50 give min 50 and max 51.
            var min = Math.Min(slider.LowerValue, slider.HigherValue);
            var max = Math.Max(Math.Max(slider.LowerValue, slider.HigherValue), min + 1);
            // Percent is converted to seconds of the series. With LengthInSecs 200 and the range
            // 20..80, the x range is 40..160 s.
            var xMin = min * serie.LengthInSecs / 100;
            var xMax = max * serie.LengthInSecs / 100;
            SetXRange(serie, xMin, xMax);
        }

        /// <summary>
        /// Redraw the axes for the crosshair display
        /// </summary>
        private void OnShowCrosshair()
        {
            // Only the axes need redrawing here; callers that move the crosshair call ReDraw
            // themselves.
            Chart_Resized();
        }

        /// <summary>
        /// Cleapup selection and crosshair data 
        /// </summary>
        private void OnClearSelection()
        {
            // An empty viewport on every series is the cleared state; GLControl_MouseLeave checks
            // for it, and CreateScreenShot restores saved viewports.
            foreach (var serie in ChartData.SeriesList)
                serie.Viewport = ViewRect.Empty;
            GLControl.ReDraw();
            Chart_Resized();
        }

        /// <summary>
        /// Computes the drawing height of a single graph
        /// </summary>
        /// <param name="graphStacked">Indicates whether the graphs are stacked</param>
        /// <param name="printMode">Indicates whether the height is computed for printing</param>
        /// <returns>The graph height</returns>
        internal double ComputePlotHeight(bool graphStacked, bool printMode = false)
        {
            // Subtracts 4 pixels on screen, or LineWidth * 5 in print mode. Stacked graphs split
            // the rest evenly after the gaps. Example: ActualHeight 604 with 3 groups and
            // GroupSpacing 25 gives (600 - 50) / 3 ≈ 183.3 per graph; with one group, or when not
            // stacked, the full 600 is returned.
            var height = GLControl.ActualHeight - (printMode ? LineWidth * 5 : 4);
            if (graphStacked && ChartData.Groups.Count > 1)
            {
                return (height - GroupSpacing * (ChartData.Groups.Count - 1)) / ChartData.Groups.Count;
            }
            return height;
        }

        /// <summary>
        /// Recomputes scale-step counts from the current sizes and redraws the x-axis panels and
        /// both y-axes. resetZoomAxis is true after changes that can alter the y scale, such as
        /// axis series, stacking, grouping, scaling or visibility.
        /// </summary>
        private void Chart_Resized(bool resetZoomAxis = false)
        {
            var graphStacked = Stacked;
            var targetCountScales = CountScaleSteps;
            var darkMode = DarkMode;
            var autoScale = AutoScale;
            var viewExtension = ViewExtension;
            // calculate count of scale steps
            for (var i = 0; i < SeriesList.Count; i++)
            {
                // SeriesList[i] is paired with pnlAxisX.Children[i], so both must hold the same
                // number of entries in the same order.
                var serie = SeriesList[i];
                var axisPanel = (AxisStyles)pnlAxisX.Children[i];
                // The step count for each panel depends on its width, capped by CountScaleSteps.
                // It is stored on the series as Version and passed to the panel's redraw.
                serie.Version = ChartCanvasBase.GetCountScaleSteps(axisPanel.ActualWidth, 114, targetCountScales);
                axisPanel.RedrawControl(this, serie, serie.Version, darkMode);
            }

            if (resetZoomAxis)
                AxisY.Width = AxisSubY.Width = 0;

            // The y step count comes from the height of a single graph, so stacking several groups
            // lowers the count for each graph.
            ChartData.Generation = ChartCanvasBase.GetCountScaleSteps(ComputePlotHeight(graphStacked), 133, targetCountScales);

            AxisY.DrawAxis(this, ChartData.Generation, autoScale, viewExtension, graphStacked, darkMode);
            AxisSubY.DrawSubAxis(this, ChartData.Generation, autoScale, viewExtension, graphStacked, darkMode);
        }


        /// <summary>
        /// Takes a screenshot of control and sets x-, y-axis and slider properties as in this control
        /// </summary>
        /// <returns>The image filename</returns>
        string CreateScreenShot(bool darkMode, bool showCrosshair)
        {
            // Renders a full chart copy in a hidden window at ExportSize and saves it as a PNG in
            // the temp folder. The window is declared outside the try so finally can close it on
            // every path.
            Window window = null;
            try
            {
                // special case of drawing large 2600 x 1100 images
                var chartScaleList = ChartData.SeriesList.Select(a => a.Viewport).ToList();
                // The viewports were captured just above, before the copy is built. Adding the
                // same series objects to the copy and updating its sliders runs OnClearSelection
                // over them, which resets each Viewport to empty.
                var isStacked = Stacked;
                // The copy takes the current display options. Its Name marks it as the print
                // instance, so its load and unload handlers skip user settings.
                var printCanvas = new GLChart
                {
                    FontSize = PrintFontSize,
                    Name = PrintChartInstance,
                    BorderThickness = new Thickness(0),
                    BorderBrush = Brushes.White,
                    Background = Brushes.White,
                    Stacked = isStacked,
                    GroupSpacing = GroupSpacing,
                    ShowGrid = ShowGrid,
                    ShowLimits = ShowLimits,
                    AutoScale = AutoScale,
                    LineWidthSeries = LineWidthSeries,
                    LineWidthSeriesSelected = LineWidthSeriesSelected,
                    LineWidth = LineWidth,
                    MarkerSize = MarkerSize,
                    MarkerStyle = MarkerStyle,
                    CountScaleSteps = CountScaleSteps,
                    ViewExtension = ViewExtension,
                    DarkMode = darkMode,
                    ShowCrosshair = showCrosshair
                };
                // Each AddSeries also gives the copy its own axis panel and slider, so the copy's
                // slider at index i belongs to the same series as this chart's slider at index i.
                foreach (var serie in ChartData.SeriesList)
                    printCanvas.AddSeries(serie);
                

                // sync slider ranges
                for (var i = 0; i < pnlSlider.Children.Count; i++)
                {
                    var slider = (RangeSlider)pnlSlider.Children[i];
                    var printSlider = (RangeSlider)printCanvas.pnlSlider.Children[i];
                    printSlider.LowerValue = slider.LowerValue;
                    printSlider.HigherValue = slider.HigherValue;
                }

                // remove hidden controls
                printCanvas.grid.ColumnDefinitions.RemoveAt(0);
                printCanvas.splitter.Visibility = Visibility.Collapsed;
                printCanvas.expAxis.Visibility = Visibility.Collapsed;
                // These ChartData members are assigned directly, not through the copy's XAxisSerie
                // property, so no selection clearing or axis reset runs on the copy here.
                printCanvas.ChartData.XAxisSerie = ChartData.XAxisSerie; // set x-axis series
                printCanvas.ChartData.ScratchValues = ChartData.ScratchValues;
                printCanvas.ChartData.LimitsByUnit = ChartData.LimitsByUnit;
                // The slider ranges are applied again afterwards, now that the axis series and
                // grouping match this chart.
                printCanvas.ChartData.Groups = ChartData.Groups;

                // sync slider values
                foreach (RangeSlider slider in printCanvas.pnlSlider.Children)
                    printCanvas.UpdateXRange(slider);

                // A borderless, non-hit-testable window placed at negative coordinates gives the
                // copy a real layout at 2600 x 1100 pixels. After it is created, the saved
                // viewports are restored and the window is shown so both charts draw.
                window = new Window {
                    IsHitTestVisible = false,
                    WindowStyle = System.Windows.WindowStyle.None,
                    WindowStartupLocation = System.Windows.WindowStartupLocation.Manual,
                    Width = ExportSize.Width,
                    Height = ExportSize.Height,
                    Left = -ExportSize.Width,
                    Top = -ExportSize.Height,
                    Content = printCanvas
                };
                // sync x axis
                for (var i = 0; i < chartScaleList.Count; i++)
                    printCanvas.ChartData.SeriesList[i].Viewport = chartScaleList[i];

                // opening the window triggers a redraw of both chart canvas (main and print)
                window.Show();

                if (showCrosshair)
                {
                    // The crosshair point is taken from the first series' viewport and scaled by
                    // the size ratio of the two GL surfaces. Example: a 1300-pixel-wide surface
                    // printed at 2600 doubles the X coordinate.
                    var point = new Point(chartScaleList[0].TopLeft.X * printCanvas.GLControl.ActualWidth / GLControl.ActualWidth, chartScaleList[0].TopLeft.Y * printCanvas.GLControl.ActualHeight / GLControl.ActualHeight);
                    printCanvas.ChartData.SetCrosshairPos(point, printCanvas.ComputePlotHeight(isStacked), printCanvas);
                    printCanvas.OnShowCrosshair();
                }

                // Renders the copy at the window's actual size with 96 dpi and premultiplied BGRA
                // pixels, then wraps the bitmap in a frame for the PNG encoder.
                var bitmap = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                bitmap.Render(printCanvas);
                var frame = BitmapFrame.Create(bitmap);

                // Use png encoder for our data
                var encoder = new PngBitmapEncoder();
                // push the rendered bitmap to it
                encoder.Frames.Add(frame);

                // save the data to the stream
                var file = Path.Combine(Path.GetTempPath(), ScreenShotFileName);
                // File.Create overwrites any earlier screenshot. The returned path is deleted by
                // Print after the report is generated.
                using (var stream = File.Create(file))
                {
                    encoder.Save(stream);
                }
                return file;
            }
            finally
            {
                // Closing the hidden window on every path also removes the print copy from the
                // visual tree.
                window?.Close();
            }
        }

        #endregion Event handler

        #region Nested types

        /// <summary>
        /// Check list entry of a line series
        /// </summary>
        internal sealed class CheckedListItem : ViewModelBase
        {
            private GLChart _chart;
            private LineSeries _item;
            private Brush _foreground;
            private Brush _background;
            private bool _unitInHeader;

            public CheckedListItem()
            {
            }

            /// <summary>
            /// The foreground brush is computed once from the chart's dark mode at construction;
            /// ApplyDarkMode replaces it later.
            /// </summary>
            public CheckedListItem(GLChart chart, LineSeries item, bool unitInHeader)
            {
                _chart = chart;
                _item = item;
                _unitInHeader = unitInHeader;
                _foreground = new SolidColorBrush(ChartContext.GetColor(Item.ColorIndex, chart.DarkMode));
            }

            public LineSeries Item
            {
                get { return _item; }
                set { SetValue(nameof(Item), ref _item, value); }
            }

            public Brush Foreground
            {
                get { return _foreground; }
                set { SetValue(nameof(Foreground), ref _foreground, value); }
            }

            public Brush Background
            {
                get { return _background; }
                set { SetValue(nameof(Background), ref _background, value); }
            }

            /// <summary>
            /// Reads and writes the series' Active flag directly, with no backing field. The setter
            /// raises PropertyChanged even when the value is unchanged, and GLChart reacts to that.
            /// </summary>
            public bool IsChecked
            {
                get { return _item.Active; }
                set
                {
                    _item.Active = value;
                    OnPropertyChanged(nameof(IsChecked));
                }
            }

            /// <summary>
            /// Without a unit header, the unit is appended in brackets, e.g. "Speed [km/h]". With a
            /// header, only the name is shown and a null name becomes an empty string.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    if (!_unitInHeader)
                        return _item.DisplayName + " [" + _item.Unit + "]";
                    return _item.DisplayName ?? "";
                }
            }

            /// <summary>
            /// The origin is shown only when the chart holds more than one series collection;
            /// otherwise there is no tooltip.
            /// </summary>
            public string ToolTipText
            {
                get
                {
                    if (_chart.SeriesList.Count <= 1)
                        return null;
                    return _item.Origin;
                }
            }

            public void ApplyDarkMode(bool darkMode)
            {
                Foreground = new SolidColorBrush(ChartContext.GetColor(Item.ColorIndex, darkMode));
            }
        }

        /// <summary>
        /// Check list entries of one group
        /// </summary>
        internal class ItemGroup : ObservableCollection<CheckedListItem>
        {
            /// <summary>
            /// Text of the header label that UpdateFilter shows above this group's ListBox in
            /// grouped stacked mode.
            /// </summary>
            public string GroupUnit;

            public ItemGroup(string groupUnit = "")
            {
                GroupUnit = groupUnit;
            }
        }

        /// <summary>
        /// Manual axis range of a unit
        /// </summary>
        internal sealed class AxisConfiguration
        {
            /// <summary>
            /// Editable copy of one unit's fixed limits for lbAxisSetting. Min and Max are copied
            /// from the LimitsEntry, not linked to it, and _axisSetting_KeyUp writes them back
            /// through SetAxisDomain when Enter is pressed.
            /// </summary>
            private readonly string _unit;
            private double _min;
            private double _max;
            private readonly double _increment;

            public string Unit => _unit;

            public double Min
            {
                get { return _min; }
                set { _min = value; }
            }

            public double Max
            {
                get { return _max; }
                set { _max = value; }
            }

            public double Increment => _increment;

            public AxisConfiguration(string unit, LimitsEntry entry)
            {
                _unit = unit;
                Min = entry.Limits.Min;
                Max = entry.Limits.Max;
                _increment = entry.Increment;
            }
        }

        #endregion Nested types
    }
}
