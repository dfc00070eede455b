// Stand-in for the MahApps.Metro members that the helper (002) uses, so that it builds where the
// real package is not served: a plain window with right-hand window commands, and message dialogs
// shown as a plain message box.
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://metro.mahapps.com/winfx/xaml/controls", "MahApps.Metro.Controls")]

namespace MahApps.Metro.Controls
{
    public class MetroWindow : Window
    {
        public WindowCommands RightWindowCommands { get; set; }
    }

    public class WindowCommands : ItemsControl
    {
    }
}

namespace MahApps.Metro.Controls.Dialogs
{
    public static class DialogManager
    {
        public static Task ShowMessageAsync(this MetroWindow window, string title, string message)
        {
            MessageBox.Show(window, message, title);
            return Task.FromResult(0);
        }
    }
}
