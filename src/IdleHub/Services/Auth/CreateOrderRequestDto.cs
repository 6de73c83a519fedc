/*
 * Immutable record that carries a single plan code string as its only value.
 */
using System.Net.Http;

namespace IdleHub.Services.Auth;

public sealed record CreateOrderRequestDto(
    string PlanCode);
