/*
 * Settings user control with no code-behind logic beyond loading its XAML.
 */
using System.Windows.Controls;

namespace PSMan.UI.Views;

public partial class SettingsView : UserControl
{
    public SettingsView()
    {
        InitializeComponent();
    }
}
