/*
 * Sign-up window built around an injected view model. It re-raises the view model's login and
 * registration events with the window as sender, and copies PasswordBox text into the view model.
 */
using System.Windows;
using System.Windows.Controls;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class CreateAccountWindow : Window
{
    public CreateAccountWindow(CreateAccountViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        viewModel.LoginRequested += (_, _) => LoginRequested?.Invoke(this, EventArgs.Empty);
        viewModel.RegisteredSuccessfully += (_, e) =>
            RegisteredSuccessfully?.Invoke(this, e);
    }

    public CreateAccountViewModel ViewModel { get; }

    public event EventHandler? LoginRequested;
    public event EventHandler<RegisteredEventArgs>? RegisteredSuccessfully;

    /// <summary>
    /// PasswordBox.Password cannot be data-bound, so these XAML change handlers push every edit
    /// into the view model by hand.
    /// </summary>
    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.Password = ((PasswordBox)sender).Password;
    }

    private void OnConfirmPasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.ConfirmPassword = ((PasswordBox)sender).Password;
    }
}
