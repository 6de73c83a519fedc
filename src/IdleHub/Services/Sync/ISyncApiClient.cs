/*
 * Declares the sync endpoints: one bootstrap call plus a get and upsert pair for each of four
 * resources (account groups, game accounts, catalog entries and workspaces). Every call takes the
 * access token explicitly, and each returns an ApiResult wrapping the matching sync DTO.
 */
using IdleHub.Services.Auth;
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Sync;

public interface ISyncApiClient
{
    Task<ApiResult<SyncBootstrapResponseDto>> BootstrapAsync(
        string accessToken,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each get takes a nullable since timestamp, so a caller can pass either a point in time or
    /// null.
    /// </summary>
    Task<ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>>> GetAccountGroupsAsync(
        string accessToken,
        DateTime? since,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Each upsert targets one record by its Guid id. It sends a resource-specific upsert payload
    /// and returns a SyncUpsertResponseDto wrapping that resource's sync DTO.
    /// </summary>
    Task<ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>>> UpsertAccountGroupAsync(
        string accessToken,
        Guid id,
        AccountGroupUpsertDto payload,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>>> GetGameAccountsAsync(
        string accessToken,
        DateTime? since,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>>> UpsertGameAccountAsync(
        string accessToken,
        Guid id,
        GameAccountUpsertDto payload,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>>> GetGameCatalogEntriesAsync(
        string accessToken,
        DateTime? since,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>>> UpsertGameCatalogEntryAsync(
        string accessToken,
        Guid id,
        GameCatalogEntryUpsertDto payload,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>>> GetWorkspacesAsync(
        string accessToken,
        DateTime? since,
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>>> UpsertWorkspaceAsync(
        string accessToken,
        Guid id,
        WorkspaceUpsertDto payload,
        CancellationToken cancellationToken = default);
}
