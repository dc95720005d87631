using System.Windows;
using PSMan.UI.ViewModels;
using System.Windows.Controls;

namespace PSMan.UI.Views;

public partial class VariablesView : UserControl
{
    public VariablesView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Without a VariablesViewModel as DataContext, the typed value goes nowhere.
    /// </summary>
    private void SecretValueBox_PasswordChanged(object sender, RoutedEventArgs e)
    {
        // Keep the view model in sync with the password box
        if (DataContext is VariablesViewModel vm)
            vm.EditValue = SecretValueBox.Password;
    }
}
