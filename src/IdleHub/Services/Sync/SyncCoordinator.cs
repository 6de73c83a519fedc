/*
 * Each Start makes a fresh stop token, request semaphore and loop for one user, and chains that
 * loop behind the previous one. RequestSync signals the semaphore, and DisposeAsync cancels the
 * loop and waits for it. SyncOnceAsync turns the service's result into a status kind and records
 * the last success. Publish adds the outbox count, and Raise hands the event to the context
 * captured by Start.
 */
using IdleHub.Services.Auth;

namespace IdleHub.Services.Sync;

/// <summary>
/// Runs the signed-in user's <see cref="SyncService"/>: once at start, then on a period and
/// soon after local mutations (a burst of them makes one sync). One sync runs at a time.
/// Status and data events reach handlers on the thread that called <see cref="Start"/>.
/// </summary>
public sealed class SyncCoordinator : ISyncCoordinator
{
    /// <summary>
    /// Longest wait between syncs when nothing is requested; a wait that times out still syncs.
    /// </summary>
    private static readonly TimeSpan Period = TimeSpan.FromMinutes(2);
    /// <summary>
    /// Settle time after a request: requests at 0 s and 1.5 s give one sync starting at about 2 s.
    /// </summary>
    private static readonly TimeSpan MutationDelay = TimeSpan.FromSeconds(2);

    private readonly Func<Guid, SyncService> _syncServiceFactory;
    private readonly Func<Guid, JsonOutboxStore> _outboxFactory;
    private readonly object _gate = new();

    private SynchronizationContext? _eventContext;
    private CancellationTokenSource? _stopSource;
    private SemaphoreSlim? _syncRequested;
    private Task? _loop;
    private DateTime? _lastSuccessfulSyncUtc;

    public SyncCoordinator(Func<Guid, SyncService> syncServiceFactory, Func<Guid, JsonOutboxStore> outboxFactory)
    {
        _syncServiceFactory = syncServiceFactory;
        _outboxFactory = outboxFactory;
    }

    public SyncStatusSnapshot CurrentStatus { get; private set; } = new(SyncStatusKind.NotStarted, null, 0);

    public event EventHandler<SyncStatusSnapshot>? StatusChanged;

    public event EventHandler<SyncOnceResult>? DataApplied;

    public void Start(Guid userId)
    {
        lock (_gate)
        {
            _stopSource?.Cancel();
            _eventContext = SynchronizationContext.Current;
            _stopSource = new CancellationTokenSource();
            // The count starts at 0 with a maximum of 1, so at most one request is held and many
            // requests before a sync make one.
            _syncRequested = new SemaphoreSlim(0, 1);
            _lastSuccessfulSyncUtc = null;
            var service = _syncServiceFactory(userId);
            var outbox = _outboxFactory(userId);
            var stopToken = _stopSource.Token;
            var requested = _syncRequested;
            var previous = _loop;
            _loop = Task.Run(async () =>
            {
                // A restarted loop begins once the cancelled one has stopped, so two syncs never overlap.
                if (previous is not null)
                    await previous.ConfigureAwait(false);
                await RunLoopAsync(service, outbox, requested, stopToken).ConfigureAwait(false);
            });
        }
    }

    public void RequestSync(SyncTrigger trigger)
    {
        lock (_gate)
        {
            // Releasing at count 1 would pass the maximum and throw, so a request already pending
            // absorbs this one; after DisposeAsync the semaphore is null and requests are ignored.
            if (_syncRequested is { CurrentCount: 0 } requested && _stopSource is { IsCancellationRequested: false })
            {
                requested.Release();
            }
        }
    }

    public async ValueTask DisposeAsync()
    {
        Task? loop;
        lock (_gate)
        {
            _stopSource?.Cancel();
            loop = _loop;
            _loop = null;
            _syncRequested = null;
        }

        if (loop is not null)
        {
            await loop.ConfigureAwait(false);
        }
    }

    private async Task RunLoopAsync(SyncService service, JsonOutboxStore outbox, SemaphoreSlim requested, CancellationToken stopToken)
    {
        try
        {
            await SyncOnceAsync(service, outbox, stopToken).ConfigureAwait(false);
            while (!stopToken.IsCancellationRequested)
            {
                // True when a request arrived, false once Period passes; a stop throws
                // OperationCanceledException, which is caught below.
                if (await requested.WaitAsync(Period, stopToken).ConfigureAwait(false))
                {
                    // Let a burst of mutations settle, then sync them together.
                    await Task.Delay(MutationDelay, stopToken).ConfigureAwait(false);
                    // Takes a request that arrived during the delay, since this sync covers it.
                    requested.Wait(0);
                }

                await SyncOnceAsync(service, outbox, stopToken).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) when (stopToken.IsCancellationRequested)
        {
            // Stopped.
        }
    }

    private async Task SyncOnceAsync(SyncService service, JsonOutboxStore outbox, CancellationToken stopToken)
    {
        Publish(SyncStatusKind.Syncing, outbox, stopToken);

        SyncOnceResult result;
        try
        {
            result = await service.SyncOnceAsync(stopToken).ConfigureAwait(false);
            // A sync that ends after a stop or restart leaves the status and last success alone.
            stopToken.ThrowIfCancellationRequested();
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !stopToken.IsCancellationRequested)
        {
            // Reached for service failures and for cancellations not caused by the stop token,
            // such as a timeout inside the service; a cancellation after a stop goes up to
            // RunLoopAsync instead.
            Publish(SyncStatusKind.Error, outbox, stopToken);
            return;
        }

        if (result.Status == SyncOnceStatus.Success)
        {
            // Only a success sets this and Start resets it to null, so statuses carry the time of
            // this loop's last success.
            _lastSuccessfulSyncUtc = DateTime.UtcNow;
            Publish(SyncStatusKind.Synced, outbox, stopToken);
            if (result.LocalDataChanged)
            {
                Raise(() => DataApplied?.Invoke(this, result), stopToken);
            }
        }
        else
        {
            Publish(result.ErrorCode == ApiTransport.NetworkError ? SyncStatusKind.OfflinePending : SyncStatusKind.Error, outbox, stopToken);
        }
    }

    private void Publish(SyncStatusKind kind, JsonOutboxStore outbox, CancellationToken stopToken)
    {
        // Loads the outbox on each publish for its current entry count; CurrentStatus changes here
        // on the loop thread, before the posted event runs.
        var status = new SyncStatusSnapshot(kind, _lastSuccessfulSyncUtc, outbox.Load().Count);
        CurrentStatus = status;
        Raise(() => StatusChanged?.Invoke(this, status), stopToken);
    }

    private void Raise(Action raise, CancellationToken stopToken)
    {
        var context = _eventContext;
        if (context is null)
        {
            raise();
            return;
        }

        context.Post(_ =>
        {
            // Checked when the posted callback runs, so an event queued before a stop or restart
            // is dropped.
            if (!stopToken.IsCancellationRequested)
            {
                raise();
            }
        }, null);
    }
}
