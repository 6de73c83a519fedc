/*
 * Immutable record describing a plan: code, name, description, price and currency, billing
 * interval and count, device limit and display order.
 */
using System.Net.Http;

namespace IdleHub.Services.Auth;

public sealed record PlanDto(
    string Code,
    string DisplayName,
    string Description,
    decimal Price,
    string Currency,
    string BillingInterval,
    int BillingIntervalCount,
    int MaxActiveDevices,
    int DisplayOrder);
