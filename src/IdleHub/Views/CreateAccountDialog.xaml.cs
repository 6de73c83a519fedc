/*
 * Collects new-account details through a view model seeded with the group options and an optional
 * preselected group id; Accepted closes it with true and Cancel with false.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class CreateAccountDialog : Window
{
    public CreateAccountDialog(IEnumerable<AccountGroupOption> availableGroups, string? initialGroupId = null)
    {
        ViewModel = new CreateAccountDialogViewModel(availableGroups, initialGroupId);
        DataContext = ViewModel;
        // The view model is assigned before InitializeComponent so bindings find it when the
        // markup loads.
        InitializeComponent();
        ViewModel.Accepted += OnAccepted;
    }

    public CreateAccountDialogViewModel ViewModel { get; }

    private void OnAccepted(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
