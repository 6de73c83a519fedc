/*
 * Records each save of account groups as pending sync operations while passing the data through to
 * an inner store. Loading or AcceptExternalState stores a cloned baseline keyed by id, ignoring
 * case. SaveGroups compares the incoming list against that baseline and queues an operation for
 * every new, changed or missing group. It then writes the outbox, writes the inner store, resets
 * the baseline and fires the optional callback if anything was queued.
 */
using IdleHub.Models;
using IdleHub.Services.Sync;

namespace IdleHub.Services;

public sealed class OutboxTrackingAccountGroupStore : IAccountGroupStore, IOutboxTrackingStore
{
    private readonly IAccountGroupStore _inner;
    private readonly IOutboxStore _outbox;
    private readonly Action? _onLocalMutation;
    /// <summary>
    /// Baseline of the last loaded or saved groups. It starts empty, so a save before any load
    /// queues every group as new.
    /// </summary>
    private Dictionary<string, AccountGroup> _lastKnown;

    public OutboxTrackingAccountGroupStore(
        IAccountGroupStore inner,
        IOutboxStore outbox,
        Action? onLocalMutation = null)
    {
        _inner = inner;
        _outbox = outbox;
        _onLocalMutation = onLocalMutation;
        _lastKnown = new Dictionary<string, AccountGroup>(StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<AccountGroup> LoadGroups()
    {
        var loaded = _inner.LoadGroups();
        _lastKnown = loaded.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
        return loaded;
    }

    /// <summary>
    /// Resets the baseline without queuing anything, so changes written to the inner store from
    /// elsewhere are not reported back as local edits.
    /// </summary>
    public void AcceptExternalState()
    {
        var snapshot = _inner.LoadGroups();
        _lastKnown = snapshot.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
    }

    public void SaveGroups(IEnumerable<AccountGroup> groups)
    {
        var currentGroups = groups.ToList();
        var currentIds = new HashSet<string>(currentGroups.Select(g => g.Id), StringComparer.OrdinalIgnoreCase);
        var operations = _outbox.Load().ToList();
        var timestampUtc = DateTime.UtcNow;
        var hasLocalMutations = false;

        foreach (var group in currentGroups)
        {
            // Only UpdatedAt is compared: a group stored with t1 and saved with t2 is queued, but
            // an edit that keeps the same UpdatedAt is not.
            if (!_lastKnown.TryGetValue(group.Id, out var previous) ||
                previous.UpdatedAt != group.UpdatedAt)
            {
                hasLocalMutations = true;
                OutboxCoalescer.Upsert(operations, new OutboxOperation
                {
                    ResourceType = SyncResourceKind.AccountGroup,
                    ResourceId = group.Id,
                    ClientUpdatedAtUtc = group.UpdatedAt.UtcDateTime,
                    AccountGroupSnapshot = Clone(group),
                    CreatedAtUtc = timestampUtc,
                    UpdatedAtUtc = timestampUtc
                });
            }
        }

        // A baseline id missing from the new list becomes a deletion carrying its last snapshot,
        // stamped with the save time.
        foreach (var (id, snapshot) in _lastKnown)
        {
            if (currentIds.Contains(id))
            {
                continue;
            }

            hasLocalMutations = true;
            OutboxCoalescer.Upsert(operations, new OutboxOperation
            {
                ResourceType = SyncResourceKind.AccountGroup,
                ResourceId = id,
                ClientUpdatedAtUtc = timestampUtc,
                DeletedAtUtc = timestampUtc,
                AccountGroupSnapshot = snapshot,
                CreatedAtUtc = timestampUtc,
                UpdatedAtUtc = timestampUtc
            });
        }

        if (hasLocalMutations)
        {
            _outbox.Save(operations);
        }

        _inner.SaveGroups(currentGroups);
        _lastKnown = currentGroups.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
        if (hasLocalMutations)
        {
            _onLocalMutation?.Invoke();
        }
    }

    private static AccountGroup Clone(AccountGroup source) =>
        new(source.Id, source.Name, source.CreatedAt, source.UpdatedAt, source.SortOrder);
}
