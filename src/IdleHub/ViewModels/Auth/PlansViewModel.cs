/*
 * Backs the plans window. LoadAsync refreshes the session's entitlement, picks the current
 * subscription and then reloads the plan list. The purchase, cancel and logout commands call the
 * session service and report outcomes through ErrorMessage or events. All commands share IsBusy,
 * so while one call runs the others return immediately. UpdateEntitlementSummary builds every
 * summary text from the refreshed entitlement and the chosen subscription, which is why it runs
 * after RefreshEntitlementAsync.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using IdleHub.Services.Auth;

namespace IdleHub.ViewModels.Auth;

public sealed partial class PlansViewModel : ObservableObject
{
    private readonly AuthSessionService _authSession;
    /// <summary>
    /// The mode only feeds IsPaywallMode.
    /// </summary>
    private readonly PlansWindowMode _mode;
    [ObservableProperty] private bool isBusy;
    [ObservableProperty] private string errorMessage = string.Empty;
    [ObservableProperty] private string statusSummary = string.Empty;
    [ObservableProperty] private string trialOrExpirySummary = string.Empty;
    [ObservableProperty] private string devicesSummary = string.Empty;
    [ObservableProperty] private string remainingTimeText = string.Empty;
    [ObservableProperty] private bool isRemainingTimeExpired;
    [ObservableProperty] private string availableUntilText = string.Empty;
    [ObservableProperty] private bool isSubscriptionActive;
    /// <summary>
    /// Holds the subscription the cancel command acts on; it is null when there is no current
    /// subscription or when its cancellation is already scheduled.
    /// </summary>
    [ObservableProperty] private Guid? cancellableSubscriptionId;

    public PlansViewModel(AuthSessionService authSession, PlansWindowMode mode = PlansWindowMode.Normal)
    {
        _authSession = authSession;
        _mode = mode;
        Plans = [];
    }

    public event EventHandler<OrderDto>? PixCheckoutRequested;
    public event EventHandler? LogoutRequested;
    public event EventHandler? ExitApplicationRequested;

    public bool IsPaywallMode => _mode == PlansWindowMode.Paywall;

    public ObservableCollection<PlanItemViewModel> Plans { get; }

    public bool IsSandboxPurchaseAvailable => false;

    public bool CanCancelSubscription => CancellableSubscriptionId.HasValue;

    [RelayCommand]
    private async Task LoadAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            // Refreshing first means the summary and the current-plan flags below read the latest
            // entitlement from the server.
            await _authSession.RefreshEntitlementAsync();
            var subscriptions = await _authSession.GetSubscriptionsAsync();
            // Only a subscription with status "Active" whose period end is later than
            // DateTime.UtcNow counts; if the request fails, the summary is built from the
            // entitlement alone.
            var currentSubscription = subscriptions.Success
                ? subscriptions.Data.FirstOrDefault(s => s.Status == "Active" && s.CurrentPeriodEnd > DateTime.UtcNow)
                : null;
            UpdateEntitlementSummary(currentSubscription);

            var result = await _authSession.GetPlansAsync();
            // A failed plans request leaves the existing Plans list untouched, although the
            // summary above has already been updated.
            if (!result.Success)
            {
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
                return;
            }

            var currentPlanCode = _authSession.CurrentEntitlement?.PlanCode;
            Plans.Clear();
            // Plans are shown in DisplayOrder, and the one whose Code matches the entitlement's
            // PlanCode is marked as current.
            foreach (var plan in result.Data.OrderBy(p => p.DisplayOrder))
            {
                Plans.Add(new PlanItemViewModel(plan, plan.Code == currentPlanCode));
            }
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task CancelSubscriptionAsync()
    {
        if (IsBusy || CancellableSubscriptionId is not { } subscriptionId) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await _authSession.CancelSubscriptionAsync(subscriptionId);
            if (result.Success)
            {
                // LoadAsync returns at once while IsBusy is true, so the flag must be cleared
                // before the reload; the finally block then clears it again with no effect.
                IsBusy = false;
                await LoadAsync();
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
    private async Task PurchasePixAsync(PlanItemViewModel plan)
    {
        if (IsBusy) return;
        IsBusy = true;
        ErrorMessage = string.Empty;
        try
        {
            var result = await _authSession.CreateOrderAsync(plan.Code);
            if (!result.Success)
            {
                ErrorMessage = AuthErrorMessages.For(result.ErrorCode);
                return;
            }
            // Only a successfully created order is passed on, carried as the event argument.
            PixCheckoutRequested?.Invoke(this, result.Data);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task LogoutAsync()
    {
        if (IsBusy) return;
        IsBusy = true;
        try
        {
            await _authSession.LogoutAsync();
            // Raised only after LogoutAsync completes without throwing.
            LogoutRequested?.Invoke(this, EventArgs.Empty);
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private void ExitApplication() => ExitApplicationRequested?.Invoke(this, EventArgs.Empty);

    private void UpdateEntitlementSummary(SubscriptionDto? currentSubscription)
    {
        CancellableSubscriptionId = currentSubscription is { CancelAtPeriodEnd: false }
            ? currentSubscription.Id
            : null;
        // CanCancelSubscription is computed from CancellableSubscriptionId, so its change has to
        // be announced separately.
        OnPropertyChanged("CanCancelSubscription");

        var entitlement = _authSession.CurrentEntitlement;
        if (entitlement is null)
        {
            StatusSummary = "Sem informações de plano.";
            TrialOrExpirySummary = string.Empty;
            DevicesSummary = string.Empty;
            RemainingTimeText = string.Empty;
            AvailableUntilText = string.Empty;
            IsSubscriptionActive = false;
            return;
        }

        // PlanName takes precedence; without it, a trial status gives the trial label and no trial
        // gives the no-plan text.
        StatusSummary = entitlement.PlanName
            ?? (entitlement.TrialStatus is not null ? "Período de teste" : "Sem plano ativo");

        // The cases are tried in order. A trial end date shows only when there is no subscription
        // status, and a scheduled cancellation needs the current subscription picked in LoadAsync.
        // Otherwise CanUseApplication chooses between active and expired.
        TrialOrExpirySummary = entitlement switch
        {
            { TrialEndsAt: { } trialEndsAt } when entitlement.SubscriptionStatus is null =>
                $"Teste válido até {trialEndsAt.ToLocalTime():dd/MM/yyyy HH:mm}",
            { SubscriptionStatus: not null } when currentSubscription?.CancelAtPeriodEnd == true =>
                $"Cancelamento agendado - acesso até {currentSubscription.CurrentPeriodEnd.ToLocalTime():dd/MM/yyyy HH:mm}",
            { SubscriptionStatus: not null } =>
                entitlement.CanUseApplication ? "Assinatura ativa" : "Assinatura expirada",
            _ => "Nenhum plano ativo"
        };
        IsSubscriptionActive = entitlement is { SubscriptionStatus: not null, CanUseApplication: true };

        DevicesSummary = entitlement.MaxActiveDevices is { } maxDevices
            ? $"{entitlement.CurrentActiveDevices} de {maxDevices} dispositivos em uso"
            : string.Empty;

        // The countdown target is the trial end when there is no subscription, or else the current
        // subscription's period end; with neither, the countdown texts are cleared.
        var cycleEnd = entitlement switch
        {
            { TrialEndsAt: { } trialEndsAt } when entitlement.SubscriptionStatus is null => trialEndsAt,
            { SubscriptionStatus: not null } when currentSubscription is not null => currentSubscription.CurrentPeriodEnd,
            _ => (DateTime?)null
        };

        if (cycleEnd is not { } endsAt)
        {
            RemainingTimeText = string.Empty;
            IsRemainingTimeExpired = false;
            AvailableUntilText = string.Empty;
            return;
        }

        var remaining = endsAt - DateTime.UtcNow;
        // Zero or negative remaining time shows "Expirado" instead of a countdown.
        IsRemainingTimeExpired = remaining <= TimeSpan.Zero;
        RemainingTimeText = IsRemainingTimeExpired ? "Expirado" : FormatRemaining(remaining);
        AvailableUntilText = $"Disponível até {endsAt.ToLocalTime():dd/MM/yyyy HH:mm}";
    }

    private static string FormatRemaining(TimeSpan remaining)
    {
        // Only whole days and the 0–23 hour part are shown, and minutes are dropped: 2 days 5
        // hours 40 minutes gives "Restam 2 dias e 5 horas", and 40 minutes gives "Restam 0 horas".
        var days = remaining.Days;
        var hours = remaining.Hours;
        var hourPart = hours == 1 ? "1 hora" : $"{hours} horas";

        return days > 0
            ? $"Restam {(days == 1 ? "1 dia" : $"{days} dias")} e {hourPart}"
            : $"Restam {hourPart}";
    }
}
