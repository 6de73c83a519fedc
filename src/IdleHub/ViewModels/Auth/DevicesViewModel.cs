/*
 * Lists the account's registered devices and lets the user revoke one. DeviceItemViewModel turns
 * each device record into fixed display strings, while DevicesViewModel fills Devices through
 * LoadAsync and removes rows through RevokeAsync. Both share the IsBusy flag, so only one request
 * runs at a time. Revocation takes two steps: RequestRevoke raises an event so the host can
 * confirm, and the host then calls RevokeAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels.Auth;

/// <summary>
/// Per-row view model for a registered device, displayed in the
/// Account &gt; Devices settings section.
/// </summary>
public sealed class DeviceItemViewModel
{
    public DeviceItemViewModel(DeviceDto device)
    {
        Id = device.Id;
        // A blank or whitespace-only friendly name falls back to a fixed placeholder label.
        DisplayName = string.IsNullOrWhiteSpace(device.FriendlyName) ? "Dispositivo sem nome" : device.FriendlyName;
        Platform = device.Platform;
        IsActive = device.IsActive;
        IsCurrentDevice = device.IsCurrentDevice;
        StatusText = device.IsActive ? "Ativo agora" : "Sem sessão ativa";
        LastSeenText = FormatRelative(device.LastSeenAt);
        CreatedAtText = device.CreatedAt.ToLocalTime().ToString("dd/MM/yyyy");
    }

    public Guid Id { get; }
    public string DisplayName { get; }
    public string Platform { get; }
    public bool IsActive { get; }
    public bool IsCurrentDevice { get; }
    public string StatusText { get; }
    public string LastSeenText { get; }
    public string CreatedAtText { get; }

    private static string FormatRelative(DateTime utc)
    {
        // Treats the value as UTC. Each branch truncates, so 90 minutes gives "há 1 h" and 25
        // hours gives "há 1 dias". A future timestamp yields a negative difference and shows
        // "agora mesmo".
        var diff = DateTime.UtcNow - utc;
        if (diff < TimeSpan.FromMinutes(1)) return "agora mesmo";
        if (diff < TimeSpan.FromHours(1)) return $"há {(int)diff.TotalMinutes} min";
        if (diff < TimeSpan.FromDays(1)) return $"há {(int)diff.TotalHours} h";
        return $"há {(int)diff.TotalDays} dias";
    }
}

/// <summary>
/// View model for the Account &gt; Devices settings section: lists registered
/// devices and offers Revoke actions with a confirmation modal.
/// </summary>
public sealed partial class DevicesViewModel : ObservableObject
{
    private readonly AuthSessionService _authSession;

    [ObservableProperty]
    private bool isBusy;

    [ObservableProperty]
    private string errorMessage;

    [ObservableProperty]
    private string planSummary;

    /// <summary>The current account's registered devices, populated by <see cref="LoadAsync"/>.</summary>
    public ObservableCollection<DeviceItemViewModel> Devices { get; }

    public DevicesViewModel(AuthSessionService authSession)
    {
        _authSession = authSession;
        Devices = new ObservableCollection<DeviceItemViewModel>();
        errorMessage = string.Empty;
        planSummary = string.Empty;
    }

    /// <summary>Raised when the user requests revocation so the host can show a modal.</summary>
    public event EventHandler<DeviceItemViewModel>? RevokeConfirmationRequested;

    [RelayCommand]
    private async Task LoadAsync()
    {
        // Calls made while a load or revoke is in flight are dropped, not queued, because both
        // operations share this flag.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await _authSession.GetDevicesAsync().ConfigureAwait(true);
            if (result.Success)
            {
                // The list is cleared only after a successful fetch, so a failed reload keeps the
                // rows already shown.
                Devices.Clear();
                foreach (var device in result.Data!)
                {
                    Devices.Add(new DeviceItemViewModel(device));
                }

                // The summary comes from the session's entitlement, not from counting the Devices
                // rows.
                UpdatePlanSummary();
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

    /// <summary>Shows a confirmation before revoking the given device.</summary>
    [RelayCommand]
    private void RequestRevoke(DeviceItemViewModel device) =>
        RevokeConfirmationRequested?.Invoke(this, device);

    /// <summary>Performs the revocation after the user confirms.</summary>
    public async Task RevokeAsync(DeviceItemViewModel device)
    {
        // If another request is still running, this confirmed revocation is silently dropped and
        // the row stays.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await _authSession.RevokeDeviceAsync(device.Id).ConfigureAwait(true);
            if (result.Success)
            {
                // Removal matches by reference, so the argument must be the same instance held in
                // Devices.
                Devices.Remove(device);
                UpdatePlanSummary();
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

    private void UpdatePlanSummary()
    {
        var entitlement = _authSession.CurrentEntitlement;
        // With no entitlement loaded, the summary is cleared rather than left showing stale text.
        if (entitlement is null)
        {
            PlanSummary = string.Empty;
            return;
        }

        // The name falls back in order: the plan name, then a trial label if a trial status
        // exists, then a no-active-plan label.
        var planName = entitlement.PlanName ?? (entitlement.TrialStatus is not null ? "Período de teste" : "Sem plano ativo");
        // With a limit of 3 and 2 in use, this shows "{planName} · 2 de 3 dispositivos em uso".
        // With no limit, only the plan name is shown.
        PlanSummary = entitlement.MaxActiveDevices is { } max
            ? $"{planName} · {entitlement.CurrentActiveDevices} de {max} dispositivos em uso"
            : planName;
    }
}
