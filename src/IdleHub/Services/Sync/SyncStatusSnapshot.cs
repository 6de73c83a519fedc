namespace IdleHub.Services.Sync;

/// <summary>Immutable snapshot exposed to callers.</summary>
public sealed record SyncStatusSnapshot(
    SyncStatusKind Kind,
    DateTime? LastSuccessfulSyncUtc,
    int PendingCount);
