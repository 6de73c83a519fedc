/*
 * Workspace state for upsert, holding its slots as WorkspaceSlotSyncDto items; ActiveSlotNumber,
 * LastOpenedAtUtc and DeletedAtUtc may be null.
 */
using IdleHub.Models;

namespace IdleHub.Services.Sync;

public sealed record WorkspaceUpsertDto(
    string Name,
    WorkspaceLayoutMode LayoutMode,
    int? ActiveSlotNumber,
    DateTime? LastOpenedAtUtc,
    DateTime ClientUpdatedAtUtc,
    DateTime? DeletedAtUtc,
    IReadOnlyList<WorkspaceSlotSyncDto> Slots);
