/*
 * Performance drawer where a row's menu button opens its context menu on left click. The menu's
 * open and reload items then run the bound PerformanceViewModel's commands with the session that
 * row is bound to.
 */
using System.Windows;
using System.Windows.Controls;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class PerformanceDrawerView : UserControl
{
    public PerformanceDrawerView()
    {
        InitializeComponent();
    }

    private void OnSessionMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            // A ContextMenu sits outside the row's visual tree and does not inherit its
            // DataContext, so the session is copied to it before opening.
            button.ContextMenu.DataContext = button.DataContext;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnOpenSessionClick(object sender, RoutedEventArgs e)
    {
        // Returns quietly if the drawer is not bound to a PerformanceViewModel or the clicked item
        // carries no session.
        if (DataContext is not PerformanceViewModel viewModel
            || sender is not FrameworkElement element
            || element.DataContext is not PerformanceSessionViewModel session)
        {
            return;
        }

        // CanExecute is checked first because calling Execute directly would bypass the command's
        // enablement.
        if (viewModel.OpenSessionCommand.CanExecute(session))
        {
            viewModel.OpenSessionCommand.Execute(session);
        }
    }

    private void OnReloadSessionClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not PerformanceViewModel viewModel
            || sender is not FrameworkElement element
            || element.DataContext is not PerformanceSessionViewModel session)
        {
            return;
        }

        if (viewModel.ReloadSessionCommand.CanExecute(session))
        {
            viewModel.ReloadSessionCommand.Execute(session);
        }
    }
}
