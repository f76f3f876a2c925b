// Stands in for Xceed.Wpf.Toolkit.MessageBox (Extended WPF Toolkit), which no registry here
// serves: the three Show overloads the configurator calls, handed on to System.Windows.MessageBox.
// The style parameter styled the toolkit's own message window; the system box has no style, so
// it is not used.
using System.Windows;

namespace Xceed.Wpf.Toolkit
{
    public static class MessageBox
    {
        public static MessageBoxResult Show(Window owner, string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(owner, messageText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, MessageBoxResult defaultResult, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(messageText, caption, button, icon, defaultResult);
        }

        public static MessageBoxResult Show(string messageText, string caption, MessageBoxButton button, MessageBoxImage icon, Style messageBoxStyle)
        {
            return System.Windows.MessageBox.Show(messageText, caption, button, icon);
        }
    }
}
