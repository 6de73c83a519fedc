/*
 * Tracks local edits to account profiles as outbox operations around an inner profile store. Each
 * save compares the incoming accounts with the cloned baseline from the last load, save or
 * AcceptExternalState. It queues upserts for new or re-stamped accounts and deletions for accounts
 * that have vanished. It then writes the outbox, writes the inner store and refreshes the
 * baseline.
 */
using IdleHub.Models;
using IdleHub.Services.Sync;

namespace IdleHub.Services;

public sealed class OutboxTrackingAccountProfileStore : IAccountProfileStore, IOutboxTrackingStore
{
    private readonly IAccountProfileStore _inner;
    private readonly IOutboxStore _outbox;
    private readonly Action? _onLocalMutation;
    private Dictionary<string, AccountProfile> _lastKnown;

    public OutboxTrackingAccountProfileStore(
        IAccountProfileStore inner,
        IOutboxStore outbox,
        Action? onLocalMutation = null)
    {
        _inner = inner;
        _outbox = outbox;
        _onLocalMutation = onLocalMutation;
        _lastKnown = new Dictionary<string, AccountProfile>(StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<AccountProfile> LoadAccounts()
    {
        var loaded = _inner.LoadAccounts();
        _lastKnown = loaded.ToDictionary(a => a.Id, Clone, StringComparer.OrdinalIgnoreCase);
        return loaded;
    }

    public void AcceptExternalState()
    {
        var snapshot = _inner.LoadAccounts();
        _lastKnown = snapshot.ToDictionary(a => a.Id, Clone, StringComparer.OrdinalIgnoreCase);
    }

    public void SaveAccounts(IEnumerable<AccountProfile> accounts)
    {
        var currentAccounts = accounts.ToList();
        var currentIds = new HashSet<string>(currentAccounts.Select(a => a.Id), StringComparer.OrdinalIgnoreCase);
        // The working list starts from the operations already in the outbox, and each new
        // operation is handed to OutboxCoalescer.Upsert against that list.
        var operations = _outbox.Load().ToList();
        // One timestamp is shared by every operation created in this save.
        var timestampUtc = DateTime.UtcNow;
        var hasLocalMutations = false;

        foreach (var account in currentAccounts)
        {
            if (!_lastKnown.TryGetValue(account.Id, out var previous) ||
                previous.UpdatedAt != account.UpdatedAt)
            {
                hasLocalMutations = true;
                OutboxCoalescer.Upsert(operations, new OutboxOperation
                {
                    ResourceType = SyncResourceKind.GameAccount,
                    ResourceId = account.Id,
                    ClientUpdatedAtUtc = account.UpdatedAt.UtcDateTime,
                    GameAccountSnapshot = Clone(account),
                    CreatedAtUtc = timestampUtc,
                    UpdatedAtUtc = timestampUtc
                });
            }
        }

        foreach (var (id, snapshot) in _lastKnown)
        {
            if (currentIds.Contains(id))
            {
                continue;
            }

            // A removed account's deletion keeps its last known snapshot, since the account is no
            // longer in the incoming list.
            hasLocalMutations = true;
            OutboxCoalescer.Upsert(operations, new OutboxOperation
            {
                ResourceType = SyncResourceKind.GameAccount,
                ResourceId = id,
                ClientUpdatedAtUtc = timestampUtc,
                DeletedAtUtc = timestampUtc,
                GameAccountSnapshot = snapshot,
                CreatedAtUtc = timestampUtc,
                UpdatedAtUtc = timestampUtc
            });
        }

        if (hasLocalMutations)
        {
            // Because the outbox is written first, an exception from the inner save leaves the
            // queued operations in place, while the baseline stays old and the callback does not
            // run.
            _outbox.Save(operations);
        }

        _inner.SaveAccounts(currentAccounts);
        _lastKnown = currentAccounts.ToDictionary(a => a.Id, Clone, StringComparer.OrdinalIgnoreCase);
        if (hasLocalMutations)
        {
            // Runs only after both writes and only when at least one operation was queued. A save
            // with no changes leaves the outbox unwritten and skips the callback.
            _onLocalMutation?.Invoke();
        }
    }

    /// <summary>
    /// Deleting profile data and pruning are passed straight through and queue no outbox operation.
    /// </summary>
    public Task<(bool Success, string? ErrorMessage)> TryDeleteProfileDataAsync(
        string profileId) => _inner.TryDeleteProfileDataAsync(profileId);

    public void PruneOrphanedProfiles(IEnumerable<string> activeProfileIds) =>
        _inner.PruneOrphanedProfiles(activeProfileIds);

    private static AccountProfile Clone(AccountProfile source) =>
        new()
        {
            Id = source.Id,
            Name = source.Name,
            StartUrl = source.StartUrl,
            CreatedAt = source.CreatedAt,
            LastUrl = source.LastUrl,
            GameId = source.GameId,
            LastOpenedAt = source.LastOpenedAt,
            GroupId = source.GroupId,
            UpdatedAt = source.UpdatedAt
        };
}
