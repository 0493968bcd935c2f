namespace welsaLix.Emulator
{
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;

    /// <summary>
    /// Interaction logic for AsciiValueCtrl.xaml
    /// </summary>
    public sealed partial class AsciiValueCtrl : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="AsciiValueCtrl"/> class.
        /// </summary>
        public AsciiValueCtrl()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Executed handler for a routed command; focus is set through the document's value, not
        /// through a control here.
        /// </summary>
        private void ExecuteSetFocus(object sender, ExecutedRoutedEventArgs e)
        {
            // Does nothing when DataContext is null or not an AsciiDocument.
            if (this.DataContext is AsciiDocument ctx)
            {
                ctx.Value.SetFocus();
            }
        }
    }
}
