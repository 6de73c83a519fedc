/*
 * Declares running one sync round that returns a SyncOnceResult.
 */
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Sync;

public interface ISyncService
{
    Task<SyncOnceResult> SyncOnceAsync(CancellationToken cancellationToken = default);
}
