/*
 * Carries one sync round's outcome: a status, optional error code, cursor flag, nullable
 * per-resource counters, outbox pushed and failed totals, and whether local data changed.
 */
namespace IdleHub.Services.Sync;

/// <summary>Per-resource pull/push counters for one sync round.</summary>
public sealed record SyncResourceResult(int Pulled, int Pushed, int Tombstoned);

/// <summary>
/// Outcome of one sync round.
/// </summary>
public sealed class SyncOnceResult
{
    /// <summary>
    /// The required modifier makes Status the one property every initializer must set. The other
    /// properties default to null, false or zero.
    /// </summary>
    public required SyncOnceStatus Status { get; init; }
    public string? ErrorCode { get; init; }
    public bool CursorAdvanced { get; init; }

    public SyncResourceResult? GameCatalogEntries { get; init; }
    public SyncResourceResult? AccountGroups { get; init; }
    public SyncResourceResult? GameAccounts { get; init; }
    public SyncResourceResult? Workspaces { get; init; }

    public int OutboxPushed { get; init; }
    public int OutboxFailed { get; init; }

    public bool LocalDataChanged { get; init; }
}
