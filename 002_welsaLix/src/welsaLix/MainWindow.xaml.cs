/*
 * Hosts the main window. The constructor connects the shared view model to the chart, logger,
 * emulator and operation-log controls. Event handlers route page buttons, file drops, window
 * closing and a keyboard shortcut through that same model, which every handler reads back from
 * DataContext. Once the window has loaded, three thread-pool loops poll interface status, database
 * import and authentication at fixed intervals until the shared reset event is signaled.
 */
using welsaLix.Chart;
using welsaLix.Emulator;
using welsaLix.Logger;
using welsaLix.Tools;
using welsaLix.ViewModels;
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using Interaction = welsaLix.Tools.Interaction;

namespace welsaLix
{
  /// <summary>
  /// Interaction logic for MainWindow.xaml
  /// </summary>
  public partial class MainWindow : Window
  {
    /// <summary>
    /// Polling intervals in milliseconds, used as WaitOne timeouts by RunStatusUpdates,
    /// RunDatabaseImport and RunAuthentication respectively.
    /// </summary>
    private const int DelayWarningPopup = 500;
    private const int DelayCheckConnectionTask = 200;
    private const int DelayCheckAuthenticationTask = 200;

    /// <summary>
    /// Shared by all three polling loops; it starts unsignaled, and each loop keeps running while
    /// WaitOne times out. Being auto-reset, one Set releases only a single waiting loop.
    /// </summary>
    private AutoResetEvent isCheckConnectionEvent = new AutoResetEvent(false);

    public MainWindow(BFViewModel model)
    {
      InitializeComponent();

      DataContext = model;

      AppStartup.DrawBackgroundImage();

      // The worker gets a fresh document before Init, and that same instance is attached to
      // RtbOperationLog further down, so whatever the worker places in it is shown in the
      // operation log box.
      model.OperationWorker.Document = new FlowDocument();
      model.OperationWorker.Init();

      // Viewer
      model.ViewerChart = ViewerChart;
      // Logger
      model.LoggerCtrl = LoggerCtrl;
      // Subscribing here lets the view model react to property changes of the logger control it
      // was just given.
      model.LoggerCtrl.PropertyChanged += model.MyLoggerCtrl_PropertyChanged;
      // Emulator
      model.EmulatorCtrl = EmulatorControl;
      model.EmulatorCtrl.PropertyChanged += model.MyEmulatorCtrl_PropertyChanged;
      // Operations
      RtbOperationLog.Document = model.OperationWorker.Document;
      // Viewer

      if (model.NavigationModel.Mode == NavigationModel.PageMode.Viewer)
      {
        // When the window opens in Viewer mode, the stored viewer file is loaded straight away and
        // any compare file is cleared.
        string selectedViewPath = model.UserModel.SelectedViewerFilePath;
        model.UserModel.SelectedViewerFilePath = selectedViewPath;
        model.UserModel.SelectedViewerCompareFilePath = null;
        ChartViewer.LoadFile(model.ViewerChart, selectedViewPath);
      }
    }

    private void MyOperationLog_TextChanged(object sender, TextChangedEventArgs e)
    {
      // Scrolls after every change so the newest log text stays visible.
      RtbOperationLog.ScrollToEnd();
    }

    /// <summary>
    /// The button's Tag string must match a PageMode name exactly; Enum.Parse maps "Viewer" to
    /// PageMode.Viewer and throws on any other text.
    /// </summary>
    private void MyPageSelector_Click(object sender, RoutedEventArgs e)
    {
      (DataContext as BFViewModel).NavigationModel.Mode = (NavigationModel.PageMode)Enum.Parse(typeof(NavigationModel.PageMode), (string)(sender as Button).Tag);
    }

    private void MyLogger_Drop(object sender, DragEventArgs e)
    {
      OnDrop(e);
      // The dropped file paths are handed to AppState together with this window and the logger
      // control.
      AppState.LoadLoggerFiles(this, (DataContext as BFViewModel).LoggerCtrl, e.Data.GetData(DataFormats.FileDrop) as string[]);
    }

    private void MyViewer_Drop(object sender, DragEventArgs e)
    {
      OnDrop(e);

      try
      {
        // Only the first path is used, so dropping several files loads just mydrops[0]. A drop
        // without file data leaves mydrops null, and the resulting exception, like any load error,
        // ends in the message box below.
        string[] mydrops = e.Data.GetData(DataFormats.FileDrop) as string[];

        BFViewModel model = (DataContext as BFViewModel);
        model.UserModel.SelectedViewerFilePath = mydrops[0];

        model.UserModel.SelectedViewerCompareFilePath = null;

        ChartViewer.ClearData(ViewerChart);
        ChartViewer.LoadFile(ViewerChart, mydrops[0]);

      }

      catch (Exception ex)
      {
        MessageBox.Show(this, "Only a single MDF file is accepted" + "\n\n" + ex.Message, Application.Current.MainWindow.Title, MessageBoxButton.OK, MessageBoxImage.Information);
      }
    }

    /// <summary>
    /// Base handling runs first, then the same CancelEventArgs is passed to the logger and the
    /// viewer so that each can act on the pending close.
    /// </summary>
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
      base.OnClosing(e);
      BFViewModel model = DataContext as BFViewModel;

      model.LoggerCtrl.OnClosing(e);
      model.ViewerChart.OnClosing(e);
    }

    void MyWindowLoaded(object sender, RoutedEventArgs e)
    {
      BFViewModel model = (DataContext as BFViewModel);

      // Public beta entries are never filtered out. Private beta entries are hidden unless the
      // user allows them, and dev entries are hidden when Middleware is an empty string.
      model.DatabaseModel.FilterOutPublicBeta = false;
      model.DatabaseModel.FilterOutPrivateBeta = !model.UserModel.AllowPrivateBeta;
      model.DatabaseModel.FilterOutDev = model.UserModel.Middleware.Length == 0;

      ChangeLogDisplay.Show(new TextRange(rtbChangeLog.Document.ContentStart, rtbChangeLog.Document.ContentEnd));

      // From here on, dialogs raised through Interaction are owned by this window.
      Interaction.Parent.DialogOwner = this;

      // Each loop runs on its own thread-pool thread and keeps going until isCheckConnectionEvent
      // is signaled.
      ThreadPool.QueueUserWorkItem(delegate
      {
        RunStatusUpdates(model);
      });

      ThreadPool.QueueUserWorkItem(delegate
      {
        RunDatabaseImport(model);
      });

      ThreadPool.QueueUserWorkItem(delegate
      {
        RunAuthentication(model);
      });
    }

    internal void RunStatusUpdates(BFViewModel model)
    {
      // WaitOne returns false on timeout, so the body runs once per 500 ms wait. Exceptions are
      // swallowed so that a failed update does not end the loop.
      while (!isCheckConnectionEvent.WaitOne(DelayWarningPopup))
      {
        try
        {
          model.InterfaceStatus.Update(false);
        }
        catch { }
      }
    }

    internal void RunDatabaseImport(BFViewModel model)
    {
      // Calls ImportDatabase after every 200 ms wait and ignores any exception, until the event is
      // signaled.
      while (!isCheckConnectionEvent.WaitOne(DelayCheckConnectionTask))
      {
        try
        {
          model.DatabaseModel.ImportDatabase();
        }
        catch { }
      }
    }

    internal void RunAuthentication(BFViewModel model)
    {
      // Follows the same pattern for authentication, at a 200 ms interval.
      while (!isCheckConnectionEvent.WaitOne(DelayCheckAuthenticationTask))
      {
        try
        {
          model.UserAuthenticationModel.SafeAuthenticationTask();
        }
        catch { }
      }
    }

    private void MyEngineeringMode(object sender, KeyEventArgs e)
    {
      // The shortcut is only active on the Logger page.
      if ((DataContext as BFViewModel).NavigationModel.Mode != NavigationModel.PageMode.Logger)
      {
        return;
      }

      ModifierKeys modifiers = Keyboard.Modifiers;

      // The comparison is exact: Ctrl+Shift+E opens the dialog, but adding Alt or any other
      // modifier does not.
      if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
      {
        if (e.Key == Key.E)
        {
          // The dialog receives the same DataContext and is shown modally, blocking this window
          // until it closes.
          EngineeringMode wind = new EngineeringMode(DataContext)
          {
            Owner = Window.GetWindow(this)
          };
          wind.ShowDialog();
        }
      }
    }
  }
}
