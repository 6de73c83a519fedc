// STAND-IN for the IdleDock backend: not the real server. A small ASP.NET Core program that keeps
// its state in memory and answers the routes that IdleHubApiClient and SyncApiClient call
// (listed in README.md): accounts, sign-in, a Google sign-in stand-in, devices, billing (answers
// unpaid: orders stay pending), support and sync.
// Verification codes are "sent" to the console and to GET /stub/mailbox/{email}.
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace IdleDock.BackendStub;

public static class StubServer
{
    private static readonly TimeSpan AccessTokenLifetime = TimeSpan.FromMinutes(15);
    private static readonly string[] SupportCategories = ["Suggestion", "Problem", "Question", "Other"];
    private static readonly string[] SyncResources = ["game-catalog-entries", "account-groups", "game-accounts", "workspaces"];
    private const int ResendCooldownSeconds = 60;
    private const int DevicesWithoutPlan = 1;

    private static readonly Plan[] Plans =
    [
        new("monthly", "Mensal", "Acesso completo por um mês.", 19.90m, "Month", 1, 1, 1),
        new("monthly-family", "Mensal Família", "Até três dispositivos ao mesmo tempo.", 29.90m, "Month", 1, 3, 2),
        new("yearly", "Anual", "Um ano de acesso com desconto.", 199.00m, "Year", 1, 1, 3),
    ];

    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var state = new State();

        MapAccounts(app, state);
        MapGoogle(app, state);
        MapBilling(app, state);
        MapSync(app, state);
        return app;
    }

    private static void MapAccounts(WebApplication app, State state)
    {
        app.MapPost("/api/auth/register", (RegisterRequest body) =>
        {
            lock (state)
            {
                var email = body.Email?.Trim() ?? string.Empty;
                if (!IsEmail(email)) return Error(HttpStatusCode.BadRequest, "INVALID_EMAIL_FORMAT");
                if ((body.Password ?? string.Empty).Length < 8) return Error(HttpStatusCode.BadRequest, "PASSWORD_TOO_SHORT");
                if (body.Password != body.ConfirmPassword) return Error(HttpStatusCode.BadRequest, "PASSWORD_MISMATCH");
                if (state.FindUser(email) is not null) return Error(HttpStatusCode.Conflict, "EMAIL_ALREADY_REGISTERED");

                var user = new User { Email = email, PasswordHash = Hash(body.Password!) };
                state.Users.Add(user);
                state.SendCode(user);
                return Results.Ok(new { status = "VerificationRequired", maskedEmail = Mask(email), resendCooldownSeconds = ResendCooldownSeconds });
            }
        });

        app.MapPost("/api/auth/verify-email", (VerifyEmailRequest body) =>
        {
            lock (state)
            {
                var user = state.FindUser(body.Email);
                if (user is null || user.VerificationCode is null || user.VerificationCode != body.Code?.Trim())
                    return Error(HttpStatusCode.BadRequest, "INVALID_VERIFICATION_CODE");
                if (DateTime.UtcNow > user.CodeExpiresAtUtc) return Error(HttpStatusCode.BadRequest, "VERIFICATION_CODE_EXPIRED");

                user.EmailVerified = true;
                user.VerificationCode = null;
                var (session, errorCode) = state.SignIn(user, body.DeviceIdentifier, body.DeviceName, body.Platform, takeOver: false);
                return Results.Ok(new { status = "Verified", session, autoLoginErrorCode = errorCode });
            }
        });

        app.MapPost("/api/auth/resend-verification", (EmailRequest body) =>
        {
            lock (state)
            {
                var user = state.FindUser(body.Email);
                if (user is { EmailVerified: false })
                    state.SendCode(user);

                return Results.Ok(new { status = "Sent", cooldownSeconds = ResendCooldownSeconds });
            }
        });

        app.MapPost("/api/auth/login", (LoginRequest body) =>
        {
            lock (state)
            {
                var user = state.FindUser(body.Email);
                if (user?.PasswordHash is null || user.PasswordHash != Hash(body.Password ?? string.Empty))
                    return Error(HttpStatusCode.Unauthorized, "INVALID_CREDENTIALS");
                if (!user.EmailVerified) return Error(HttpStatusCode.Forbidden, "EMAIL_NOT_VERIFIED");
                return state.SignInResult(user, body.DeviceIdentifier, body.DeviceName, body.Platform, body.TakeOverExistingSession);
            }
        });

        app.MapPost("/api/auth/refresh", (RefreshRequest body) =>
        {
            lock (state)
            {
                if (body.RefreshToken is null || !state.RefreshTokens.TryGetValue(body.RefreshToken, out var token))
                    return Error(HttpStatusCode.Unauthorized, "REFRESH_TOKEN_INVALID");
                if (token.Revoked) return Error(HttpStatusCode.Unauthorized, "REFRESH_TOKEN_REVOKED");
                if (!token.Device.IsActive) return Error(HttpStatusCode.Unauthorized, "DEVICE_SESSION_REVOKED");
                if (token.Used) return Error(HttpStatusCode.Unauthorized, "REFRESH_TOKEN_INVALID");

                token.Used = true;
                var session = state.IssueTokens(token.Device);
                return Results.Ok(session);
            }
        });

        app.MapPost("/api/auth/logout", (RefreshRequest body) =>
        {
            lock (state)
            {
                if (body.RefreshToken is not null && state.RefreshTokens.TryGetValue(body.RefreshToken, out var token))
                    state.EndDeviceSession(token.Device, logout: true);
                return Results.NoContent();
            }
        });

        app.MapGet("/api/me", (HttpContext context) => state.Authorized(context, caller =>
            Results.Ok(new { id = caller.User.Id, email = caller.User.Email, emailVerified = caller.User.EmailVerified, status = "Active" })));

        app.MapGet("/api/me/entitlement", (HttpContext context) => state.Authorized(context, caller =>
            Results.Ok(state.Entitlement(caller.User))));

        app.MapGet("/api/devices", (HttpContext context) => state.Authorized(context, caller =>
            Results.Ok(state.Devices.Where(d => d.User == caller.User).Select(d => new
            {
                id = d.Id, friendlyName = d.Name, platform = d.Platform, createdAt = d.CreatedAtUtc,
                lastSeenAt = d.LastSeenAtUtc, isActive = d.IsActive, isCurrentDevice = d == caller
            }).ToList())));

        app.MapDelete("/api/devices/{id:guid}", (HttpContext context, Guid id) => state.Authorized(context, caller =>
        {
            var device = state.Devices.FirstOrDefault(d => d.Id == id && d.User == caller.User);
            if (device is null) return Error(HttpStatusCode.NotFound, "DEVICE_NOT_FOUND");
            state.EndDeviceSession(device, logout: false);
            return Results.NoContent();
        }));

        app.MapPost("/api/support/feedback", (HttpContext context, FeedbackRequest body) => state.Authorized(context, caller =>
        {
            if (string.IsNullOrWhiteSpace(body.Name) || body.Name.Trim().Length > 100) return Error(HttpStatusCode.BadRequest, "SUPPORT_INVALID_NAME");
            if (!SupportCategories.Contains(body.Category)) return Error(HttpStatusCode.BadRequest, "SUPPORT_INVALID_CATEGORY");
            if (string.IsNullOrWhiteSpace(body.Message) || body.Message.Length > 4000) return Error(HttpStatusCode.BadRequest, "SUPPORT_INVALID_MESSAGE");

            Console.WriteLine($"[stub support] {caller.User.Email} ({body.Category}): {body.Message}");
            return Results.NoContent();
        }));

        app.MapGet("/stub/mailbox/{email}", (string email) =>
        {
            lock (state)
            {
                return Results.Ok(state.Mailbox.Where(m => string.Equals(m.To, email, StringComparison.OrdinalIgnoreCase))
                    .Select(m => new { to = m.To, code = m.Code, sentAtUtc = m.SentAtUtc }).ToList());
            }
        });
    }

    private static void MapGoogle(WebApplication app, State state)
    {
        app.MapPost("/api/auth/app-google/start", (HttpContext context) =>
        {
            lock (state)
            {
                var attempt = new GoogleAttempt { Token = NewToken(), ExpiresAtUtc = DateTime.UtcNow.AddMinutes(10) };
                state.GoogleAttempts[attempt.Token] = attempt;
                var url = $"{context.Request.Scheme}://{context.Request.Host}/stub/google/{attempt.Token}";
                return Results.Ok(new { attemptToken = attempt.Token, authorizationUrl = url, expiresAtUtc = attempt.ExpiresAtUtc });
            }
        });

        app.MapGet("/stub/google/{token}", (string token) => Results.Content(
            $"""
            <!doctype html><html lang="pt-BR"><body>
            <h1>Google (stand-in)</h1>
            <form method="post" action="/stub/google/{WebUtility.HtmlEncode(token)}">
            <label>Entrar como (e-mail): <input name="email" type="email" required></label>
            <button type="submit">Continuar</button></form></body></html>
            """, "text/html"));

        app.MapPost("/stub/google/{token}", (string token, HttpRequest request) =>
        {
            var email = request.Form["email"].ToString().Trim();
            lock (state)
            {
                if (!state.GoogleAttempts.TryGetValue(token, out var attempt) || DateTime.UtcNow > attempt.ExpiresAtUtc)
                    return Results.Content("Tentativa expirada.", "text/plain");
                if (!IsEmail(email)) return Results.Content("E-mail inválido.", "text/plain");

                var user = state.FindUser(email);
                if (user is null)
                {
                    user = new User { Email = email, EmailVerified = true };
                    state.Users.Add(user);
                }

                user.EmailVerified = true;
                attempt.User = user;
                return Results.Content("Login concluído. Você já pode voltar ao IdleDock.", "text/plain");
            }
        }).DisableAntiforgery();

        app.MapPost("/api/auth/app-google/poll", (AttemptRequest body) =>
        {
            lock (state)
            {
                if (body.AttemptToken is null || !state.GoogleAttempts.TryGetValue(body.AttemptToken, out var attempt))
                    return Error(HttpStatusCode.NotFound, "GOOGLE_APP_LOGIN_ATTEMPT_UNAVAILABLE");
                var status = attempt.User is not null ? "Completed" : DateTime.UtcNow > attempt.ExpiresAtUtc ? "Expired" : "Pending";
                return Results.Ok(new { status, failureReason = (string?)null });
            }
        });

        app.MapPost("/api/auth/app-google/exchange", (ExchangeRequest body) =>
        {
            lock (state)
            {
                if (body.AttemptToken is null || !state.GoogleAttempts.TryGetValue(body.AttemptToken, out var attempt) || attempt.User is null)
                    return Error(HttpStatusCode.BadRequest, "GOOGLE_APP_LOGIN_ATTEMPT_UNAVAILABLE");

                var result = state.SignInResult(attempt.User, body.DeviceIdentifier, body.DeviceName, body.Platform, body.TakeOverExistingSession);
                if (result is IStatusCodeHttpResult { StatusCode: 200 })
                    state.GoogleAttempts.Remove(body.AttemptToken);
                return result;
            }
        });
    }

    private static void MapBilling(WebApplication app, State state)
    {
        app.MapGet("/api/plans", () => Results.Ok(Plans.Select(p => new
        {
            code = p.Code, displayName = p.DisplayName, description = p.Description, price = p.Price, currency = "BRL",
            billingInterval = p.Interval, billingIntervalCount = p.IntervalCount, maxActiveDevices = p.MaxActiveDevices, displayOrder = p.DisplayOrder
        })));

        app.MapPost("/api/orders", (HttpContext context, OrderRequest body) => state.Authorized(context, caller =>
        {
            var plan = Plans.FirstOrDefault(p => p.Code == body.PlanCode);
            if (plan is null) return Error(HttpStatusCode.NotFound, "PLAN_NOT_FOUND");

            var order = new Order { User = caller.User, Plan = plan };
            order.CheckoutUrl = $"{context.Request.Scheme}://{context.Request.Host}/stub/pix/{order.Id}";
            state.Orders.Add(order);
            return Results.Ok(order.ToDto());
        }));

        app.MapGet("/api/orders/{id:guid}", (HttpContext context, Guid id) => state.Authorized(context, caller =>
            state.Orders.FirstOrDefault(o => o.Id == id && o.User == caller.User) is { } order
                ? Results.Ok(order.ToDto())
                : Error(HttpStatusCode.NotFound, "ORDER_NOT_FOUND")));

        app.MapGet("/stub/pix/{id:guid}", (Guid id) => Results.Content(
            "<!doctype html><html lang=\"pt-BR\"><body><h1>Pix (stand-in)</h1><p>Pagamento de teste: este pedido continua pendente.</p></body></html>",
            "text/html"));

        app.MapGet("/api/subscriptions", (HttpContext context) => state.Authorized(context, caller =>
            Results.Ok(state.Subscriptions.Where(s => s.User == caller.User).Select(s => s.ToDto()).ToList())));

        app.MapPost("/api/subscriptions/{id:guid}/cancel", (HttpContext context, Guid id) => state.Authorized(context, caller =>
        {
            var subscription = state.Subscriptions.FirstOrDefault(s => s.Id == id && s.User == caller.User);
            if (subscription is null) return Error(HttpStatusCode.NotFound, "SUBSCRIPTION_NOT_FOUND");
            if (!subscription.IsActive || subscription.CancelAtPeriodEnd) return Error(HttpStatusCode.Conflict, "SUBSCRIPTION_ALREADY_INACTIVE");

            subscription.CancelAtPeriodEnd = true;
            subscription.UpdatedAtUtc = DateTime.UtcNow;
            return Results.NoContent();
        }));
    }

    private static void MapSync(WebApplication app, State state)
    {
        app.MapGet("/api/sync/bootstrap", (HttpContext context) => state.Authorized(context, caller =>
        {
            var all = SyncResources.ToDictionary(r => r, r => state.SyncRecords(caller.User, r).Values.ToList());
            var stamps = all.Values.SelectMany(list => list).Select(ChangedAt).ToList();
            return Results.Ok(new
            {
                gameCatalogEntries = all["game-catalog-entries"],
                accountGroups = all["account-groups"],
                gameAccounts = all["game-accounts"],
                workspaces = all["workspaces"],
                cursorUtc = stamps.Count > 0 ? stamps.Max() : state.NextStamp()
            });
        }));

        foreach (var resource in SyncResources)
        {
            app.MapGet($"/api/sync/{resource}", (HttpContext context, DateTime? since) => state.Authorized(context, caller =>
            {
                var sinceUtc = since?.ToUniversalTime();
                var items = state.SyncRecords(caller.User, resource).Values
                    .Where(item => sinceUtc is null || ChangedAt(item) > sinceUtc)
                    .OrderBy(ChangedAt)
                    .ToList();
                return Results.Ok(new { items, cursorUtc = state.NextStamp() });
            }));

            app.MapPut($"/api/sync/{resource}/{{id:guid}}", (HttpContext context, Guid id, JsonObject body) => state.Authorized(context, caller =>
            {
                var records = state.SyncRecords(caller.User, resource);
                var incomingUpdatedAt = body["clientUpdatedAtUtc"]?.GetValue<DateTime>().ToUniversalTime();
                if (incomingUpdatedAt is null) return Error(HttpStatusCode.BadRequest, "SYNC_INVALID_CLIENT_UPDATED_AT");

                // Last write wins by the client's update time; a tombstone is a record like any other.
                if (!records.TryGetValue(id, out var current) || incomingUpdatedAt >= ClientUpdatedAt(current))
                {
                    current = (JsonObject)body.DeepClone();
                    current["id"] = id;
                    current["serverChangedAtUtc"] = state.NextStamp();
                    records[id] = current;
                }

                return Results.Ok(new { item = current });
            }));
        }
    }

    private static DateTime ChangedAt(JsonObject item) => item["serverChangedAtUtc"]!.GetValue<DateTime>().ToUniversalTime();

    private static DateTime ClientUpdatedAt(JsonObject item) => item["clientUpdatedAtUtc"]!.GetValue<DateTime>().ToUniversalTime();

    private static IResult Error(HttpStatusCode status, string code) =>
        Results.Json(new { code, message = code }, statusCode: (int)status);

    private static bool IsEmail(string? value) =>
        value is not null && value.IndexOf('@') is > 0 and var at && value.IndexOf('.', at) > at + 1 && !value.EndsWith('.');

    private static string Mask(string email) => email[..1] + "***" + email[email.IndexOf('@')..];

    private static string Hash(string password) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

    private static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32));

    private sealed class State
    {
        private DateTime _lastStamp = DateTime.MinValue;

        public List<User> Users { get; } = [];
        public List<Device> Devices { get; } = [];
        public Dictionary<string, (Device Device, DateTime ExpiresAtUtc)> AccessTokens { get; } = [];
        public Dictionary<string, RefreshToken> RefreshTokens { get; } = [];
        public Dictionary<string, GoogleAttempt> GoogleAttempts { get; } = [];
        public List<Order> Orders { get; } = [];
        public List<Subscription> Subscriptions { get; } = [];
        public List<(string To, string Code, DateTime SentAtUtc)> Mailbox { get; } = [];
        private Dictionary<(Guid, string), Dictionary<Guid, JsonObject>> Sync { get; } = [];

        public User? FindUser(string? email) =>
            Users.FirstOrDefault(u => string.Equals(u.Email, email?.Trim(), StringComparison.OrdinalIgnoreCase));

        public void SendCode(User user)
        {
            user.VerificationCode = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
            user.CodeExpiresAtUtc = DateTime.UtcNow.AddMinutes(15);
            Mailbox.Add((user.Email, user.VerificationCode, DateTime.UtcNow));
            Console.WriteLine($"[stub mail] code for {user.Email}: {user.VerificationCode}");
        }

        /// <summary>A strictly increasing UTC clock for sync stamps and cursors.</summary>
        public DateTime NextStamp()
        {
            var now = DateTime.UtcNow;
            _lastStamp = now > _lastStamp ? now : _lastStamp.AddTicks(1);
            return _lastStamp;
        }

        public Dictionary<Guid, JsonObject> SyncRecords(User user, string resource)
        {
            if (!Sync.TryGetValue((user.Id, resource), out var records))
                Sync[(user.Id, resource)] = records = [];
            return records;
        }

        public int MaxDevices(User user) => ActiveSubscription(user)?.Plan.MaxActiveDevices ?? DevicesWithoutPlan;

        public Subscription? ActiveSubscription(User user) =>
            Subscriptions.Where(s => s.User == user && s.IsActive).OrderByDescending(s => s.End).FirstOrDefault();

        public object Entitlement(User user)
        {
            var subscription = ActiveSubscription(user);
            var max = MaxDevices(user);
            var active = Devices.Count(d => d.User == user && d.IsActive);
            return new
            {
                canUseApplication = subscription is not null,
                accessReason = subscription is not null ? "ActiveSubscription" : "NoActiveSubscription",
                planCode = subscription?.Plan.Code,
                planName = subscription?.Plan.DisplayName,
                maxActiveDevices = subscription?.Plan.MaxActiveDevices,
                currentActiveDevices = active,
                remainingDeviceSlots = Math.Max(0, max - active),
                subscriptionStatus = subscription is not null ? "Active" : null,
                trialStatus = (string?)null,
                trialEndsAt = (DateTime?)null
            };
        }

        public IResult SignInResult(User user, string? identifier, string? name, string? platform, bool takeOver)
        {
            var (session, errorCode) = SignIn(user, identifier, name, platform, takeOver);
            if (session is not null) return Results.Ok(session);

            var current = Devices.Count(d => d.User == user && d.IsActive);
            return Results.Json(new { code = errorCode, message = errorCode, currentActiveDevices = current, maxActiveDevices = MaxDevices(user) },
                statusCode: (int)HttpStatusCode.Conflict);
        }

        /// <summary>Registers the device and issues tokens, within the plan's device limit.</summary>
        public (object? Session, string? ErrorCode) SignIn(User user, string? identifier, string? name, string? platform, bool takeOver)
        {
            var device = Devices.FirstOrDefault(d => d.User == user && d.Identifier == identifier);
            var others = Devices.Where(d => d.User == user && d.IsActive && d != device).ToList();
            if (others.Count >= MaxDevices(user))
            {
                if (!takeOver) return (null, "DEVICE_LIMIT_REACHED");
                foreach (var other in others)
                    EndDeviceSession(other, logout: false);
            }

            if (device is null)
            {
                device = new Device { User = user, Identifier = identifier ?? string.Empty };
                Devices.Add(device);
            }

            device.Name = name ?? "Dispositivo";
            device.Platform = platform ?? "Desconhecida";
            device.IsActive = true;
            device.LastSeenAtUtc = DateTime.UtcNow;
            return (IssueTokens(device), null);
        }

        public Session IssueTokens(Device device)
        {
            var access = NewToken();
            var refresh = NewToken();
            var expiresAtUtc = DateTime.UtcNow.Add(AccessTokenLifetime);
            AccessTokens[access] = (device, expiresAtUtc);
            RefreshTokens[refresh] = new RefreshToken { Device = device };
            return new Session(access, expiresAtUtc, refresh, Entitlement(device.User));
        }

        public void EndDeviceSession(Device device, bool logout)
        {
            device.IsActive = false;
            if (!logout)
                return;

            foreach (var token in RefreshTokens.Values.Where(t => t.Device == device))
                token.Revoked = true;
            foreach (var access in AccessTokens.Where(pair => pair.Value.Device == device).Select(pair => pair.Key).ToList())
                AccessTokens.Remove(access);
        }

        /// <summary>Runs <paramref name="handler"/> for the device behind the bearer token, under the state lock.</summary>
        public IResult Authorized(HttpContext context, Func<Device, IResult> handler)
        {
            lock (this)
            {
                var header = context.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header["Bearer ".Length..] : null;
                if (token is null || !AccessTokens.TryGetValue(token, out var access) || DateTime.UtcNow > access.ExpiresAtUtc)
                    return Error(HttpStatusCode.Unauthorized, "SESSION_INVALID");
                var device = access.Device;
                if (!device.IsActive) return Error(HttpStatusCode.Unauthorized, "DEVICE_SESSION_REVOKED");

                device.LastSeenAtUtc = DateTime.UtcNow;
                return handler(device);
            }
        }
    }

    private sealed record Session(string AccessToken, DateTime AccessTokenExpiresAtUtc, string RefreshToken, object Entitlement);

    private sealed record Plan(string Code, string DisplayName, string Description, decimal Price, string Interval, int IntervalCount, int MaxActiveDevices, int DisplayOrder);

    private sealed class User
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required string Email { get; init; }
        public string? PasswordHash { get; init; }
        public bool EmailVerified { get; set; }
        public string? VerificationCode { get; set; }
        public DateTime CodeExpiresAtUtc { get; set; }
    }

    private sealed class Device
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required User User { get; init; }
        public required string Identifier { get; init; }
        public string Name { get; set; } = string.Empty;
        public string Platform { get; set; } = string.Empty;
        public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
        public DateTime LastSeenAtUtc { get; set; }
        public bool IsActive { get; set; }
    }

    private sealed class RefreshToken
    {
        public required Device Device { get; init; }
        public bool Used { get; set; }
        public bool Revoked { get; set; }
    }

    private sealed class GoogleAttempt
    {
        public required string Token { get; init; }
        public DateTime ExpiresAtUtc { get; init; }
        public User? User { get; set; }
    }

    private sealed class Order
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required User User { get; init; }
        public required Plan Plan { get; init; }
        public string Status { get; set; } = "Pending";
        public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public DateTime? PaidAtUtc { get; set; }
        public Guid? SubscriptionId { get; set; }
        public string CheckoutUrl { get; set; } = string.Empty;

        public object ToDto() => new
        {
            id = Id, planCode = Plan.Code, planName = Plan.DisplayName, price = Plan.Price, currency = "BRL", status = Status,
            createdAt = CreatedAtUtc, updatedAt = UpdatedAtUtc, paidAt = PaidAtUtc, paymentProvider = "PixStub",
            externalReference = $"pix-{Id:N}", subscriptionId = SubscriptionId, checkoutUrl = CheckoutUrl
        };
    }

    private sealed class Subscription
    {
        public Guid Id { get; } = Guid.NewGuid();
        public required User User { get; init; }
        public required Plan Plan { get; init; }
        public DateTime Start { get; init; }
        public DateTime End { get; init; }
        public Guid OrderId { get; init; }
        public bool CancelAtPeriodEnd { get; set; }
        public DateTime CreatedAtUtc { get; } = DateTime.UtcNow;
        public DateTime UpdatedAtUtc { get; set; } = DateTime.UtcNow;
        public bool IsActive => DateTime.UtcNow < End;

        public object ToDto() => new
        {
            id = Id, planCode = Plan.Code, planName = Plan.DisplayName, status = IsActive ? "Active" : "Expired",
            currentPeriodStart = Start, currentPeriodEnd = End, createdAt = CreatedAtUtc, updatedAt = UpdatedAtUtc,
            cancelAtPeriodEnd = CancelAtPeriodEnd, originatingOrderId = OrderId
        };
    }

    private sealed record RegisterRequest(string? Email, string? Password, string? ConfirmPassword);
    private sealed record VerifyEmailRequest(string? Email, string? Code, string? DeviceIdentifier, string? DeviceName, string? Platform);
    private sealed record EmailRequest(string? Email);
    private sealed record LoginRequest(string? Email, string? Password, string? DeviceIdentifier, string? DeviceName, string? Platform, bool TakeOverExistingSession);
    private sealed record RefreshRequest(string? RefreshToken);
    private sealed record AttemptRequest(string? AttemptToken);
    private sealed record ExchangeRequest(string? AttemptToken, string? DeviceIdentifier, string? DeviceName, string? Platform, bool TakeOverExistingSession);
    private sealed record OrderRequest(string? PlanCode);
    private sealed record FeedbackRequest(string? Name, string? Category, string? Message);
}
