// Stand-in for Extended.Wpf.Toolkit's MessageBox (not served): shows the standard WPF message box over the owner window.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult)
        {
            return owner != null
                ? System.Windows.MessageBox.Show(owner, messageText, caption ?? string.Empty, button, icon, defaultResult)
                : System.Windows.MessageBox.Show(messageText, caption ?? string.Empty, button, icon, defaultResult);
        }
    }
}
