/*
 * Modal window that builds its view model from the account email. It closes with a true result
 * when the view model raises Accepted, and without one when Escape is pressed.
 */
using System.Windows;
using System.Windows.Input;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class ClaimLegacyDataDialog : Window
{
    public ClaimLegacyDataDialog(string accountEmail)
    {
        ViewModel = new ClaimLegacyDataDialogViewModel(accountEmail);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.Accepted += (_, _) => DialogResult = true;
        KeyDown += OnKeyDown;
    }

    public ClaimLegacyDataDialogViewModel ViewModel { get; }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            Close();
        }
    }
}
