/*
 * Status of one sync round, including authentication and owner-related outcomes.
 */
namespace IdleHub.Services.Sync;

public enum SyncOnceStatus
{
    NotAuthenticated,
    OwnerNotSet,
    OwnerMismatch,
    Success,
    Failed
}
