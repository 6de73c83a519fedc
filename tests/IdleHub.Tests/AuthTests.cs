/*
 * Exercises the client sign-in stack against a shared backend fixture. Each test builds one or
 * more TestDevice instances aimed at backend.BaseUrl and drives the auth service or a view model.
 * It then checks both the returned result and what is left in the auth service and the token
 * store. Verification codes are read back through the fixture. The backend allows one active
 * device per account (see the refusal counts below), so a second device must sign in with
 * takeOver. The last test is a pure check of the offline grace policy with fixed timestamps.
 */
using System.Net.Http;
using IdleHub.Services.Auth;
using IdleHub.ViewModels;
using IdleHub.ViewModels.Auth;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace IdleHub.Tests;

/// <summary>
/// The "backend" collection shares one StubBackend instance across its tests, and xUnit runs tests
/// of one collection one after another, so accounts made by other tests may already exist on it.
/// </summary>
[Collection("backend")]
public sealed class AuthTests(StubBackend backend)
{
    private const string Password = "senha-forte-1";

    [Fact]
    public async Task SignIn_RefusesAWrongPasswordAndKeepsTheRefreshTokenOfARightOne()
    {
        // The account is registered on a throwaway device, so `device` begins with no session and
        // no stored tokens, which the null user check below relies on.
        var email = await new TestDevice(backend.BaseUrl).RegisterAsync(backend, Password);
        var device = new TestDevice(backend.BaseUrl);

        var wrong = await device.LoginAsync(email, "senha-errada");
        Assert.Equal("INVALID_CREDENTIALS", wrong.ErrorCode);
        Assert.Null(device.Auth.CurrentUser);

        // takeOver is required because the registering device already holds the single active
        // session; without it this login ends in DEVICE_LIMIT_REACHED, as the next test shows.
        var right = await device.LoginAsync(email, Password, takeOver: true);
        Assert.True(right.Success);
        Assert.Equal(email, device.Auth.CurrentUser!.Email);
        // The token store must persist exactly the refresh token the server returned, since a
        // later restore reads it from there.
        Assert.Equal(right.Data!.RefreshToken, device.Tokens.Load()!.RefreshToken);
        // Signing in succeeds even though the entitlement of a freshly registered account does not
        // allow using the application.
        Assert.False(device.Auth.CurrentEntitlement!.CanUseApplication);
    }

    [Fact]
    public async Task SecondDevice_HitsTheDeviceLimitThenTakesTheSessionOver()
    {
        var first = new TestDevice(backend.BaseUrl);
        var email = await first.RegisterAsync(backend, Password);
        var second = new TestDevice(backend.BaseUrl);

        var refused = await second.LoginAsync(email, Password);
        Assert.Equal("DEVICE_LIMIT_REACHED", refused.ErrorCode);
        // The refusal carries the counts a takeover prompt needs: one active device out of one
        // allowed.
        Assert.Equal((1, 1), (refused.CurrentActiveDevices, refused.MaxActiveDevices));

        var takenOver = await second.LoginAsync(email, Password, takeOver: true);
        Assert.True(takenOver.Success);

        // After the takeover, the first device's stored refresh token is refused with the
        // revocation code rather than succeeding.
        var firstRefresh = await first.Api.RefreshAsync(first.Tokens.Load()!.RefreshToken);
        Assert.Equal("DEVICE_SESSION_REVOKED", firstRefresh.ErrorCode);
    }

    [Fact]
    public async Task Register_VerifiesOnlyTheLatestCodeFromTheMailbox()
    {
        var device = new TestDevice(backend.BaseUrl);
        var email = TestDevice.NewEmail();
        Assert.True((await device.Auth.RegisterAsync(email, Password, Password)).Success);
        var firstCode = await backend.LatestCodeAsync(email);
        Assert.True((await device.Auth.ResendVerificationAsync(email)).Success);
        var newCode = await backend.LatestCodeAsync(email);

        // A resend may hand back the same code, so the stale-code check only runs when a new code
        // was issued; verifying the stale code must leave nobody signed in.
        if (firstCode != newCode)
        {
            await device.Auth.VerifyEmailAsync(email, firstCode);
            Assert.Null(device.Auth.CurrentUser);
        }

        var verified = await device.Auth.VerifyEmailAsync(email, newCode);
        // Verification opens a session, and StopHeartbeat ends that session's heartbeat so it does
        // not keep running after the assertions.
        device.Auth.StopHeartbeat();
        Assert.NotNull(verified.Data!.Session);
        Assert.Equal(email, device.Auth.CurrentUser!.Email);
    }

    [Fact]
    public async Task GoogleSignIn_CompletesOnTheStandInPageAndExchangesForASession()
    {
        var device = new TestDevice(backend.BaseUrl);
        var email = TestDevice.NewEmail();
        var registering = new TestDevice(backend.BaseUrl);
        await registering.Auth.RegisterAsync(email, Password, Password);
        var start = await device.Auth.StartGoogleLoginAsync();
        var token = start.Data!.AttemptToken;
        // Until the browser step completes, polling the attempt reports Pending.
        Assert.Equal("Pending", (await device.Auth.PollGoogleLoginAsync(token)).Data!.Status);

        // A plain HttpClient plays the browser: posting the e-mail to the authorization URL
        // completes the attempt for that address, after which polling reports Completed and the
        // token can be exchanged.
        using var browser = new HttpClient();
        using var form = new FormUrlEncodedContent(new Dictionary<string, string> { ["email"] = email });
        (await browser.PostAsync(start.Data.AuthorizationUrl, form)).EnsureSuccessStatusCode();

        Assert.Equal("Completed", (await device.Auth.PollGoogleLoginAsync(token)).Data!.Status);
        var session = await device.Auth.ExchangeGoogleLoginAsync(token);
        device.Auth.StopHeartbeat();
        Assert.True(session.Success);
        Assert.Equal(email, device.Auth.CurrentUser!.Email);

        // Google confirmed the address meanwhile: the e-mail code still verifies, but the device limit signs nobody in.
        Assert.True((await registering.Auth.VerifyEmailAsync(email, await backend.LatestCodeAsync(email))).Success);
        // The code still verifies, but the session obtained through Google already fills the
        // single device slot, so no user is set and LastError holds the limit code.
        Assert.Equal((null, "DEVICE_LIMIT_REACHED"), (registering.Auth.CurrentUser, registering.Auth.LastError));
    }

    [Fact]
    public async Task RestoreSession_UsesTheStoredRefreshTokenUntilLogoutAndKeepsItWhenTheServerIsDown()
    {
        var first = new TestDevice(backend.BaseUrl);
        await first.RegisterAsync(backend, Password);

        // Passing first.Tokens gives the new device the same token store, as an app restart on one
        // machine would.
        var restarted = new TestDevice(backend.BaseUrl, first.Tokens);
        Assert.True(await restarted.Auth.TryRestoreSessionAsync());
        restarted.Auth.StopHeartbeat();
        Assert.Equal(first.Auth.CurrentUser, restarted.Auth.CurrentUser);

        // A gateway's HTML error page is no answer from the server either.
        await using var gateway = WebApplication.Create(["--urls", "http://127.0.0.1:0"]);
        // The fallback answers every path with a 502 HTML page.
        gateway.MapFallback(() => Results.Content("<html><body>502 Bad Gateway</body></html>", "text/html", statusCode: 502));
        await gateway.StartAsync();
        // Two unreachable servers are tried: an address nobody listens on, and the gateway. Each
        // must yield NETWORK_ERROR and keep the stored token, so the session can be restored once
        // the server answers again.
        foreach (var unreachable in new[] { StubBackend.UnusedBaseUrl(), gateway.Urls.First() })
        {
            var offline = new TestDevice(unreachable, first.Tokens);
            Assert.False(await offline.Auth.TryRestoreSessionAsync());
            Assert.Equal("NETWORK_ERROR", offline.Auth.LastError);
            Assert.NotNull(first.Tokens.Load());
        }

        // Logout clears the shared store, so a device created afterwards has nothing to restore.
        await restarted.Auth.LogoutAsync();
        Assert.Null(first.Tokens.Load());
        Assert.False(await new TestDevice(backend.BaseUrl, first.Tokens).Auth.TryRestoreSessionAsync());
    }

    [Fact]
    public async Task Devices_ListsTheCurrentDeviceAndRevokesAnother()
    {
        var first = new TestDevice(backend.BaseUrl);
        var email = await first.RegisterAsync(backend, Password);
        var second = new TestDevice(backend.BaseUrl);
        await second.LoginAsync(email, Password, takeOver: true);

        // The view model uses the second device's auth service, so IsCurrentDevice marks the
        // second device's entry.
        var devices = new DevicesViewModel(second.Auth);
        await devices.LoadCommand.ExecuteAsync(null);
        Assert.Equal(2, devices.Devices.Count);
        var current = Assert.Single(devices.Devices, d => d.IsCurrentDevice);
        Assert.True(current.IsActive);

        var other = devices.Devices.Single(d => !d.IsCurrentDevice);
        // A successful revoke removes the entry from the list and leaves ErrorMessage empty.
        await devices.RevokeAsync(other);
        Assert.Equal(string.Empty, devices.ErrorMessage);
        Assert.DoesNotContain(other, devices.Devices);
    }

    [Fact]
    public async Task Plans_LoadAndAPixPurchaseOpensItsCheckout()
    {
        var device = new TestDevice(backend.BaseUrl);
        await device.RegisterAsync(backend, Password);
        var plans = new PlansViewModel(device.Auth, PlansWindowMode.Paywall);
        OrderDto? order = null;
        // The handler is attached before any command runs; otherwise the created order would be
        // missed.
        plans.PixCheckoutRequested += (_, created) => order = created;

        await plans.LoadCommand.ExecuteAsync(null);
        await plans.PurchasePixCommand.ExecuteAsync(plans.Plans[0]);
        Assert.Equal(plans.Plans[0].Code, order!.PlanCode);
        Assert.False(string.IsNullOrEmpty(order.CheckoutUrl));
    }

    [Fact]
    public async Task SupportFeedback_IsSentAndAnEmptyMessageIsRefused()
    {
        var device = new TestDevice(backend.BaseUrl);
        await device.RegisterAsync(backend, Password);
        // Message is left unset, so the first submit must be refused with an error message.
        var feedback = new SupportFeedbackDialogViewModel(device.Auth) { Name = "Ana" };

        await feedback.SubmitCommand.ExecuteAsync(null);
        Assert.False(feedback.IsSuccess);
        Assert.NotEmpty(feedback.ErrorMessage);

        feedback.Message = "O zoom poderia lembrar o valor por conta.";
        await feedback.SubmitCommand.ExecuteAsync(null);
        Assert.True(feedback.IsSuccess);
    }

    [Fact]
    public void OfflineGrace_HoldsOnlyWithinTheWindowAfterTheLastOnlineCheck()
    {
        // checkedAt is both the last online check and the moment judged in the first assertion.
        var checkedAt = new DateTime(2026, 12, 1, 12, 0, 0, DateTimeKind.Utc);
        var snapshot = new OfflineSessionSnapshot(Guid.NewGuid(), "a@b.c", true, "Active", "device", checkedAt,
            true, "ActiveSubscription", "monthly", "Mensal", 1, 1, 0, "Active", null, checkedAt.AddDays(30));

        // Valid at the check itself. Invalid one hour before it, and four days after it, so the
        // window ends before four days. Invalid without CanUseApplication, and invalid once the
        // known entitlement end is already past.
        Assert.True(OfflineGracePolicy.IsValid(snapshot, checkedAt));
        Assert.False(OfflineGracePolicy.IsValid(snapshot, checkedAt.AddHours(-1)));
        Assert.False(OfflineGracePolicy.IsValid(snapshot, checkedAt.AddDays(4)));
        Assert.False(OfflineGracePolicy.IsValid(snapshot with { CanUseApplication = false }, checkedAt));
        Assert.False(OfflineGracePolicy.IsValid(snapshot with { KnownEntitlementEndUtc = checkedAt.AddHours(-1) }, checkedAt));
    }
}
