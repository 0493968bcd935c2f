/*
 * Maps one page mode onto a set of visibility and enablement flags that a WPF view binds to
 * through INotifyPropertyChanged. Setting Mode stores the value, recomputes six stored button and
 * panel flags in a switch, then raises PropertyChanged for every mode-dependent property, so the
 * bindings re-read them together. The computed properties read _pageMode when they are read. The
 * stored flags have private setters that raise nothing, so their change notice comes only from
 * that batch. A few properties (logger connection, emulator A2L selection, emulator progress text,
 * database readiness) do not depend on mode and notify on their own when set.
 */
using System.ComponentModel;

namespace welsaLix.ViewModels
{
  //--------------------------------------------------------------------------------
  /// <summary>
  /// Page visibility requested from UI
  /// </summary>
  public class NavigationModel : INotifyPropertyChanged
  {
    #region | Definitions |

    /// <summary>
    /// Members take implicit numbers from Idle = 0, so inserting one anywhere but the end shifts
    /// every later number. Logger is an alias, not a new state.
    /// </summary>
    public enum PageMode       // This index cannot change without breaking API.  New states can be added at the end.
    {
      Idle,             // 0
      Programming,
      ActiveProgramming,
      Diagnostic,
      ActiveDiagnostic,
      Datalogging,      // 5
      Emulator,
      Viewer,
      FirmwareUpdate,
      ActiveAuthentication,   // waiting for the licence and the database (App's first page)
      /// <summary>
      /// Logger has the same value 5 as Datalogging, so the switch and every comparison treat the
      /// two names as one mode.
      /// </summary>
      Logger = Datalogging
    }

    #endregion

    #region | Constructor |

    /// <summary>
    /// _pageMode starts at its default Idle (0) and every stored flag starts false, which matches
    /// the Idle case. No notification is raised until Mode is first set.
    /// </summary>
    public NavigationModel()
    { }

    #endregion

    #region | Event Handling |

    // Declare an event
    public event PropertyChangedEventHandler PropertyChanged;

    // Declare an event handler
    protected void OnPropertyChanged(string name)
    {
      // Copying the delegate into a local before the null check means a handler removed between
      // the check and the call cannot make the invocation hit null.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    #endregion

    /// <summary>
    /// Written only by the Mode setter; the computed properties below read it directly.
    /// </summary>
    private PageMode _pageMode; 

    public PageMode Mode
    {
      get { return _pageMode; }
      // There is no comparison with the old value, so assigning the current mode again still
      // recomputes the flags and raises every notification.
      set { _pageMode = value; SetUiElementVisibilityChange(); }
    }

    /// <summary>
    /// The names passed to OnPropertyChanged must match the property names exactly, or the bindings
    /// will not refresh.
    /// </summary>
    private void SetUiElementVisibilityChange()
    {
      switch (_pageMode)
      {
        case PageMode.Idle:   // Index is zero to be the default state
        // ActiveAuthentication hides the same six stored elements as Idle, but the computed
        // properties differ: here IsIdleLogoVisible is false and IsProtocolControlVisible is true.
        case PageMode.ActiveAuthentication:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = false;
          IsProgressBarVisible = false;
          IsProgressValueVisible = false;
          break;
        case PageMode.Programming:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = true;
          IsTextBoxVisible = true;
          IsProgressBarVisible = true;
          IsProgressValueVisible = false;
          break;
        // Compared with Programming, the help button is hidden and the progress value text is
        // shown.
        case PageMode.ActiveProgramming:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = true;
          IsProgressBarVisible = true;
          IsProgressValueVisible = true;
          break;
        case PageMode.Diagnostic:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = true;
          IsProgressBarVisible = true;
          IsProgressValueVisible = false;
          break;
        // Same stored flags as Diagnostic; the two modes differ only through computed properties
        // such as IsDiagButtonsVisible and IsMainControlEnabled.
        case PageMode.ActiveDiagnostic:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = true;
          IsProgressBarVisible = true;
          IsProgressValueVisible = false;
          break;
        case PageMode.Datalogging:
          IsLoggerButtonVisible = true;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = false;
          IsProgressBarVisible = false;
          IsProgressValueVisible = false;
          break;
        case PageMode.Emulator:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = false;
          IsProgressBarVisible = false;
          IsProgressValueVisible = false;
          break;
        case PageMode.Viewer:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = true;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = false;
          IsProgressBarVisible = false;
          IsProgressValueVisible = false;
          break;
        case PageMode.FirmwareUpdate:
          IsLoggerButtonVisible = false;
          IsOpenFileButtonVisible = false;
          IsHelpButtonVisible = false;
          IsTextBoxVisible = false;
          IsProgressBarVisible = true;
          IsProgressValueVisible = false;
          break;
        default:
          // _pageMode is already assigned when this throws, for example for an int cast past the
          // last member. The getter then returns that value, the stored flags keep their previous
          // values, and no notification is raised.
          throw new System.Exception("Unexpected page mode");
      }
      // Computed properties are raised first, then the stored flags. Each one is raised whether or
      // not its value changed.
      OnPropertyChanged("IsIdleLogoVisible");
      OnPropertyChanged("IsProtocolControlVisible");
      OnPropertyChanged("IsMainControlEnabled");
      OnPropertyChanged("IsFlashButtonsVisible");
      OnPropertyChanged("IsFlashControlVisible");
      OnPropertyChanged("IsDiagButtonsVisible");
      OnPropertyChanged("IsDiagnosticControlVisible");
      OnPropertyChanged("IsLoggerButtonVisible");
      OnPropertyChanged("IsLoggerControlVisible");
      OnPropertyChanged("IsEmulatorControlVisible");
      OnPropertyChanged("IsLogReviewControlVisible");
      OnPropertyChanged("IsControlUnitInfoVisible");
      OnPropertyChanged("IsFirmwareUpdateInfoVisible");
      OnPropertyChanged("IsOpenFileButtonVisible");
      OnPropertyChanged("IsHelpButtonVisible");
      OnPropertyChanged("IsTextBoxVisible");
      OnPropertyChanged("IsProgressBarVisible");
      OnPropertyChanged("IsProgressValueVisible");
    }

    // Derived state values
    public bool IsIdleLogoVisible
    { get { if (_pageMode == PageMode.Idle) return true; return false; } }

    /// <summary>
    /// True for every mode except Idle and FirmwareUpdate, so ActiveAuthentication also shows the
    /// protocol control.
    /// </summary>
    public bool IsProtocolControlVisible
    { get { if ((_pageMode != PageMode.Idle) && (_pageMode != PageMode.FirmwareUpdate)) return true; return false; } }
    
    /// <summary>
    /// False only in ActiveProgramming, ActiveDiagnostic and FirmwareUpdate, so the main controls
    /// are disabled while one of those runs.
    /// </summary>
    public bool IsMainControlEnabled
    { get { if ((_pageMode != PageMode.ActiveProgramming) && (_pageMode != PageMode.ActiveDiagnostic) && (_pageMode != PageMode.FirmwareUpdate)) return true; return false; } }

    public bool IsFlashButtonsVisible
    { get { if (_pageMode == PageMode.Programming) return true; return false; } }

    /// <summary>
    /// Covers both Programming and ActiveProgramming, while IsFlashButtonsVisible covers only
    /// Programming, so the buttons disappear when the mode switches to ActiveProgramming but the
    /// control stays.
    /// </summary>
    public bool IsFlashControlVisible
    { get { if ((_pageMode == PageMode.Programming) || (_pageMode == PageMode.ActiveProgramming)) return true; return false; } }

    public bool IsDiagButtonsVisible
    { get { if (_pageMode == PageMode.Diagnostic) return true; return false; } }

    /// <summary>
    /// Same pairing as the flash properties: the control spans both diagnostic modes, the buttons
    /// only Diagnostic.
    /// </summary>
    public bool IsDiagnosticControlVisible
    { get { if ((_pageMode == PageMode.Diagnostic) || (_pageMode == PageMode.ActiveDiagnostic)) return true; return false; } }
    
    public bool IsLoggerControlVisible
    { get { if (_pageMode == PageMode.Datalogging) return true; return false; } }

    public bool IsEmulatorControlVisible
    { get { if (_pageMode == PageMode.Emulator) return true; return false; } }

    public bool IsLogReviewControlVisible
    { get { if (_pageMode == PageMode.Viewer) return true; return false; } }

    /// <summary>
    /// Hidden only in Viewer and Emulator, so Idle and ActiveAuthentication count as visible.
    /// </summary>
    public bool IsControlUnitInfoVisible
    { get { if ((_pageMode != PageMode.Viewer) && (_pageMode != PageMode.Emulator)) return true; return false; } }

    public bool IsFirmwareUpdateInfoVisible
    { get { if (_pageMode == PageMode.FirmwareUpdate) return true; return false; } }

    /// <summary>
    /// Starts true and is not touched by mode changes.
    /// </summary>
    private bool _isLoggerDisconnected = true;

    // Visibility toggling based on animation aspect
    private bool _isLoggerButtonVisible;          // Logger conn/datalog button main view

    public bool IsLoggerButtonVisible
    {
      get { return _isLoggerButtonVisible; }
      // The private setter raises nothing; the new value is announced only at the end of
      // SetUiElementVisibilityChange.
      private set
      { _isLoggerButtonVisible = value; }
    }

    private bool _isOpenFileButtonVisible;       // Load File button

    public bool IsOpenFileButtonVisible
    {
      get { return _isOpenFileButtonVisible; }
      private set
      { _isOpenFileButtonVisible = value; }
    }

    private bool _isHelpButtonVisible;          // Show Help button

    public bool IsHelpButtonVisible
    {
      get { return _isHelpButtonVisible; }
      private set
      { _isHelpButtonVisible = value; }
    }

    private bool _isProgressBarVisible;     // Show progress bar

    public bool IsProgressBarVisible
    {
      get { return _isProgressBarVisible; }
      private set
      { _isProgressBarVisible = value; }
    }

    private bool _isProgressValueVisible;   // Show actual progress value text

    public bool IsProgressValueVisible
    {
      get { return _isProgressValueVisible; }
      private set
      { _isProgressValueVisible = value; }
    }

    private bool _isTextBoxVisible;         // Diag result text or progress line text.

    public bool IsTextBoxVisible
    {
      get { return _isTextBoxVisible; }
      private set
      { _isTextBoxVisible = value; }
    }

    /// <summary>
    /// Set from outside, independent of Mode, and raises its own notification at once.
    /// </summary>
    public bool IsLoggerDisconnected
    {
      get { return _isLoggerDisconnected; }
      set
      {
        _isLoggerDisconnected = value;
        OnPropertyChanged("IsLoggerDisconnected");
      }
    }

    /// <summary>
    /// Starts true; like IsLoggerDisconnected, it changes only through its public setter.
    /// </summary>
    private bool _isEmulatorA2lSelectable = true;

    public bool IsEmulatorA2lSelectable
    {
      get { return _isEmulatorA2lSelectable; }

      set
      {
        _isEmulatorA2lSelectable = value;
        OnPropertyChanged("IsEmulatorA2lSelectable");
      }
    }

    private string _emulatorOperationProgressString;

    public string EmulatorOperationProgressString
    {
      get { return _emulatorOperationProgressString; }

      set
      {
        _emulatorOperationProgressString = value;
        OnPropertyChanged("EmulatorOperationProgressString");
      }
    }

    /// <summary>
    /// Defaults to false and changes only through its setter, which notifies at once.
    /// </summary>
    private bool _isDatabaseReady;

    public bool IsDatabaseReady
    {
      get { return _isDatabaseReady; }

      set
      {
        _isDatabaseReady = value;
        OnPropertyChanged("IsDatabaseReady");
      }
    }
  }
}
