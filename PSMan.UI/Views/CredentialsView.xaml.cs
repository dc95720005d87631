/*
 * Bridges the password box and CredentialsViewModel: typed passwords are copied into EditPassword,
 * and the box is cleared whenever IsEditing or ChangePassword changes on the view model.
 */
using System.ComponentModel;
using PSMan.UI.ViewModels;
using System.Windows.Controls;

namespace PSMan.UI.Views;

public partial class CredentialsView : UserControl
{
    public CredentialsView()
    {
        InitializeComponent();
        // Each DataContext change leaves the old view model and subscribes the newly assigned one.
        DataContextChanged += (_, e) =>
        {
            // Unhooking the old view model first stops a replaced one from still clearing this
            // view's box.
            if (e.OldValue is CredentialsViewModel old) old.PropertyChanged -= OnVmPropertyChanged;
            SubscribeToVm();
        };
    }

    private void SubscribeToVm()
    {
        if (DataContext is CredentialsViewModel vm)
            vm.PropertyChanged += OnVmPropertyChanged;
    }

    private void OnVmPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CredentialsViewModel.IsEditing)
            || e.PropertyName == nameof(CredentialsViewModel.ChangePassword))
        {
            PasswordInput.Clear();
        }
    }

    /// <summary>
    /// Needed because a WPF PasswordBox's Password property can't be data-bound.
    /// </summary>
    private void PasswordInput_PasswordChanged(object sender, System.Windows.RoutedEventArgs e)
    {
        if (DataContext is CredentialsViewModel vm)
            vm.EditPassword = PasswordInput.Password;
    }
}
