/*
 * Reply shapes for sync: the bootstrap carries every collection plus a cursor, a listing carries
 * its items plus a cursor, and an upsert carries the stored item.
 */
namespace IdleHub.Services.Sync;

public sealed record SyncBootstrapResponseDto(
    IReadOnlyList<GameCatalogEntrySyncDto> GameCatalogEntries,
    IReadOnlyList<AccountGroupSyncDto> AccountGroups,
    IReadOnlyList<GameAccountSyncDto> GameAccounts,
    IReadOnlyList<WorkspaceSyncDto> Workspaces,
    DateTime CursorUtc);

public sealed record SyncCollectionResponseDto<T>(IReadOnlyList<T> Items, DateTime CursorUtc);

public sealed record SyncUpsertResponseDto<T>(T Item);
