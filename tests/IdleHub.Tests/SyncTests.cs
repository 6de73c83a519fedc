/*
 * Exercises sync end to end against an in-process backend: each test signs in one or more devices,
 * opens the user's library, whose stores queue an outbox entry on each save, and drives
 * SyncService directly or through SyncCoordinator. Open reads CurrentUser, so a device must
 * register or log in before it is opened. UpsertHook wraps the signed-in client so that a test can
 * change local data just before a push leaves, which is how edits racing an in-flight sync are
 * staged. WaitFor drains coordinator status snapshots until the wanted kind appears and fails at
 * once on Error.
 */
using System.Collections.Concurrent;
using System.Reflection;
using IdleHub.Infrastructure;
using IdleHub.Models;
using IdleHub.Services;
using IdleHub.Services.Sync;

namespace IdleHub.Tests;

/// <summary>
/// Every test in this collection gets the same StubBackend instance from BackendCollection, so
/// tests that must stop a server start their own.
/// </summary>
[Collection("backend")]
public sealed class SyncTests(StubBackend backend)
{
    /// <summary>
    /// The same password registers a user and later signs that email in on other devices.
    /// </summary>
    private const string Password = "senha-forte-1";

    /// <summary>Provisions the user's dataset as App does on first sign-in, and builds SyncService like App.BuildSyncService.</summary>
    private static (UserLibrary Library, SyncService Sync) Open(TestDevice device, ISyncAuthenticatedClient? client = null)
    {
        // The null-forgiving operator means a signed-out device fails here with a
        // NullReferenceException.
        var userId = device.Auth.CurrentUser!.Id;
        // The claim prompt always answers StartEmpty, so no legacy data is taken over, and the out
        // value is discarded; the assertion fails the test if provisioning reports false.
        Assert.True(new ClaimFlowCoordinator(new LegacyDatasetMigrationService(device.Paths))
            .EnsureUserDatasetProvisioned(userId, () => ClaimPromptOutcome.StartEmpty, out _));
        // These user-scoped paths match the ones UserLibrary builds from the same root and user,
        // so the service syncs exactly the files the library writes.
        var paths = new AppPathProvider(device.Root, userId);
        // A test can pass an UpsertHook proxy as the client in place of device.Auth.
        var sync = new SyncService(
            client ?? device.Auth,
            new JsonSyncStateStore(paths),
            new JsonAccountGroupStore(paths),
            new JsonAccountProfileStore(paths),
            new JsonGameDefinitionStore(paths),
            new JsonWorkspacePresetStore(paths),
            new JsonOutboxStore(paths));
        // The library saves through outbox-tracking stores, while SyncService reads and writes the
        // plain JSON stores underneath them.
        return (new UserLibrary(device.Root, userId), sync);
    }

    private static async Task SyncAsync(SyncService sync)
    {
        var result = await sync.SyncOnceAsync();
        // The server's error code becomes the assertion message, so a failure shows why the sync
        // failed.
        Assert.True(result.Status == SyncOnceStatus.Success, result.ErrorCode);
    }

    [Fact]
    public async Task TwoDevicesOfOneUser_ConvergeOnCreatesDeletesAndTheNewerEdit()
    {
        var first = new TestDevice(backend.BaseUrl);
        var email = await first.RegisterAsync(backend, Password);
        var (firstLibrary, firstSync) = Open(first);

        var group = AccountGroup.Create("Principais", 0);
        firstLibrary.Groups.SaveGroups([group]);
        var game = GameDefinition.Create("Idle Miner", "https://miner.example/play", "Mineração");
        firstLibrary.Games.SaveGames([game]);
        var account = AccountProfile.Create("Conta A", "https://miner.example/play");
        account.GroupId = group.Id;
        account.GameId = game.Id;
        firstLibrary.Accounts.SaveAccounts([account]);
        var workspace = WorkspacePreset.Create("Manhã", WorkspaceLayoutMode.Two, new() { [1] = account.Id }, 1);
        firstLibrary.Workspaces.SaveWorkspaces([workspace]);
        // Four saves of one new item each leave four outbox entries, one per entity kind.
        Assert.Equal(4, firstLibrary.Outbox.Load().Count);
        await SyncAsync(firstSync);
        Assert.Empty(firstLibrary.Outbox.Load());

        var second = new TestDevice(backend.BaseUrl);
        // The second device signs in with takeOver: true, and each device signs in again the same
        // way before its next sync.
        await second.LoginAsync(email, Password, takeOver: true);
        var (secondLibrary, secondSync) = Open(second);
        await SyncAsync(secondSync);
        Assert.Equal("Principais", Assert.Single(secondLibrary.Groups.LoadGroups()).Name);
        Assert.Equal(game.StartUrl, Assert.Single(secondLibrary.Games.LoadGames()).StartUrl);
        // Every device keeps a default account of its own; the synced one stands beside it.
        var synced = Assert.Single(secondLibrary.Accounts.LoadAccounts(), a => a.Id == account.Id);
        // The foreign keys survive the round trip, so the group and game are restored with their
        // original ids.
        Assert.Equal((group.Id, game.Id), (synced.GroupId, synced.GameId));
        Assert.Equal(account.Id, Assert.Single(secondLibrary.Workspaces.LoadWorkspaces()).SlotAccountIds[1]);

        // Both rename the group offline; the first device's edit is the newer one but reaches the server first.
        var older = secondLibrary.Groups.LoadGroups().Single();
        older.Name = "Antigo";
        older.UpdatedAt = DateTimeOffset.UtcNow;
        secondLibrary.Groups.SaveGroups([older]);
        var newer = firstLibrary.Groups.LoadGroups().Single();
        newer.Name = "Novo";
        newer.UpdatedAt = older.UpdatedAt.AddSeconds(5);
        firstLibrary.Groups.SaveGroups([newer]);
        // Saving an empty account list on the first device deletes the synced account; this is the
        // deletion checked at the end.
        firstLibrary.Accounts.SaveAccounts([]);

        // The first device pushes its newer rename and the deletion before the second device
        // pushes its older rename and pulls.
        await first.LoginAsync(email, Password, takeOver: true);
        await SyncAsync(firstSync);
        await second.LoginAsync(email, Password, takeOver: true);
        await SyncAsync(secondSync);

        // "Novo" wins although "Antigo" reached the server later, so the conflict is settled by
        // UpdatedAt and not by arrival order.
        Assert.Equal("Novo", secondLibrary.Groups.LoadGroups().Single().Name);
        Assert.DoesNotContain(secondLibrary.Accounts.LoadAccounts(), a => a.Id == account.Id);
    }

    [Fact]
    public async Task EditsMadeWhileASyncAwaitsTheServer_AreKept()
    {
        var device = new TestDevice(backend.BaseUrl);
        await device.RegisterAsync(backend, Password);
        var hook = UpsertHook.Over(device.Auth);
        // Over returns the proxy typed as UpsertHook, so it is cast to the client interface to
        // pass to Open.
        var (library, sync) = Open(device, (ISyncAuthenticatedClient)hook);
        // Edit is still null here, so this sync runs untouched and leaves the outbox empty.
        await SyncAsync(sync);

        // A game is added while the flush pushes an earlier edit: it stays, and so does its queued push.
        library.Games.SaveGames([GameDefinition.Create("Idle Miner", "https://miner.example/play", "")]);
        var added = GameDefinition.Create("Durante", "https://durante.example/", "");
        // The edit runs once, just before the Idle Miner push leaves, and appends a second game to
        // the list saved on disk.
        hook.Edit = () => library.Games.SaveGames([.. library.Games.LoadGames(), added]);
        await SyncAsync(sync);
        Assert.Contains(library.Games.LoadGames(), game => game.Id == added.Id);
        // Only the pushed game's entry is removed; the entry queued mid-flush remains as the
        // single item.
        Assert.Equal(added.Id, Assert.Single(library.Outbox.Load()).ResourceId);

        // On a user's first sync, a game added during the seed is pushed after it, and one added meanwhile stays queued.
        var fresh = new TestDevice(backend.BaseUrl);
        await fresh.RegisterAsync(backend, Password);
        var freshHook = UpsertHook.Over(fresh.Auth);
        var (freshLibrary, freshSync) = Open(fresh, (ISyncAuthenticatedClient)freshHook);
        var later = GameDefinition.Create("Depois", "https://depois.example/", "");
        // Invoke clears Edit before running it, so the new assignment inside survives and fires on
        // the next upsert of the same sync.
        freshHook.Edit = () =>
        {
            freshLibrary.Games.SaveGames([added]);
            freshHook.Edit = () => freshLibrary.Games.SaveGames([.. freshLibrary.Games.LoadGames(), later]);
        };
        await SyncAsync(freshSync);
        Assert.Equal(later.Id, Assert.Single(freshLibrary.Outbox.Load()).ResourceId);
        // The seeded game and the one appended on the second upsert are both on disk, while only
        // the latter is still queued.
        Assert.Equal(2, freshLibrary.Games.LoadGames().Count);

        // The first sync of another user pushes its rows when a game is added and the server goes down.
        var ownBackend = new StubBackend();
        await ownBackend.InitializeAsync();
        var offline = new TestDevice(ownBackend.BaseUrl);
        await offline.RegisterAsync(ownBackend, Password);
        var offlineHook = UpsertHook.Over(offline.Auth);
        var (offlineLibrary, offlineSync) = Open(offline, (ISyncAuthenticatedClient)offlineHook);
        offlineHook.Edit = () =>
        {
            offlineLibrary.Games.SaveGames([added]);
            // Edit is a synchronous Action called inside Invoke, so the stop is awaited by
            // blocking with Wait.
            ownBackend.StopAsync().Wait();
        };
        Assert.Equal("NETWORK_ERROR", (await offlineSync.SyncOnceAsync()).ErrorCode);
        // The failed sync still leaves the game saved during it on disk.
        Assert.Equal(added.Id, Assert.Single(offlineLibrary.Games.LoadGames()).Id);
        await ownBackend.DisposeAsync();
    }

    [Fact]
    public async Task Coordinator_ReportsSyncedThenOfflinePendingWhileTheServerIsDown()
    {
        var ownBackend = new StubBackend();
        await ownBackend.InitializeAsync();
        var device = new TestDevice(ownBackend.BaseUrl);
        await device.RegisterAsync(ownBackend, Password);
        var hook = UpsertHook.Over(device.Auth);
        var (library, sync) = Open(device, (ISyncAuthenticatedClient)hook);

        // Status events arrive from the coordinator's background loop; a BlockingCollection lets
        // the test wait for them with timeouts.
        var statuses = new BlockingCollection<SyncStatusSnapshot>();
        await using var coordinator = new SyncCoordinator(
            _ => sync, userId => new JsonOutboxStore(new AppPathProvider(device.Root, userId)));
        coordinator.StatusChanged += (_, status) => statuses.Add(status);

        // Started again while its first sync awaits the server, the new loop waits for the old one to stop.
        using var entered = new ManualResetEventSlim();
        using var release = new ManualResetEventSlim();
        // The hooked upsert signals that it has started and then blocks, holding the first sync in
        // flight until release is set.
        hook.Edit = () => { entered.Set(); release.Wait(); };
        coordinator.Start(device.Auth.CurrentUser!.Id);
        Assert.True(entered.Wait(TimeSpan.FromSeconds(30)));
        // Statuses raised so far are drained, so only events caused by the second Start are
        // observed.
        while (statuses.TryTake(out _)) { }
        coordinator.Start(device.Auth.CurrentUser!.Id);
        // No status for a second shows that the new loop has not started while the old sync is
        // still blocked.
        Assert.False(statuses.TryTake(out _, TimeSpan.FromSeconds(1)));
        release.Set();

        var synced = WaitFor(statuses, SyncStatusKind.Synced);
        Assert.NotNull(synced.LastSuccessfulSyncUtc);

        await ownBackend.StopAsync();
        library.Games.SaveGames([GameDefinition.Create("Offline Idle", "https://offline.example/", "")]);
        // The second save keeps the first game and adds another, so two entries are queued for the
        // offline sync.
        library.Games.SaveGames([.. library.Games.LoadGames(), GameDefinition.Create("Outro", "https://outro.example/", "")]);
        coordinator.RequestSync(SyncTrigger.Mutation);
        coordinator.RequestSync(SyncTrigger.Mutation);

        var offline = WaitFor(statuses, SyncStatusKind.OfflinePending);
        // The two queued games are still reported as pending, although sync was requested twice.
        Assert.Equal(2, offline.PendingCount);
        // A failed attempt does not move the last successful sync time.
        Assert.Equal(synced.LastSuccessfulSyncUtc, offline.LastSuccessfulSyncUtc);
        await ownBackend.DisposeAsync();
    }

    private static SyncStatusSnapshot WaitFor(BlockingCollection<SyncStatusSnapshot> statuses, SyncStatusKind kind)
    {
        // One 30-second deadline spans every Take; when it runs out, Take throws
        // OperationCanceledException and the test fails.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        while (true)
        {
            var status = statuses.Take(timeout.Token);
            // An unreachable server must be reported as OfflinePending; any Error status fails the
            // test at once.
            Assert.NotEqual(SyncStatusKind.Error, status.Kind);
            // Statuses of other kinds are skipped until the wanted one arrives.
            if (status.Kind == kind)
                return status;
        }
    }
}

/// <summary>The signed-in client, with one step of the user's taken just before the next upsert leaves.</summary>
public class UpsertHook : DispatchProxy
{
    /// <summary>
    /// Set by Over right after the proxy is created; Invoke forwards every call to it.
    /// </summary>
    private ISyncAuthenticatedClient _inner = null!;

    /// <summary>
    /// A one-shot action, cleared by Invoke before it runs.
    /// </summary>
    public Action? Edit { get; set; }

    public static UpsertHook Over(ISyncAuthenticatedClient inner)
    {
        // DispatchProxy.Create returns the interface type, so the result is cast through object to
        // reach UpsertHook.
        var hook = (UpsertHook)(object)Create<ISyncAuthenticatedClient, UpsertHook>();
        hook._inner = inner;
        return hook;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        // Only methods whose names begin with "Upsert", compared ordinally, trigger the edit, and
        // only when one is set.
        if (method!.Name.StartsWith("Upsert", StringComparison.Ordinal) && Edit is { } edit)
        {
            // Clearing Edit first lets the action assign a new one for the next upsert without
            // being run twice.
            Edit = null;
            edit();
        }

        // Every call, hooked or not, is forwarded to the wrapped client with its original
        // arguments.
        return method.Invoke(_inner, args);
    }
}
