/*
 * Starts the WPF app and moves the user through a chain of windows: login, account creation, email
 * verification, paywall and main window. Startup applies the saved theme, reads a confirmed-update
 * version from the arguments, and builds the API, token store, auth session and sync services.
 * Each Show method builds one window, makes it MainWindow and wires its events to open the next
 * window before closing itself. The shared _authSession holds the signed-in state. ShowMainWindow
 * is reached only through ProceedToMainWindowAsync, which provisions the user's dataset and starts
 * sync; sync is disposed whenever the main window hands control back, and again on exit.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using IdleHub.Infrastructure;
using IdleHub.Services;
using IdleHub.Services.Auth;
using IdleHub.Services.Sync;
using IdleHub.Services.Update;
using IdleHub.ViewModels.Auth;
using IdleHub.Views.Auth;

namespace IdleHub;

public partial class App : Application
{
    /// <summary>
    /// Root path provider; per-user providers are derived from its RootPath plus a user id.
    /// </summary>
    private AppPathProvider? _pathProvider;
    private AuthSessionService? _authSession;
    private ClaimFlowCoordinator? _claimFlow;
    /// <summary>
    /// Read once by ShowMainWindow and cleared there, so a main window opened after signing in
    /// again does not receive the version.
    /// </summary>
    private string? _justUpdatedToVersion;
    private ISyncCoordinator? _syncCoordinator;

    protected override async void OnStartup(StartupEventArgs e)
    {
        _pathProvider = new AppPathProvider();
        // Applied before any window is created, so the first window already uses the saved theme.
        new ThemeService(_pathProvider).ApplySavedTheme();

        base.OnStartup(e);

        // Falls back to 0.0.0 when the assembly carries no version, so the update check always has
        // a value to compare against.
        var currentVersion = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
        _justUpdatedToVersion = UpdatedVersionArgument.TryGetConfirmedUpdatedVersion(e.Args, currentVersion);

        var apiConfiguration = new ApiConfiguration(_pathProvider);
        var apiClient = new IdleHubApiClient(apiConfiguration);
        var tokenStore = new DpapiSecureTokenStore(_pathProvider);
        var syncApiClient = new SyncApiClient(apiConfiguration);
        _authSession = new AuthSessionService(apiClient, tokenStore, syncApiClient);
        // The coordinator gets factories rather than instances, so the sync service and outbox are
        // built for whichever user id Start receives.
        _syncCoordinator = new SyncCoordinator(
            userId => BuildSyncService(userId),
            userId => new JsonOutboxStore(new AppPathProvider(_pathProvider.RootPath, userId)));

        _claimFlow = new ClaimFlowCoordinator(new LegacyDatasetMigrationService(_pathProvider));

        // The bypass skips restore and login; ProceedToMainWindowAsync then skips provisioning and
        // sync when CurrentUser is null.
        if (DevAuthBypass.IsEnabled(_pathProvider))
        {
            await ProceedToMainWindowAsync();
            return;
        }

        var restored = await _authSession.TryRestoreSessionAsync();
        if (restored)
        {
            // A restored session still goes through the user and entitlement checks.
            await ProceedAfterAuthenticationAsync();
            return;
        }

        // Only these codes produce a message; any other LastError, or null, opens login with no
        // message.
        string? initialMessage = _authSession.LastError switch
        {
            "NETWORK_ERROR" => AuthErrorMessages.For("NETWORK_ERROR"),
            "SESSION_INVALID" or "DEVICE_SESSION_REVOKED" => AuthErrorMessages.For(_authSession.LastError),
            _ => null
        };

        ShowLoginWindow(initialMessage);
    }

    /// <summary>
    /// Routes after sign-in, verification or restore: no user leads to login with the LastError
    /// message (NOT_AUTHENTICATED when null), no usable entitlement leads to the paywall, otherwise
    /// the main window.
    /// </summary>
    private async Task ProceedAfterAuthenticationAsync()
    {
        if (_authSession!.CurrentUser is null)
        {
            // Verified or signed in without a session (device limit, profile call failed).
            ShowLoginWindow(AuthErrorMessages.For(_authSession.LastError ?? "NOT_AUTHENTICATED"));
            return;
        }

        // Also matches a null entitlement, which counts as not entitled.
        if (_authSession.CurrentEntitlement is not { CanUseApplication: true })
        {
            ShowPaywall();
            return;
        }

        await ProceedToMainWindowAsync();
    }

    private async Task ProceedToMainWindowAsync()
    {
        var user = _authSession!.CurrentUser;
        if (user is not null)
        {
            // A failed or cancelled provisioning logs out and returns to login, so sync never
            // starts for an unprovisioned user.
            if (!EnsureUserDatasetProvisioned(user.Id, user.Email))
            {
                await _authSession.LogoutAsync();
                ShowLoginWindow();
                return;
            }

            // Started before ShowMainWindow because the main window receives the coordinator.
            _syncCoordinator!.Start(user.Id);
        }

        ShowMainWindow();
    }

    private SyncService BuildSyncService(Guid userId)
    {
        // Every store shares one provider built from the root path and this user id.
        var userPathProvider = new AppPathProvider(_pathProvider!.RootPath, userId);
        return new SyncService(
            _authSession!,
            new JsonSyncStateStore(userPathProvider),
            new JsonAccountGroupStore(userPathProvider),
            new JsonAccountProfileStore(userPathProvider),
            new JsonGameDefinitionStore(userPathProvider),
            new JsonWorkspacePresetStore(userPathProvider),
            new JsonOutboxStore(userPathProvider));
    }

    private bool EnsureUserDatasetProvisioned(Guid userId, string? email)
    {
        var provisioned = _claimFlow!.EnsureUserDatasetProvisioned(
            userId,
            () =>
            {
                var dialog = new ClaimLegacyDataDialog(email);
                // Closing the dialog without confirming counts as Cancelled; any decision other
                // than StartEmpty maps to LinkToAccount.
                if (dialog.ShowDialog() != true)
                    return ClaimPromptOutcome.Cancelled;

                return dialog.ViewModel.SelectedDecision == ClaimDecision.StartEmpty
                    ? ClaimPromptOutcome.StartEmpty
                    : ClaimPromptOutcome.LinkToAccount;
            },
            out var failureMessage);

        // The warning is shown whenever a message comes back, whatever the returned flag.
        if (failureMessage is not null)
        {
            MessageBox.Show(
                failureMessage,
                "Vinculação não concluída",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }

        return provisioned;
    }

    private void ShowLoginWindow(string? initialMessage = null)
    {
        var viewModel = new LoginViewModel(_authSession!, initialMessage);
        var window = new LoginWindow(viewModel);

        // Each handler opens the next window and assigns MainWindow before closing the current
        // one, so WPF never sees the last or main window close and does not shut the app down.
        window.CreateAccountRequested += (_, _) =>
        {
            ShowCreateAccountWindow();
            window.Close();
        };

        window.AuthenticatedSuccessfully += async (_, _) =>
        {
            // The await finishes opening the next window before login closes.
            await ProceedAfterAuthenticationAsync();
            window.Close();
        };

        MainWindow = window;
        window.Show();
    }

    private void ShowCreateAccountWindow()
    {
        var viewModel = new CreateAccountViewModel(_authSession!);
        var window = new CreateAccountWindow(viewModel);

        window.LoginRequested += (_, _) =>
        {
            ShowLoginWindow();
            window.Close();
        };

        window.RegisteredSuccessfully += (_, args) =>
        {
            ShowVerifyEmailWindow(args.Email, args.MaskedEmail, args.CooldownSeconds);
            window.Close();
        };

        MainWindow = window;
        window.Show();
    }

    private void ShowVerifyEmailWindow(string email, string maskedEmail, int cooldownSeconds)
    {
        var viewModel = new VerifyEmailViewModel(_authSession!, email, maskedEmail, cooldownSeconds);
        var window = new VerifyEmailWindow(viewModel);

        window.Verified += async (_, _) =>
        {
            await ProceedAfterAuthenticationAsync();
            window.Close();
        };

        MainWindow = window;
        window.Show();
    }

    private void ShowPaywall()
    {
        var window = new PlansWindow(_authSession!, PlansWindowMode.Paywall);

        window.LogoutRequested += (_, _) =>
        {
            ShowLoginWindow();
            window.Close();
        };

        window.ActivationConfirmed += async (_, _) =>
        {
            // Goes straight to the main window without repeating the entitlement check.
            await ProceedToMainWindowAsync();
            window.Close();
        };

        window.SessionRevoked += (_, _) =>
        {
            // The message comes from LastError at the moment the event is raised.
            ShowLoginWindow(AuthErrorMessages.For(_authSession!.LastError));
            window.Close();
        };

        MainWindow = window;
        window.Show();
    }

    private void ShowMainWindow()
    {
        // Read and cleared together so the update notice reaches only this main window.
        var updatedToVersion = _justUpdatedToVersion;
        _justUpdatedToVersion = null;

        var mainWindow = new Views.MainWindow(_authSession!, _syncCoordinator!, updatedToVersion);

        mainWindow.LoggedOut += async (_, _) =>
        {
            // Sync is disposed and awaited before the next window opens; the same holds for every
            // exit path below.
            await _syncCoordinator!.DisposeAsync();
            ShowLoginWindow();
            mainWindow.Close();
        };

        mainWindow.SessionExpired += async (_, _) =>
        {
            await _syncCoordinator!.DisposeAsync();
            // Uses a fixed code rather than LastError for an expired offline grace period.
            ShowLoginWindow(AuthErrorMessages.For("OFFLINE_GRACE_EXPIRED"));
            mainWindow.Close();
        };

        mainWindow.EntitlementLost += async (_, _) =>
        {
            await _syncCoordinator!.DisposeAsync();
            ShowPaywall();
            mainWindow.Close();
        };

        mainWindow.DeviceSessionRevoked += async (_, _) =>
        {
            await _syncCoordinator!.DisposeAsync();
            ShowLoginWindow(AuthErrorMessages.For(_authSession!.LastError));
            mainWindow.Close();
        };

        MainWindow = mainWindow;
        mainWindow.Show();

        // Runs after Show so the dialog has a visible owner.
        var user = _authSession!.CurrentUser;
        if (user is not null)
            ShowPrivacyNoticeIfNeeded(mainWindow, user.Id);
    }

    private static void ShowPrivacyNoticeIfNeeded(Window owner, Guid userId)
    {
        var preferencesStore = new JsonUiPreferencesStore(new AppPathProvider(userId: userId));
        var preferences = preferencesStore.Load();
        if (preferences.PrivacyNoticeDismissed)
            return;

        // Queued at ContextIdle so the dialog opens after the main window's pending work rather
        // than blocking ShowMainWindow.
        owner.Dispatcher.BeginInvoke(new Action(() =>
        {
            var dialog = new Views.PrivacyNoticeDialog { Owner = owner };
            dialog.ShowDialog();

            // Preferences are saved only when "don't show again" is checked; closing without it
            // shows the notice again next time.
            if (dialog.ViewModel.DontShowAgain)
            {
                preferences.PrivacyNoticeDismissed = true;
                preferencesStore.Save(preferences);
            }
        }), DispatcherPriority.ContextIdle);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        try
        {
            // OnExit is synchronous, so it blocks at most two seconds; a timeout just returns, and
            // task exceptions are swallowed.
            _syncCoordinator?.DisposeAsync().AsTask().Wait(TimeSpan.FromSeconds(2));
        }
        catch
        {
            // Best-effort shutdown.
        }

        // Runs whether or not sync disposal finished.
        _authSession?.StopHeartbeat();
        base.OnExit(e);
    }
}
