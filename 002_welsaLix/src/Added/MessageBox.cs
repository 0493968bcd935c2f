using System.Windows;
using welsaLix.Tools.Interaction;

namespace welsaLix.Dialogs
{
    /// <summary>
    /// The program's message box: one call per kind of message, owned by the main window (Parent.DialogOwner).
    /// Information and Error: OK. Warning: Yes / No (Yes acts: refresh the licence, get the update).
    /// Question and the ignition prompts (KeyOn / KeyOff): OK / Cancel.
    /// </summary>
    public static class MessageBox
    {
        public enum MessageBoxType
        {
            Information,
            Warning,
            Question,
            Error,
            KeyOn,
            KeyOff
        }

        public static MessageBoxResult Show(string text, MessageBoxType type)
        {
            MessageBoxButton button = MessageBoxButton.OK;
            MessageBoxImage image = MessageBoxImage.Information;

            switch (type)
            {
                case MessageBoxType.Warning:
                    button = MessageBoxButton.YesNo;
                    image = MessageBoxImage.Warning;
                    break;
                case MessageBoxType.Question:
                    button = MessageBoxButton.OKCancel;
                    image = MessageBoxImage.Question;
                    break;
                case MessageBoxType.Error:
                    image = MessageBoxImage.Error;
                    break;
                case MessageBoxType.KeyOn:
                case MessageBoxType.KeyOff:
                    button = MessageBoxButton.OKCancel;
                    image = MessageBoxImage.Exclamation;
                    break;
            }

            if (Parent.DialogOwner != null)
            {
                return System.Windows.MessageBox.Show(Parent.DialogOwner, text, Parent.messageBoxTitle, button, image);
            }

            return System.Windows.MessageBox.Show(text, Parent.messageBoxTitle, button, image);
        }
    }
}
