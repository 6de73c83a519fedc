/*
 * Dialog for adding a game that closes with true when its view model raises Accepted and with
 * false on cancel.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class AddGameDialog : Window
{
    public AddGameDialogViewModel ViewModel { get; } = new();

    public AddGameDialog()
    {
        // Set before InitializeComponent so XAML bindings resolve as soon as the markup loads.
        DataContext = ViewModel;
        InitializeComponent();
        ViewModel.Accepted += (_, _) => DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
