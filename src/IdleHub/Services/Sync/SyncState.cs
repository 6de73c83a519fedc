namespace IdleHub.Services.Sync;

/// <summary>Persistent mirror of the server cursor.</summary>
public sealed class SyncState
{
    /// <summary>
    /// New state starts at 1; deserialization overwrites this with the stored value.
    /// </summary>
    public int SchemaVersion { get; set; } = 1;

    public Guid? OwnerUserId { get; set; }

    /// <summary>The highest server <c>updatedAtUtc</c> this client has observed.</summary>
    public DateTime? LastServerCursorUtc { get; set; }

    public bool InitialSyncCompleted { get; set; }
}
