/*
 * Each Start cancels the previous periodic loop, so only one loop runs at a time. Start-up, manual
 * and timed checks all go through CheckAsync. While one check is running, IsChecking makes any
 * other check return at once, so a manual request during a periodic check shows no message.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace IdleHub.Services.Update;

/// <summary>
/// Checks for updates at start-up (silent unless one is found), on request (with a status
/// message) and on a period. Events are raised on the thread that started the check.
/// </summary>
public sealed class PeriodicUpdateChecker
{
    public static readonly TimeSpan DefaultInterval = TimeSpan.FromHours(6);

    private readonly IUpdateService _updateService;
    private CancellationTokenSource? _periodicCts;

    public PeriodicUpdateChecker(IUpdateService updateService)
    {
        _updateService = updateService;
    }

    public bool IsChecking { get; private set; }

    public string? StatusMessage { get; private set; }

    public event EventHandler? StateChanged;

    public event EventHandler<UpdateManifestDto>? UpdateAvailable;

    public Task CheckOnStartupAsync() => CheckAsync(manual: false);

    public Task CheckManuallyAsync() => CheckAsync(manual: true);

    public void Start(TimeSpan? interval)
    {
        Stop();
        _periodicCts = new CancellationTokenSource();
        _ = RunPeriodicAsync(interval ?? DefaultInterval, _periodicCts.Token);
    }

    public void Stop()
    {
        _periodicCts?.Cancel();
        _periodicCts?.Dispose();
        _periodicCts = null;
    }

    private async Task RunPeriodicAsync(TimeSpan interval, CancellationToken cancellationToken)
    {
        // The first tick comes one interval after Start, not at once, so the check at start-up
        // relies on CheckOnStartupAsync.
        using var timer = new PeriodicTimer(interval);
        try
        {
            while (await timer.WaitForNextTickAsync(cancellationToken))
            {
                await CheckAsync(manual: false);
            }
        }
        catch (OperationCanceledException)
        {
            // Stopped.
        }
    }

    private async Task CheckAsync(bool manual)
    {
        if (IsChecking)
        {
            return;
        }

        IsChecking = true;
        if (manual)
        {
            StatusMessage = "Verificando atualizações...";
        }

        StateChanged?.Invoke(this, EventArgs.Empty);

        var result = await _updateService.CheckForUpdateAsync();

        IsChecking = false;
        // Outside a manual check, only an available update changes the message; NoUpdate and
        // Failed keep the earlier one, so a background check does not overwrite the result of a
        // manual one.
        StatusMessage = result.Outcome switch
        {
            UpdateCheckOutcome.UpdateAvailable => $"Nova versão disponível: {result.Manifest!.Version}",
            UpdateCheckOutcome.NoUpdate when manual => "Você já está usando a versão mais recente.",
            UpdateCheckOutcome.Failed when manual => "Não foi possível verificar atualizações. Tente novamente mais tarde.",
            _ => StatusMessage,
        };
        // IsChecking is cleared and StateChanged raised before UpdateAvailable, so UpdateAvailable
        // handlers see the check as finished and may start another.
        StateChanged?.Invoke(this, EventArgs.Empty);

        if (result.Outcome == UpdateCheckOutcome.UpdateAvailable)
        {
            UpdateAvailable?.Invoke(this, result.Manifest!);
        }
    }
}
