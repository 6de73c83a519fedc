/*
 * Immutable positional record bundling user identity, device, access verdict, plan and device-slot
 * counts, and entitlement end time, compared by value.
 */
namespace IdleHub.Services.Auth;

public sealed record OfflineSessionSnapshot(
    Guid UserId,
    string Email,
    bool EmailVerified,
    string UserStatus,
    string DeviceIdentifier,
    DateTime LastSuccessfulOnlineValidationUtc,
    bool CanUseApplication,
    string AccessReason,
    string? PlanCode,
    string? PlanName,
    int? MaxActiveDevices,
    int CurrentActiveDevices,
    int? RemainingDeviceSlots,
    string? SubscriptionStatus,
    string? TrialStatus,
    DateTime KnownEntitlementEndUtc);
