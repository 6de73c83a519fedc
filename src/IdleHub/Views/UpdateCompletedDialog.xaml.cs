/*
 * Modal window showing the given version that closes with a true result when its view model raises
 * ContinueRequested.
 */
using System.Windows;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class UpdateCompletedDialog : Window
{
    public UpdateCompletedDialog(string version)
    {
        ViewModel = new UpdateCompletedDialogViewModel(version);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.ContinueRequested += (_, _) => DialogResult = true;
    }

    public UpdateCompletedDialogViewModel ViewModel { get; }
}
