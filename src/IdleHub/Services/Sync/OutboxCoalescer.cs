namespace IdleHub.Services.Sync;

/// <summary>
/// Folds an incoming operation into the existing (ResourceType, ResourceId) entry if present.
/// The pending entry is always the authoritative (full-resource) snapshot; we replace it
/// rather than apply ops on top of it — Upsert-only semantics.
///
/// An incoming tombstone after a prior upsert collapses to the Delete op (already folded
/// into the same slot), and vice versa. Last write wins within a slot.
/// </summary>
public static class OutboxCoalescer
{
    public static void Upsert(List<OutboxOperation> pending, OutboxOperation incoming)
    {
        // One slot per ResourceType plus ResourceId, with the id compared case-insensitively, so
        // "Abc" and "abc" share a slot.
        var existingIndex = pending.FindIndex(op =>
            op.ResourceType == incoming.ResourceType
            && string.Equals(op.ResourceId, incoming.ResourceId, StringComparison.OrdinalIgnoreCase));

        // Clearing retry state makes the new snapshot due at once and drops any backoff or
        // permanent failure left from the entry it replaces.
        incoming.AttemptCount = 0;
        incoming.LastAttemptAtUtc = null;
        incoming.LastErrorCode = null;
        incoming.NextAttemptAtUtc = null;

        if (existingIndex >= 0)
        {
            // Preserve the original creation timestamp for "age of oldest pending op" tracking.
            incoming.CreatedAtUtc = pending[existingIndex].CreatedAtUtc;
            // Replacing in place keeps the slot's position in the queue.
            pending[existingIndex] = incoming;
            return;
        }

        pending.Add(incoming);
    }
}
