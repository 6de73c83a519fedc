/*
 * Drives a login screen with two sign-in paths: email and password, and a browser-based Google
 * sign-in that is polled on a UI dispatcher timer until the server reports completion, failure or
 * expiry. Both paths call AuthSessionService. A DEVICE_LIMIT_REACHED result on an account allowed
 * one device raises TakeoverConfirmationRequested, and the host then calls ConfirmTakeoverAsync,
 * which retries the same path with takeover enabled. _pendingGoogleAttemptToken tells
 * ConfirmTakeoverAsync which path to retry: non-null means the Google attempt, null means email
 * and password. IsBusy and IsGoogleSignInInProgress stop the commands from starting a second flow,
 * and outcomes are reported through ErrorMessage and three events.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;
using IdleHub.ViewModels;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace IdleHub.ViewModels.Auth;

public sealed partial class LoginViewModel : ObservableObject, IDisposable
{
    private readonly AuthSessionService _authSession;
    private readonly DispatcherTimer _googlePollTimer;
    private static readonly TimeSpan GooglePollInterval = TimeSpan.FromSeconds(2);
    /// <summary>
    /// At the 2-second interval this allows 150 × 2 s = 300 s, about five minutes, before the view
    /// model gives up on its own.
    /// </summary>
    private const int MaxGooglePollAttempts = 150;

    /// <summary>
    /// Set once the browser has opened. It is cleared when polling stops, when a password login
    /// starts, or when an exchange ends without a takeover offer.
    /// </summary>
    internal string? _pendingGoogleAttemptToken;
    private int _googlePollAttempts;
    /// <summary>
    /// Ticks keep firing while a poll request is awaited. This flag makes those ticks return at
    /// once instead of sending overlapping requests.
    /// </summary>
    private bool _googlePollInFlight;

    [ObservableProperty]
    private string email = string.Empty;

    [ObservableProperty]
    private string password = string.Empty;

    [ObservableProperty]
    private bool isPasswordVisible;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private bool isGoogleSignInInProgress;

    [ObservableProperty]
    private string errorMessage = string.Empty;

    public LoginViewModel(AuthSessionService authSession, string? initialMessage = null)
    {
        _authSession = authSession;
        ErrorMessage = initialMessage ?? string.Empty;
        _googlePollTimer = new DispatcherTimer { Interval = GooglePollInterval };
        _googlePollTimer.Tick += async (_, _) => await OnGooglePollTickAsync();
    }

    public event EventHandler? CreateAccountRequested;
    public event EventHandler? AuthenticatedSuccessfully;
    public event EventHandler? TakeoverConfirmationRequested;

    [RelayCommand]
    private async Task LoginAsync()
    {
        if (IsBusy || IsGoogleSignInInProgress)
            return;

        // Only the email is trimmed. The password is sent exactly as typed and is rejected only if
        // it is empty or all whitespace.
        var email = Email.Trim();
        if (string.IsNullOrWhiteSpace(email) || string.IsNullOrWhiteSpace(Password))
        {
            ErrorMessage = "Informe e-mail e senha.";
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        // A takeover confirmed after this login is for the password, not a declined Google attempt.
        _pendingGoogleAttemptToken = null;

        var offerTakeover = false;

        try
        {
            var result = await _authSession.LoginAsync(email, Password);
            if (result.Success)
            {
                Password = string.Empty;
                AuthenticatedSuccessfully?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Takeover is offered only when the account allows exactly one active device. Any
            // other device limit is shown as an ordinary error.
            if (result.ErrorCode == "DEVICE_LIMIT_REACHED" && result.MaxActiveDevices == 1)
            {
                offerTakeover = true;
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

        // The event is raised after the finally block has cleared IsBusy. A handler that calls
        // ConfirmTakeoverAsync at once is therefore not turned away by its IsBusy guard.
        if (offerTakeover)
        {
            TakeoverConfirmationRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Retries whichever flow raised the takeover prompt. The password path relies on Email and
    /// Password still holding the rejected values, since Password is cleared only after success.
    /// </summary>
    public async Task ConfirmTakeoverAsync()
    {
        if (IsBusy)
            return;

        IsBusy = true;
        ErrorMessage = string.Empty;

        try
        {
            LoginAttemptResult result;
            if (_pendingGoogleAttemptToken is not null)
            {
                result = await _authSession.ExchangeGoogleLoginAsync(_pendingGoogleAttemptToken, takeOverExistingSession: true);
            }
            else
            {
                result = await _authSession.LoginAsync(Email.Trim(), Password, takeOverExistingSession: true);
            }

            // Cleared whether or not the retry worked, so any later confirmation falls back to the
            // password path.
            _pendingGoogleAttemptToken = null;

            if (result.Success)
            {
                Password = string.Empty;
                AuthenticatedSuccessfully?.Invoke(this, EventArgs.Empty);
                return;
            }

            ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void GoToCreateAccount()
    {
        CreateAccountRequested?.Invoke(this, EventArgs.Empty);
    }

    [RelayCommand]
    private void TogglePasswordVisibility()
    {
        IsPasswordVisible = !IsPasswordVisible;
    }

    [RelayCommand]
    private async Task GoogleSignInAsync()
    {
        if (IsBusy || IsGoogleSignInInProgress)
            return;

        ErrorMessage = string.Empty;

        var startResult = await _authSession.StartGoogleLoginAsync();
        if (!startResult.Success)
        {
            ErrorMessage = AuthErrorMessages.For(startResult.ErrorCode);
            return;
        }

        try
        {
            // Opens the authorization URL in the default browser through the shell. Data is read
            // as non-null whenever Success is true.
            Process.Start(new ProcessStartInfo
            {
                FileName = startResult.Data!.AuthorizationUrl,
                UseShellExecute = true
            });
        }
        catch
        {
            ErrorMessage = "Não foi possível abrir o navegador. Tente novamente.";
            return;
        }

        // Polling state is set only after the browser launched, so a failed launch leaves nothing
        // to poll.
        _pendingGoogleAttemptToken = startResult.Data.AttemptToken;
        _googlePollAttempts = 0;
        IsGoogleSignInInProgress = true;
        _googlePollTimer.Start();
    }

    [RelayCommand]
    private void CancelGoogleSignIn()
    {
        if (!IsGoogleSignInInProgress)
            return;

        StopGooglePolling();
        ErrorMessage = "Login com Google cancelado.";
    }

    internal async Task OnGooglePollTickAsync()
    {
        // Returns early while an earlier tick is still awaiting, or when a cancel or stop has
        // cleared the token but a tick was already queued.
        if (_googlePollInFlight || _pendingGoogleAttemptToken is not { } attemptToken)
            return;

        _googlePollInFlight = true;

        try
        {
            _googlePollAttempts++;
            // The counter rises before the check. The 151st tick, about 302 s after the start,
            // stops polling without sending a request, so at most 150 polls are made.
            if (_googlePollAttempts > MaxGooglePollAttempts)
            {
                StopGooglePolling();
                ErrorMessage = "O tempo para entrar com Google expirou. Tente novamente.";
                return;
            }

            var pollResult = await _authSession.PollGoogleLoginAsync(attemptToken);
            // A failed poll request is not final. The next tick tries again, and the failure still
            // counts toward the attempt limit.
            if (!pollResult.Success)
                return;

            // Any status other than these three leaves the timer running for the next tick.
            switch (pollResult.Data!.Status)
            {
                case "Completed":
                    StopGooglePolling();
                    // StopGooglePolling clears the field, so the token is passed on from the local
                    // copy.
                    await ExchangePendingGoogleAttemptAsync(attemptToken);
                    break;
                case "Failed":
                    StopGooglePolling();
                    ErrorMessage = DescribeGoogleFailure(pollResult.Data.FailureReason);
                    break;
                case "Expired":
                    StopGooglePolling();
                    ErrorMessage = "O tempo para entrar com Google expirou. Tente novamente.";
                    break;
            }
        }
        finally
        {
            _googlePollInFlight = false;
        }
    }

    private async Task ExchangePendingGoogleAttemptAsync(string attemptToken)
    {
        IsBusy = true;
        // Puts back the token that StopGooglePolling cleared, so ConfirmTakeoverAsync can retry
        // this Google attempt. It is kept only when a takeover is offered.
        _pendingGoogleAttemptToken = attemptToken;
        var offerTakeover = false;

        try
        {
            var result = await _authSession.ExchangeGoogleLoginAsync(attemptToken);
            if (result.Success)
            {
                _pendingGoogleAttemptToken = null;
                AuthenticatedSuccessfully?.Invoke(this, EventArgs.Empty);
                return;
            }

            if (result.ErrorCode == "DEVICE_LIMIT_REACHED" && result.MaxActiveDevices == 1)
            {
                offerTakeover = true;
            }
            else
            {
                _pendingGoogleAttemptToken = null;
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
            }
        }
        finally
        {
            IsBusy = false;
        }

        if (offerTakeover)
        {
            TakeoverConfirmationRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// Shared by cancel, timeout and every terminal poll status. Clearing the token also makes any
    /// already queued tick return without polling.
    /// </summary>
    private void StopGooglePolling()
    {
        _googlePollTimer.Stop();
        IsGoogleSignInInProgress = false;
        _pendingGoogleAttemptToken = null;
    }

    /// <summary>
    /// A null or unrecognised failure reason falls through to the generic message.
    /// </summary>
    private static string DescribeGoogleFailure(string? failureReason)
    {
        return failureReason switch
        {
            "Cancelled" => "Login com Google cancelado.",
            "AccountExistsNotLinked" =>
                "Já existe uma conta IdleDock com este e-mail. Entre com sua senha para vincular o Google.",
            _ => "Não foi possível entrar com Google. Tente novamente."
        };
    }

    /// <summary>
    /// Stops further ticks from reaching the auth service. The Tick handler itself stays attached.
    /// </summary>
    public void Dispose()
    {
        _googlePollTimer.Stop();
    }
}
