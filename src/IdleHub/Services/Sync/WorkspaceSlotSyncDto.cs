/*
 * Pairs a workspace slot number with an account Id that may be null.
 */
namespace IdleHub.Services.Sync;

public sealed record WorkspaceSlotSyncDto(
    int SlotNumber,
    Guid? AccountId);
