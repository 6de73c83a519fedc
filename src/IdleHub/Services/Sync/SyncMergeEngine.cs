namespace IdleHub.Services.Sync;

/// <summary>
/// Per-resource pull merge and push-conflict resolution.
/// On pull, <c>client_updated_at</c> decides (last-write-wins).
/// </summary>
public static class SyncMergeEngine
{
    /// <summary>
    /// Merges a pull batch: tombstones remove the local item, other entries are added or applied.
    /// Mutates <paramref name="local"/> in place and returns the IDs of the tombstones.
    /// </summary>
    public static HashSet<Guid> MergePulled<TLocal, TSynced>(
        List<TLocal> local,
        IReadOnlyList<TSynced> serverBatch,
        Func<TLocal, Guid> localId,
        Func<TLocal, DateTime> localUpdatedAtUtc,
        Func<TSynced, Guid> serverId,
        Func<TSynced, DateTime> serverClientUpdatedAtUtc,
        Func<TSynced, DateTime?> serverDeletedAtUtc,
        Action<TLocal, TSynced> applyServerToLocal,
        Func<TSynced, TLocal> createFromServer)
    {
        var tombstonedIds = new HashSet<Guid>();

        foreach (var item in serverBatch)
        {
            var id = serverId(item);
            // Only the first local item with a matching id is touched.
            var existing = local.FirstOrDefault(x => localId(x) == id);
            var isTombstone = serverDeletedAtUtc(item) is not null;

            // A tombstone removes the local item whatever the timestamps, even when the local edit
            // is newer. Its id is returned even if nothing local matched.
            if (isTombstone)
            {
                tombstonedIds.Add(id);
                if (existing is not null)
                    local.Remove(existing);
                continue;
            }

            if (existing is null)
            {
                local.Add(createFromServer(item));
            }
            else if (serverClientUpdatedAtUtc(item) >= localUpdatedAtUtc(existing))
            {
                applyServerToLocal(existing, item);
            }
            // remote strictly older → keep local.
        }

        // A later entry in the same batch can re-add an id that an earlier tombstone removed, yet
        // that id stays in the returned set.
        return tombstonedIds;
    }

    /// <summary>
    /// Force-apply the server version (409 conflict / 412 expired base revision).
    /// A tombstone removes the local item by id; otherwise the item is added or overwritten.
    /// </summary>
    public static void ApplyAuthoritative<TLocal, TSynced>(
        List<TLocal> local,
        TSynced item,
        Func<TLocal, Guid> localId,
        Func<TSynced, Guid> serverId,
        Func<TSynced, DateTime?> serverDeletedAtUtc,
        Action<TLocal, TSynced> applyServerToLocal,
        Func<TSynced, TLocal> createFromServer)
    {
        var itemId = serverId(item);
        // Timestamps are not compared here; the server version always wins.
        var existing = local.FirstOrDefault(x => localId(x) == itemId);

        if (serverDeletedAtUtc(item) is not null)
        {
            if (existing is not null)
                local.Remove(existing);
            return;
        }

        if (existing is null)
        {
            local.Add(createFromServer(item));
            return;
        }

        applyServerToLocal(existing, item);
    }
}
