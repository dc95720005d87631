/*
 * On load, the window hooks the view model's ConnectionLog so the log scroller follows new
 * entries, then starts the connect command.
 */
using System.Collections.Specialized;
using System.Windows;
using PSMan.UI.ViewModels;

namespace PSMan.UI;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (DataContext is MainViewModel vm)
        {
            vm.ConnectionLog.CollectionChanged += OnConnectionLogChanged;
            // The connect task is discarded, so the Loaded handler returns without waiting for the
            // connection attempt.
            _ = vm.ConnectCommand.ExecuteAsync(null);
        }
    }

    private void OnConnectionLogChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        if (e.Action == NotifyCollectionChangedAction.Add)
            LogScrollViewer.ScrollToBottom();
    }
}
