/*
 * A WPF dialog that builds an OperationSelectionModel from its constructor arguments, binds it as
 * DataContext, and offers a job list for the user to pick from. Buttons, keys and double-click end
 * it by setting DialogResult. After ShowDialog returns, the caller reads the model's flags and
 * ProtocolParameters through the three getters.
 */
namespace welsaLix
{
    using System;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Input;
    using welsaLix.Tools;
    using welsaLix.ViewModels;
    using Microsoft.Win32;

    /// <summary>
    /// Interaction logic for ExtendedJobSelection.xaml
    /// </summary>
    public partial class ExtendedJobSelection : Window
    {
        public bool IsUserSelectionRequired()
        {
            return viewmodel.UserSelectionRequired;
        }

        public bool IsUserProvidedFilePathRequired()
        {
            return viewmodel.UserProvidedFilePathRequired;
        }

        public welsaLix.Tools.Parameters.BFProtocolParameters GetJobParameters()
        {
            return viewmodel.ProtocolParameters;
        }

        /// <summary>
        /// The initializer gives the getters a model even before construction finishes; the
        /// constructor replaces it, and only that replacement becomes the DataContext.
        /// </summary>
        OperationSelectionModel viewmodel = new OperationSelectionModel("Identification", null, true);

        public ExtendedJobSelection(string Operation, object dataContext, bool flashOperation)
        {
            InitializeComponent();

            viewmodel = new OperationSelectionModel(Operation, dataContext, flashOperation);
            DataContext = viewmodel;
        }

        private void ListBoxJob_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                // ContextIdle defers focusing until layout has generated the item containers, so
                // ContainerFromIndex can find the selected item. With no selection the index is
                // -1, the lookup yields null, and the handler returns.
                Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ContextIdle, new Action(() =>
                {
                    ListBoxItem item = this.ListBoxJob.ItemContainerGenerator.ContainerFromIndex(this.ListBoxJob.SelectedIndex) as ListBoxItem;
                    if (item == null)
                        return;
                    item.Focus();
                }));
            }
        }

        private void ListBoxJob_KeyUp(object sender, KeyEventArgs e)
        {
            // On a window opened with ShowDialog, setting DialogResult closes it and makes
            // ShowDialog return that value.
            if ((e.Key == Key.Escape) || (e.Key == Key.Back))
            {
                DialogResult = false;
            }
            else if (e.Key == Key.Return)
            {
                DialogResult = true;
            }
        }

        private void btnCheck_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void ListBoxJob_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected leaves the dialog open.
            if (ListBoxJob.SelectedItem == null)
                return;

            DialogResult = true;
        }

        private void btnProgammPartlyError_Click(object sender, RoutedEventArgs e)
        {
            if (this.ChecksumAlert.Visibility == Visibility.Visible)
            {
                this.ChecksumAlert.Visibility = Visibility.Hidden;
            }

            // The alert is hidden either way, but the dialog closes as accepted only when the
            // model needs no further user selection.
            if (!viewmodel.UserSelectionRequired)
            {
                DialogResult = true;
            }
        }

        private void btnClose_Click_1(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
