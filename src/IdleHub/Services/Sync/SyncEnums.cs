/*
 * Enumerations for syncable resource kinds, overall sync status, and what triggered a sync
 * request.
 */
namespace IdleHub.Services.Sync;

public enum SyncResourceKind
{
    AccountGroup,
    GameAccount,
    GameCatalogEntry,
    Workspace
}

public enum SyncStatusKind
{
    NotStarted,
    Synced,
    Syncing,
    OfflinePending,
    Error
}

public enum SyncTrigger
{
    Startup,
    Mutation,
    Timer,
    Manual
}
