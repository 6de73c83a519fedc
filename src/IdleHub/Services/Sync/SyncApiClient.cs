/*
 * Wraps the sync routes for four record kinds (account groups, game accounts, catalog entries and
 * workspaces), each with a change listing and an upsert, plus one bootstrap call. All of them go
 * through the shared ApiTransport, with the caller's bearer token added to each request. Listings
 * take an optional since cursor. Upserts PUT a payload to the record's own id. The bootstrap reply
 * and each listing reply return a CursorUtc alongside their items.
 */
using System.Globalization;
using System.Net.Http;
using IdleHub.Services.Auth;

namespace IdleHub.Services.Sync;

/// <summary>HTTP/JSON client of the sync routes; the bearer token is passed per call.</summary>
public sealed class SyncApiClient : ISyncApiClient
{
    private readonly ApiTransport _transport;

    public SyncApiClient(ApiConfiguration configuration)
    {
        // Uses its own transport and HttpClient, separate from IdleHubApiClient's, built from the
        // same kind of configuration.
        _transport = new ApiTransport(configuration);
    }

    public Task<ApiResult<SyncBootstrapResponseDto>> BootstrapAsync(
        string accessToken, CancellationToken cancellationToken = default) =>
        _transport.SendAsync<SyncBootstrapResponseDto>(HttpMethod.Get, "api/sync/bootstrap", accessToken, null, cancellationToken);

    /// <summary>
    /// Each listing differs only in its resource segment and item type; the same holds for each
    /// upsert.
    /// </summary>
    public Task<ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>>> GetAccountGroupsAsync(
        string accessToken, DateTime? since, CancellationToken cancellationToken = default) =>
        GetChangesAsync<AccountGroupSyncDto>("account-groups", accessToken, since, cancellationToken);

    public Task<ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>>> UpsertAccountGroupAsync(
        string accessToken, Guid id, AccountGroupUpsertDto payload, CancellationToken cancellationToken = default) =>
        UpsertAsync<AccountGroupSyncDto>("account-groups", accessToken, id, payload, cancellationToken);

    public Task<ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>>> GetGameAccountsAsync(
        string accessToken, DateTime? since, CancellationToken cancellationToken = default) =>
        GetChangesAsync<GameAccountSyncDto>("game-accounts", accessToken, since, cancellationToken);

    public Task<ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>>> UpsertGameAccountAsync(
        string accessToken, Guid id, GameAccountUpsertDto payload, CancellationToken cancellationToken = default) =>
        UpsertAsync<GameAccountSyncDto>("game-accounts", accessToken, id, payload, cancellationToken);

    public Task<ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>>> GetGameCatalogEntriesAsync(
        string accessToken, DateTime? since, CancellationToken cancellationToken = default) =>
        GetChangesAsync<GameCatalogEntrySyncDto>("game-catalog-entries", accessToken, since, cancellationToken);

    public Task<ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>>> UpsertGameCatalogEntryAsync(
        string accessToken, Guid id, GameCatalogEntryUpsertDto payload, CancellationToken cancellationToken = default) =>
        UpsertAsync<GameCatalogEntrySyncDto>("game-catalog-entries", accessToken, id, payload, cancellationToken);

    public Task<ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>>> GetWorkspacesAsync(
        string accessToken, DateTime? since, CancellationToken cancellationToken = default) =>
        GetChangesAsync<WorkspaceSyncDto>("workspaces", accessToken, since, cancellationToken);

    public Task<ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>>> UpsertWorkspaceAsync(
        string accessToken, Guid id, WorkspaceUpsertDto payload, CancellationToken cancellationToken = default) =>
        UpsertAsync<WorkspaceSyncDto>("workspaces", accessToken, id, payload, cancellationToken);

    private Task<ApiResult<SyncCollectionResponseDto<T>>> GetChangesAsync<T>(
        string resource, string accessToken, DateTime? since, CancellationToken cancellationToken)
    {
        // The cursor is relabelled as UTC without conversion, so a Local or Unspecified value
        // keeps its clock digits and gains a Z suffix. It is then written in round-trip ISO 8601
        // form and URL-escaped, which turns the colons into %3A. With no cursor, the query string
        // is left off.
        var path = since is { } cursor
            ? $"api/sync/{resource}?since={Uri.EscapeDataString(DateTime.SpecifyKind(cursor, DateTimeKind.Utc).ToString("O", CultureInfo.InvariantCulture))}"
            : $"api/sync/{resource}";
        return _transport.SendAsync<SyncCollectionResponseDto<T>>(HttpMethod.Get, path, accessToken, null, cancellationToken);
    }

    /// <summary>
    /// The Guid appears in the path in its hyphenated form. The payload is serialized by its
    /// runtime type, and the reply's Item must deserialize, or the result is INVALID_RESPONSE.
    /// </summary>
    private Task<ApiResult<SyncUpsertResponseDto<T>>> UpsertAsync<T>(
        string resource, string accessToken, Guid id, object payload, CancellationToken cancellationToken) =>
        _transport.SendAsync<SyncUpsertResponseDto<T>>(HttpMethod.Put, $"api/sync/{resource}/{id}", accessToken, payload, cancellationToken);
}
