/*
 * Immutable records describe account groups and game accounts in two shapes each: upsert records
 * carry client-supplied fields, while sync records add an Id and ServerChangedAtUtc.
 */
using System;

namespace IdleHub.Services.Sync;

public sealed record AccountGroupUpsertDto(string Name, int SortOrder, DateTime ClientUpdatedAtUtc, DateTime? DeletedAtUtc);

public sealed record AccountGroupSyncDto(Guid Id, string Name, int SortOrder, DateTime ClientUpdatedAtUtc, DateTime ServerChangedAtUtc, DateTime? DeletedAtUtc);

public sealed record GameAccountUpsertDto(string Name, string StartUrl, string LastUrl, Guid? GameId, Guid? GroupId, DateTime ClientUpdatedAtUtc, DateTime? DeletedAtUtc);

/// <summary>
/// The fields match GameAccountUpsertDto, plus Id and ServerChangedAtUtc.
/// </summary>
public sealed record GameAccountSyncDto(Guid Id, string Name, string StartUrl, string LastUrl, Guid? GameId, Guid? GroupId, DateTime ClientUpdatedAtUtc, DateTime ServerChangedAtUtc, DateTime? DeletedAtUtc);
