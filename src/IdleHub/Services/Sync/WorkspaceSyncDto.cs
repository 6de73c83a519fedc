using IdleHub.Models;

namespace IdleHub.Services.Sync;

/// <summary>
/// Every syncable resource has a stable ID, deleted_at is a soft-delete
/// marker (tombstone) and client_updated_at is used for last-write-wins.
/// The DateTimeOffset values of the local models are normalized to a UTC DateTime for sync/API.
/// </summary>
public sealed record WorkspaceSyncDto(
    Guid Id,
    string Name,
    WorkspaceLayoutMode LayoutMode,
    int? ActiveSlotNumber,
    DateTime? LastOpenedAtUtc,
    DateTime ClientUpdatedAtUtc,
    DateTime ServerChangedAtUtc,
    DateTime? DeletedAtUtc,
    IReadOnlyList<WorkspaceSlotSyncDto> Slots);
