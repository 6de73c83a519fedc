/*
 * Tracks sessions by object, untracks them by account id, and raises usage updates. It is also
 * disposable.
 */
using IdleHub.Models;

namespace IdleHub.Services;

public interface IResourceMonitorService : IDisposable
{
    void TrackSession(BrowserSession session);
    void UntrackSession(string accountId);
    event EventHandler<BrowserSessionResourceUsage> UsageUpdated;
}
