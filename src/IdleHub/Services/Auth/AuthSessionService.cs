using System.Runtime.InteropServices;

using IdleHub.Services.Sync;

namespace IdleHub.Services.Auth;

/// <summary>
/// Owns the bearer & refresh token lifecycle and the in-memory user/entitlement snapshot.
/// The refresh token is persisted via <see cref="ISecureTokenStore"/>; the access
/// token is kept in memory only.
/// </summary>
public sealed class AuthSessionService : ISyncAuthenticatedClient
{
    private readonly IIdleHubApiClient _apiClient;
    private readonly ISecureTokenStore _tokenStore;
    private readonly ISyncApiClient _syncApiClient;
    private readonly TimeProvider _timeProvider;

    private string? _accessToken;
    /// <summary>
    /// Null means there is no usable access token, so the next protected call refreshes.
    /// </summary>
    private DateTime? _accessTokenExpiresAtUtc;

    // Time-based entitlement deadline: the last end instant (UTC) observed from the
    // server. Never corrected by the local clock; the deadline is local-now-derived.
    private DateTime? _knownEntitlementEndUtc;
    private readonly object _deadlineGate;
    private ITimer? _deadlineTimer;
    /// <summary>
    /// Lets a reschedule for the same end instant keep the running timer.
    /// </summary>
    private DateTime? _scheduledDeadlineEndUtc;
    // Generation guard: a TimerCallback already queued for a stale timer might still
    // fire after the replacement. Each schedule/cancel bumps the generation, so the
    // callback can tell it fired for a timer that is no longer current.
    private long _deadlineGeneration;
    // A timer's due time is limited to about 49.7 days: a later end is reached in steps.
    private static readonly TimeSpan MaxDeadlineTimerDue = TimeSpan.FromDays(30);

    // Current-app-session heartbeat: detects device-slot removal / deactivation while
    // a session is active but no authenticated request is being made. Offline sessions
    // expose no fresh access token, so the poll is skipped.
    private readonly object _heartbeatGate;
    private ITimer? _heartbeatTimer;
    /// <summary>
    /// Set while a heartbeat tick is running, so that overlapping ticks are skipped.
    /// </summary>
    private bool _heartbeatInFlight;
    private long _heartbeatGeneration;

    public AuthSessionService(
        IIdleHubApiClient apiClient,
        ISecureTokenStore tokenStore,
        ISyncApiClient syncApiClient,
        TimeProvider? timeProvider = null)
    {
        _apiClient = apiClient;
        _tokenStore = tokenStore;
        _syncApiClient = syncApiClient;
        // Clock reads and both timers go through this provider, so a substitute provider controls
        // all deadline and heartbeat timing.
        _timeProvider = timeProvider ?? TimeProvider.System;
        _deadlineGate = new object();
        _heartbeatGate = new object();
        // Read once here. Every later login and verification sends the same value.
        Platform = TryGetPlatformDescription();
    }

    /// <summary>Current user, or <see langword="null"/> when not authenticated.</summary>
    public MeResponseDto? CurrentUser { get; private set; }

    /// <summary>Whether a user is currently signed in.</summary>
    public bool IsAuthenticated => CurrentUser != null;

    /// <summary>Stable local device identifier (created once, persisted with the refresh token).</summary>
    public string DeviceIdentifier => _tokenStore.GetOrCreateDeviceIdentifier();

    /// <summary>Access decision; refreshed from the entitlement endpoint and login responses.</summary>
    public EntitlementDto? CurrentEntitlement { get; private set; }

    /// <summary>
    /// Last known subscription/trial end instant (UTC) without a server round
    /// trip. The effective access deadline is local-now relative to this value.
    /// </summary>
    public DateTime? KnownEntitlementEndUtc => _knownEntitlementEndUtc;

    /// <summary>
    /// True when the session is running from the bounded offline grace snapshot
    /// (the refresh token itself is still valid on the server).
    /// </summary>
    public bool IsOfflineSession { get; private set; }

    /// <summary>
    /// Raised when the offline grace period elapses without a reconnect.
    /// Marshalled to the UI thread. After this event the session is no longer
    /// authenticated.
    /// </summary>
    public event EventHandler? OfflineSessionExpired;

    /// <summary>
    /// Raised when a protected call or a refresh reveals the entitlement gate has
    /// closed (new local password operations must stop immediately). Marshalled
    /// to the UI thread.
    /// </summary>
    public event EventHandler? EntitlementLost;

    /// <summary>
    /// Raised when a confirmed fresh entitlement snapshot reveals that new local
    /// password operations can resume.
    /// Marshalled to the UI thread.
    /// </summary>
    public event EventHandler? EntitlementRestored;

    /// <summary>
    /// Raised when the device session is confirmed invalidated (revoked from another
    /// device or removed by an administrator). Local auth state is cleared first.
    /// </summary>
    public event EventHandler? DeviceSessionRevoked;

    /// <summary>Platform read once at service construction.</summary>
    public string? Platform { get; }

    /// <summary>
    /// Only this exact code is treated as transient. Every other failure code follows the
    /// non-transient paths.
    /// </summary>
    private static bool IsTransientNetworkError(string? errorCode) => errorCode == "NETWORK_ERROR";

    /// <summary>Restores the best-effort session after app restart by refreshing the stored token.</summary>
    public async Task<bool> TryRestoreSessionAsync(CancellationToken cancellationToken = default)
    {
        // Each restore attempt starts from an online state. Only TryRestoreOfflineSession sets the
        // flag again.
        IsOfflineSession = false;
        StoredSession? stored = _tokenStore.Load();
        if (stored == null)
        {
            return false;
        }

        ApiResult<RefreshResponseDto> refreshed = await _apiClient.RefreshAsync(stored.RefreshToken, cancellationToken);
        if (!refreshed.Success)
        {
            LastError = refreshed.ErrorCode;
            if (IsTransientNetworkError(refreshed.ErrorCode))
            {
                // Server unreachable: keep the existing refresh token and try a
                // bounded offline session from the local snapshot.
                return TryRestoreOfflineSession(stored);
            }
            // Three outcomes apply. A network error keeps everything, ENTITLEMENT_REQUIRED keeps
            // the tokens but drops the snapshot, and any other error drops the whole stored
            // session.
            if (refreshed.ErrorCode != "ENTITLEMENT_REQUIRED")
            {
                // Genuine failure (token invalid or revoked): clear the stored session.
                _tokenStore.Clear();
            }
            else
            {
                // Tokens still valid but entitlement closed: the snapshot must not
                // bridge that state into a false offline session.
                _tokenStore.ClearOfflineSnapshot();
            }
            return false;
        }

        // Saves the rotated refresh token before the profile call. A transient profile failure
        // below therefore keeps the new token rather than the one just spent.
        ApplyLogin(refreshed.Data!.AccessToken, refreshed.Data.AccessTokenExpiresAtUtc, refreshed.Data.RefreshToken, stored.DeviceIdentifier);

        ApiResult<MeResponseDto> me = await _apiClient.GetMeAsync(_accessToken!, cancellationToken);
        if (!me.Success)
        {
            if (IsTransientNetworkError(me.ErrorCode))
            {
                // The refresh itself succeeded but the follow-up profile call hit a
                // transient network error — the server may be momentarily
                // unreachable. Do NOT destroy the session: keep the rotated tokens
                // and fall back to a bounded offline session from the local
                // snapshot (e.g. a flaky Wi-Fi blip at startup). A genuine
                // revocation is reported by a non-transient error code and still
                // clears the session below.
                LastError = me.ErrorCode;
                return TryRestoreOfflineSession(stored);
            }
            _tokenStore.Clear();
            _accessToken = null;
            CurrentUser = null;
            return false;
        }
        CurrentUser = me.Data;
        EnsureHeartbeatStarted();

        // The entitlement embedded in the refresh response is applied first for an immediate gate
        // state. The dedicated call then replaces it and may persist an offline snapshot.
        // CurrentUser must already be set for that, because UpdateOfflineSnapshotAsync does
        // nothing without a user.
        if (refreshed.Data.Entitlement != null)
        {
            ApplyEntitlement(refreshed.Data.Entitlement);
        }
        await RefreshEntitlementAsync(cancellationToken);
        return true;
    }

    /// <summary>
    /// Establishes a LOCAL-ONLY snapshot session after a transient network error:
    /// if a strict-valid <see cref="OfflineSessionSnapshot"/> exists for this
    /// device and its grace period has not elapsed, applies it without network.
    /// Returns false if no valid snapshot exists.
    /// </summary>
    private bool TryRestoreOfflineSession(StoredSession stored)
    {
        OfflineSessionSnapshot? snapshot = _tokenStore.LoadOfflineSnapshot();
        if (snapshot == null)
        {
            return false;
        }
        // The snapshot must belong to exactly this device.
        if (!string.Equals(snapshot.DeviceIdentifier, stored.DeviceIdentifier, StringComparison.Ordinal))
        {
            return false;
        }
        DateTime nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        if (!OfflineGracePolicy.IsValid(snapshot, nowUtc))
        {
            return false;
        }

        CurrentUser = new MeResponseDto(
            snapshot.UserId, snapshot.Email, snapshot.EmailVerified, snapshot.UserStatus);
        // The last argument carries the snapshot end instant only when the snapshot was taken for
        // a trial.
        ApplyEntitlement(new EntitlementDto(
            snapshot.CanUseApplication,
            snapshot.AccessReason,
            snapshot.PlanCode,
            snapshot.PlanName,
            snapshot.MaxActiveDevices,
            snapshot.CurrentActiveDevices,
            snapshot.RemainingDeviceSlots,
            snapshot.SubscriptionStatus,
            snapshot.TrialStatus,
            snapshot.TrialStatus == null ? null : snapshot.KnownEntitlementEndUtc));
        // Assigned after ApplyEntitlement, because ApplyEntitlement resets this field whenever the
        // rebuilt entitlement is closed.
        _knownEntitlementEndUtc = snapshot.KnownEntitlementEndUtc;
        // An offline session holds no access token, so every protected call goes through the
        // refresh path in EnsureFreshAccessTokenAsync. That path is where reconnect and grace
        // re-evaluation happen.
        _accessToken = null;
        _accessTokenExpiresAtUtc = null;
        IsOfflineSession = true;
        // The NETWORK_ERROR recorded by the caller is absorbed by a successful offline restore.
        LastError = null;
        return true;
    }

    /// <summary>Last API error code (NETWORK_ERROR / INVALID_CREDENTIALS / ...).</summary>
    public string? LastError { get; private set; }

    // ----- Thin delegations to IIdleHubApiClient (UI talks to the service) -----

    /// <summary>Registers an email/password account (email verification may be required next).</summary>
    public Task<ApiResult<RegisterResponseDto>> RegisterAsync(
        string email,
        string password,
        string confirmPassword,
        CancellationToken cancellationToken = default) =>
        _apiClient.RegisterAsync(email, password, confirmPassword, cancellationToken);

    /// <summary>Resends an email verification code to the given address.</summary>
    public Task<ApiResult<ResendVerificationResponseDto>> ResendVerificationAsync(
        string email, CancellationToken cancellationToken = default) =>
        _apiClient.ResendVerificationAsync(email, cancellationToken);

    /// <summary>
    /// Submits the email verification code; on success establishes an
    /// authenticated session exactly like login (same rules: profile + entitlement).
    /// </summary>
    public async Task<ApiResult<VerifyEmailResponseDto>> VerifyEmailAsync(
        string email,
        string code,
        CancellationToken cancellationToken = default)
    {
        string deviceIdentifier = DeviceIdentifier;
        ApiResult<VerifyEmailResponseDto> result = await _apiClient.VerifyEmailAsync(
            email, code, deviceIdentifier, Environment.MachineName, Platform, cancellationToken);

        // Only a successful verification that also carries a session signs the user in.
        if (result.Success && result.Data?.Session is { } newSession)
        {
            ApplyLogin(
                newSession.AccessToken,
                newSession.AccessTokenExpiresAtUtc,
                newSession.RefreshToken,
                deviceIdentifier);

            // Same sequence as login: the profile first, then the embedded entitlement, then the
            // authoritative entitlement refresh.
            ApiResult<MeResponseDto> me = await _apiClient.GetMeAsync(_accessToken!, cancellationToken);
            if (me.Success)
            {
                CurrentUser = me.Data;
                EnsureHeartbeatStarted();
                if (newSession.Entitlement != null)
                {
                    ApplyEntitlement(newSession.Entitlement);
                }
                await RefreshEntitlementAsync(cancellationToken);
            }
            else
            {
                LastError = me.ErrorCode;
            }
        }
        else if (result.Success)
        {
            // Verified, but not signed in (e.g. DEVICE_LIMIT_REACHED): the caller reports why.
            LastError = result.Data?.AutoLoginErrorCode;
        }

        return result;
    }

    /// <summary>Logs in with verified email/password.</summary>
    public async Task<LoginAttemptResult> LoginAsync(
        string email,
        string password,
        bool takeOverExistingSession = false,
        CancellationToken cancellationToken = default)
    {
        string deviceIdentifier = DeviceIdentifier;
        LoginAttemptResult result = await _apiClient.LoginAsync(
            email, password, deviceIdentifier, Environment.MachineName, Platform, takeOverExistingSession, cancellationToken);

        await ApplySuccessfulLoginResultAsync(result, deviceIdentifier, cancellationToken);

        return result;
    }

    public Task<ApiResult<AppGoogleLoginStartResponseDto>> StartGoogleLoginAsync(
        CancellationToken cancellationToken = default) =>
        _apiClient.StartGoogleAppLoginAsync(cancellationToken);

    public Task<ApiResult<AppGoogleLoginPollResponseDto>> PollGoogleLoginAsync(
        string attemptToken,
        CancellationToken cancellationToken = default) =>
        _apiClient.PollGoogleAppLoginAsync(attemptToken, cancellationToken);

    public async Task<LoginAttemptResult> ExchangeGoogleLoginAsync(
        string attemptToken,
        bool takeOverExistingSession = false,
        CancellationToken cancellationToken = default)
    {
        string deviceIdentifier = DeviceIdentifier;
        LoginAttemptResult result = await _apiClient.ExchangeGoogleAppLoginAsync(
            attemptToken, deviceIdentifier, Environment.MachineName, Platform, takeOverExistingSession, cancellationToken);

        await ApplySuccessfulLoginResultAsync(result, deviceIdentifier, cancellationToken);

        return result;
    }

    private async Task ApplySuccessfulLoginResultAsync(
        LoginAttemptResult result,
        string deviceIdentifier,
        CancellationToken cancellationToken)
    {
        if (!result.Success)
        {
            return;
        }

        ApplyLogin(result.Data!.AccessToken, result.Data.AccessTokenExpiresAtUtc, result.Data.RefreshToken, deviceIdentifier);

        // Tokens are already saved at this point. A failed profile call leaves CurrentUser null,
        // so neither the heartbeat nor the entitlement is applied.
        ApiResult<MeResponseDto> me = await _apiClient.GetMeAsync(_accessToken!, cancellationToken);
        if (me.Success)
        {
            CurrentUser = me.Data;
            EnsureHeartbeatStarted();
        }
        else
        {
            LastError = me.ErrorCode;
        }

        // The entitlement is applied only once a user exists, so the follow-up refresh can persist
        // an offline snapshot.
        if (me.Success && result.Data!.Entitlement != null)
        {
            ApplyEntitlement(result.Data.Entitlement);
        }
        if (me.Success)
        {
            await RefreshEntitlementAsync(cancellationToken);
        }
    }

    /// <summary>Refreshes entitlement from the server using the stored bearer token.</summary>
    public async Task RefreshEntitlementAsync(CancellationToken cancellationToken = default)
    {
        // Returns silently on failure, and LastError holds the reason.
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return;
        }
        ApiResult<EntitlementDto> entitlement = DetectDeviceSessionRevoked(
            await _apiClient.GetEntitlementAsync(_accessToken!, cancellationToken));
        if (entitlement.Success)
        {
            ApplyEntitlement(entitlement.Data!);
            // Only a CONFIRMED authoritative entitlement may feed the offline
            // snapshot.
            await UpdateOfflineSnapshotAsync(entitlement.Data!, cancellationToken);
        }
    }

    /// <summary>
    /// Persists a bounded offline-grace snapshot when the current authenticated
    /// state carries a known end instant: an active trial (TrialEndsAt) or an
    /// active subscription (CurrentPeriodEnd, looked up by plan). No known end
    /// instant -> no snapshot. Also (re)starts the local deadline timer.
    /// </summary>
    private async Task UpdateOfflineSnapshotAsync(EntitlementDto entitlement, CancellationToken cancellationToken)
    {
        // Without a signed-in user there is no identity to snapshot.
        MeResponseDto? user = CurrentUser;
        if (user == null)
        {
            return;
        }

        if (!entitlement.CanUseApplication)
        {
            // No grace for a blocked entitlement: no snapshot to bridge it offline.
            return;
        }

        DateTime? endUtc = await ResolveKnownEntitlementEndUtcAsync(entitlement, cancellationToken);
        if (endUtc == null)
        {
            return;
        }

        // The known end and timer are updated before the snapshot is written. The in-memory
        // deadline applies even if persisting the snapshot fails.
        _knownEntitlementEndUtc = endUtc;
        ScheduleOrRescheduleDeadlineTimer(endUtc.Value);

        var snapshot = new OfflineSessionSnapshot(
            user.Id,
            user.Email,
            user.EmailVerified,
            user.Status,
            DeviceIdentifier,
            _timeProvider.GetUtcNow().UtcDateTime,
            entitlement.CanUseApplication,
            entitlement.AccessReason,
            entitlement.PlanCode,
            entitlement.PlanName,
            entitlement.MaxActiveDevices,
            entitlement.CurrentActiveDevices,
            entitlement.RemainingDeviceSlots,
            entitlement.SubscriptionStatus,
            entitlement.TrialStatus,
            endUtc.Value);
        _tokenStore.SaveOfflineSnapshot(snapshot);
    }

    /// <summary>
    /// Resolves the best known end instant: trial end from the entitlement
    /// itself, otherwise the active subscription's current period end looked up
    /// via the subscription list.
    /// </summary>
    private async Task<DateTime?> ResolveKnownEntitlementEndUtcAsync(EntitlementDto entitlement, CancellationToken cancellationToken)
    {
        // A trial status takes precedence over a subscription. A trial with no TrialEndsAt yields
        // no end instant and so no snapshot.
        if (entitlement.TrialStatus != null)
        {
            return entitlement.TrialEndsAt;
        }
        if (entitlement.SubscriptionStatus != null)
        {
            ApiResult<IReadOnlyList<SubscriptionDto>> subs =
                await _apiClient.GetSubscriptionsAsync(_accessToken!, cancellationToken);
            if (!subs.Success)
            {
                return null;
            }
            // Only Active subscriptions count, restricted to the entitlement's plan when one is
            // named. The latest period end wins, and an empty match yields null.
            return subs.Data!
                .Where(s => s.Status == "Active" &&
                            (entitlement.PlanCode == null || s.PlanCode == entitlement.PlanCode))
                .OrderByDescending(s => s.CurrentPeriodEnd)
                .FirstOrDefault()?.CurrentPeriodEnd;
        }
        return null;
    }

    /// <summary>Lists the authenticated user's registered devices.</summary>
    public async Task<ApiResult<IReadOnlyList<DeviceDto>>> GetDevicesAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            // Falls back to NOT_AUTHENTICATED when the token check failed without recording a
            // reason.
            return ApiResult<IReadOnlyList<DeviceDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        return DetectDeviceSessionRevoked(await _apiClient.GetDevicesAsync(_accessToken!, cancellationToken));
    }

    /// <summary>Revokes one of the user's devices; refreshes entitlement afterwards.</summary>
    public async Task<ApiResult<bool>> RevokeDeviceAsync(Guid deviceId, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<bool>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<bool> result = DetectDeviceSessionRevoked(
            await _apiClient.RevokeDeviceAsync(_accessToken!, deviceId, cancellationToken));
        if (result.Success)
        {
            await RefreshEntitlementAsync(cancellationToken);
        }
        return result;
    }

    /// <summary>Lists available subscription plans.</summary>
    public Task<ApiResult<IReadOnlyList<PlanDto>>> GetPlansAsync(CancellationToken cancellationToken = default) =>
        _apiClient.GetPlansAsync(cancellationToken);

    /// <summary>Creates a payment order for the chosen plan.</summary>
    public async Task<ApiResult<OrderDto>> CreateOrderAsync(string planCode, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<OrderDto>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        return DetectDeviceSessionRevoked(await _apiClient.CreateOrderAsync(_accessToken!, planCode, cancellationToken));
    }

    /// <summary>Submits manual improvement feedback on behalf of the authenticated user.</summary>
    public async Task<ApiResult<bool>> SubmitSupportFeedbackAsync(
        string name,
        string category,
        string message,
        CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<bool>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        return DetectDeviceSessionRevoked(
            await _apiClient.SubmitSupportFeedbackAsync(_accessToken!, name, category, message, cancellationToken));
    }

    /// <summary>Fetches a single order (used to poll for payment confirmation).</summary>
    public async Task<ApiResult<OrderDto>> GetOrderAsync(Guid orderId, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<OrderDto>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<OrderDto> result = DetectDeviceSessionRevoked(
            await _apiClient.GetOrderAsync(_accessToken!, orderId, cancellationToken));
        // A paid order refreshes the entitlement so that newly purchased access is visible
        // immediately.
        if (result.Success && result.Data?.Status == "Paid")
        {
            await RefreshEntitlementAsync(cancellationToken);
        }
        return result;
    }

    /// <summary>Lists the authenticated user's subscriptions.</summary>
    public async Task<ApiResult<IReadOnlyList<SubscriptionDto>>> GetSubscriptionsAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<IReadOnlyList<SubscriptionDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        return DetectDeviceSessionRevoked(await _apiClient.GetSubscriptionsAsync(_accessToken!, cancellationToken));
    }

    /// <summary>Cancels one of the user's subscriptions; refreshes entitlement afterwards.</summary>
    public async Task<ApiResult<bool>> CancelSubscriptionAsync(Guid subscriptionId, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<bool>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<bool> result = DetectDeviceSessionRevoked(
            await _apiClient.CancelSubscriptionAsync(_accessToken!, subscriptionId, cancellationToken));
        if (result.Success)
        {
            await RefreshEntitlementAsync(cancellationToken);
        }
        return result;
    }

    /// <summary>Logs out: revokes the refresh token server-side (best effort) and clears local tokens.</summary>
    public async Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        // Loaded before clearing so that the refresh token can still be sent for server-side
        // revocation.
        StoredSession? stored = _tokenStore.Load();
        if (stored != null)
        {
            // Best effort; server outcome (including NETWORK_ERROR) does not block local sign-out.
            await _apiClient.LogoutAsync(stored.RefreshToken, cancellationToken);
        }

        // Local sign-out always happens, whatever the server returned.
        _tokenStore.Clear();
        _accessToken = null;
        _accessTokenExpiresAtUtc = null;
        CurrentUser = null;
        CurrentEntitlement = null;
        IsOfflineSession = false;
        _knownEntitlementEndUtc = null;
        CancelDeadlineTimer();
        StopHeartbeat();
    }

    private async Task<bool> EnsureFreshAccessTokenAsync(CancellationToken cancellationToken)
    {
        // The 30-second margin treats a token that is about to expire as already stale. For
        // example, at 12:00:00 a token expiring at 12:00:20 is refreshed, while one expiring at
        // 12:00:31 is reused. A null expiry makes the lifted comparison false, so a missing expiry
        // always takes the refresh path.
        if (_accessToken != null && _accessTokenExpiresAtUtc > _timeProvider.GetUtcNow().UtcDateTime.AddSeconds(30))
        {
            // The local deadline is checked only on this cached-token path. The refresh path below
            // either applies server state or fails.
            CheckLocalEntitlementDeadline();
            return true;
        }
        StoredSession? stored = _tokenStore.Load();
        if (stored == null)
        {
            LastError = "NOT_AUTHENTICATED";
            return false;
        }
        // Refresh again if missing or near expiry.
        ApiResult<RefreshResponseDto> refreshed = await _apiClient.RefreshAsync(stored.RefreshToken, cancellationToken);
        if (!refreshed.Success)
        {
            LastError = refreshed.ErrorCode;
            if (IsTransientNetworkError(refreshed.ErrorCode))
            {
                // Server unreachable mid-session: keep tokens; an active offline
                // session gets re-evaluated against the grace snapshot.
                if (IsOfflineSession)
                {
                    // Expiry is judged only here and at restore. While the grace period holds, the
                    // session stays offline and the call simply fails.
                    ReevaluateOfflineGraceOrExpire();
                }
                return false;
            }
            if (refreshed.ErrorCode != "ENTITLEMENT_REQUIRED")
            {
                // With a signed-in user, any non-transient refresh failure other than
                // ENTITLEMENT_REQUIRED counts as a confirmed invalidation. The shared teardown
                // clears the tokens and raises DeviceSessionRevoked, so the token reset further
                // down is not needed here.
                if (CurrentUser != null)
                {
                    HandleDeviceSessionInvalidated(refreshed.ErrorCode ?? "SESSION_INVALID");
                    return false;
                }
                // Tokens invalid/revoked outside an active session (e.g. cold start).
                _tokenStore.Clear();
            }
            else
            {
                // Entitlement closed: invalidate the bounded snapshot so it can
                // never bridge this state into an offline session.
                _tokenStore.ClearOfflineSnapshot();
            }
            // Dropping the in-memory token forces the next protected call back through the refresh
            // path.
            _accessToken = null;
            _accessTokenExpiresAtUtc = null;
            return false;
        }
        ApplyLogin(refreshed.Data!.AccessToken, refreshed.Data.AccessTokenExpiresAtUtc, refreshed.Data.RefreshToken, stored.DeviceIdentifier);
        if (!IsOfflineSession && refreshed.Data.Entitlement != null)
        {
            // An offline session must NOT adopt server state from an incidental
            // refresh: only the explicit reconnect call below may exit
            // degraded mode (otherwise the grace period could be extended).
            ApplyEntitlement(refreshed.Data.Entitlement);
        }
        // Refresh success alone does not end offline mode. Only a successful profile call in
        // ReconcileAfterReconnectAsync flips IsOfflineSession.
        if (IsOfflineSession)
        {
            await ReconcileAfterReconnectAsync(cancellationToken);
        }
        return true;
    }

    /// <summary>
    /// Explicit reconnect: an active offline session may exit degraded mode only
    /// after a SUCCESSFUL current-state call (profile), then the subscription
    /// state is refetched. Transient errors keep the session offline.
    /// </summary>
    private async Task ReconcileAfterReconnectAsync(CancellationToken cancellationToken)
    {
        // A non-transient failure also stays offline here. Teardown for a revoked token comes only
        // from a later refresh failure.
        ApiResult<MeResponseDto> me = await _apiClient.GetMeAsync(_accessToken!, cancellationToken);
        if (!me.Success)
        {
            // Still offline (or the token is no longer valid): stay in degraded mode.
            return;
        }
        CurrentUser = me.Data;
        // Cleared before the entitlement refresh so that the nested token check cannot re-enter
        // reconciliation, and so the confirmed entitlement can feed a new offline snapshot.
        IsOfflineSession = false;
        EnsureHeartbeatStarted();
        await RefreshEntitlementAsync(cancellationToken);
    }

    /// <summary>
    /// A protected call returned a transient network error while an offline
    /// session is active: end the session (clear user/entitlement, raise
    /// OfflineSessionExpired) once the grace period has elapsed.
    /// </summary>
    private void ReevaluateOfflineGraceOrExpire()
    {
        OfflineSessionSnapshot? snapshot = _tokenStore.LoadOfflineSnapshot();
        DateTime nowUtc = _timeProvider.GetUtcNow().UtcDateTime;
        // A missing snapshot ends the offline session the same way an elapsed one does.
        if (snapshot != null && OfflineGracePolicy.IsValid(snapshot, nowUtc))
        {
            return; // Still within grace: remain degraded/offline.
        }
        // The stored refresh token is left in place, and only the in-memory session ends. A later
        // restore can still try the server.
        CurrentUser = null;
        CurrentEntitlement = null;
        IsOfflineSession = false;
        LastError = "OFFLINE_GRACE_EXPIRED";
        StopHeartbeat();
        RaiseOfflineSessionExpired();
    }

    private void ApplyEntitlement(EntitlementDto? entitlement)
    {
        // A null entitlement counts as closed. So the first accessible entitlement after sign-in
        // also raises EntitlementRestored.
        bool wasAccessible = CurrentEntitlement?.CanUseApplication ?? false;

        CurrentEntitlement = entitlement;

        bool isAccessible = entitlement?.CanUseApplication ?? false;

        // This runs on every closed apply, not just on the open-to-closed transition, so a closed
        // state never keeps a deadline, timer or snapshot.
        if (!isAccessible)
        {
            // Closed: never keep a deadline that could re-open access later, and
            // never bridge a closed entitlement into an offline session.
            _knownEntitlementEndUtc = null;
            CancelDeadlineTimer();
            // The snapshot is cleared only when one is present. An online session with nothing
            // persisted is left untouched.
            if (_tokenStore.LoadOfflineSnapshot() != null)
            {
                _tokenStore.ClearOfflineSnapshot();
            }
        }

        if (wasAccessible && !isAccessible)
        {
            // Closed: the UI must drop new local password operations immediately.
            RaiseEntitlementLost();
        }
        else if (!wasAccessible && isAccessible)
        {
            RaiseEntitlementRestored();
        }
    }

    /// <summary>
    /// Cheap deterministic deadline check, safe to call from any entitlement or
    /// token path. If the server-reported end instant has elapsed, the access
    /// gate closes immediately from the local machine clock — the server is not
    /// needed.
    /// </summary>
    private void CheckLocalEntitlementDeadline()
    {
        EntitlementDto? entitlement = CurrentEntitlement;
        // Returning early when access is already closed keeps a repeated check from raising
        // EntitlementLost twice.
        if (entitlement == null || !entitlement.CanUseApplication)
        {
            return;
        }
        if (_knownEntitlementEndUtc is { } endUtc &&
            _timeProvider.GetUtcNow().UtcDateTime >= endUtc)
        {
            // The with-expression keeps plan and device fields and changes only the gate. Because
            // access was open, ApplyEntitlement clears the deadline, timer and snapshot and raises
            // EntitlementLost.
            ApplyEntitlement(entitlement with
            {
                CanUseApplication = false,
                AccessReason = "LocalDeadlineReached"
            });
        }
    }

    private void ScheduleOrRescheduleDeadlineTimer(DateTime endUtc)
    {
        lock (_deadlineGate)
        {
            // The same end with a live timer keeps the existing timer and its generation, so
            // frequent entitlement refreshes do not restart the wait.
            if (_scheduledDeadlineEndUtc == endUtc && _deadlineTimer != null)
            {
                return;
            }
            _deadlineTimer?.Dispose();
            _scheduledDeadlineEndUtc = endUtc;
            // The generation is passed as the timer state so that OnDeadlineTimerFired can reject
            // callbacks from superseded timers.
            long generation = ++_deadlineGeneration;
            // The due time is clamped to the range 0 through 30 days. For an end 75 days ahead,
            // the timer fires at 30 days, is re-armed for 30 days, then for 15 days. An end
            // already past fires at once.
            TimeSpan due = DeadlineTimerDue(endUtc);
            _deadlineTimer = _timeProvider.CreateTimer(
                OnDeadlineTimerFired, generation, due, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>The wait until <paramref name="endUtc"/>: never negative, and at most what one timer step may take.</summary>
    private TimeSpan DeadlineTimerDue(DateTime endUtc) =>
        TimeSpan.FromTicks(Math.Clamp((endUtc - _timeProvider.GetUtcNow().UtcDateTime).Ticks, 0, MaxDeadlineTimerDue.Ticks));

    private void CancelDeadlineTimer()
    {
        lock (_deadlineGate)
        {
            _deadlineTimer?.Dispose();
            _deadlineTimer = null;
            _scheduledDeadlineEndUtc = null;
            // Invalidate any callback already queued for the timer just disposed.
            _deadlineGeneration++;
        }
    }

    private void OnDeadlineTimerFired(object? state)
    {
        // Ignore a stale callback: the timer it belongs to was superseded or
        // cancelled while this callback was already queued.
        lock (_deadlineGate)
        {
            if (state is not long generation || generation != _deadlineGeneration)
            {
                return;
            }
            // A matching generation implies a scheduled end is set, since CancelDeadlineTimer both
            // nulls the end and bumps the generation.
            TimeSpan due = DeadlineTimerDue(_scheduledDeadlineEndUtc!.Value);
            if (due > TimeSpan.Zero)
            {
                // Fired at the cap while the end is still ahead: re-arm the same timer.
                _deadlineTimer?.Change(due, Timeout.InfiniteTimeSpan);
                return;
            }
        }
        // This runs outside the lock. The entitlement handlers and the timer cancellation it
        // triggers therefore do not run while _deadlineGate is held.
        CheckLocalEntitlementDeadline();
    }

    /// <summary>
    /// A protected API call returned ENTITLEMENT_REQUIRED: the server enforced a
    /// gate the local snapshot believed to be open. Treat this as a confirmed
    /// entitlement loss and run the normal closed-state path.
    /// </summary>
    private void NoteEntitlementRequiredFromProtectedCall()
    {
        // With no known entitlement, a closed placeholder is applied. The previous state counts as
        // closed, so no EntitlementLost is raised in that case.
        EntitlementDto current = CurrentEntitlement ??
            new EntitlementDto(false, "NoActiveSubscription", null, null, null, 0, null, null, null, null);
        ApplyEntitlement(current with { CanUseApplication = false });
    }

    /// <summary>
    /// Only these two codes count as confirmed invalidation. Other failures, including
    /// NETWORK_ERROR, leave the session alone.
    /// </summary>
    private static bool IsDeviceSessionInvalidated(string? errorCode)
        => errorCode == "DEVICE_SESSION_REVOKED" || errorCode == "SESSION_INVALID";

    /// <summary>
    /// Inspects an API result and, when it confirms the device session was
    /// invalidated elsewhere, runs the shared guarded teardown.
    /// </summary>
    private ApiResult<T> DetectDeviceSessionRevoked<T>(ApiResult<T> result)
    {
        if (!result.Success && IsDeviceSessionInvalidated(result.ErrorCode))
        {
            HandleDeviceSessionInvalidated(result.ErrorCode);
        }
        return result;
    }

    /// <summary>
    /// Guarded shared teardown: only clears and emits
    /// <see cref="DeviceSessionRevoked"/> when a user/session is currently
    /// active. A no-op while signed out, so repeated server responses cannot
    /// emit duplicate events.
    /// </summary>
    private void HandleDeviceSessionInvalidated(string? errorCode)
    {
        if (CurrentUser == null)
        {
            return;
        }
        _tokenStore.Clear();
        _accessToken = null;
        _accessTokenExpiresAtUtc = null;
        CurrentUser = null;
        CurrentEntitlement = null;
        IsOfflineSession = false;
        _knownEntitlementEndUtc = null;
        CancelDeadlineTimer();
        StopHeartbeat();
        LastError = errorCode;
        // The event is raised only after all local state is cleared, so handlers observe a
        // signed-out service.
        RaiseDeviceSessionRevoked();
    }

    /// <summary>
    /// Starts the current-app-session heartbeat once (idempotent). Runs every 10s:
    /// calls GET /api/me only when the session is online and a valid access token is
    /// available, using the existing EnsureFreshAccessTokenAsync path. A tick is
    /// skipped while the previous one is still running.
    /// </summary>
    private void EnsureHeartbeatStarted()
    {
        lock (_heartbeatGate)
        {
            if (_heartbeatTimer != null)
            {
                return;
            }
            // Bumping the generation here and in StopHeartbeat invalidates ticks already queued
            // for a disposed timer.
            long generation = ++_heartbeatGeneration;
            // The first tick comes one period after start, not immediately.
            TimeSpan period = TimeSpan.FromSeconds(10);
            _heartbeatTimer = _timeProvider.CreateTimer(
                OnHeartbeatTimerFired, generation, period, period);
        }
    }

    public void StopHeartbeat()
    {
        lock (_heartbeatGate)
        {
            _heartbeatTimer?.Dispose();
            _heartbeatTimer = null;
            _heartbeatGeneration++;
        }
    }

    private void OnHeartbeatTimerFired(object? state)
    {
        lock (_heartbeatGate)
        {
            if (state is not long generation || generation != _heartbeatGeneration)
            {
                return;
            }
        }
        if (_heartbeatInFlight)
        {
            return;
        }
        // Set before the tick starts and cleared in its finally block, so a tick that fails or
        // returns early does not suppress later ticks.
        _heartbeatInFlight = true;
        _ = RunHeartbeatTickAsync();
    }

    private async Task RunHeartbeatTickAsync()
    {
        try
        {
            // Heartbeat never runs offline.
            if (CurrentUser == null || IsOfflineSession)
            {
                return;
            }
            // This may perform a token refresh. A refresh that confirms invalidation tears the
            // session down inside that call.
            if (!await EnsureFreshAccessTokenAsync(CancellationToken.None))
            {
                // EnsureFreshAccessTokenAsync already handles a confirmed
                // invalidation; otherwise the heartbeat stays passive and
                // retries later.
                return;
            }
            // Only the revocation side effect matters. A successful profile response is not
            // applied to CurrentUser.
            _ = DetectDeviceSessionRevoked(await _apiClient.GetMeAsync(_accessToken!, CancellationToken.None));
        }
        finally
        {
            _heartbeatInFlight = false;
        }
    }

    /// <summary>
    /// Raises <see cref="EntitlementLost"/> on the UI thread (marshals onto the
    /// application dispatcher when called from another thread).
    /// </summary>
    private void RaiseEntitlementLost()
    {
        // Without a WPF application, or when already on the dispatcher thread, handlers run
        // synchronously on the calling thread.
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => EntitlementLost?.Invoke(this, EventArgs.Empty));
            return;
        }
        EntitlementLost?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Raises <see cref="EntitlementRestored"/> on the UI thread.</summary>
    private void RaiseEntitlementRestored()
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => EntitlementRestored?.Invoke(this, EventArgs.Empty));
            return;
        }
        EntitlementRestored?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseOfflineSessionExpired()
    {
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => OfflineSessionExpired?.Invoke(this, EventArgs.Empty));
            return;
        }
        OfflineSessionExpired?.Invoke(this, EventArgs.Empty);
    }

    private void RaiseDeviceSessionRevoked()
    {
        // Marshal onto the UI thread when called from a timer/background thread.
        // BeginInvoke returns immediately, so the protected call is never blocked
        // waiting for user interaction.
        System.Windows.Threading.Dispatcher? dispatcher = System.Windows.Application.Current?.Dispatcher;
        if (dispatcher != null && !dispatcher.CheckAccess())
        {
            dispatcher.BeginInvoke(() => DeviceSessionRevoked?.Invoke(this, EventArgs.Empty));
            return;
        }
        DeviceSessionRevoked?.Invoke(this, EventArgs.Empty);
    }

    private void ApplyLogin(string accessToken, DateTime accessTokenExpiresAtUtc, string refreshToken, string deviceIdentifier)
    {
        _accessToken = accessToken;
        _accessTokenExpiresAtUtc = accessTokenExpiresAtUtc;
        // Only the device identifier and refresh token are persisted. The access token and its
        // expiry stay in memory.
        _tokenStore.Save(new StoredSession(deviceIdentifier, refreshToken));
    }

    private static string? TryGetPlatformDescription()
    {
        try
        {
            // Any failure reading the OS description yields a null Platform, which is then sent as
            // is with login requests.
            return RuntimeInformation.OSDescription;
        }
        catch
        {
            return null;
        }
    }

    public Guid? CurrentUserId => CurrentUser?.Id;

    private ApiResult<T> DetectEntitlementLoss<T>(ApiResult<T> result)
    {
        if (!result.Success && result.ErrorCode == "ENTITLEMENT_REQUIRED")
        {
            NoteEntitlementRequiredFromProtectedCall();
        }
        return result;
    }

    public async Task<ApiResult<SyncBootstrapResponseDto>> SyncBootstrapAsync(CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncBootstrapResponseDto>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }

        ApiResult<SyncBootstrapResponseDto> result = await _syncApiClient.BootstrapAsync(_accessToken!, cancellationToken);
        // Both checks inspect the same result. ENTITLEMENT_REQUIRED and the session-invalidation
        // codes are distinct, so at most one of them acts.
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>>> GetAccountGroupsAsync(DateTime? since, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>> result =
            await _syncApiClient.GetAccountGroupsAsync(_accessToken!, since, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>>> UpsertAccountGroupAsync(Guid id, AccountGroupUpsertDto payload, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>> result =
            await _syncApiClient.UpsertAccountGroupAsync(_accessToken!, id, payload, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>>> GetGameAccountsAsync(DateTime? since, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>> result =
            await _syncApiClient.GetGameAccountsAsync(_accessToken!, since, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>>> UpsertGameAccountAsync(Guid id, GameAccountUpsertDto payload, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>> result =
            await _syncApiClient.UpsertGameAccountAsync(_accessToken!, id, payload, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>>> GetGameCatalogEntriesAsync(DateTime? since, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>> result =
            await _syncApiClient.GetGameCatalogEntriesAsync(_accessToken!, since, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>>> UpsertGameCatalogEntryAsync(Guid id, GameCatalogEntryUpsertDto payload, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>> result =
            await _syncApiClient.UpsertGameCatalogEntryAsync(_accessToken!, id, payload, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>>> GetWorkspacesAsync(DateTime? since, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>> result =
            await _syncApiClient.GetWorkspacesAsync(_accessToken!, since, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }

    public async Task<ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>>> UpsertWorkspaceAsync(Guid id, WorkspaceUpsertDto payload, CancellationToken cancellationToken = default)
    {
        if (!await EnsureFreshAccessTokenAsync(cancellationToken))
        {
            return ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>>.Fail(LastError ?? "NOT_AUTHENTICATED");
        }
        ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>> result =
            await _syncApiClient.UpsertWorkspaceAsync(_accessToken!, id, payload, cancellationToken);
        return DetectDeviceSessionRevoked(DetectEntitlementLoss(result));
    }
}
