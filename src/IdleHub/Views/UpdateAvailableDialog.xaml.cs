/*
 * Update prompt whose view model is built from the manifest. The update-now and later events close
 * the dialog with true and false, and ShowDialog returns that result to the caller.
 */
using System.Windows;
using IdleHub.Services.Update;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class UpdateAvailableDialog : Window
{
    public UpdateAvailableDialog(UpdateManifestDto manifest)
    {
        ViewModel = new UpdateAvailableDialogViewModel(manifest);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.UpdateNowRequested += (_, _) => DialogResult = true;
        ViewModel.LaterRequested += (_, _) => DialogResult = false;
    }

    public UpdateAvailableDialogViewModel ViewModel { get; }
}
