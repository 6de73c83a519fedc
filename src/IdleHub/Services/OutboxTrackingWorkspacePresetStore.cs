/*
 * Keeps an outbox of pending sync operations in step with saves of workspace presets, delegating
 * storage to an inner store. Each save compares the incoming presets against a cloned baseline
 * taken at the last load, save or AcceptExternalState. It queues operations for additions, for
 * changes in UpdatedAt and for removals. The outbox is written only when something was queued, and
 * the presets are then saved through the inner store.
 */
using IdleHub.Models;
using IdleHub.Services.Sync;

namespace IdleHub.Services;

public sealed class OutboxTrackingWorkspacePresetStore : IWorkspacePresetStore, IOutboxTrackingStore
{
    private readonly IWorkspacePresetStore _inner;
    private readonly IOutboxStore _outbox;
    private readonly Action? _onLocalMutation;
    private Dictionary<string, WorkspacePreset> _lastKnown;

    public OutboxTrackingWorkspacePresetStore(
        IWorkspacePresetStore inner,
        IOutboxStore outbox,
        Action? onLocalMutation = null)
    {
        _inner = inner;
        _outbox = outbox;
        _onLocalMutation = onLocalMutation;
        _lastKnown = new Dictionary<string, WorkspacePreset>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Loading sets the baseline as a side effect, so calling it before SaveWorkspaces keeps
    /// unchanged presets from being queued.
    /// </summary>
    public IReadOnlyList<WorkspacePreset> LoadWorkspaces()
    {
        var loaded = _inner.LoadWorkspaces();
        _lastKnown = loaded.ToDictionary(w => w.Id, Clone, StringComparer.OrdinalIgnoreCase);
        return loaded;
    }

    public void AcceptExternalState()
    {
        var snapshot = _inner.LoadWorkspaces();
        _lastKnown = snapshot.ToDictionary(w => w.Id, Clone, StringComparer.OrdinalIgnoreCase);
    }

    public void SaveWorkspaces(IEnumerable<WorkspacePreset> workspaces)
    {
        var currentWorkspaces = workspaces.ToList();
        var currentIds = new HashSet<string>(currentWorkspaces.Select(w => w.Id), StringComparer.OrdinalIgnoreCase);
        var operations = _outbox.Load().ToList();
        var timestampUtc = DateTime.UtcNow;
        var hasLocalMutations = false;

        foreach (var workspace in currentWorkspaces)
        {
            // A preset missing from the baseline, or with any difference in UpdatedAt, earlier or
            // later, is queued with a clone of its current state.
            if (!_lastKnown.TryGetValue(workspace.Id, out var previous) ||
                previous.UpdatedAt != workspace.UpdatedAt)
            {
                hasLocalMutations = true;
                OutboxCoalescer.Upsert(operations, new OutboxOperation
                {
                    ResourceType = SyncResourceKind.Workspace,
                    ResourceId = workspace.Id,
                    ClientUpdatedAtUtc = workspace.UpdatedAt.UtcDateTime,
                    WorkspaceSnapshot = Clone(workspace),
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

            // The deletion's client time is the save time, and its snapshot is the baseline copy
            // already held, so it is not cloned again.
            hasLocalMutations = true;
            OutboxCoalescer.Upsert(operations, new OutboxOperation
            {
                ResourceType = SyncResourceKind.Workspace,
                ResourceId = id,
                ClientUpdatedAtUtc = timestampUtc,
                DeletedAtUtc = timestampUtc,
                WorkspaceSnapshot = snapshot,
                CreatedAtUtc = timestampUtc,
                UpdatedAtUtc = timestampUtc
            });
        }

        if (hasLocalMutations)
        {
            // Skipped when nothing was queued, leaving the stored outbox untouched.
            _outbox.Save(operations);
        }

        _inner.SaveWorkspaces(currentWorkspaces);
        _lastKnown = currentWorkspaces.ToDictionary(w => w.Id, Clone, StringComparer.OrdinalIgnoreCase);
        if (hasLocalMutations)
        {
            _onLocalMutation?.Invoke();
        }
    }

    /// <summary>
    /// SlotAccountIds is copied into a new dictionary so that slot edits on the caller's preset do
    /// not change the baseline copy.
    /// </summary>
    private static WorkspacePreset Clone(WorkspacePreset source) =>
        new(
            source.Id,
            source.Name,
            source.LayoutMode,
            new Dictionary<int, string>(source.SlotAccountIds),
            source.CreatedAt,
            source.UpdatedAt,
            source.ActiveSlotNumber,
            source.LastOpenedAt);
}
