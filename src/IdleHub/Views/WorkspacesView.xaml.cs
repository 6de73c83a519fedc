/*
 * Workspace list where each row's menu button opens its context menu on left click. The Edit,
 * Update with current, Duplicate and Delete items pass that row's preset to the matching command
 * on the bound WorkspacesViewModel.
 */
using System.Windows;
using System.Windows.Controls;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class WorkspacesView : UserControl
{
    public WorkspacesView()
    {
        InitializeComponent();
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is Button button && button.ContextMenu is not null)
        {
            // The row's DataContext is copied onto the menu before it opens, since a ContextMenu
            // lives in its own tree; the handlers below read the preset back from each item.
            button.ContextMenu.DataContext = button.DataContext;
            button.ContextMenu.PlacementTarget = button;
            button.ContextMenu.IsOpen = true;
        }
    }

    private void OnEditClick(object sender, RoutedEventArgs e)
    {
        // Does nothing unless the item is bound to a preset, the view is bound to
        // WorkspacesViewModel and the command's CanExecute accepts that preset.
        if (sender is MenuItem item && item.DataContext is WorkspacePresetItemViewModel workspace && DataContext is WorkspacesViewModel viewModel && viewModel.RequestEditCommand.CanExecute(workspace))
        {
            viewModel.RequestEditCommand.Execute(workspace);
        }
    }

    private void OnUpdateWithCurrentClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.DataContext is WorkspacePresetItemViewModel workspace && DataContext is WorkspacesViewModel viewModel && viewModel.RequestUpdateWithCurrentCommand.CanExecute(workspace))
        {
            viewModel.RequestUpdateWithCurrentCommand.Execute(workspace);
        }
    }

    private void OnDuplicateClick(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem item && item.DataContext is WorkspacePresetItemViewModel workspace && DataContext is WorkspacesViewModel viewModel && viewModel.DuplicateCommand.CanExecute(workspace))
        {
            viewModel.DuplicateCommand.Execute(workspace);
        }
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        // The same guard as the other items applies, so a disabled delete command makes the click
        // a no-op.
        if (sender is MenuItem item && item.DataContext is WorkspacePresetItemViewModel workspace && DataContext is WorkspacesViewModel viewModel && viewModel.RequestDeleteCommand.CanExecute(workspace))
        {
            viewModel.RequestDeleteCommand.Execute(workspace);
        }
    }
}
