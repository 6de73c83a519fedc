using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels.Auth;

/// <summary>Event args emitted when an account has been successfully created.</summary>
public sealed class RegisteredEventArgs : EventArgs
{
    public RegisteredEventArgs(string email, string maskedEmail, int cooldownSeconds)
    {
        Email = email;
        MaskedEmail = maskedEmail;
        CooldownSeconds = cooldownSeconds;
    }

    public string Email { get; }
    public string MaskedEmail { get; }
    public int CooldownSeconds { get; }
}

/// <summary>
/// View model for the account-creation screen: collects an email and password,
/// calls <see cref="AuthSessionService.RegisterAsync"/>, and reports success or
/// failure. On success, raises <see cref="RegisteredSuccessfully"/> with the
/// masked address and suggested resend cooldown so the shell can navigate to
/// the email-verification screen.
/// </summary>
public sealed partial class CreateAccountViewModel : ObservableObject
{
    private readonly AuthSessionService _authSession;

    [ObservableProperty]
    private string email;

    [ObservableProperty]
    private string password;

    [ObservableProperty]
    private string confirmPassword;

    [ObservableProperty]
    private bool isPasswordVisible;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage;

    public CreateAccountViewModel(AuthSessionService authSession)
    {
        _authSession = authSession;
        email = string.Empty;
        password = string.Empty;
        confirmPassword = string.Empty;
        errorMessage = string.Empty;
    }

    /// <summary>Raised when the user asks to go to the login screen.</summary>
    public event EventHandler? LoginRequested;

    /// <summary>Raised with the masked-email and cooldown when registration succeeds.</summary>
    public event EventHandler<RegisteredEventArgs>? RegisteredSuccessfully;

    [RelayCommand]
    private async Task CreateAccountAsync()
    {
        // Ignores repeat taps while a registration is in flight, so only one request is sent at a
        // time.
        if (IsBusy)
        {
            return;
        }

        // Only the trimmed copy is validated, sent and reported in the event. The bound Email
        // property keeps whatever the user typed.
        var trimmedEmail = Email.Trim();
        if (string.IsNullOrWhiteSpace(trimmedEmail))
        {
            ErrorMessage = "Informe um e-mail válido.";
            return;
        }

        // Length is checked on the untrimmed password, so spaces count toward the 8 characters.
        if (Password.Length < 8)
        {
            ErrorMessage = "A senha deve ter pelo menos 8 caracteres.";
            return;
        }

        // Ordinal comparison means the match must be exact, including case. Both values are still
        // passed to the service.
        if (!string.Equals(Password, ConfirmPassword, StringComparison.Ordinal))
        {
            ErrorMessage = "As senhas não coincidem.";
            return;
        }

        // Busy is set only after local validation passes, so validation errors never toggle the
        // busy state.
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // ConfigureAwait(true) resumes on the captured context, where the bound properties are
            // set and the event is raised.
            var result = await _authSession.RegisterAsync(trimmedEmail, Password, ConfirmPassword).ConfigureAwait(true);
            if (result.Success)
            {
                var maskedEmail = result.Data!.MaskedEmail;
                var cooldown = result.Data.ResendCooldownSeconds;

                // Passwords are cleared before the event fires, so they are already empty when the
                // handler navigates away. Email is kept.
                Password = string.Empty;
                ConfirmPassword = string.Empty;
                RegisteredSuccessfully?.Invoke(this, new RegisteredEventArgs(trimmedEmail, maskedEmail, cooldown));
            }
            else
            {
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
            }
        }
        finally
        {
            // Runs even if RegisterAsync throws, so the form is never left busy. The exception
            // still propagates.
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GoToLogin() => LoginRequested?.Invoke(this, EventArgs.Empty);

    [RelayCommand]
    private void TogglePasswordVisibility() => IsPasswordVisible = !IsPasswordVisible;

    /// <summary>
    /// Raised by the Google sign-in button. Google sign-in is not available,
    /// so this surfaces an informational message rather than attempting a flow.
    /// </summary>
    [RelayCommand]
    private void GoogleSignIn() =>
        ErrorMessage = "Cadastro com Google ainda não está disponível nesta versão.";
}
