/*
 * Log viewer user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace PSMan.UI.Views;

public partial class LogViewerView : UserControl
{
    public LogViewerView()
    {
        InitializeComponent();
    }
}
