/*
 * Immutable positional records carrying order and subscription data. They compare by value, and
 * their nullable members may be absent.
 */
using System;

namespace IdleHub.Services.Auth;

/// <summary>
/// Orders and subscriptions contracts.
/// </summary>
public sealed record OrderDto(
    Guid Id,
    string PlanCode,
    string PlanName,
    decimal Price,
    string Currency,
    string Status,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    DateTime? PaidAt,
    string? PaymentProvider,
    string? ExternalReference,
    Guid? SubscriptionId,
    string? CheckoutUrl);

/// <summary>
/// Status is free text rather than an enum, and OriginatingOrderId is nullable.
/// </summary>
public sealed record SubscriptionDto(
    Guid Id,
    string PlanCode,
    string PlanName,
    string Status,
    DateTime CurrentPeriodStart,
    DateTime CurrentPeriodEnd,
    DateTime CreatedAt,
    DateTime UpdatedAt,
    bool CancelAtPeriodEnd,
    Guid? OriginatingOrderId);
