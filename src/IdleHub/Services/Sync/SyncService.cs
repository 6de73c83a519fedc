/*
 * Runs one synchronisation pass between the local stores (game catalog entries, account groups,
 * accounts and workspaces) and the server. It only runs when the signed-in user matches the owner
 * recorded in the state store. Until that state marks the initial sync as done, a pass pulls
 * server data and merges it into fresh copies of the local lists, then tries to push every local
 * row back. Only when all pushes succeed does it save the cursor, mark the seed complete and flush
 * the outbox. Later passes flush due outbox operations first, then pull changes since the stored
 * cursor and merge them. Rows with pending outbox entries are kept out of merges, and rows edited
 * while a pass awaits the server are re-read from the stores before saving.
 */
using IdleHub.Models;
using IdleHub.Services.Auth;

namespace IdleHub.Services.Sync;

/// <summary>
/// Holds only the injected client and stores; every cycle reloads what it needs from them, so
/// nothing carries over between calls in memory.
/// </summary>
public sealed class SyncService : ISyncService
{
    /// <summary>
    /// Public error code returned by SyncOnceAsync when the stored owner is a different user from
    /// the one signed in.
    /// </summary>
    public const string OwnerMismatchErrorCode = "LOCAL_DATA_OWNER_MISMATCH";

    private readonly ISyncAuthenticatedClient _client;
    private readonly ISyncStateStore _stateStore;
    private readonly IAccountGroupStore _groupStore;
    private readonly IAccountProfileStore _accountStore;
    private readonly IGameDefinitionStore _gameStore;
    private readonly IWorkspacePresetStore _workspaceStore;
    /// <summary>
    /// Queue of local edits awaiting push. It is re-read several times per cycle because entries
    /// can be added while the cycle awaits the server; SameOperation comparisons between those
    /// reads tell new entries from old ones.
    /// </summary>
    private readonly IOutboxStore _outbox;

    public SyncService(
        ISyncAuthenticatedClient client,
        ISyncStateStore stateStore,
        IAccountGroupStore groupStore,
        IAccountProfileStore accountStore,
        IGameDefinitionStore gameStore,
        IWorkspacePresetStore workspaceStore,
        IOutboxStore outbox)
    {
        _client = client;
        _stateStore = stateStore;
        _groupStore = groupStore;
        _accountStore = accountStore;
        _gameStore = gameStore;
        _workspaceStore = workspaceStore;
        _outbox = outbox;
    }

    /// <summary>
    /// Guard order matters: authentication first, then an owner must be recorded, then it must
    /// match; only then does any store or network work happen. None of the three early exits
    /// touches the state, the stores or the outbox.
    /// </summary>
    public async Task<SyncOnceResult> SyncOnceAsync(CancellationToken cancellationToken = default)
    {
        var userId = _client.CurrentUserId;
        if (userId is null)
        {
            return new SyncOnceResult { Status = SyncOnceStatus.NotAuthenticated, ErrorCode = "NOT_AUTHENTICATED" };
        }

        var state = _stateStore.Load();
        if (state.OwnerUserId is null)
        {
            // OwnerNotSet is returned without an error code, unlike the other two early exits.
            return new SyncOnceResult { Status = SyncOnceStatus.OwnerNotSet };
        }

        if (state.OwnerUserId != userId)
        {
            return new SyncOnceResult { Status = SyncOnceStatus.OwnerMismatch, ErrorCode = OwnerMismatchErrorCode };
        }

        // InitialSyncCompleted picks the path: false runs the full seed (pull, merge, push
        // everything), true runs the flush-then-pull incremental cycle. A failed seed leaves the
        // flag false, so the next call seeds again.
        return state.InitialSyncCompleted
            ? await RunIncrementalCycleAsync(state, cancellationToken)
            : await RunInitialSeedCycleAsync(state, cancellationToken);
    }

    /// <summary>
    /// Seed cycle: pull, drop rows with pending edits, merge each kind, push every local row, adopt
    /// edits made meanwhile, save the stores. Only when every push succeeded does it save the
    /// cursor, mark the seed done and flush the outbox once. A pull failure returns before any
    /// store is loaded or saved.
    /// </summary>
    private async Task<SyncOnceResult> RunInitialSeedCycleAsync(
        SyncState state,
        CancellationToken cancellationToken)
    {
        // A null cursor means nothing has been pulled yet, so one bootstrap call fetches
        // everything. Otherwise each kind is pulled separately from that cursor, as happens when
        // the state holds a cursor but the seed never completed.
        var previousCursor = state.LastServerCursorUtc;
        var cursorsThisCycle = new List<DateTime>();

        IReadOnlyList<GameCatalogEntrySyncDto> catalogBatch;
        IReadOnlyList<AccountGroupSyncDto> groupBatch;
        IReadOnlyList<GameAccountSyncDto> accountBatch;
        IReadOnlyList<WorkspaceSyncDto> workspaceBatch;
        if (previousCursor is null)
        {
            // Bootstrap returns all four kinds and a single cursor in one response.
            var bootstrap = await _client.SyncBootstrapAsync(cancellationToken);
            if (!bootstrap.Success)
            {
                return Failed(bootstrap.ErrorCode);
            }

            // Data is read with the null-forgiving operator: a successful result is assumed to
            // carry a payload.
            catalogBatch = bootstrap.Data!.GameCatalogEntries;
            groupBatch = bootstrap.Data.AccountGroups;
            accountBatch = bootstrap.Data.GameAccounts;
            workspaceBatch = bootstrap.Data.Workspaces;
            cursorsThisCycle.Add(bootstrap.Data.CursorUtc);
        }
        else
        {
            // Pulls run one after another and the first failure returns at once, so later kinds
            // are not requested and nothing local changes.
            var catalogResult = await _client.GetGameCatalogEntriesAsync(previousCursor, cancellationToken);
            if (!catalogResult.Success)
            {
                return Failed(catalogResult.ErrorCode);
            }

            var groupResult = await _client.GetAccountGroupsAsync(previousCursor, cancellationToken);
            if (!groupResult.Success)
            {
                return Failed(groupResult.ErrorCode);
            }

            var accountResult = await _client.GetGameAccountsAsync(previousCursor, cancellationToken);
            if (!accountResult.Success)
            {
                return Failed(accountResult.ErrorCode);
            }

            var workspaceResult = await _client.GetWorkspacesAsync(previousCursor, cancellationToken);
            if (!workspaceResult.Success)
            {
                return Failed(workspaceResult.ErrorCode);
            }

            catalogBatch = catalogResult.Data!.Items;
            groupBatch = groupResult.Data!.Items;
            accountBatch = accountResult.Data!.Items;
            workspaceBatch = workspaceResult.Data!.Items;
            // Each kind returns its own cursor; all four are kept so the saved cursor can be the
            // earliest of them.
            cursorsThisCycle.AddRange(new[]
            {
                catalogResult.Data.CursorUtc,
                groupResult.Data.CursorUtc,
                accountResult.Data.CursorUtc,
                workspaceResult.Data.CursorUtc
            });
        }

        // This one snapshot has two uses: it decides which pulled rows to skip, and it is the
        // baseline TakeEditsQueuedSince compares against after the pushes to find entries queued
        // in between.
        var seedOutbox = _outbox.Load();
        var pendingOverlayKeys = BuildPendingOverlayKeys(seedOutbox);
        // Pulled rows whose kind and id have an outbox entry are dropped, so the merge cannot
        // overwrite an unpushed local edit. The batch counts reported later are taken after this
        // filter.
        catalogBatch = ApplyPendingLocalOverlay(catalogBatch, pendingOverlayKeys, SyncResourceKind.GameCatalogEntry, dto => dto.Id);
        groupBatch = ApplyPendingLocalOverlay(groupBatch, pendingOverlayKeys, SyncResourceKind.AccountGroup, dto => dto.Id);
        accountBatch = ApplyPendingLocalOverlay(accountBatch, pendingOverlayKeys, SyncResourceKind.GameAccount, dto => dto.Id);
        workspaceBatch = ApplyPendingLocalOverlay(workspaceBatch, pendingOverlayKeys, SyncResourceKind.Workspace, dto => dto.Id);

        // The store's rows are copied into a list that MergePulled changes in place. It is given
        // the local id and UpdatedAt, the server id, client time and deletion time, and the
        // mappers for updating and creating rows. Its result is queried by Guid and counted as
        // tombstones. Guid.Parse throws on a local Id that is not a Guid.
        var games = _gameStore.LoadGames().ToList();
        var gameTombstones = SyncMergeEngine.MergePulled(
            games, catalogBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        // Groups are merged before accounts so their tombstones are ready for the reference
        // cleanup below.
        var groups = _groupStore.LoadGroups().ToList();
        var groupTombstones = SyncMergeEngine.MergePulled(
            groups, groupBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        var accounts = _accountStore.LoadAccounts().ToList();
        var accountTombstones = SyncMergeEngine.MergePulled(
            accounts, accountBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        // An account that points at a group or game in this pull's tombstones loses that
        // reference. Example: an account with GroupId G, where G is in groupTombstones, ends with
        // GroupId null while its GameId stays. Ids for which ParseGuidOrNull gives null are left
        // as they are.
        foreach (var account in accounts)
        {
            var groupId = SyncMappers.ParseGuidOrNull(account.GroupId);
            if (groupId.HasValue && groupTombstones.Contains(groupId.Value))
            {
                account.GroupId = null;
            }

            var gameId = SyncMappers.ParseGuidOrNull(account.GameId);
            if (gameId.HasValue && gameTombstones.Contains(gameId.Value))
            {
                account.GameId = null;
            }
        }

        // Workspaces merge last; no reference cleanup follows for them.
        var workspaces = _workspaceStore.LoadWorkspaces().ToList();
        var workspaceTombstones = SyncMergeEngine.MergePulled(
            workspaces, workspaceBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        // Catalog first, then groups, accounts, workspaces. A hard failure
        // stops the remaining pushes; the next tick re-runs the whole seed.
        var (gamesPushed, gamesError) = await PushAllAsync<GameDefinition, GameCatalogEntryUpsertDto, GameCatalogEntrySyncDto>(
            games,
            game => Guid.Parse(game.Id),
            SyncMappers.ToUpsertDto,
            _client.UpsertGameCatalogEntryAsync,
            SyncMappers.ApplyServerToLocal,
            cancellationToken);

        // A skipped kind keeps 0 pushed and a null error, so the stats below report it as having
        // pushed nothing.
        var groupsPushed = 0;
        string? groupsError = null;
        // Each later kind runs only if every earlier one pushed fully, in catalog, groups,
        // accounts, workspaces order.
        if (gamesError is null)
        {
            (groupsPushed, groupsError) = await PushAllAsync<AccountGroup, AccountGroupUpsertDto, AccountGroupSyncDto>(
                groups,
                group => Guid.Parse(group.Id),
                SyncMappers.ToUpsertDto,
                _client.UpsertAccountGroupAsync,
                SyncMappers.ApplyServerToLocal,
                cancellationToken);
        }

        var accountsPushed = 0;
        string? accountsError = null;
        if (gamesError is null && groupsError is null)
        {
            (accountsPushed, accountsError) = await PushAllAsync<AccountProfile, GameAccountUpsertDto, GameAccountSyncDto>(
                accounts,
                account => Guid.Parse(account.Id),
                SyncMappers.ToUpsertDto,
                _client.UpsertGameAccountAsync,
                SyncMappers.ApplyServerToLocal,
                cancellationToken);
        }

        var workspacesPushed = 0;
        string? workspacesError = null;
        if (gamesError is null && groupsError is null && accountsError is null)
        {
            (workspacesPushed, workspacesError) = await PushAllAsync<WorkspacePreset, WorkspaceUpsertDto, WorkspaceSyncDto>(
                workspaces,
                workspace => Guid.Parse(workspace.Id),
                SyncMappers.ToUpsertDto,
                _client.UpsertWorkspaceAsync,
                SyncMappers.ApplyServerToLocal,
                cancellationToken);
        }

        // Before saving, rows whose outbox entries appeared since seedOutbox are replaced by what
        // the stores hold now, so saving these lists does not undo edits made during the pulls and
        // pushes. The stores are saved even when a push failed, keeping merged and acknowledged
        // rows.
        TakeEditsQueuedSince(seedOutbox, _outbox.Load(), games, groups, accounts, workspaces);
        _gameStore.SaveGames(games);
        _groupStore.SaveGroups(groups);
        _accountStore.SaveAccounts(accounts);
        _workspaceStore.SaveWorkspaces(workspaces);

        // At most one of these is non-null, because later pushes are skipped after a failure.
        var seedFailure = gamesError ?? groupsError ?? accountsError ?? workspacesError;
        // Per kind: rows pulled after the pending filter, rows pushed, and the tombstone count.
        var gameStats = new SyncResourceResult(catalogBatch.Count, gamesPushed, gameTombstones.Count);
        var groupStats = new SyncResourceResult(groupBatch.Count, groupsPushed, groupTombstones.Count);
        var accountStats = new SyncResourceResult(accountBatch.Count, accountsPushed, accountTombstones.Count);
        var workspaceStats = new SyncResourceResult(workspaceBatch.Count, workspacesPushed, workspaceTombstones.Count);
        // A failure leaves the state untouched, so InitialSyncCompleted stays false and the cursor
        // unchanged. The outbox is not saved either, so every queued operation remains.
        if (seedFailure is not null)
        {
            return new SyncOnceResult
            {
                Status = SyncOnceStatus.Failed,
                ErrorCode = seedFailure,
                CursorAdvanced = false,
                GameCatalogEntries = gameStats,
                AccountGroups = groupStats,
                GameAccounts = accountStats,
                Workspaces = workspaceStats
            };
        }

        // The earliest cursor is kept so no kind skips changes made after its own cursor. Example:
        // cursors 10:00, 10:03, 10:01 and 10:02 give 10:00, and the next pull of the other three
        // may return rows from 10:00 on again. The list always holds one or four values here, so
        // Min never sees it empty.
        var seededCursor = cursorsThisCycle.Min();
        // Only now is the seed recorded as complete; the state is rebuilt with SchemaVersion 1 and
        // the same owner.
        _stateStore.Save(new SyncState
        {
            SchemaVersion = 1,
            OwnerUserId = state.OwnerUserId,
            LastServerCursorUtc = seededCursor,
            InitialSyncCompleted = true
        });

        // Post-seed flush pass: offline edits queued while the seed was
        // running still push this cycle.
        var postSeedOutbox = _outbox.Load();
        // postSeedOutbox is this flush's baseline; postSeedPending is a mutable copy the flush
        // methods shrink as operations succeed or turn out to have no snapshot.
        var postSeedPending = postSeedOutbox.ToList();
        // One timestamp for all four flushes, used both to pick due operations and to stamp
        // failures.
        var postSeedNowUtc = DateTime.UtcNow;
        // Flush results do not change the status: failed operations stay queued with retry marks
        // and the seed still reports Success.
        var (gamePostFlushOk, gamePostFlushFailed) = await FlushGameCatalogEntriesAsync(games, postSeedPending, postSeedNowUtc, cancellationToken);
        var (groupPostFlushOk, groupPostFlushFailed) = await FlushAccountGroupsAsync(groups, postSeedPending, postSeedNowUtc, cancellationToken);
        var (accountPostFlushOk, accountPostFlushFailed) = await FlushGameAccountsAsync(accounts, postSeedPending, postSeedNowUtc, cancellationToken);
        var (workspacePostFlushOk, workspacePostFlushFailed) = await FlushWorkspacesAsync(workspaces, postSeedPending, postSeedNowUtc, cancellationToken);
        // Re-read after the flush to see entries queued while it ran; their rows are adopted and
        // the entries kept in the saved outbox.
        var outboxAfterPostSeedFlush = _outbox.Load();
        TakeEditsQueuedSince(postSeedOutbox, outboxAfterPostSeedFlush, games, groups, accounts, workspaces);
        _gameStore.SaveGames(games);
        _groupStore.SaveGroups(groups);
        _accountStore.SaveAccounts(accounts);
        _workspaceStore.SaveWorkspaces(workspaces);
        // Saves the outbox with pushed operations removed, failed ones carrying their retry marks,
        // and entries queued during the flush kept.
        _outbox.Save(OutboxAfterFlush(postSeedOutbox, outboxAfterPostSeedFlush, postSeedPending));

        // OutboxPushed and OutboxFailed count only the post-seed flush; the seed pushes appear in
        // each kind's stats. LocalDataChanged is true when anything was pulled, pushed in the seed
        // or flushed.
        return new SyncOnceResult
        {
            Status = SyncOnceStatus.Success,
            CursorAdvanced = true,
            GameCatalogEntries = gameStats,
            AccountGroups = groupStats,
            GameAccounts = accountStats,
            Workspaces = workspaceStats,
            OutboxPushed = gamePostFlushOk + groupPostFlushOk + accountPostFlushOk + workspacePostFlushOk,
            OutboxFailed = gamePostFlushFailed + groupPostFlushFailed + accountPostFlushFailed + workspacePostFlushFailed,
            LocalDataChanged = catalogBatch.Count + groupBatch.Count + accountBatch.Count + workspaceBatch.Count > 0
                || gamesPushed + groupsPushed + accountsPushed + workspacesPushed > 0
                || gamePostFlushOk + groupPostFlushOk + accountPostFlushOk + workspacePostFlushOk > 0
        };
    }

    /// <summary>
    /// Incremental cycle: flush due outbox operations and save, then pull changes since the stored
    /// cursor, re-read the stores, skip rows with pending entries, merge, save the stores and
    /// advance the cursor. A pull failure returns with the flush results already saved and the
    /// cursor unchanged.
    /// </summary>
    private async Task<SyncOnceResult> RunIncrementalCycleAsync(
        SyncState state,
        CancellationToken cancellationToken)
    {
        // One time for the whole flush phase decides which operations are due and stamps any
        // failures.
        var nowUtc = DateTime.UtcNow;
        // Flush-first with per-op error isolation so failing rows are delayed
        // for retry rather than aborting the poll loop.
        var games = _gameStore.LoadGames().ToList();
        var groups = _groupStore.LoadGroups().ToList();
        var accounts = _accountStore.LoadAccounts().ToList();
        var workspaces = _workspaceStore.LoadWorkspaces().ToList();
        // loadedOutbox stays as the baseline for spotting entries queued during the flush; pending
        // is the copy the flush methods remove from.
        var loadedOutbox = _outbox.Load();
        var pending = loadedOutbox.ToList();

        // A failure in one kind does not stop the others, and each success writes the server's
        // copy into the matching list.
        var (gamesFlushedOk, gamesFlushedFailed) = await FlushGameCatalogEntriesAsync(games, pending, nowUtc, cancellationToken);
        var (groupsFlushedOk, groupsFlushedFailed) = await FlushAccountGroupsAsync(groups, pending, nowUtc, cancellationToken);
        var (accountsFlushedOk, accountsFlushedFailed) = await FlushGameAccountsAsync(accounts, pending, nowUtc, cancellationToken);
        var (workspacesFlushedOk, workspacesFlushedFailed) = await FlushWorkspacesAsync(workspaces, pending, nowUtc, cancellationToken);
        var outboxPushed = gamesFlushedOk + groupsFlushedOk + accountsFlushedOk + workspacesFlushedOk;
        var outboxFailed = gamesFlushedFailed + groupsFlushedFailed + accountsFlushedFailed + workspacesFlushedFailed;
        // Re-read so entries queued during the flush are not lost: their rows are adopted and the
        // entries kept when the outbox is saved.
        var outboxAfterFlush = _outbox.Load();
        TakeEditsQueuedSince(loadedOutbox, outboxAfterFlush, games, groups, accounts, workspaces);
        _gameStore.SaveGames(games);
        _groupStore.SaveGroups(groups);
        _accountStore.SaveAccounts(accounts);
        _workspaceStore.SaveWorkspaces(workspaces);
        _outbox.Save(OutboxAfterFlush(loadedOutbox, outboxAfterFlush, pending));

        // The cursor comes from the state loaded before the flush; the flush does not move it.
        var previousCursor = state.LastServerCursorUtc;
        var cursorsThisCycle = new List<DateTime>();

        IReadOnlyList<GameCatalogEntrySyncDto> catalogBatch;
        IReadOnlyList<AccountGroupSyncDto> groupBatch;
        IReadOnlyList<GameAccountSyncDto> accountBatch;
        IReadOnlyList<WorkspaceSyncDto> workspaceBatch;

        // If there is still no cursor after the seed, this path falls back to one bootstrap pull.
        if (previousCursor is null)
        {
            var bootstrap = await _client.SyncBootstrapAsync(cancellationToken);
            if (!bootstrap.Success)
            {
                // The outbox counts are still reported on failure, because the flush already ran
                // and was saved.
                return Failed(bootstrap.ErrorCode, outboxPushed, outboxFailed);
            }

            catalogBatch = bootstrap.Data!.GameCatalogEntries;
            groupBatch = bootstrap.Data.AccountGroups;
            accountBatch = bootstrap.Data.GameAccounts;
            workspaceBatch = bootstrap.Data.Workspaces;
            cursorsThisCycle.Add(bootstrap.Data.CursorUtc);
        }
        else
        {
            // Pull per resource type after the flush phase so post-push echoes
            // come back the same tick. A failed pull leaves the cursor
            // unchanged, so the next tick retries from the same point.
            var catalogResult = await _client.GetGameCatalogEntriesAsync(previousCursor, cancellationToken);
            if (!catalogResult.Success)
            {
                return Failed(catalogResult.ErrorCode, outboxPushed, outboxFailed);
            }

            var groupResult = await _client.GetAccountGroupsAsync(previousCursor, cancellationToken);
            if (!groupResult.Success)
            {
                return Failed(groupResult.ErrorCode, outboxPushed, outboxFailed);
            }

            var accountResult = await _client.GetGameAccountsAsync(previousCursor, cancellationToken);
            if (!accountResult.Success)
            {
                return Failed(accountResult.ErrorCode, outboxPushed, outboxFailed);
            }

            var workspaceResult = await _client.GetWorkspacesAsync(previousCursor, cancellationToken);
            if (!workspaceResult.Success)
            {
                return Failed(workspaceResult.ErrorCode, outboxPushed, outboxFailed);
            }

            catalogBatch = catalogResult.Data!.Items;
            groupBatch = groupResult.Data!.Items;
            accountBatch = accountResult.Data!.Items;
            workspaceBatch = workspaceResult.Data!.Items;
            cursorsThisCycle.AddRange(new[]
            {
                catalogResult.Data.CursorUtc,
                groupResult.Data.CursorUtc,
                accountResult.Data.CursorUtc,
                workspaceResult.Data.CursorUtc
            });
        }

        // Reload only after network calls so any UI-driven local edits made
        // during the pulls are preserved. The reload also picks up this
        // cycle's successful outbox writebacks so the merge engine compares
        // against the post-push local timestamps.
        games = _gameStore.LoadGames().ToList();
        groups = _groupStore.LoadGroups().ToList();
        accounts = _accountStore.LoadAccounts().ToList();
        workspaces = _workspaceStore.LoadWorkspaces().ToList();

        // Offline-edit protection: snapshot which ids have pending outbox ops
        // BEFORE the merge. ApplyServerToLocal would otherwise overwrite the
        // user's offline edit in place with whatever the server returned,
        // potentially discarding the edit even though its push is still
        // queued. Filtering pending rows out of the pulled batch before merge
        // leaves local state untouched for those rows; the outbox flush still
        // reconciles them.
        var pendingOverlayKeys = BuildPendingOverlayKeys(_outbox.Load());
        catalogBatch = ApplyPendingLocalOverlay(catalogBatch, pendingOverlayKeys, SyncResourceKind.GameCatalogEntry, dto => dto.Id);
        groupBatch = ApplyPendingLocalOverlay(groupBatch, pendingOverlayKeys, SyncResourceKind.AccountGroup, dto => dto.Id);
        accountBatch = ApplyPendingLocalOverlay(accountBatch, pendingOverlayKeys, SyncResourceKind.GameAccount, dto => dto.Id);
        workspaceBatch = ApplyPendingLocalOverlay(workspaceBatch, pendingOverlayKeys, SyncResourceKind.Workspace, dto => dto.Id);

        // Merge order: catalog, then groups and accounts (so referential cleanup
        // sees AccountGroups and GameDefinition tombstones), then workspaces.
        var gameTombstones = SyncMergeEngine.MergePulled(
            games, catalogBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        var groupTombstones = SyncMergeEngine.MergePulled(
            groups, groupBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        var accountTombstones = SyncMergeEngine.MergePulled(
            accounts, accountBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        // Same cleanup as in the seed: accounts drop a group or game id that this pull's merge
        // counted as a tombstone.
        foreach (var account in accounts)
        {
            var groupId = SyncMappers.ParseGuidOrNull(account.GroupId);
            if (groupId.HasValue && groupTombstones.Contains(groupId.Value))
            {
                account.GroupId = null;
            }

            var gameId = SyncMappers.ParseGuidOrNull(account.GameId);
            if (gameId.HasValue && gameTombstones.Contains(gameId.Value))
            {
                account.GameId = null;
            }
        }

        var workspaceTombstones = SyncMergeEngine.MergePulled(
            workspaces, workspaceBatch,
            local => Guid.Parse(local.Id),
            local => local.UpdatedAt.UtcDateTime,
            dto => dto.Id,
            dto => dto.ClientUpdatedAtUtc,
            dto => dto.DeletedAtUtc,
            SyncMappers.ApplyServerToLocal,
            SyncMappers.ToLocal);

        // The merged lists are saved before the cursor moves; if a store save throws, the state
        // still holds the old cursor and the next tick pulls the same range again.
        _gameStore.SaveGames(games);
        _groupStore.SaveGroups(groups);
        _accountStore.SaveAccounts(accounts);
        _workspaceStore.SaveWorkspaces(workspaces);

        // Earliest cursor of the cycle, as in the seed; the list holds one or four values here.
        var nextCursor = cursorsThisCycle.Min();
        _stateStore.Save(new SyncState
        {
            SchemaVersion = 1,
            OwnerUserId = state.OwnerUserId,
            LastServerCursorUtc = nextCursor,
            InitialSyncCompleted = true
        });

        // Per-kind pushed counts come from the flush. LocalDataChanged is true when any row was
        // pulled or any outbox operation pushed.
        return new SyncOnceResult
        {
            Status = SyncOnceStatus.Success,
            CursorAdvanced = true,
            GameCatalogEntries = new SyncResourceResult(catalogBatch.Count, gamesFlushedOk, gameTombstones.Count),
            AccountGroups = new SyncResourceResult(groupBatch.Count, groupsFlushedOk, groupTombstones.Count),
            GameAccounts = new SyncResourceResult(accountBatch.Count, accountsFlushedOk, accountTombstones.Count),
            Workspaces = new SyncResourceResult(workspaceBatch.Count, workspacesFlushedOk, workspaceTombstones.Count),
            OutboxPushed = outboxPushed,
            OutboxFailed = outboxFailed,
            LocalDataChanged = catalogBatch.Count + groupBatch.Count + accountBatch.Count + workspaceBatch.Count > 0
                || outboxPushed > 0
        };
    }

    // Keys of resources with a pending local edit whose outbox push has not
    // yet been acknowledged. Merging a pulled batch over their local rows
    // would silently discard the edit, so these rows are excluded from the
    // merge; the flush still reconciles them.
    private static HashSet<string> BuildPendingOverlayKeys(IEnumerable<OutboxOperation> pending)
    {
        // A key is the kind's enum name, a colon and the id; a GameAccount entry, for example,
        // gives "GameAccount:" followed by its id. Keys compare ignoring case, so an id stored in
        // upper case still matches the lower-case form PendingKey builds from a Guid.
        return pending
            .Select(op => PendingKey(op.ResourceType, op.ResourceId))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops DTOs whose kind:id key is pending. It returns the same list when there are no keys or
    /// no rows, otherwise a new filtered list. Example: a batch of three accounts, one of them with
    /// a pending entry, comes back with two.
    /// </summary>
    private static IReadOnlyList<TDto> ApplyPendingLocalOverlay<TDto>(
        IReadOnlyList<TDto> batch,
        HashSet<string> pendingOverlayKeys,
        SyncResourceKind kind,
        Func<TDto, Guid> id)
    {
        if (pendingOverlayKeys.Count == 0 || batch.Count == 0)
        {
            return batch;
        }

        return batch.Where(dto => !pendingOverlayKeys.Contains(PendingKey(kind, id(dto)))).ToList();
    }

    // Edits the user made while this cycle awaited the server reached the stores and queued
    // a new outbox entry between `before` and `now`: those rows are taken as the stores hold
    // them now, so saving this cycle's lists does not undo them.
    private void TakeEditsQueuedSince(
        IReadOnlyList<OutboxOperation> before,
        IReadOnlyList<OutboxOperation> now,
        List<GameDefinition> games,
        List<AccountGroup> groups,
        List<AccountProfile> accounts,
        List<WorkspacePreset> workspaces)
    {
        // New entries are those in now with no match in before by type, id and stamp, so an entry
        // re-stamped by a later edit counts as new. Example: before {GameAccount A at t1} and now
        // {GameAccount A at t2, AccountGroup G at t3} give keys for both A and G.
        var queued = BuildPendingOverlayKeys(now.Where(op => !before.Any(earlier => SameOperation(earlier, op))));
        if (queued.Count == 0)
        {
            return;
        }

        // When any key is new, all four stores are re-read, even for kinds with no new key;
        // TakeStoredRows then changes nothing for those.
        TakeStoredRows(games, _gameStore.LoadGames(), queued, SyncResourceKind.GameCatalogEntry, game => game.Id);
        TakeStoredRows(groups, _groupStore.LoadGroups(), queued, SyncResourceKind.AccountGroup, group => group.Id);
        TakeStoredRows(accounts, _accountStore.LoadAccounts(), queued, SyncResourceKind.GameAccount, account => account.Id);
        TakeStoredRows(workspaces, _workspaceStore.LoadWorkspaces(), queued, SyncResourceKind.Workspace, workspace => workspace.Id);
    }

    /// <summary>
    /// For each queued key, the list row is replaced by the stored row, removed if the store no
    /// longer has it, or appended if only the store has it; rows without a queued key are
    /// untouched. Example: rows [A, B] and stored [A', C] with A and C queued give A', B, C.
    /// </summary>
    private static void TakeStoredRows<T>(
        List<T> rows,
        IReadOnlyList<T> stored,
        HashSet<string> queued,
        SyncResourceKind kind,
        Func<T, string> id)
    {
        // ToDictionary throws if two stored rows with queued keys share an id ignoring case.
        var edited = stored
            .Where(row => queued.Contains(PendingKey(kind, id(row))))
            .ToDictionary(id, StringComparer.OrdinalIgnoreCase);
        // Walks backwards so RemoveAt does not shift rows not yet visited.
        for (var i = rows.Count - 1; i >= 0; i--)
        {
            if (!queued.Contains(PendingKey(kind, id(rows[i]))))
            {
                continue;
            }

            // Remove takes each stored row out as it is placed, so what remains in edited is only
            // rows the list lacked.
            if (edited.Remove(id(rows[i]), out var storedRow))
            {
                rows[i] = storedRow;
            }
            else
            {
                rows.RemoveAt(i);
            }
        }

        // Stored rows with a queued key that the list lacked, such as rows created during the
        // cycle, are added at the end.
        rows.AddRange(edited.Values);
    }

    // The outbox as it stands now, less the operations this flush pushed, with the retry marks
    // of those that failed; operations queued during the flush stay for the next one.
    private static List<OutboxOperation> OutboxAfterFlush(
        IReadOnlyList<OutboxOperation> before,
        IReadOnlyList<OutboxOperation> now,
        List<OutboxOperation> pending)
    {
        // An entry survives if it is new since before or still in pending (failed, not due or
        // never tried); an entry from before that the flush removed from pending is dropped.
        // Survivors are swapped for the matching pending instance, which carries the retry marks.
        // Example: before {A@t1, B@t2}, A pushed, B failed, now {A@t1, B@t2, C@t3} gives {B with
        // its marks, C}.
        return now
            .Where(op => !before.Any(earlier => SameOperation(earlier, op)) || pending.Any(left => SameOperation(left, op)))
            .Select(op => pending.FirstOrDefault(left => SameOperation(left, op)) ?? op)
            .ToList();
    }

    // The outbox-tracking stores replace an entry, with a new stamp, when its resource changes again.
    private static bool SameOperation(OutboxOperation earlier, OutboxOperation later)
    {
        // ClientUpdatedAtUtc and the snapshots are not compared; two entries for one resource
        // differ only when their UpdatedAtUtc stamps do.
        return earlier.ResourceType == later.ResourceType
            && string.Equals(earlier.ResourceId, later.ResourceId, StringComparison.OrdinalIgnoreCase)
            && earlier.UpdatedAtUtc == later.UpdatedAtUtc;
    }

    /// <summary>
    /// The "D" format is the 36-character hyphenated form, matched against string ids through the
    /// case-insensitive comparers used with these keys.
    /// </summary>
    private static string PendingKey(SyncResourceKind kind, Guid id)
    {
        return PendingKey(kind, id.ToString("D"));
    }

    /// <summary>
    /// The kind's enum name before the colon keeps equal ids of different kinds apart.
    /// </summary>
    private static string PendingKey(SyncResourceKind kind, string id)
    {
        return $"{kind}:{id}";
    }

    /// <summary>
    /// Pushes each due catalog operation and counts successes and failures. An operation without a
    /// snapshot is dropped without a call. Failures stay in pending with RecordFailure marks;
    /// successes write the server's row into local through ApplyAuthoritative and leave pending.
    /// The other three flush methods follow the same steps.
    /// </summary>
    private async Task<(int Ok, int Failed)> FlushGameCatalogEntriesAsync(
        List<GameDefinition> local,
        List<OutboxOperation> pending,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        var ok = 0;
        var failed = 0;
        // DueOps returns a copy, so removing from pending inside the loop does not disturb the
        // enumeration.
        foreach (var op in DueOps(pending, SyncResourceKind.GameCatalogEntry, nowUtc))
        {
            var item = op.GameCatalogEntrySnapshot;
            if (item is null)
            {
                pending.Remove(op);
                continue;
            }

            // Guid.Parse throws on a ResourceId that is not a Guid, which ends the whole cycle.
            var id = Guid.Parse(op.ResourceId);
            // The operation's own client time and deletion time replace those the mapper derives
            // from the snapshot.
            var upsert = SyncMappers.ToUpsertDto(item) with
            {
                ClientUpdatedAtUtc = op.ClientUpdatedAtUtc,
                DeletedAtUtc = op.DeletedAtUtc
            };
            var result = await _client.UpsertGameCatalogEntryAsync(id, upsert, cancellationToken);
            if (!result.Success)
            {
                // RecordFailure marks op itself; because op stays in pending, OutboxAfterFlush
                // saves those marks.
                OutboxRetryPolicy.RecordFailure(op, result.ErrorCode, nowUtc);
                failed++;
                continue;
            }

            // ApplyAuthoritative receives the server's row and its deletion time, with both
            // mappers for updating or creating the local row.
            SyncMergeEngine.ApplyAuthoritative(
                local,
                result.Data!.Item,
                x => Guid.Parse(x.Id),
                authoritative => authoritative.Id,
                authoritative => authoritative.DeletedAtUtc,
                SyncMappers.ApplyServerToLocal,
                SyncMappers.ToLocal);
            pending.Remove(op);
            ok++;
        }

        return (ok, failed);
    }

    /// <summary>
    /// Same steps as FlushGameCatalogEntriesAsync, for account group operations and their
    /// snapshots.
    /// </summary>
    private async Task<(int Ok, int Failed)> FlushAccountGroupsAsync(
        List<AccountGroup> local,
        List<OutboxOperation> pending,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        var ok = 0;
        var failed = 0;
        foreach (var op in DueOps(pending, SyncResourceKind.AccountGroup, nowUtc))
        {
            var item = op.AccountGroupSnapshot;
            if (item is null)
            {
                pending.Remove(op);
                continue;
            }

            var id = Guid.Parse(op.ResourceId);
            var upsert = SyncMappers.ToUpsertDto(item) with
            {
                ClientUpdatedAtUtc = op.ClientUpdatedAtUtc,
                DeletedAtUtc = op.DeletedAtUtc
            };
            var result = await _client.UpsertAccountGroupAsync(id, upsert, cancellationToken);
            if (!result.Success)
            {
                OutboxRetryPolicy.RecordFailure(op, result.ErrorCode, nowUtc);
                failed++;
                continue;
            }

            SyncMergeEngine.ApplyAuthoritative(
                local,
                result.Data!.Item,
                x => Guid.Parse(x.Id),
                authoritative => authoritative.Id,
                authoritative => authoritative.DeletedAtUtc,
                SyncMappers.ApplyServerToLocal,
                SyncMappers.ToLocal);
            pending.Remove(op);
            ok++;
        }

        return (ok, failed);
    }

    /// <summary>
    /// Same steps as FlushGameCatalogEntriesAsync, for account operations and their snapshots.
    /// </summary>
    private async Task<(int Ok, int Failed)> FlushGameAccountsAsync(
        List<AccountProfile> local,
        List<OutboxOperation> pending,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        var ok = 0;
        var failed = 0;
        foreach (var op in DueOps(pending, SyncResourceKind.GameAccount, nowUtc))
        {
            var item = op.GameAccountSnapshot;
            if (item is null)
            {
                pending.Remove(op);
                continue;
            }

            var id = Guid.Parse(op.ResourceId);
            var upsert = SyncMappers.ToUpsertDto(item) with
            {
                ClientUpdatedAtUtc = op.ClientUpdatedAtUtc,
                DeletedAtUtc = op.DeletedAtUtc
            };
            var result = await _client.UpsertGameAccountAsync(id, upsert, cancellationToken);
            if (!result.Success)
            {
                OutboxRetryPolicy.RecordFailure(op, result.ErrorCode, nowUtc);
                failed++;
                continue;
            }

            SyncMergeEngine.ApplyAuthoritative(
                local,
                result.Data!.Item,
                x => Guid.Parse(x.Id),
                authoritative => authoritative.Id,
                authoritative => authoritative.DeletedAtUtc,
                SyncMappers.ApplyServerToLocal,
                SyncMappers.ToLocal);
            pending.Remove(op);
            ok++;
        }

        return (ok, failed);
    }

    /// <summary>
    /// Same steps as FlushGameCatalogEntriesAsync, for workspace operations and their snapshots.
    /// </summary>
    private async Task<(int Ok, int Failed)> FlushWorkspacesAsync(
        List<WorkspacePreset> local,
        List<OutboxOperation> pending,
        DateTime nowUtc,
        CancellationToken cancellationToken)
    {
        var ok = 0;
        var failed = 0;
        foreach (var op in DueOps(pending, SyncResourceKind.Workspace, nowUtc))
        {
            var item = op.WorkspaceSnapshot;
            if (item is null)
            {
                pending.Remove(op);
                continue;
            }

            var id = Guid.Parse(op.ResourceId);
            var upsert = SyncMappers.ToUpsertDto(item) with
            {
                ClientUpdatedAtUtc = op.ClientUpdatedAtUtc,
                DeletedAtUtc = op.DeletedAtUtc
            };
            var result = await _client.UpsertWorkspaceAsync(id, upsert, cancellationToken);
            if (!result.Success)
            {
                OutboxRetryPolicy.RecordFailure(op, result.ErrorCode, nowUtc);
                failed++;
                continue;
            }

            SyncMergeEngine.ApplyAuthoritative(
                local,
                result.Data!.Item,
                x => Guid.Parse(x.Id),
                authoritative => authoritative.Id,
                authoritative => authoritative.DeletedAtUtc,
                SyncMappers.ApplyServerToLocal,
                SyncMappers.ToLocal);
            pending.Remove(op);
            ok++;
        }

        return (ok, failed);
    }

    /// <summary>
    /// Filters by kind and by OutboxRetryPolicy.IsDue at nowUtc, and materialises the result so
    /// callers can remove from pending while iterating it.
    /// </summary>
    private static List<OutboxOperation> DueOps(List<OutboxOperation> pending, SyncResourceKind kind, DateTime nowUtc)
    {
        return pending.Where(op => op.ResourceType == kind && OutboxRetryPolicy.IsDue(op, nowUtc)).ToList();
    }

    /// <summary>
    /// A null error code is reported as ApiTransport.NetworkError. The outbox counts default to 0
    /// for the seed, whose failures here happen before any flush.
    /// </summary>
    private static SyncOnceResult Failed(string? errorCode, int outboxPushed = 0, int outboxFailed = 0)
    {
        return new SyncOnceResult
        {
            Status = SyncOnceStatus.Failed,
            ErrorCode = errorCode ?? ApiTransport.NetworkError,
            CursorAdvanced = false,
            OutboxPushed = outboxPushed,
            OutboxFailed = outboxFailed
        };
    }

    // Seed push: writes every local row to the server in order, stopping at
    // the first failure and returning its error code.
    private static async Task<(int pushed, string? error)> PushAllAsync<TLocal, TUpsert, TSynced>(
        List<TLocal> records,
        Func<TLocal, Guid> localId,
        Func<TLocal, TUpsert> toUpsertDto,
        Func<Guid, TUpsert, CancellationToken, Task<ApiResult<SyncUpsertResponseDto<TSynced>>>> upsert,
        Action<TLocal, TSynced> applyServerToLocal,
        CancellationToken cancellationToken)
    {
        // Stops at the first failed upsert: rows before it stay pushed and written back, rows
        // after it are not sent. An empty list returns (0, null).
        var pushed = 0;
        foreach (var item in records)
        {
            // Each row is sent with its own id and its mapped DTO, unlike the flush, which sends
            // outbox snapshots.
            var result = await upsert(localId(item), toUpsertDto(item), cancellationToken);
            if (!result.Success)
            {
                return (pushed, result.ErrorCode);
            }

            // The server's copy is written into the same local object, so the caller's list holds
            // it when it is saved afterwards.
            applyServerToLocal(item, result.Data!.Item);
            pushed++;
        }

        return (pushed, null);
    }
}
