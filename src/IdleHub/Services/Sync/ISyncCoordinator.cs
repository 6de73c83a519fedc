/*
 * Declares sync coordination: start for a user id, request rounds by trigger, read and observe
 * status, and observe applied round results. It is async-disposable.
 */
namespace IdleHub.Services.Sync;

public interface ISyncCoordinator : IAsyncDisposable
{
    void Start(Guid userId);

    void RequestSync(SyncTrigger trigger);

    SyncStatusSnapshot CurrentStatus { get; }

    event EventHandler<SyncStatusSnapshot>? StatusChanged;

    event EventHandler<SyncOnceResult>? DataApplied;
}
