/*
 * Modal yes/no dialog where confirming sets DialogResult to true and cancelling sets it to false,
 * which also closes it.
 */
using System.Windows;

namespace IdleHub.Views.Auth;

public partial class TakeoverConfirmationDialog : Window
{
    public TakeoverConfirmationDialog()
    {
        InitializeComponent();
    }

    private void OnCancelClick(object sender, RoutedEventArgs e) => DialogResult = false;
    private void OnConfirmClick(object sender, RoutedEventArgs e) => DialogResult = true;
}
