using System.ComponentModel;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Forms;
using welsaLix.Database;
using welsaLix.Tools;
using welsaLixChartLib;

namespace welsaLix.ViewModels
{
  //--------------------------------------------------------------------------------
  /// <summary>
  /// Displayed values in the UI
  /// </summary>
  public class UserModel : INotifyPropertyChanged
  {
    // Declare an event
    public event PropertyChangedEventHandler PropertyChanged;

    // Declare an event handler
    protected void OnPropertyChanged(string name)
    {
      // Copying to a local first means a subscriber removed between the check and the call cannot
      // cause a null invocation.
      PropertyChangedEventHandler handler = PropertyChanged;
      if (handler != null)
      {
        handler(this, new PropertyChangedEventArgs(name));
      }
    }

    private bool _isProtocolSelected;    // Protocol is to be displayed

    public bool IsProtocolSelected
    {
      get { return _isProtocolSelected; }
      set
      {
        _isProtocolSelected = value;
        OnPropertyChanged("IsProtocolSelected");
      }
    }

    private string _selectedFlashFilePath;  // Complete path to flash file

    public string SelectedFlashFilePath
    {
      get { return _selectedFlashFilePath; }
      set
      {
        _selectedFlashFilePath = value;
        OnPropertyChanged("SelectedFlashFilePath");
      }
    }

    /// <summary>
    /// View the filenames as they change
    /// </summary>
    public string SelectedViewerFileName
    {
      // Joins both names when a compare file is set. For example, "C:\logs\run1.csv" and
      // "D:\run2.csv" give "run1 / run2". A null viewer path gives null for that part, and
      // concatenation turns null into an empty string.
      get
      {
        if (_selectedViewerCompareFilePath != null)
          return (Path.GetFileNameWithoutExtension(_selectedViewerFilePath) + " / " + Path.GetFileNameWithoutExtension(_selectedViewerCompareFilePath));
        else
          return (Path.GetFileNameWithoutExtension(_selectedViewerFilePath));
      }
    }

    private string _selectedViewerFilePath;  // Complete path to currently displayed log (with chart)

    public string SelectedViewerFilePath
    {
      get { return _selectedViewerFilePath; }
      // Also notifies SelectedViewerFileName, because that name is derived from this path.
      set
      { _selectedViewerFilePath = value; OnPropertyChanged("SelectedViewerFilePath"); OnPropertyChanged("SelectedViewerFileName"); }
    }

    private string _selectedViewerCompareFilePath;  // Complete path to currently displayed log (with chart)

    public string SelectedViewerCompareFilePath
    {
      get { return _selectedViewerCompareFilePath; }
      // Also notifies SelectedViewerFileName, because the compare path changes the combined name.
      set
      { _selectedViewerCompareFilePath = value; OnPropertyChanged("SelectedViewerCompareFilePath"); OnPropertyChanged("SelectedViewerFileName"); }
    }

    private bool _allowPrivateBeta;

    /// <summary>
    /// Raises no PropertyChanged, so a bound view does not see later changes.
    /// </summary>
    public bool AllowPrivateBeta
    {
      get { return _allowPrivateBeta; }
      set { _allowPrivateBeta = value; }
    }

    byte[] _middleware;   // Middleware file data from the server.

    /// <summary>
    /// Stores the array reference as given and raises no PropertyChanged.
    /// </summary>
    public byte[] Middleware
    {
      get { return _middleware; }
      set { _middleware = value; }
    }
  }
}
