using IdleHub.Models;

namespace IdleHub.Services.Sync;

/// <summary>
/// A single pending mutation queued for remote sync.
/// </summary>
public sealed class OutboxOperation
{
    /// <summary>The resource category this operation mutates.</summary>
    public required SyncResourceKind ResourceType { get; set; }

    /// <summary>Stable id within the category.</summary>
    public required string ResourceId { get; set; }

    /// <summary>UTC timestamp of the change on the client.</summary>
    public required DateTime ClientUpdatedAtUtc { get; set; }

    /// <summary>Set when the operation is a delete/tombstone. Null for upserts.</summary>
    public DateTime? DeletedAtUtc { get; set; }

    /// <summary>Snapshot payload for group upserts. Null for delete ops.</summary>
    public AccountGroup? AccountGroupSnapshot { get; set; }

    /// <summary>Snapshot payload for game-account upserts. Null for delete ops.</summary>
    public AccountProfile? GameAccountSnapshot { get; set; }

    /// <summary>Snapshot payload for game-catalog-entry upserts. Null for delete ops.</summary>
    public GameDefinition? GameCatalogEntrySnapshot { get; set; }

    /// <summary>Snapshot payload for workspace upserts. Null for delete ops.</summary>
    public WorkspacePreset? WorkspaceSnapshot { get; set; }

    /// <summary>
    /// Zero means never attempted; such an operation is always due, whatever NextAttemptAtUtc
    /// holds.
    /// </summary>
    public int AttemptCount { get; set; }

    /// <summary>
    /// Set by each recorded failure.
    /// </summary>
    public DateTime? LastAttemptAtUtc { get; set; }

    /// <summary>Error code of the last failed attempt.</summary>
    public string? LastErrorCode { get; set; }

    /// <summary>
    /// Earliest retry time. Null with AttemptCount above zero marks a permanent failure that is
    /// never due again.
    /// </summary>
    public DateTime? NextAttemptAtUtc { get; set; }

    /// <summary>
    /// Kept from the first queued operation when coalescing replaces the slot.
    /// </summary>
    public DateTime CreatedAtUtc { get; set; }

    public DateTime UpdatedAtUtc { get; set; }
}
