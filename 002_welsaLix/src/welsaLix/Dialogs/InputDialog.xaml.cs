using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace welsaLix.Dialogs
{
  /// <summary>
  /// Interaction logic for InputDialog.xaml
  /// </summary>
  public partial class InputDialog : Window, INotifyPropertyChanged
  {
    // Declare an event
    public event PropertyChangedEventHandler PropertyChanged;

    // Declare an event handler
    protected void OnPropertyChanged(string name)
    {
        // Copying to a local first means a subscriber removed between the null check and the call
        // cannot cause a null invocation.
        PropertyChangedEventHandler handler = PropertyChanged;
        if (handler != null)
            handler(this, new PropertyChangedEventArgs(name));
    }
    private bool _isOkEnabled = true;

    public bool IsOkEnabled
    {
        get { return _isOkEnabled; }
        // Setting this raises no PropertyChanged; only tbAnswer_TextChanged announces the new
        // value to the binding.
        private set { _isOkEnabled = value; }
    }

    private int _expectedAnswerSize = -1;

    public InputDialog()
    {
      InitializeComponent();
    }

    protected void InitializeInputDialog(string question, string defaultAnswer = "", int maxAnswerSize = -1, int expectedAnswerSize = -1)
    {            
      // The window should be shown over the main window. Set the owner to the main window
      Window wnd = Application.Current.MainWindow;
      this.Owner = wnd;

      tbQuestion.Text = question;
      tbAnswer.Text = defaultAnswer;

      _expectedAnswerSize = expectedAnswerSize;

      // Zero or negative leaves the TextBox's own MaxLength in place.
      if (maxAnswerSize > 0)
        tbAnswer.MaxLength = maxAnswerSize;

      // This runs after the text is assigned above, so a TextChanged raised by that assignment
      // cannot overwrite this disabled state.
      if (_expectedAnswerSize != -1)
      {
        // Start with the OK button disabled
        IsOkEnabled = false;
      }
    }

    private void btnDialogOk_Click(object sender, RoutedEventArgs e)
    {
      DialogResult = true;
    }

    /// <summary>
    /// Runs once the window has been drawn, so focus and selection land on a visible box.
    /// </summary>
    private void Window_ContentRendered(object sender, EventArgs e)
    {
      // Select the answer text and focus on textbox
      tbAnswer.SelectAll();
      tbAnswer.Focus();
    }

    private void tbAnswer_TextChanged(object sender, TextChangedEventArgs e)
    {
      // -1 means no length rule, so any text enables OK. With expectedAnswerSize 8, OK is enabled
      // only at exactly 8 characters.
      if (_expectedAnswerSize == -1)
      {
        IsOkEnabled = true;
      }
      else if(_expectedAnswerSize == tbAnswer.Text.Length)
      {
        IsOkEnabled = true;
      }
      else
      {
        IsOkEnabled = false;
      }
      OnPropertyChanged("IsOkEnabled");
    }

    // Show input dialog with specific question and a defautl answer
    public static string Show(string question, string defaultAnswer = "", int maxAnswerSize = -1, int expectedAnswerSize = -1)
    {
      InputDialog dlg = new InputDialog();
      dlg.InitializeInputDialog(question, defaultAnswer, maxAnswerSize, expectedAnswerSize);
      dlg.ShowDialog();
      // Returns the box text however the dialog closed; DialogResult is not checked.
      return (dlg.tbAnswer.Text);   // Return the result
    }
  }
}
