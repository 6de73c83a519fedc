/*
 * Modal notice that builds its own view model and closes with a true result when Continued is
 * raised; closing it any other way makes ShowDialog return false.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class PrivacyNoticeDialog : Window
{
    public PrivacyNoticeDialog()
    {
        ViewModel = new PrivacyNoticeDialogViewModel();
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.Continued += OnContinued;
    }

    public PrivacyNoticeDialogViewModel ViewModel { get; }

    private void OnContinued(object? sender, EventArgs e)
    {
        DialogResult = true;
    }
}
