/*
 * Lets the user pick one account profile from a list, exposing the choice through SelectedAccount.
 */
using System.Collections.Generic;
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class ChooseAccountDialog : Window
{
    public ChooseAccountDialog(IReadOnlyList<AccountProfileItemViewModel> accounts)
    {
        InitializeComponent();
        AccountsList.ItemsSource = accounts;
        AccountsList.DisplayMemberPath = "Name";
        // Preselects the first entry.
        AccountsList.SelectedIndex = 0;
    }

    public AccountProfileItemViewModel? SelectedAccount => AccountsList.SelectedItem as AccountProfileItemViewModel;

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private void OnOpenClick(object sender, RoutedEventArgs e)
    {
        // While nothing is selected, Open leaves the dialog open instead of returning true with a
        // null account.
        if (SelectedAccount is not null)
            DialogResult = true;
    }
}
