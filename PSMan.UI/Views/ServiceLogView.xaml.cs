/*
 * Keeps the scroller in step with ServiceLogViewModel.Lines, following the view model through
 * DataContext changes.
 */
using System.Collections.Specialized;
using PSMan.UI.ViewModels;
using System.Windows.Controls;

namespace PSMan.UI.Views;

public partial class ServiceLogView : UserControl
{
    public ServiceLogView()
    {
        InitializeComponent();
        DataContextChanged += (_, e) =>
        {
            // Detaching from the old Lines collection stops a replaced view model's updates from
            // moving this scroller.
            if (e.OldValue is ServiceLogViewModel old) old.Lines.CollectionChanged -= OnLinesChanged;
            SubscribeVm();
        };
    }

    private void SubscribeVm()
    {
        if (DataContext is ServiceLogViewModel vm)
            vm.Lines.CollectionChanged += OnLinesChanged;
    }

    /// <summary>
    /// Other actions, such as Remove or Replace, leave the scroll position unchanged.
    /// </summary>
    private void OnLinesChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        // Auto-scroll to bottom on each new line appended
        if (e.Action == NotifyCollectionChangedAction.Add)
            Scroller.ScrollToEnd();
        else if (e.Action == NotifyCollectionChangedAction.Reset)
            Scroller.ScrollToTop(); // Clear() resets to top
    }
}
