/*
 * Workspace editor that hands the id, name, layout, slot-to-account map and account options
 * straight to its view model. Accepted closes it with a true result, and the cancel button closes
 * it with false.
 */
using System.Windows;
using IdleHub.Models;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class WorkspaceDialog : Window
{
    public WorkspaceDialog(string workspaceId, string initialName, WorkspaceLayoutMode initialLayout, IReadOnlyDictionary<int, string> initialSlotAccountIds, IReadOnlyList<WorkspaceAccountOption> availableAccounts)
    {
        ViewModel = new WorkspaceDialogViewModel(workspaceId, initialName, initialLayout, initialSlotAccountIds, availableAccounts);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.Accepted += OnAccepted;
    }

    public WorkspaceDialogViewModel ViewModel { get; }

    private void OnAccepted(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    /// <summary>
    /// Setting DialogResult on a modal window closes it, so no Close call is needed.
    /// </summary>
    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
