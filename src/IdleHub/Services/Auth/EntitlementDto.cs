/*
 * Immutable record of access state: whether the application may be used and why, plan details,
 * device counts and limits, and subscription and trial status.
 */
using System;
using System.Net.Http;

namespace IdleHub.Services.Auth;

public sealed record EntitlementDto(
    bool CanUseApplication,
    string AccessReason,
    string? PlanCode,
    string? PlanName,
    int? MaxActiveDevices,
    int CurrentActiveDevices,
    int? RemainingDeviceSlots,
    string? SubscriptionStatus,
    string TrialStatus,
    DateTime? TrialEndsAt);
