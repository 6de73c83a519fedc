/*
 * Converts the local account group, account profile, game definition and workspace preset models
 * into upsert DTOs to send, and turns server sync DTOs back into local models. Outgoing string IDs
 * are parsed into Guids, and incoming Guids are formatted as strings. Outgoing timestamps become
 * UTC DateTime values with DeletedAtUtc left null. ToLocal builds a fresh model stamped with the
 * current time, while ApplyServerToLocal overwrites an existing model's fields but keeps its ID.
 */
using IdleHub.Models;

namespace IdleHub.Services.Sync;

/// <summary>
/// Maps local models to server DTOs and back.
/// </summary>
public static class SyncMappers
{
    /// <summary>
    /// The "D" format is the hyphenated 8-4-4-4-12 form, so every ID written to a local model has
    /// the same text shape.
    /// </summary>
    private const string GuidFormat = "D";

    /// <summary>
    /// Null, empty or malformed strings give null instead of throwing, so a local reference that is
    /// not a Guid is sent as no reference at all.
    /// </summary>
    public static Guid? ParseGuidOrNull(string? value) =>
        Guid.TryParse(value, out var parsed) ? parsed : null;

    // ---- AccountGroup ----

    public static AccountGroupUpsertDto ToUpsertDto(AccountGroup group) => new(
        Name: group.Name,
        SortOrder: group.SortOrder,
        ClientUpdatedAtUtc: group.UpdatedAt.UtcDateTime,
        DeletedAtUtc: null);

    /// <summary>Builds a NEW local model from a server DTO (pull).</summary>
    public static AccountGroup ToLocal(AccountGroupSyncDto dto) => new(
        dto.Id.ToString(GuidFormat),
        dto.Name,
        DateTimeOffset.UtcNow,
        AsUtcOffset(dto.ClientUpdatedAtUtc),
        dto.SortOrder);

    /// <summary>Overwrites an existing local model with server values (never touches the ID).</summary>
    public static void ApplyServerToLocal(AccountGroup local, AccountGroupSyncDto dto)
    {
        local.Name = dto.Name;
        local.SortOrder = dto.SortOrder;
        // UpdatedAt takes the server's client timestamp, not the current time, so a later
        // timestamp comparison sees both copies as equally recent.
        local.UpdatedAt = AsUtcOffset(dto.ClientUpdatedAtUtc);
    }

    // ---- GameAccount ----

    public static GameAccountUpsertDto ToUpsertDto(AccountProfile profile) => new(
        Name: profile.Name,
        StartUrl: profile.StartUrl,
        LastUrl: profile.LastUrl,
        GameId: ParseGuidOrNull(profile.GameId),
        GroupId: ParseGuidOrNull(profile.GroupId),
        ClientUpdatedAtUtc: profile.UpdatedAt.UtcDateTime,
        DeletedAtUtc: null);

    /// <summary>
    /// The positional null fills a constructor parameter that this DTO has no value for.
    /// </summary>
    public static AccountProfile ToLocal(GameAccountSyncDto dto) => new(
        dto.Id.ToString(GuidFormat),
        dto.Name,
        dto.StartUrl,
        DateTimeOffset.UtcNow,
        dto.LastUrl,
        dto.GameId?.ToString(GuidFormat),
        null,
        dto.GroupId?.ToString(GuidFormat),
        AsUtcOffset(dto.ClientUpdatedAtUtc));

    /// <summary>
    /// GameId and GroupId are replaced even when the DTO holds null, which clears an existing local
    /// reference.
    /// </summary>
    public static void ApplyServerToLocal(AccountProfile local, GameAccountSyncDto dto)
    {
        local.Name = dto.Name;
        local.StartUrl = dto.StartUrl;
        local.LastUrl = dto.LastUrl;
        local.GameId = dto.GameId?.ToString(GuidFormat);
        local.GroupId = dto.GroupId?.ToString(GuidFormat);
        local.UpdatedAt = AsUtcOffset(dto.ClientUpdatedAtUtc);
    }

    // ---- GameCatalogEntry ----

    public static GameCatalogEntryUpsertDto ToUpsertDto(GameDefinition game) => new(
        Name: game.Name,
        StartUrl: game.StartUrl,
        Description: game.Description,
        Category: game.Category,
        IconText: game.IconText,
        IsFavorite: game.IsFavorite,
        ClientUpdatedAtUtc: game.UpdatedAt.UtcDateTime,
        DeletedAtUtc: null);

    /// <summary>
    /// CreatedAt records when the item arrived locally, not when it was created on the server.
    /// </summary>
    public static GameDefinition ToLocal(GameCatalogEntrySyncDto dto) => new()
    {
        Id = dto.Id.ToString(GuidFormat),
        Name = dto.Name,
        StartUrl = dto.StartUrl,
        Description = dto.Description,
        IsFavorite = dto.IsFavorite,
        Category = dto.Category,
        IconText = dto.IconText,
        CreatedAt = DateTimeOffset.UtcNow,
        UpdatedAt = AsUtcOffset(dto.ClientUpdatedAtUtc)
    };

    public static void ApplyServerToLocal(GameDefinition local, GameCatalogEntrySyncDto dto)
    {
        local.Name = dto.Name;
        local.StartUrl = dto.StartUrl;
        local.Description = dto.Description;
        local.IsFavorite = dto.IsFavorite;
        local.Category = dto.Category;
        local.IconText = dto.IconText;
        local.UpdatedAt = AsUtcOffset(dto.ClientUpdatedAtUtc);
    }

    // ---- WorkspacePreset (+ slot tree) ----

    public static WorkspaceUpsertDto ToUpsertDto(WorkspacePreset preset) => new(
        Name: preset.Name,
        LayoutMode: preset.LayoutMode,
        ActiveSlotNumber: preset.ActiveSlotNumber,
        LastOpenedAtUtc: preset.LastOpenedAt?.UtcDateTime,
        ClientUpdatedAtUtc: preset.UpdatedAt.UtcDateTime,
        DeletedAtUtc: null,
        Slots: preset.SlotAccountIds
            .Select(kv => new WorkspaceSlotSyncDto(kv.Key, ParseGuidOrNull(kv.Value)))
            .ToList());

    /// <summary>
    /// A null LastOpenedAtUtc stays null, and a present value is relabelled as UTC.
    /// </summary>
    public static WorkspacePreset ToLocal(WorkspaceSyncDto dto) => new(
        dto.Id.ToString(GuidFormat),
        dto.Name,
        dto.LayoutMode,
        ToSlotAccountIds(dto.Slots),
        DateTimeOffset.UtcNow,
        AsUtcOffset(dto.ClientUpdatedAtUtc),
        dto.ActiveSlotNumber,
        dto.LastOpenedAtUtc is { } opened ? AsUtcOffset(opened) : null);

    public static void ApplyServerToLocal(WorkspacePreset local, WorkspaceSyncDto dto)
    {
        local.Name = dto.Name;
        local.LayoutMode = dto.LayoutMode;
        local.ActiveSlotNumber = dto.ActiveSlotNumber;
        local.LastOpenedAt = dto.LastOpenedAtUtc is { } opened ? AsUtcOffset(opened) : null;
        // The whole slot map is replaced, so any local slot that is missing from the DTO is
        // dropped.
        local.SlotAccountIds = ToSlotAccountIds(dto.Slots);
        local.UpdatedAt = AsUtcOffset(dto.ClientUpdatedAtUtc);
    }

    /// <summary>
    /// ToDictionary throws if two slots share a SlotNumber, and a slot without an account maps to a
    /// null value.
    /// </summary>
    private static Dictionary<int, string?> ToSlotAccountIds(IReadOnlyList<WorkspaceSlotSyncDto> slots) =>
        slots.ToDictionary(s => s.SlotNumber, s => s.AccountId?.ToString(GuidFormat));

    /// <summary>
    /// SpecifyKind only relabels the Kind and never shifts the clock value, so a DateTime of 10:00
    /// of any kind becomes 10:00 +00:00.
    /// </summary>
    private static DateTimeOffset AsUtcOffset(DateTime value) =>
        new(DateTime.SpecifyKind(value, DateTimeKind.Utc));
}
