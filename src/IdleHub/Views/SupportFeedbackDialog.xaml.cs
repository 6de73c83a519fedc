/*
 * Feedback dialog whose view model is built from the session service. A close request from the
 * view model ends it with true, and the cancel button ends it with false.
 */
using System.Windows;
using IdleHub.Services.Auth;
using IdleHub.ViewModels;

namespace IdleHub.Views;

public partial class SupportFeedbackDialog : Window
{
    public SupportFeedbackDialog(AuthSessionService authSession)
    {
        ViewModel = new SupportFeedbackDialogViewModel(authSession);
        DataContext = ViewModel;
        InitializeComponent();
        // Focus is set after InitializeComponent, because the named text box field is assigned
        // only while the XAML loads.
        NameTextBox.Focus();

        ViewModel.CloseRequested += OnCloseRequested;
    }

    public SupportFeedbackDialogViewModel ViewModel { get; }

    private void OnCloseRequested(object? sender, EventArgs e)
    {
        DialogResult = true;
    }

    private void OnCancelClick(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
