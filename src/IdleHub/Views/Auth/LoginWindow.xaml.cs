/*
 * Hosts the login view model and relays its create-account and success events outward. When the
 * view model asks for a takeover, the window shows a modal confirmation before running it. Each
 * change in the PasswordBox is copied into the view model. Enter moves focus from the email box to
 * the password box, and from there submits through the login command. The view model is disposed
 * when the window closes.
 */
using System.Windows;
using IdleHub.ViewModels.Auth;
using Keyboard = System.Windows.Input.Keyboard;
using System.Windows.Input;

namespace IdleHub.Views.Auth;

public partial class LoginWindow : Window
{
    public LoginWindow(LoginViewModel viewModel)
    {
        ViewModel = viewModel;
        DataContext = viewModel;
        InitializeComponent();

        viewModel.CreateAccountRequested += (_, _) => CreateAccountRequested?.Invoke(this, EventArgs.Empty);
        viewModel.AuthenticatedSuccessfully += (_, _) => AuthenticatedSuccessfully?.Invoke(this, EventArgs.Empty);
        // The takeover runs only when the dialog returns true, so cancelling or closing the dialog
        // leaves the login as it was.
        viewModel.TakeoverConfirmationRequested += async (_, _) =>
        {
            var dialog = new TakeoverConfirmationDialog { Owner = this };
            if (dialog.ShowDialog() == true)
                await ViewModel.ConfirmTakeoverAsync();
        };
        viewModel.PropertyChanged += (_, e) =>
        {
            // While shown, the password is typed in the TextBox: the PasswordBox takes it back when hidden.
            if (e.PropertyName == nameof(LoginViewModel.IsPasswordVisible) && !viewModel.IsPasswordVisible)
                PasswordInput.Password = viewModel.Password;
        };
        Closed += (_, _) => viewModel.Dispose();
    }

    public LoginViewModel ViewModel { get; }

    public event EventHandler? CreateAccountRequested;
    public event EventHandler? AuthenticatedSuccessfully;

    private void OnPasswordChanged(object sender, RoutedEventArgs e)
    {
        ViewModel.Password = ((System.Windows.Controls.PasswordBox)sender).Password;
    }

    private void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        EmailBox.Focus();
        Keyboard.Focus(EmailBox);
    }

    private void OnEmailKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        PasswordInput.Focus();
        Keyboard.Focus(PasswordInput);
        e.Handled = true;
    }

    private void OnPasswordKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        // Checking CanExecute first leaves Enter unhandled when the command is disabled, so
        // nothing runs.
        if (!ViewModel.LoginCommand.CanExecute(null)) return;
        ViewModel.LoginCommand.Execute(null);
        e.Handled = true;
    }
}
