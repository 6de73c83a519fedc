/*
 * Maps each account, sign-in, device, plan, order, subscription and support call to one HTTP
 * route. Each call hands the method, relative path, optional bearer token and optional JSON body
 * to an ApiTransport, which turns every reply into an ApiResult holding either data or an error
 * code. Password and Google logins share SendLoginAsync, which keeps the raw error body so a
 * DEVICE_LIMIT_REACHED reply can carry the device counts. ApiTransport chooses the codes: a 2xx
 * reply yields data, while no reply or a bare 5xx yields NETWORK_ERROR. Any other failure takes
 * the server's own code, or HTTP_ followed by the status number.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace IdleHub.Services.Auth;

/// <summary>
/// HTTP/JSON client of the IdleDock account, sign-in, billing and support API at
/// <see cref="ApiConfiguration.BaseUrl"/>.
/// </summary>
public sealed class IdleHubApiClient : IIdleHubApiClient
{
    /// <summary>
    /// Each client builds its own transport and therefore its own HttpClient over the configured
    /// base URL.
    /// </summary>
    private readonly ApiTransport _transport;

    public IdleHubApiClient(ApiConfiguration configuration)
    {
        _transport = new ApiTransport(configuration);
    }

    public Task<ApiResult<RegisterResponseDto>> RegisterAsync(
        string email, string password, string confirmPassword, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<RegisterResponseDto>(HttpMethod.Post, "api/auth/register", null,
            new RegisterRequestDto(email, password, confirmPassword), cancellationToken);

    public Task<ApiResult<VerifyEmailResponseDto>> VerifyEmailAsync(
        string email, string code, string deviceIdentifier, string deviceName, string platform,
        CancellationToken cancellationToken = default) =>
        _transport.SendAsync<VerifyEmailResponseDto>(HttpMethod.Post, "api/auth/verify-email", null,
            new VerifyEmailRequestDto(email, code, deviceIdentifier, deviceName, platform), cancellationToken);

    public Task<ApiResult<ResendVerificationResponseDto>> ResendVerificationAsync(
        string email, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<ResendVerificationResponseDto>(HttpMethod.Post, "api/auth/resend-verification", null,
            new ResendVerificationRequestDto(email), cancellationToken);

    /// <summary>
    /// Returns a LoginAttemptResult rather than an ApiResult, so callers can tell a device-limit
    /// refusal apart from other failures.
    /// </summary>
    public Task<LoginAttemptResult> LoginAsync(
        string email, string password, string deviceIdentifier, string deviceName, string platform,
        bool takeOverExistingSession = false, CancellationToken cancellationToken = default) =>
        SendLoginAsync("api/auth/login",
            new LoginRequestDto(email, password, deviceIdentifier, deviceName, platform, takeOverExistingSession),
            cancellationToken);

    /// <summary>
    /// Sends neither a body nor a token.
    /// </summary>
    public Task<ApiResult<AppGoogleLoginStartResponseDto>> StartGoogleAppLoginAsync(
        CancellationToken cancellationToken = default) =>
        _transport.SendAsync<AppGoogleLoginStartResponseDto>(HttpMethod.Post, "api/auth/app-google/start", null,
            null, cancellationToken);

    /// <summary>
    /// Both this call and ExchangeGoogleAppLoginAsync identify the attempt only by the attempt
    /// token, sent in the body without a bearer token.
    /// </summary>
    public Task<ApiResult<AppGoogleLoginPollResponseDto>> PollGoogleAppLoginAsync(
        string attemptToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<AppGoogleLoginPollResponseDto>(HttpMethod.Post, "api/auth/app-google/poll", null,
            new AppGoogleLoginPollRequestDto(attemptToken), cancellationToken);

    public Task<LoginAttemptResult> ExchangeGoogleAppLoginAsync(
        string attemptToken, string deviceIdentifier, string deviceName, string platform,
        bool takeOverExistingSession = false, CancellationToken cancellationToken = default) =>
        SendLoginAsync("api/auth/app-google/exchange",
            new AppGoogleLoginExchangeRequestDto(attemptToken, deviceIdentifier, deviceName, platform, takeOverExistingSession),
            cancellationToken);

    public Task<ApiResult<RefreshResponseDto>> RefreshAsync(
        string refreshToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<RefreshResponseDto>(HttpMethod.Post, "api/auth/refresh", null,
            new RefreshRequestDto(refreshToken), cancellationToken);

    /// <summary>
    /// The ApiResult is dropped, so a failed logout, NETWORK_ERROR included, is never reported to
    /// the caller.
    /// </summary>
    public Task LogoutAsync(string refreshToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<bool>(HttpMethod.Post, "api/auth/logout", null,
            new LogoutRequestDto(refreshToken), cancellationToken);

    public Task<ApiResult<MeResponseDto>> GetMeAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<MeResponseDto>(HttpMethod.Get, "api/me", accessToken, null, cancellationToken);

    public Task<ApiResult<EntitlementDto>> GetEntitlementAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<EntitlementDto>(HttpMethod.Get, "api/me/entitlement", accessToken, null, cancellationToken);

    public Task<ApiResult<IReadOnlyList<DeviceDto>>> GetDevicesAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<IReadOnlyList<DeviceDto>>(HttpMethod.Get, "api/devices", accessToken, null, cancellationToken);

    /// <summary>
    /// For every bool-typed call, the transport reports true for any 2xx status without reading the
    /// body.
    /// </summary>
    public Task<ApiResult<bool>> RevokeDeviceAsync(
        string accessToken, Guid deviceId, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<bool>(HttpMethod.Delete, $"api/devices/{deviceId}", accessToken, null, cancellationToken);

    /// <summary>
    /// The plan list is requested without an access token.
    /// </summary>
    public Task<ApiResult<IReadOnlyList<PlanDto>>> GetPlansAsync(CancellationToken cancellationToken = default) =>
        _transport.SendAsync<IReadOnlyList<PlanDto>>(HttpMethod.Get, "api/plans", null, null, cancellationToken);

    public Task<ApiResult<OrderDto>> CreateOrderAsync(
        string accessToken, string planCode, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<OrderDto>(HttpMethod.Post, "api/orders", accessToken,
            new CreateOrderRequestDto(planCode), cancellationToken);

    public Task<ApiResult<OrderDto>> GetOrderAsync(
        string accessToken, Guid orderId, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<OrderDto>(HttpMethod.Get, $"api/orders/{orderId}", accessToken, null, cancellationToken);

    public Task<ApiResult<bool>> SandboxApproveOrderAsync(
        string accessToken, Guid orderId, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<bool>(HttpMethod.Post, $"api/orders/{orderId}/sandbox-approve", accessToken, null, cancellationToken);

    public Task<ApiResult<IReadOnlyList<SubscriptionDto>>> GetSubscriptionsAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<IReadOnlyList<SubscriptionDto>>(HttpMethod.Get, "api/subscriptions", accessToken, null, cancellationToken);

    public Task<ApiResult<bool>> CancelSubscriptionAsync(
        string accessToken, Guid subscriptionId, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<bool>(HttpMethod.Post, $"api/subscriptions/{subscriptionId}/cancel", accessToken, null, cancellationToken);

    public Task<ApiResult<bool>> SubmitSupportFeedbackAsync(
        string accessToken, string name, string category, string message, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<bool>(HttpMethod.Post, "api/support/feedback", accessToken,
            new SupportFeedbackRequestDto(name, category, message), cancellationToken);

    private async Task<LoginAttemptResult> SendLoginAsync(string path, object body, CancellationToken cancellationToken)
    {
        var (result, errorBody) = await _transport.SendWithErrorBodyAsync<LoginResponseDto>(
            HttpMethod.Post, path, null, body, cancellationToken);
        // Success always carries a non-null value, because the transport turns a body that
        // deserializes to null into INVALID_RESPONSE.
        if (result.Success)
        {
            return LoginAttemptResult.Ok(result.Data!);
        }

        // The device-limit body is parsed only for this code. If it fails to deserialize, the
        // attempt ends as a plain failure carrying DEVICE_LIMIT_REACHED.
        if (result.ErrorCode == "DEVICE_LIMIT_REACHED" &&
            ApiTransport.TryDeserialize<DeviceLimitErrorDto>(errorBody) is { } limit)
        {
            return LoginAttemptResult.DeviceLimitReached(limit.CurrentActiveDevices, limit.MaxActiveDevices);
        }

        // Every transport failure sets a code, so ErrorCode is not null here.
        return LoginAttemptResult.Fail(result.ErrorCode!);
    }
}

/// <summary>
/// The wire rules shared by <see cref="IdleHubApiClient"/> and the sync client: JSON bodies,
/// bearer token per call, <see cref="ApiErrorDto"/> codes on failure and NETWORK_ERROR
/// when no answer arrives.
/// </summary>
internal sealed class ApiTransport
{
    /// <summary>
    /// Used both when no reply arrives and when a 5xx reply has no error code.
    /// </summary>
    public const string NetworkError = "NETWORK_ERROR";
    public const string InvalidResponse = "INVALID_RESPONSE";

    private static readonly TimeSpan RequestTimeout = TimeSpan.FromSeconds(30);
    /// <summary>
    /// The web defaults use camelCase names and case-insensitive matching, for request bodies and
    /// replies alike.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;

    public ApiTransport(ApiConfiguration configuration)
    {
        // The base URL gets exactly one trailing slash so that relative paths append to it;
        // without the slash, a base ending in /v1 would lose v1 when api/me is resolved against
        // it. A request running past 30 seconds fails with a cancellation exception, and the catch
        // below maps it to NETWORK_ERROR.
        _http = new HttpClient
        {
            BaseAddress = new Uri(configuration.BaseUrl.TrimEnd('/') + "/"),
            Timeout = RequestTimeout
        };
    }

    public async Task<ApiResult<T>> SendAsync<T>(
        HttpMethod method, string path, string? accessToken, object? body, CancellationToken cancellationToken) =>
        (await SendWithErrorBodyAsync<T>(method, path, accessToken, body, cancellationToken)).Result;

    public async Task<(ApiResult<T> Result, string? ErrorBody)> SendWithErrorBodyAsync<T>(
        HttpMethod method, string path, string? accessToken, object? body, CancellationToken cancellationToken)
    {
        using var request = new HttpRequestMessage(method, path);
        if (accessToken is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        }

        if (body is not null)
        {
            // The body is serialized by its runtime type, so a record passed as object still
            // writes all of its properties.
            request.Content = JsonContent.Create(body, body.GetType(), options: JsonOptions);
        }

        HttpStatusCode status;
        string text;
        try
        {
            using var response = await _http.SendAsync(request, cancellationToken);
            status = response.StatusCode;
            text = await response.Content.ReadAsStringAsync(cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException && !cancellationToken.IsCancellationRequested)
        {
            // Reached when sending or reading fails with HttpRequestException or
            // OperationCanceledException while the caller's token is not cancelled, as on a
            // timeout. A cancellation the caller asked for propagates instead.
            return (ApiResult<T>.Fail(NetworkError), null);
        }

        if ((int)status is >= 200 and < 300)
        {
            // The body is ignored here, so an empty 204 reply still succeeds with true.
            if (typeof(T) == typeof(bool))
            {
                return (ApiResult<T>.Ok((T)(object)true), null);
            }

            // An empty or malformed 2xx body, or one that deserializes to null, becomes
            // INVALID_RESPONSE.
            return TryDeserialize<T>(text) is { } data
                ? (ApiResult<T>.Ok(data), null)
                : (ApiResult<T>.Fail(InvalidResponse), null);
        }

        // For example, a 404 whose body has code NOT_FOUND yields NOT_FOUND, a 404 with an HTML
        // page yields HTTP_404, and a 502 with an HTML page yields NETWORK_ERROR.
        var error = TryDeserialize<ApiErrorDto>(text);
        // A gateway's own error page (5xx without an ApiErrorDto) means the server was not reached.
        var code = string.IsNullOrEmpty(error?.Code)
            ? (int)status >= 500 ? NetworkError : $"HTTP_{(int)status}"
            : error.Code;
        // The raw text is returned only on the failure path. That is what lets SendLoginAsync
        // parse a richer error shape.
        return (ApiResult<T>.Fail(code), text);
    }

    /// <summary>
    /// Returns default for null, blank or malformed JSON. For reference types that is null, which
    /// callers treat as a failed parse.
    /// </summary>
    public static T? TryDeserialize<T>(string? text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return default;
        }

        try
        {
            return JsonSerializer.Deserialize<T>(text, JsonOptions);
        }
        catch (JsonException)
        {
            return default;
        }
    }
}
