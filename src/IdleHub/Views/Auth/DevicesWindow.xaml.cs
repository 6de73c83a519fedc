/*
 * Device list window that builds its view model from the session service and runs the load command
 * after the window loads. When the view model asks to confirm a revocation, the window shows a
 * Yes/No warning and then calls RevokeAsync.
 */
using System.Windows;
using IdleHub.Services.Auth;
using IdleHub.ViewModels.Auth;

namespace IdleHub.Views.Auth;

public partial class DevicesWindow : Window
{
    public DevicesWindow(AuthSessionService authSession)
    {
        ViewModel = new DevicesViewModel(authSession);
        DataContext = ViewModel;
        InitializeComponent();

        ViewModel.RevokeConfirmationRequested += OnRevokeConfirmationRequested;
        // Loading waits for Loaded so the fetch starts once the window exists; the async lambda is
        // an event handler whose task nobody awaits.
        Loaded += async (_, _) => await ViewModel.LoadCommand.ExecuteAsync(null);
    }

    private DevicesViewModel ViewModel { get; }

    private async void OnRevokeConfirmationRequested(
        object? sender, DeviceItemViewModel device)
    {
        // The current device gets its own warning because revoking it ends the session in use
        // right away.
        var message = device.IsCurrentDevice
            ? $"Desconectar \"{device.DisplayName}\"?\n\nEste é o dispositivo que você está usando agora - sua sessão atual será encerrada imediatamente."
            : $"Desconectar \"{device.DisplayName}\"?\n\nEle precisará fazer login novamente para voltar a usar sua conta.";

        var result = MessageBox.Show(
            this,
            message,
            "Desconectar dispositivo",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        // Only Yes revokes; No leaves the device connected.
        if (result == MessageBoxResult.Yes)
        {
            await ViewModel.RevokeAsync(device);
        }
    }

    private void OnCloseClick(object sender, RoutedEventArgs e) => Close();
}
