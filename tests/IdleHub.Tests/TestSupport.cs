/*
 * Provides the shared test fixtures: a backend run in-process on a loopback port picked by the OS,
 * an in-memory token store, a TestDevice giving each simulated machine its own temporary data
 * folder and client stack, and a UserLibrary that wraps one user's JSON stores in outbox tracking.
 * RegisterAsync reads the verification code from the backend's mailbox endpoint, so it needs the
 * StubBackend the device points at. Both sign-in paths stop the heartbeat once the call returns.
 */
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using IdleDock.BackendStub;
using IdleHub.Infrastructure;
using IdleHub.Services;
using IdleHub.Services.Auth;
using IdleHub.Services.Sync;
using Microsoft.AspNetCore.Builder;

namespace IdleHub.Tests;

/// <summary>The stand-in backend, started inside the test process on a free loopback port.</summary>
public sealed class StubBackend : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = string.Empty;

    public async Task InitializeAsync()
    {
        // Port 0 lets the OS choose a free port.
        _app = StubServer.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        // Only after startup does Urls report the bound address, so BaseUrl stays empty until
        // InitializeAsync completes.
        BaseUrl = _app.Urls.First();
    }

    /// <summary>
    /// Stopping keeps the app object, so DisposeAsync can still run afterwards.
    /// </summary>
    public Task StopAsync() => _app!.StopAsync();

    public async Task DisposeAsync() => await _app!.DisposeAsync();

    public async Task<string> LatestCodeAsync(string email)
    {
        using var http = new HttpClient();
        var mails = await http.GetFromJsonAsync<List<Mail>>($"{BaseUrl}/stub/mailbox/{email}");
        // The last mail in the list supplies the code; Last throws if the mailbox is empty.
        return mails!.Last().Code;
    }

    /// <summary>
    /// Binds port 0 to learn a free port and releases it at once, so the returned URL points at a
    /// port nothing is listening on.
    /// </summary>
    public static string UnusedBaseUrl()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return $"http://127.0.0.1:{port}";
    }

    /// <summary>
    /// Only the Code property of each mail is read.
    /// </summary>
    private sealed record Mail(string Code);
}

/// <summary>
/// Ties the collection name "backend" to one shared StubBackend fixture.
/// </summary>
[CollectionDefinition("backend")]
public sealed class BackendCollection : ICollectionFixture<StubBackend>;

/// <summary>DPAPI does not run on Linux: the session is kept in memory, with the same contract.</summary>
public sealed class MemoryTokenStore : ISecureTokenStore
{
    /// <summary>
    /// Fixed for the life of the instance, so two devices sharing one store also share a device
    /// identifier.
    /// </summary>
    private readonly string _deviceIdentifier = Guid.NewGuid().ToString("D");
    private StoredSession? _session;
    private OfflineSessionSnapshot? _snapshot;

    public StoredSession? Load() => _session;
    public void Save(StoredSession session) => _session = session;
    /// <summary>
    /// Clear drops the session and the offline snapshot together; ClearOfflineSnapshot drops only
    /// the snapshot.
    /// </summary>
    public void Clear() { _session = null; _snapshot = null; }
    public string GetOrCreateDeviceIdentifier() => _deviceIdentifier;
    public OfflineSessionSnapshot? LoadOfflineSnapshot() => _snapshot;
    public void SaveOfflineSnapshot(OfflineSessionSnapshot snapshot) => _snapshot = snapshot;
    public void ClearOfflineSnapshot() => _snapshot = null;
}

/// <summary>One machine: its data folder, pointed at the backend through devsettings.local.json, and the clients App builds.</summary>
public sealed class TestDevice
{
    public TestDevice(string baseUrl, MemoryTokenStore? tokens = null)
    {
        // A fresh temporary folder per device keeps each device's data apart.
        Root = Directory.CreateTempSubdirectory("idledock-").FullName;
        // The $$ raw string keeps single braces literal JSON, while {{baseUrl}} is interpolated.
        File.WriteAllText(Path.Combine(Root, "devsettings.local.json"), $$"""{ "ApiBaseUrl": "{{baseUrl}}" }""");
        // These paths carry no user id; user-scoped paths are built later from Root.
        Paths = new AppPathProvider(Root);
        var configuration = new ApiConfiguration(Paths);
        Api = new IdleHubApiClient(configuration);
        Tokens = tokens ?? new MemoryTokenStore();
        // The session service and the sync API client share one configuration read from the
        // settings file above.
        Auth = new AuthSessionService(Api, Tokens, new SyncApiClient(configuration));
    }

    public string Root { get; }
    public AppPathProvider Paths { get; }
    public IdleHubApiClient Api { get; }
    public MemoryTokenStore Tokens { get; }
    public AuthSessionService Auth { get; }

    /// <summary>
    /// The N format yields 32 hex digits, so every call gives a new address.
    /// </summary>
    public static string NewEmail() => $"{Guid.NewGuid():N}@idledock.test";

    /// <summary>Signs in; the heartbeat is stopped so that no timer acts on the session behind the test.</summary>
    public async Task<LoginAttemptResult> LoginAsync(string email, string password, bool takeOver = false)
    {
        // The result is returned unchecked, and the heartbeat is stopped whether or not the login
        // succeeded.
        var result = await Auth.LoginAsync(email, password, takeOver);
        Auth.StopHeartbeat();
        return result;
    }

    /// <summary>Registers a new account and verifies it with the code from the stand-in's mailbox (signs this device in).</summary>
    public async Task<string> RegisterAsync(StubBackend backend, string password = "senha-forte-1")
    {
        var email = NewEmail();
        // The same password fills both password arguments.
        var registered = await Auth.RegisterAsync(email, password, password);
        Assert.True(registered.Success, registered.ErrorCode);
        var verified = await Auth.VerifyEmailAsync(email, await backend.LatestCodeAsync(email));
        // The heartbeat is stopped before the verification assertion, so it is stopped even when
        // verification fails.
        Auth.StopHeartbeat();
        Assert.True(verified.Success, verified.ErrorCode);
        return email;
    }
}

/// <summary>One user's local library as MainWindowViewModel joins it: the outbox-tracking stores over the JSON stores.</summary>
public sealed class UserLibrary
{
    public UserLibrary(string root, Guid? userId = null)
    {
        // With userId null the paths are device-level, not user-scoped.
        Paths = new AppPathProvider(root, userId);
        Outbox = new JsonOutboxStore(Paths);
        // All four tracking stores queue into one outbox and bump the same Mutations counter
        // through the callback.
        Accounts = new OutboxTrackingAccountProfileStore(new JsonAccountProfileStore(Paths), Outbox, () => Mutations++);
        Groups = new OutboxTrackingAccountGroupStore(new JsonAccountGroupStore(Paths), Outbox, () => Mutations++);
        Games = new OutboxTrackingGameDefinitionStore(new JsonGameDefinitionStore(Paths), Outbox, () => Mutations++);
        Workspaces = new OutboxTrackingWorkspacePresetStore(new JsonWorkspacePresetStore(Paths), Outbox, () => Mutations++);
    }

    public AppPathProvider Paths { get; }
    public JsonOutboxStore Outbox { get; }
    public OutboxTrackingAccountProfileStore Accounts { get; }
    public OutboxTrackingAccountGroupStore Groups { get; }
    public OutboxTrackingGameDefinitionStore Games { get; }
    public OutboxTrackingWorkspacePresetStore Workspaces { get; }
    /// <summary>
    /// Counts mutation callbacks from any of the four stores.
    /// </summary>
    public int Mutations { get; private set; }
}
