/*
 * Backs the email verification screen: it checks a typed code, sends it for verification and
 * raises Verified on success. It also lets the user request a new code, but only after a
 * countdown. A one-second DispatcherTimer drives the countdown, which starts in the constructor
 * and restarts with the server's cooldown after each successful resend. IsBusy keeps the confirm
 * and resend commands from overlapping, and failures are shown through ErrorMessage.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels.Auth;

public sealed partial class VerifyEmailViewModel : ObservableObject
{
    private readonly AuthSessionService _authSession;
    /// <summary>
    /// Ticks on the dispatcher thread, so TickCooldown can update bound properties directly.
    /// </summary>
    private readonly DispatcherTimer _cooldownTimer;

    public event EventHandler? Verified;

    public string Email { get; }

    [ObservableProperty]
    private string maskedEmail;

    [ObservableProperty]
    private string code = string.Empty;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    [ObservableProperty]
    private int cooldownSecondsRemaining;

    [ObservableProperty]
    private bool canResend;

    [ObservableProperty]
    private string resendButtonText = "Reenviar código";

    public VerifyEmailViewModel(
        AuthSessionService authSession,
        string email,
        string maskedEmail,
        int initialCooldownSeconds)
    {
        _authSession = authSession;
        Email = email;
        this.maskedEmail = maskedEmail;
        _cooldownTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _cooldownTimer.Tick += (_, _) => TickCooldown();
        StartCooldown(initialCooldownSeconds);
    }

    [RelayCommand]
    private async Task ConfirmAsync()
    {
        if (IsBusy)
            return;

        // Only exactly six characters, all digits, go to the server. char.IsDigit accepts any
        // Unicode decimal digit, not only 0 to 9.
        if (Code.Length != 6 || !Code.All(char.IsDigit))
        {
            ErrorMessage = "Digite os 6 dígitos do código.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var result = await _authSession.VerifyEmailAsync(Email, Code);

            if (result.Success)
            {
                // Verified is raised only on success. IsBusy is reset in the finally block either
                // way, even if the call throws.
                Verified?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task ResendAsync()
    {
        if (!CanResend || IsBusy)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            var result = await _authSession.ResendVerificationAsync(Email);

            if (result.Success)
            {
                StartCooldown(result.Data.CooldownSeconds);
            }
            else
            {
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    /// <summary>
    /// Negative seconds count as zero, which enables resend at once and stops the timer. With 30,
    /// resend is disabled, the button shows the 30s countdown text and the timer starts.
    /// </summary>
    private void StartCooldown(int seconds)
    {
        CooldownSecondsRemaining = Math.Max(0, seconds);
        CanResend = CooldownSecondsRemaining <= 0;
        UpdateResendButtonText();

        if (CooldownSecondsRemaining > 0)
        {
            _cooldownTimer.Start();
        }
        else
        {
            _cooldownTimer.Stop();
        }
    }

    private void TickCooldown()
    {
        // Each tick subtracts one and stops at zero, then re-enables resend. After 30 ticks from
        // 30, the button goes back to the plain resend label.
        CooldownSecondsRemaining = Math.Max(0, CooldownSecondsRemaining - 1);

        if (CooldownSecondsRemaining <= 0)
        {
            _cooldownTimer.Stop();
            CanResend = true;
        }

        UpdateResendButtonText();
    }

    private void UpdateResendButtonText()
    {
        ResendButtonText = CanResend
            ? "Reenviar código"
            : $"Reenviar em {CooldownSecondsRemaining}s";
    }
}
