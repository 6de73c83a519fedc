/*
 * Modal window that passes null to its view model constructor and closes with a true result when
 * the view model raises DismissRequested.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class UpdateManualFallbackDialog : Window
{
    public UpdateManualFallbackDialog()
    {
        ViewModel = new UpdateManualFallbackDialogViewModel(null);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.DismissRequested += (_, _) => DialogResult = true;
    }

    public UpdateManualFallbackDialogViewModel ViewModel { get; }
}
