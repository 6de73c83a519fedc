/*
 * Immutable record types that carry authentication request and response data for login exchange,
 * token refresh, logout, current-user lookup and device listing, plus an error shape; they hold no
 * logic and compare by value.
 */
namespace IdleHub.Services.Auth;

/// <summary>
/// TakeOverExistingSession is false unless a caller passes it explicitly.
/// </summary>
public sealed record AppGoogleLoginExchangeRequestDto(
    string AttemptToken,
    string DeviceIdentifier,
    string DeviceName,
    string Platform,
    bool TakeOverExistingSession = false);

public sealed record RefreshRequestDto(string RefreshToken);

/// <summary>
/// Entitlement is optional and stays null when the caller omits it.
/// </summary>
public sealed record RefreshResponseDto(
    string AccessToken,
    DateTime AccessTokenExpiresAtUtc,
    string RefreshToken,
    EntitlementDto? Entitlement = null);

public sealed record LogoutRequestDto(string RefreshToken);

public sealed record MeResponseDto(
    Guid Id,
    string Email,
    bool EmailVerified,
    string Status);

public sealed record ApiErrorDto(string Code, string Message);

public sealed record DeviceDto(
    Guid Id,
    string FriendlyName,
    string Platform,
    DateTime CreatedAt,
    DateTime LastSeenAt,
    bool IsActive,
    bool IsCurrentDevice);
