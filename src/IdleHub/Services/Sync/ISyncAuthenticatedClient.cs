/*
 * Mirrors ISyncApiClient method for method but drops every accessToken parameter, so callers of
 * this interface never pass tokens. It adds CurrentUserId, and its bootstrap call is named
 * SyncBootstrapAsync.
 */
using IdleHub.Services.Auth;
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Sync;

public interface ISyncAuthenticatedClient
{
    /// <summary>
    /// Nullable, so callers must handle the case where no user id is available before using it, for
    /// example when checking ownership.
    /// </summary>
    Guid? CurrentUserId { get; }

    Task<ApiResult<SyncBootstrapResponseDto>> SyncBootstrapAsync(
        CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<AccountGroupSyncDto>>> GetAccountGroupsAsync(
        DateTime? since, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<AccountGroupSyncDto>>> UpsertAccountGroupAsync(
        Guid id, AccountGroupUpsertDto payload, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<GameAccountSyncDto>>> GetGameAccountsAsync(
        DateTime? since, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<GameAccountSyncDto>>> UpsertGameAccountAsync(
        Guid id, GameAccountUpsertDto payload, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<GameCatalogEntrySyncDto>>> GetGameCatalogEntriesAsync(
        DateTime? since, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<GameCatalogEntrySyncDto>>> UpsertGameCatalogEntryAsync(
        Guid id, GameCatalogEntryUpsertDto payload, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncCollectionResponseDto<WorkspaceSyncDto>>> GetWorkspacesAsync(
        DateTime? since, CancellationToken cancellationToken = default);

    Task<ApiResult<SyncUpsertResponseDto<WorkspaceSyncDto>>> UpsertWorkspaceAsync(
        Guid id, WorkspaceUpsertDto payload, CancellationToken cancellationToken = default);
}
