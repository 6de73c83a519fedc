/*
 * Edits an account's name and URL through a view model seeded with the current values; it closes
 * with true on Accepted and with false on cancel.
 */
using System;
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class EditAccountDialog : Window
{
    public EditAccountDialog(string currentName, string currentUrl)
    {
        ViewModel = new EditAccountDialogViewModel(currentName, currentUrl);
        DataContext = ViewModel;
        InitializeComponent();
        ViewModel.Accepted += OnAccepted;
    }

    public EditAccountDialogViewModel ViewModel { get; }

    private void OnAccepted(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
