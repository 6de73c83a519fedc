/*
 * Shows the plan list, opens a modal checkout for a chosen plan, and asks for confirmation before
 * cancelling a subscription. In paywall mode the user cannot close the window. Each paywall exit
 * path (logout, exiting the app, restored entitlement, revoked device session) first sets
 * _isDeliberateClose so that the Closing handler lets the close through. In the same mode, the
 * title bar's system menu is removed once the native handle exists.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using IdleHub.Services.Auth;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class PlansWindow : Window
{
    private readonly AuthSessionService _authSession;
    private readonly PlansWindowMode _mode;
    /// <summary>
    /// Set only by the paywall exit handlers, and while it is false OnPaywallClosing cancels every
    /// close attempt.
    /// </summary>
    private bool _isDeliberateClose;

    public PlansWindow(AuthSessionService authSession, PlansWindowMode mode = PlansWindowMode.Normal)
    {
        _authSession = authSession;
        _mode = mode;
        ViewModel = new PlansViewModel(authSession, mode);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.PixCheckoutRequested += OnPixCheckoutRequested;
        Loaded += async (_, _) => await ViewModel.LoadCommand.ExecuteAsync(null);

        // Paywall mode: no way out except paying, logging out or exiting the
        // application, which pins the app to this window until the user is entitled.
        if (_mode == PlansWindowMode.Paywall)
        {
            ViewModel.LogoutRequested += OnLogoutRequested;
            ViewModel.ExitApplicationRequested += OnExitApplicationRequested;
            _authSession.EntitlementRestored += OnEntitlementRestored;
            _authSession.DeviceSessionRevoked += OnDeviceSessionRevoked;
            Closing += OnPaywallClosing;
            // The session service outlives this window, so without these removals later
            // entitlement or revocation events would still reach the closed window and raise its
            // events again.
            Closed += (_, _) =>
            {
                _authSession.EntitlementRestored -= OnEntitlementRestored;
                _authSession.DeviceSessionRevoked -= OnDeviceSessionRevoked;
            };
            SourceInitialized += OnPaywallSourceInitialized;
        }
    }

    private PlansViewModel ViewModel { get; }

    public event EventHandler? LogoutRequested;
    public event EventHandler? ActivationConfirmed;
    public event EventHandler? SessionRevoked;

    private void OnLogoutRequested(object? sender, EventArgs e)
    {
        // The flag is set before the event is raised, because a subscriber may close this window
        // during the call and that close must not be cancelled.
        _isDeliberateClose = true;
        LogoutRequested?.Invoke(this, EventArgs.Empty);
    }

    private void OnExitApplicationRequested(object? sender, EventArgs e)
    {
        _isDeliberateClose = true;
        System.Windows.Application.Current.Shutdown();
    }

    private void OnEntitlementRestored(object? sender, EventArgs e)
    {
        _isDeliberateClose = true;
        ActivationConfirmed?.Invoke(this, EventArgs.Empty);
    }

    private void OnDeviceSessionRevoked(object? sender, EventArgs e)
    {
        _isDeliberateClose = true;
        SessionRevoked?.Invoke(this, EventArgs.Empty);
    }

    private void OnPaywallClosing(object? sender, CancelEventArgs e)
    {
        if (!_isDeliberateClose)
            e.Cancel = true;
    }

    // WPF has no native "remove close/minimize/maximize from the title bar"
    // property, so the system menu style bit is cleared directly.
    private const int GWL_STYLE = -16;
    private const int WS_SYSMENU = 0x00080000;

    private void OnPaywallSourceInitialized(object? sender, EventArgs e)
    {
        // This runs on SourceInitialized because the native handle does not exist before then.
        // Only the system menu bit is cleared, and every other style bit is kept.
        var hwnd = new WindowInteropHelper(this).Handle;
        var style = GetWindowLong(hwnd, GWL_STYLE);
        SetWindowLong(hwnd, GWL_STYLE, style & ~WS_SYSMENU);
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern int GetWindowLong(nint hWnd, int nIndex);

    [DllImport("user32.dll")]
    private static extern int SetWindowLong(nint hWnd, int nIndex, int dwNewLong);

    // Refreshes the plan list once the checkout popup is closed, so a
    // just-paid plan shows its updated state without needing a manual reopen.
    private async void OnPixCheckoutRequested(object? sender, OrderDto order)
    {
        var checkout = new PixCheckoutWindow(_authSession, order) { Owner = this };
        checkout.ShowDialog();
        await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private async void OnCancelSubscriptionClick(object sender, RoutedEventArgs e)
    {
        var result = System.Windows.MessageBox.Show(
            this,
            "Cancelar sua assinatura?\n\nVocê continuará com acesso normal até o fim do período já pago - o cancelamento só impede uma futura renovação.",
            "Cancelar assinatura",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Warning);

        // Only a Yes answer runs the cancel command.
        if (result == System.Windows.MessageBoxResult.Yes)
            await ViewModel.CancelSubscriptionCommand.ExecuteAsync(null);
    }
}
