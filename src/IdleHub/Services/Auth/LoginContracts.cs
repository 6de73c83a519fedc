/*
 * Defines the data shapes for logging in: a password login request with device details and an
 * optional flag to take over an existing session, its success payload with token expiry, a
 * device-limit error body, and a result wrapper whose factories decide which fields are filled.
 * Also covers a Google sign-in that the app starts and then polls.
 */
using System;

namespace IdleHub.Services.Auth
{
    /// <summary>
    /// Corps de la requête de connexion.
    /// </summary>
    public sealed record LoginRequestDto(
        string Email,
        string Password,
        string DeviceIdentifier,
        string DeviceName,
        string Platform,
        bool TakeOverExistingSession = false);

    /// <summary>
    /// Réponse de connexion (succès).
    /// </summary>
    public sealed record LoginResponseDto(
        string AccessToken,
        DateTime AccessTokenExpiresAtUtc,
        string RefreshToken,
        EntitlementDto? Entitlement = null);

    /// <summary>
    /// Erreur : plafond d’appareils actifs atteint.
    /// </summary>
    public sealed record DeviceLimitErrorDto(
        string Code,
        string Message,
        int CurrentActiveDevices,
        int MaxActiveDevices);

    /// <summary>
    /// Résultat de tentative de connexion (succès, plafond d’appareils, autre erreur).
    /// </summary>
    public sealed record LoginAttemptResult(
        bool Success,
        LoginResponseDto? Data,
        string? ErrorCode,
        int? CurrentActiveDevices = null,
        int? MaxActiveDevices = null)
    {
        /// <summary>
        /// Success sets only Data; ErrorCode and both device counts stay null.
        /// </summary>
        public static LoginAttemptResult Ok(LoginResponseDto data) =>
            new(true, data, null);

        public static LoginAttemptResult Fail(string errorCode) =>
            new(false, null, errorCode);

        /// <summary>
        /// The only factory that fills the device counts, under the fixed code
        /// "DEVICE_LIMIT_REACHED", e.g. (3, 3) when all three allowed devices are active.
        /// </summary>
        public static LoginAttemptResult DeviceLimitReached(int currentActiveDevices, int maxActiveDevices) =>
            new(false, null, "DEVICE_LIMIT_REACHED", currentActiveDevices, maxActiveDevices);
    }

    public sealed record AppGoogleLoginStartResponseDto(
        string AttemptToken,
        string AuthorizationUrl,
        DateTime ExpiresAtUtc);

    /// <summary>
    /// Sends back the AttemptToken from the start response to ask how that sign-in is going.
    /// </summary>
    public sealed record AppGoogleLoginPollRequestDto(string AttemptToken);

    public sealed record AppGoogleLoginPollResponseDto(string Status, string? FailureReason);
}
