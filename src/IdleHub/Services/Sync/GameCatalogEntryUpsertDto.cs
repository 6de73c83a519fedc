/*
 * Mirrors GameCatalogEntrySyncDto without Id or ServerChangedAtUtc; like any record, it compares
 * by value across all fields.
 */
namespace IdleHub.Services.Sync;

public sealed record GameCatalogEntryUpsertDto(
    string Name,
    string StartUrl,
    string Description,
    string Category,
    string IconText,
    bool IsFavorite,
    DateTime ClientUpdatedAtUtc,
    DateTime? DeletedAtUtc);
