/*
 * Declares the client for the account backend: registration and email verification, password and
 * Google sign-in, token refresh and logout, profile and entitlement lookup, device management,
 * plans, orders, subscriptions and support feedback. Most calls return an ApiResult wrapper. The
 * sign-in calls return LoginAttemptResult instead, and logout returns a bare Task. Calls made
 * after sign-in take the access token as an argument on each call, while refresh and logout take
 * the refresh token. Every method accepts an optional cancellation token.
 */
namespace IdleHub.Services.Auth;

public interface IIdleHubApiClient
{
    Task<ApiResult<RegisterResponseDto>> RegisterAsync(
        string email,
        string password,
        string confirmPassword,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Verification also takes the same device identifier, name and platform that the login calls
    /// take.
    /// </summary>
    Task<ApiResult<VerifyEmailResponseDto>> VerifyEmailAsync(
        string email,
        string code,
        string deviceIdentifier,
        string deviceName,
        string platform,
        CancellationToken cancellationToken = default);

    Task<ApiResult<ResendVerificationResponseDto>> ResendVerificationAsync(
        string email,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// takeOverExistingSession defaults to false, so a plain call does not ask to take over an
    /// existing session.
    /// </summary>
    Task<LoginAttemptResult> LoginAsync(
        string email,
        string password,
        string deviceIdentifier,
        string deviceName,
        string platform,
        bool takeOverExistingSession = false,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Google sign-in runs in three steps tied together by one attempt token: start, poll with that
    /// token, then exchange it along with device details for the same LoginAttemptResult that
    /// password login returns.
    /// </summary>
    Task<ApiResult<AppGoogleLoginStartResponseDto>> StartGoogleAppLoginAsync(
        CancellationToken cancellationToken = default);

    Task<ApiResult<AppGoogleLoginPollResponseDto>> PollGoogleAppLoginAsync(
        string attemptToken,
        CancellationToken cancellationToken = default);

    Task<LoginAttemptResult> ExchangeGoogleAppLoginAsync(
        string attemptToken,
        string deviceIdentifier,
        string deviceName,
        string platform,
        bool takeOverExistingSession = false,
        CancellationToken cancellationToken = default);

    Task<ApiResult<RefreshResponseDto>> RefreshAsync(
        string refreshToken,
        CancellationToken cancellationToken = default);

    Task LogoutAsync(
        string refreshToken,
        CancellationToken cancellationToken = default);

    Task<ApiResult<MeResponseDto>> GetMeAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<ApiResult<EntitlementDto>> GetEntitlementAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<ApiResult<IReadOnlyList<DeviceDto>>> GetDevicesAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Device revocation, sandbox approval, subscription cancellation and feedback submission
    /// report their outcome as ApiResult&lt;bool&gt;.
    /// </summary>
    Task<ApiResult<bool>> RevokeDeviceAsync(
        string accessToken,
        Guid deviceId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Plans are the only listing here that needs no access token.
    /// </summary>
    Task<ApiResult<IReadOnlyList<PlanDto>>> GetPlansAsync(
        CancellationToken cancellationToken = default);

    Task<ApiResult<OrderDto>> CreateOrderAsync(
        string accessToken,
        string planCode,
        CancellationToken cancellationToken = default);

    Task<ApiResult<OrderDto>> GetOrderAsync(
        string accessToken,
        Guid orderId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Sandbox approval takes the same token and order id as GetOrderAsync but returns only a bool.
    /// </summary>
    Task<ApiResult<bool>> SandboxApproveOrderAsync(
        string accessToken,
        Guid orderId,
        CancellationToken cancellationToken = default);

    Task<ApiResult<IReadOnlyList<SubscriptionDto>>> GetSubscriptionsAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    Task<ApiResult<bool>> CancelSubscriptionAsync(
        string accessToken,
        Guid subscriptionId,
        CancellationToken cancellationToken = default);

    Task<ApiResult<bool>> SubmitSupportFeedbackAsync(
        string accessToken,
        string name,
        string category,
        string message,
        CancellationToken cancellationToken = default);
}
