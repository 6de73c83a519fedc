/*
 * Confirmation dialog for deleting an account profile: Delete closes it with true and Cancel with
 * false, telling ShowDialog's caller whether deletion was confirmed.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class DeleteAccountDialog : Window
{
    public DeleteAccountDialog(AccountProfileItemViewModel account)
    {
        InitializeComponent();
        // Bindings update when the DataContext is assigned after the markup has loaded.
        DataContext = new DeleteAccountConfirmationViewModel(account);
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnDeleteClick(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
    }
}
