/*
 * Wraps a game definition store and turns each save into pending sync operations for catalog
 * entries. A cloned baseline, keyed by id and ignoring case, is captured on load and on
 * AcceptExternalState. SaveGames queues an upsert for every game that is new or has a different
 * UpdatedAt, and a deletion for every baseline id no longer present. It then delegates to the
 * inner store.
 */
using IdleHub.Models;
using IdleHub.Services.Sync;

namespace IdleHub.Services;

public sealed class OutboxTrackingGameDefinitionStore : IGameDefinitionStore, IOutboxTrackingStore
{
    private readonly IGameDefinitionStore _inner;
    private readonly IOutboxStore _outbox;
    private readonly Action? _onLocalMutation;
    private Dictionary<string, GameDefinition> _lastKnown;

    public OutboxTrackingGameDefinitionStore(
        IGameDefinitionStore inner,
        IOutboxStore outbox,
        Action? onLocalMutation = null)
    {
        _inner = inner;
        _outbox = outbox;
        _onLocalMutation = onLocalMutation;
        // Ids that differ only in case share one baseline entry. A list holding two such ids makes
        // ToDictionary throw when the baseline is rebuilt.
        _lastKnown = new Dictionary<string, GameDefinition>(StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<GameDefinition> LoadGames()
    {
        var loaded = _inner.LoadGames();
        _lastKnown = loaded.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
        return loaded;
    }

    public void AcceptExternalState()
    {
        var snapshot = _inner.LoadGames();
        _lastKnown = snapshot.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
    }

    public void SaveGames(IEnumerable<GameDefinition> games)
    {
        var currentGames = games.ToList();
        // This lookup also ignores case, so changing only the case of an id does not count as a
        // deletion.
        var currentIds = new HashSet<string>(currentGames.Select(g => g.Id), StringComparer.OrdinalIgnoreCase);
        var operations = _outbox.Load().ToList();
        var timestampUtc = DateTime.UtcNow;
        var hasLocalMutations = false;

        foreach (var game in currentGames)
        {
            // Example: baseline {A at t1, B at t1} and incoming {A at t2, C at t1} queue upserts
            // for A and C here and, in the next loop, a deletion for B.
            if (!_lastKnown.TryGetValue(game.Id, out var previous) ||
                previous.UpdatedAt != game.UpdatedAt)
            {
                hasLocalMutations = true;
                OutboxCoalescer.Upsert(operations, new OutboxOperation
                {
                    ResourceType = SyncResourceKind.GameCatalogEntry,
                    ResourceId = game.Id,
                    ClientUpdatedAtUtc = game.UpdatedAt.UtcDateTime,
                    GameCatalogEntrySnapshot = Clone(game),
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

            hasLocalMutations = true;
            OutboxCoalescer.Upsert(operations, new OutboxOperation
            {
                ResourceType = SyncResourceKind.GameCatalogEntry,
                ResourceId = id,
                ClientUpdatedAtUtc = timestampUtc,
                DeletedAtUtc = timestampUtc,
                GameCatalogEntrySnapshot = snapshot,
                CreatedAtUtc = timestampUtc,
                UpdatedAtUtc = timestampUtc
            });
        }

        if (hasLocalMutations)
        {
            _outbox.Save(operations);
        }

        _inner.SaveGames(currentGames);
        // The baseline is refreshed only after the inner save returns, so the next save is
        // compared against what was just stored.
        _lastKnown = currentGames.ToDictionary(g => g.Id, Clone, StringComparer.OrdinalIgnoreCase);
        if (hasLocalMutations)
        {
            _onLocalMutation?.Invoke();
        }
    }

    /// <summary>
    /// Copies the definition so that edits to the caller's object after saving cannot alter the
    /// baseline and hide a change from the next comparison.
    /// </summary>
    private static GameDefinition Clone(GameDefinition source) =>
        new()
        {
            Id = source.Id,
            Name = source.Name,
            StartUrl = source.StartUrl,
            Description = source.Description,
            IsFavorite = source.IsFavorite,
            CreatedAt = source.CreatedAt,
            Category = source.Category,
            IconText = source.IconText,
            UpdatedAt = source.UpdatedAt
        };
}
