/*
 * Declares loading and saving the single SyncState value.
 */
namespace IdleHub.Services.Sync;

public interface ISyncStateStore
{
    SyncState Load();

    void Save(SyncState state);
}
