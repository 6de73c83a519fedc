/*
 * Immutable sync record for a catalog entry, carrying client and server change timestamps and an
 * optional deletion time.
 */
namespace IdleHub.Services.Sync;

public sealed record GameCatalogEntrySyncDto(
    Guid Id,
    string Name,
    string StartUrl,
    string Description,
    string Category,
    string IconText,
    bool IsFavorite,
    DateTime ClientUpdatedAtUtc,
    DateTime ServerChangedAtUtc,
    DateTime? DeletedAtUtc);
