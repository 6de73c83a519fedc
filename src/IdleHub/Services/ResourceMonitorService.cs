/*
 * Tracks browser sessions by account id. Every two seconds on the dispatcher thread, while at
 * least one session is tracked, it sums private memory and CPU share over each session's WebView2
 * processes and raises UsageUpdated once per session. The CPU share needs two samples: each tick
 * stores per-process processor times for the next tick to compare against. As a result, a process
 * seen for the first time adds memory but no CPU figure.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Windows.Threading;

namespace IdleHub.Services;

/// <summary>
/// Samples, on a period, the memory and CPU use of the browser processes of each tracked
/// session (one WebView2 environment per account) and reports them per account.
/// </summary>
public sealed class ResourceMonitorService : IResourceMonitorService
{
    private static readonly TimeSpan SamplePeriod = TimeSpan.FromSeconds(2);

    private readonly Dictionary<string, BrowserSession> _sessions = new();
    private readonly DispatcherTimer _timer;
    private Dictionary<int, TimeSpan> _lastCpuTimes = new();
    private DateTime _lastSampleUtc = DateTime.UtcNow;

    public ResourceMonitorService()
    {
        _timer = new DispatcherTimer { Interval = SamplePeriod };
        _timer.Tick += (_, _) => Sample();
    }

    public event EventHandler<BrowserSessionResourceUsage>? UsageUpdated;

    public void TrackSession(BrowserSession session)
    {
        // Keyed by profile id, so tracking a second session for the same account replaces the
        // first.
        _sessions[session.Profile.Id] = session;
        if (!_timer.IsEnabled)
            _timer.Start();
    }

    public void UntrackSession(string accountId)
    {
        _sessions.Remove(accountId);
        // Stops the ticks once nothing is tracked; the next TrackSession restarts the timer.
        if (_sessions.Count == 0)
            _timer.Stop();
    }

    public void Dispose()
    {
        _timer.Stop();
        _sessions.Clear();
    }

    private void Sample()
    {
        var now = DateTime.UtcNow;
        // Wall time since the previous tick, or since construction on the first tick.
        var elapsed = now - _lastSampleUtc;
        _lastSampleUtc = now;
        var cpuTimes = new Dictionary<int, TimeSpan>();

        foreach (var session in _sessions.Values.ToList())
        {
            // Null means no process could be read or no baseline existed, not zero use.
            long? memoryBytes = null;
            double? cpuPercentage = null;
            foreach (var processId in GetProcessIds(session))
            {
                try
                {
                    using var process = Process.GetProcessById(processId);
                    memoryBytes = (memoryBytes ?? 0) + process.PrivateMemorySize64;
                    var cpuTime = process.TotalProcessorTime;
                    cpuTimes[processId] = cpuTime;
                    if (_lastCpuTimes.TryGetValue(processId, out var previous) && elapsed > TimeSpan.Zero)
                    {
                        // Processor time used, divided by wall time across all cores. For example,
                        // 400 ms of CPU in a 2000 ms interval on 4 cores gives 400 / 8000 × 100 =
                        // 5%.
                        cpuPercentage = (cpuPercentage ?? 0) +
                            (cpuTime - previous).TotalMilliseconds / (elapsed.TotalMilliseconds * Environment.ProcessorCount) * 100;
                    }
                }
                catch (Exception ex) when (ex is ArgumentException or InvalidOperationException or Win32Exception)
                {
                    // The process exited between listing and sampling.
                }
            }

            var duration = session.InitializedAt is { } started ? DateTimeOffset.UtcNow - started : TimeSpan.Zero;
            UsageUpdated?.Invoke(this, new BrowserSessionResourceUsage(session.Profile.Id, memoryBytes, cpuPercentage, duration));
        }

        // Replacing the map drops the baselines of processes not seen in this tick.
        _lastCpuTimes = cpuTimes;
    }

    private static IEnumerable<int> GetProcessIds(BrowserSession session)
    {
        try
        {
            return session.Environment?.GetProcessInfos().Select(info => info.ProcessId).ToList() ?? [];
        }
        catch (Exception ex) when (ex is InvalidOperationException or System.Runtime.InteropServices.COMException)
        {
            return [];
        }
    }
}
